/*
 * Edits a step that drives the platform to a target position and heading at given linear and
 * angular velocities, and draws the planned path on the map. UpdateLogic fills the controls from
 * the command's TargetPose and velocities. Each change handler writes one value back inside the
 * begin, caption and end signals. The touch-up button copies the robot's sensed pose into the
 * target controls, and their change handlers then store it in the command. The robot's
 * intermediate-goal event calls AddSubgoals, which stores the reported waypoints and active
 * subgoal in the command. Draw shows those waypoints for the active step, or a dashed line to the
 * target otherwise, and returns the target pose for the next step.
 */
using log4net;
using Newtonsoft.Json;
using System;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using Xceed.Wpf.Toolkit;

using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterfaceNavigation;
using RobotControl.Programs;
using Line = System.Windows.Shapes.Line;
using Brushes = System.Windows.Media.Brushes;
using System.Windows.Media;


namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Holds the target coordinates, the heading and both velocities. Each setter raises
    /// PropertyChanged only when the stored value actually changes.
    /// </summary>
    public class CommandCtrlPltf_MoveTo_ViewModel : INotifyPropertyChanged
    {
        private float _xCoord;
        private float _yCoord;
        private float _heading;
        private float _linearVelocity;
        private float _angularVelocity;

        public float Heading
        { 
            get { return _heading; }
            set { 
                // A float compared with != always differs from NaN, so assigning NaN raises a
                // notification every time.
                if (value != _heading)
                {
                    _heading = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Heading)));
                }
            }
        }

        public float XCoord
        {
            get { return _xCoord; }
            set
            {
                if (value != _xCoord)
                {
                    _xCoord = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(XCoord)));
                }
            }
        }

        public float YCoord
        {
            get { return _yCoord; }
            set
            {
                if (value != _yCoord)
                {
                    _yCoord = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(YCoord)));
                }
            }
        }

        public float LinearVelocity
        {
            get { return _linearVelocity; }
            set
            {
                if (_linearVelocity != value)
                {
                    _linearVelocity = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(LinearVelocity)));
                }
            }
        }

        public float AngularVelocity
        {
            get { return _angularVelocity; }
            set
            {
                if (_angularVelocity != value)
                {
                    _angularVelocity = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AngularVelocity)));
                }
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
    }

    /// <summary>
    /// Interaction logic for CommandCtrlPltf_MoveTo.xaml
    /// </summary>
    public partial class CommandCtrlPltf_MoveTo : CommandCtrl
    {
        /// <summary>
        /// The new modifier hides any log field inherited from CommandCtrl, so this class logs
        /// under its own type.
        /// </summary>
        private static readonly new ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private CommandPltfMoveTo MyCommand;

        public CommandPltfMoveTo Command
        {
            get { return MyCommand; }
            set
            {
                MyCommand = value;
                UpdateLogic();
            }
        }

        #region Methods

        /// <summary>
        /// Initializes a new instance of the CommandCtrlPltf_MoveTo class.
        /// </summary>
        /// <param name="command">the command object of which this control should display/edit</param>
        public CommandCtrlPltf_MoveTo(CommandPltfMoveTo command, KinematicInfo kinematicInfo)
            : base(kinematicInfo)
        {
            this.InitializeComponent();

            MyCommand = command;

            UpdateLogic();

            // The panel subscribes only if a robot exists when it is built; a robot created later
            // never feeds waypoints to this panel. The subscription is shared with every MoveTo
            // panel, and AddSubgoals filters by command number.
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null)
            {
                robot.CYVIREL.IntermediateGoals += AddSubgoals;
            }
        }

        public override Command GenericCommand
        {
            get
            {
                return Command;
            }
        }

        public override bool CanTouchUp
        {
            get
            {
               return base.CanTouchUp;
            }
        }

        public override void TouchUpCommand()
        {
            base.TouchUpCommand();
        }

        /// <summary>
        /// enable / disable ui elements depending on the state of this( e.g. when a command is selected)
        /// </summary>
        protected override void UpdateLogic()
        {
            IsUpdating = true;

            if (MyCommand == null)
            {
                // With no command, the target is set to the origin with heading 0, and both
                // velocities take the defaults from Blackboard.
                MyDescription.Text = "";
                MyXCoord.Value = 0;
                MyYCoord.Value = 0;
                MyHeading.Value = 0;
                MyAngularVelocity.Value = Blackboard.Instance.DefaultVelRot;
                MyLinearVelocity.Value = Blackboard.Instance.DefaultVelFwd;
            }
            else
            {
                MyDescription.Text = MyCommand.Description;
                // TargetPose is read from the command in place, and the handlers below write into
                // the same TargetPose object.
                MyXCoord.Value = MyCommand.TargetPose.x;
                MyYCoord.Value = MyCommand.TargetPose.y;
                MyHeading.Value = MyCommand.TargetPose.HeadingDeg;
                MyLinearVelocity.Value = MyCommand.velMms;
                MyAngularVelocity.Value = MyCommand.velDegree;
            }
            IsUpdating = false;
        }

        public override string Caption
        {
            get
            {
                if (MyCommand == null)
                {
                    return "";
                }
                else
                {
                    // The caption shows x, y and heading with two decimals each. For example, a
                    // target at 1.5, -2 heading 90 gives "1.50", "-2.00" and "90.00".
                    return App.LoadString("CommandCtrlPltf_MoveTo_Caption", MyCommand.TargetPose.x.ToString("N2"), MyCommand.TargetPose.y.ToString("N2"), MyCommand.TargetPose.HeadingDeg.ToString("N2"));
                }
            }
        }

        #endregion Methods

        #region Event handling

        private void MyXCoord_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // A cleared box has a null Value and sets the coordinate to 0. The double is
                // narrowed to float before it is stored.
                MyCommand.TargetPose.x = (float)(MyXCoord.Value ?? 0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyYCoord_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.TargetPose.y = (float)(MyYCoord.Value ?? 0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyHeading_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // The heading is stored in degrees, as the control shows it, in the pose's
                // HeadingDeg.
                MyCommand.TargetPose.HeadingDeg = (float)(MyHeading.Value ?? 0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyLinearVelocity_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // velMms takes the linear velocity box. A cleared box stores 0.
                MyCommand.velMms = (float)(MyLinearVelocity.Value ?? 0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyAngularVelocity_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.velDegree = (float)(MyAngularVelocity.Value ?? 0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Reacts when the displayed description has been changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void MyDescription_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Draw is responsible for drawing the commands of a program onto the canvas.
        /// </summary>
        /// <param name="canvas">Canvas to draw on. </param>
        /// <param name="pose">Pose of the robot of the current command, </param>
        /// <param name="activeCmd"></param>
        /// <param name="last"></param>
        /// <param name="draw">Whether the robot should actually be drawn. </param>
        /// <returns></returns>
        public override Pose Draw(System.Windows.Controls.Canvas canvas, Pose pose, int activeCmd, bool last, bool draw)
        {
            // The head radius is 0.05 and the position radius 0.125. The line width starts equal
            // to the head radius and is scaled below.
            float radiusHead = 0.05f;
            float radiusPos = 0.125f;
            float radiusLine = radiusHead;
            bool active = false;

            System.Windows.Media.Brush color;
            // The step is active when its cmdNr equals activeCmd + 1. It is then drawn 20% larger,
            // with head radius 0.06 and position radius 0.15, and its line width is 0.045. The
            // active flag also enables drawing the waypoints.
            if (MyCommand.cmdNr == activeCmd + 1)
            {
                color = System.Windows.Media.Brushes.DarkSlateGray;
                radiusHead *= 1.2f;
                radiusPos *= 1.2f;
                radiusLine *= 0.9f;
                active = true;
            }
            else
            {
                color = System.Windows.Media.Brushes.DarkSlateGray;
                // Inactive steps use a thinner line: 0.05 × 0.8 = 0.04.
                radiusLine *= 0.8f;
            }

            if (draw)
            {
                // Marks where this step starts, which is the pose returned by the previous step's
                // Draw.
                RobotControl.PkgUserInterfaceNavigation.MapGraphics.DrawPoseWithHeading(canvas, pose, color, radiusPos, radiusHead); // draw pose of current command

                if (MyCommand.IntermediatePoses.Count > 0 & active)
                {
                    // draw intermediate poses
                    Pose currentPose = new Pose(pose);
                    // Waypoints are joined in order, starting from the start pose. Each line runs
                    // from the previous point to waypoint i, so three waypoints give three
                    // segments.
                    for (int i = 0; i < Command.IntermediatePoses.Count; i++) {
                        Line line = new Line();
                        line.StrokeThickness = radiusLine;
                        // Segments to waypoints with an index below ActiveSubgoal use
                        // DarkSlateGray, and their circles below are drawn in Gray. For example,
                        // with ActiveSubgoal 2, waypoints 0 and 1 are shown this way.
                        line.Stroke = (i < Command.ActiveSubgoal ? System.Windows.Media.Brushes.DarkSlateGray : color);
                        line.Opacity = 0.9;
                        line.X1 = currentPose.x;
                        line.Y1 = currentPose.y;
                        line.X2 = Command.IntermediatePoses[i].x;
                        line.Y2 = Command.IntermediatePoses[i].y;
                        canvas.Children.Add(line);
                        // The waypoint becomes the start of the next segment.
                        currentPose = new Pose(Command.IntermediatePoses[i]);
                        MapGraphics.DrawCircle(canvas, currentPose, (i < Command.ActiveSubgoal ? System.Windows.Media.Brushes.Gray : color), radiusPos * 0.7f, radiusHead * 1.1f, false);
                    }
                } else if ((pose.Position - MyCommand.TargetPose.Position).Magnitude() >= 0.1) {
                    // Without waypoints to show, a dashed line joins start and target, but only
                    // when they are at least 0.1 apart in map units. This avoids a line for a step
                    // that barely moves.
                    MapGraphics.DrawDashedLine(canvas, pose.Position, MyCommand.TargetPose.Position, color, radiusLine);
                }

                // Marks the target pose.
                RobotControl.PkgUserInterfaceNavigation.MapGraphics.DrawPoseWithHeading(canvas, MyCommand.TargetPose, color, radiusPos, radiusHead); // draw position of control box
            }

            // The target, not the incoming pose, is returned even when draw is false, so later
            // steps are laid out from where this one ends.
            return MyCommand.TargetPose;
        }

        /// <summary>
        /// The robot reports a cmdNr one lower than the cmdNr of the command it applies to, the
        /// same offset Draw uses with activeCmd. For example, a report for 4 updates the command
        /// with cmdNr 5.
        /// </summary>
        private void AddSubgoals(int cmdNr, ref List<Vector3> subgoals, int activeSubgoal)
        {
            if (cmdNr + 1 == Command.cmdNr)
            {
                // The command keeps the same list object that the event passed in, not a copy. The
                // new waypoints appear at the next Draw.
                Command.IntermediatePoses = subgoals;
                Command.ActiveSubgoal = activeSubgoal;
            }
        }

        private void bTouchUp_click(object sender, RoutedEventArgs e)
        {
            // Reads the platform pose from the robot's sensor. This assumes a robot exists here.
            Pose currentPose = KinematicsManager.Instance.Robot.RobotState.platformPositionSensor;
            // Setting each box raises its ValueChanged handler, so the sensed x, y and heading
            // reach the command one value at a time. Each value gets its own begin and end
            // signals.
            MyXCoord.Value = currentPose.x;
            MyYCoord.Value = currentPose.y;
            MyHeading.Value = currentPose.HeadingDeg;
        }
        #endregion Event handling
    }
}
