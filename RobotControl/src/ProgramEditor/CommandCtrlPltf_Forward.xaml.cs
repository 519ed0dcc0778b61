/*
 * Code-behind for the straight drive panel copies a CommandPltfForward's distance, speed and
 * description into the up-down boxes and text box, writes user edits back into the command, and
 * draws the step on a map canvas. UpdateLogic pushes command values into the controls; it runs
 * from the constructor and whenever Command is replaced, so the controls mirror the current
 * command. Each edit handler brackets its write with SignalBeginEdit and SignalEndEdit and signals
 * a caption change in between. Draw takes the incoming pose and returns the pose reached after
 * driving Distance along the heading, so a caller can chain steps.
 */
using System;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterfaceNavigation;
using RobotControl.Programs;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaction logic for CommandCtrlPltf_Forward.xaml
    /// </summary>
    public partial class CommandCtrlPltf_Forward : CommandCtrl
    {
        public CommandCtrlPltf_Forward(CommandPltfForward command, Kinematic.KinematicInfo kinematicInfo)
        : base(kinematicInfo)
        {
            InitializeComponent();
            // Assigned before UpdateLogic so the refresh reads this command rather than falling
            // back to the defaults.
            MyCommand = command;
            UpdateLogic();
        }
        private CommandPltfForward? MyCommand;
        public CommandPltfForward? Command
        {
            get { return MyCommand; }
            set
            {
                MyCommand = value;
                UpdateLogic();
            }
        }

        public override Command GenericCommand => Command;


        public override bool CanTouchUp => base.CanTouchUp;


        public override void TouchUpCommand()
        {
            base.TouchUpCommand();
        }
        protected override void UpdateLogic()
        {
            // IsUpdating is raised around the refresh, so code reading it can tell control writes
            // made here from user edits.
            IsUpdating = true;
            if (MyCommand != null)
            {
                MyDistance.Value = (double)MyCommand.Distance;
                MyVelocity.Value = MyCommand.velMms;
                MyDescription.Text = MyCommand.Description;
            }
            else
            {
                MyDistance.Value = 0;
                MyDescription.Text = "";
                MyVelocity.Value = RobotControl.DataTypes.Blackboard.Instance.DefaultVelFwd;
            }
            IsUpdating = false;
        }

        public override string Caption
        {
            get
            {
                if (MyCommand == null)
                    return "";
                // Formats Distance with two decimals, for example 1.5 becomes 1.50 with the
                // current culture's separator, and inserts it into the localized caption text.
                return App.LoadString("CommandCtrlPltf_Forward_Caption", MyCommand.Distance.ToString("N2"));
            }
        }

        private void MyVelocity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // A cleared box yields null, which GetValueOrDefault turns into 0 before the
                // narrowing cast to float.
                MyCommand.velMms = (float)MyVelocity.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        private void MyDistance_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.Distance = (float)(MyDistance.Value.GetValueOrDefault());

                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void Type_SelectedIndexChanged(object? sender, EventArgs e)
        {
        }

        private void MyDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        public override Pose Draw(Canvas canvas, Pose pose, int activeCmd, bool last, bool draw = true)
        {
            // Variables for drawing
            float rPose = 0.05f; // Pose radius in m
            float rPosAccuracy = 0.125F; // Position accuracy radius in m
            float lineThickness = rPose;
            // Active command gets different drawing
            Brush posecolor;
            // Highlights the step after activeCmd: with activeCmd 2, the command with cmdNr 3 is
            // drawn yellow with radii 0.06 and 0.15 m and line thickness 0.045, while other steps
            // use 0.04.
            if (MyCommand.cmdNr == activeCmd + 1)
            {
                posecolor = Brushes.Yellow; // Mark current position
                rPose *= 1.2f;
                rPosAccuracy *= 1.2f;
                lineThickness *= 0.9f;
            }
            else
            {
                posecolor = Brushes.DarkSlateGray;
                lineThickness *= 0.8f;
            }

            // Draw pose
            if (draw)
            {
                MapGraphics.DrawPoseWithHeading(canvas, pose, posecolor, (double)rPosAccuracy, (double)rPose);
            }
            // Draw the command
            Vector3 d = new Vector3(1, 0, 0);
            d.RotateZRad(pose.HeadingRad);
            d *= Command.Distance;
            Pose newPose = new Pose(pose.Position + d, pose.HeadingRad);
            System.Windows.Shapes.Line MyLine = new System.Windows.Shapes.Line();
            MyLine.StrokeThickness = lineThickness;
            MyLine.Stroke = posecolor;
            MyLine.X1 = (double)pose.x;
            MyLine.Y1 = (double)pose.y;
            MyLine.X2 = (double)newPose.x;
            MyLine.Y2 = (double)newPose.y;
            if (draw)
            {
                canvas.Children.Add(MyLine);
            }
            // For the last step the end pose marker is always drawn dark slate gray, even when
            // this step is the active one.
            if (last)
            {
                posecolor = Brushes.DarkSlateGray;
                lineThickness *= 0.8f;
            }
            // Draw pose
            if (draw)
            {
                MapGraphics.DrawPoseWithHeading(canvas, newPose, posecolor, (double)rPosAccuracy, (double)rPose);
            }
            // Returned even when draw is false, so the next command can start from this end pose.
            return newPose;
        }
    }
}
