/*
 * Edits one target-alignment step of a robot program and draws that step's marker search area on
 * the map while the step runs. Setting Command copies the step's data into the controls through
 * UpdateLogic. After that, each control's change handler writes its one value straight back into
 * the same command, bracketed by SignalBeginEdit, SignalCaptionChanged and SignalEndEdit. Draw
 * computes the command's search-area corners, hands them to the shared SensorMaster instance and
 * outlines them on the canvas, but it never changes the pose it is given.
 */
using RobotControl.Apps;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.Programs;
using RobotControl.Sensors;
using System;
using System.Diagnostics.Eventing.Reader;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using Xceed.Wpf.Toolkit;
using static RobotControl.Apps.App;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Logique d'interaction pour CommandCtrlPltf_TargetAlignment.xaml
    /// </summary>
    public partial class CommandCtrlPltf_TargetAlignment : CommandCtrl
    {
        /// <summary>
        /// Every handler below writes into this object; while it is null the handlers skip their
        /// work, so control changes are shown but not stored.
        /// </summary>
        private CommandPltfTargetAlignment MyCommand;
        
        public CommandPltfTargetAlignment Command
        {
            // Assigning a command refreshes the controls from it at once, the marker pose controls
            // included, whether or not the new command has MarkerPoseKnown set.
            set
            {
                MyCommand = value;
                UpdateLogic();
            }

            get { return MyCommand; }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public CommandCtrlPltf_TargetAlignment(CommandPltfTargetAlignment command, KinematicInfo kinematicInfo)
            : base(kinematicInfo)
        {
            InitializeComponent();
            Command = command;
            UpdateLogic();          
        }

        /// <summary>
        /// Generic command type for this base class
        /// </summary>
        override public Command GenericCommand
        {
            get { return Command; }
        }
        

        /// <summary>
        /// Check if we can touch up the current command
        /// </summary>
        public override bool CanTouchUp
        {
            // Touch-up is left entirely to the base class; this step adds no condition of its own.
            get { return base.CanTouchUp; }
        }

        /// <summary>
        /// Touch up the current command
        /// </summary>
        override public void TouchUpCommand()
        {
            base.TouchUpCommand();
        }
        
        /// <summary>
        /// Updates content of the form from the linked command data
        /// </summary>
        override protected void UpdateLogic()
        {
            // IsUpdating stays raised for the whole refresh, but the handlers in this class do not
            // test it, so setting each control below still runs its handler, which writes the same
            // value back into MyCommand when one is set.
            IsUpdating = true;
            // With no command, the form shows the offsets held on Blackboard.Instance and fixed
            // speeds of 7.5 mm/s forward, 15 mm/s lateral and 7.5 deg/s; none of this is stored
            // because MyCommand is null, and the marker pose controls are not touched.
            if (MyCommand == null)
            {
                MyDescription.Text = "";
                MyXCoord.Value = Blackboard.Instance.DefaultXOffset;
                MyYCoord.Value = Blackboard.Instance.DefaultYOffset;
                MyHeading.Value = Blackboard.Instance.DefaultHOffset;
                MyLinearVelocity.Value = 7.5;
                MyLateralVelocity.Value = 15.0;
                MyAngularVelocity.Value = 7.5;
                cbPosKnown.IsChecked = false;
            }
            else
            {
                MyDescription.Text = MyCommand.Description;
                MyXCoord.Value = MyCommand.TargetPoseDiff.x;
                MyYCoord.Value = MyCommand.TargetPoseDiff.y;
                MyHeading.Value = MyCommand.TargetPoseDiff.HeadingDeg;
                MyLinearVelocity.Value = MyCommand.ForwardVelocity;
                MyLateralVelocity.Value = MyCommand.LateralVelocity;
                MyAngularVelocity.Value = MyCommand.RotationalVelocity;

                // The checkbox is set before the marker values; MarkerX, MarkerY and MarkerHeading
                // always show the command's stored MarkerPose, whether the pose is known or not.
                cbPosKnown.IsChecked = MyCommand.MarkerPoseKnown;
                MarkerX.Value = MyCommand.MarkerPose.x;
                MarkerY.Value = MyCommand.MarkerPose.y;
                MarkerHeading.Value = MyCommand.MarkerPose.HeadingDeg;
            }

            IsUpdating = false;
        }

        /// <summary>
        /// Draws the command in the output canvas on the visualization
        /// </summary>
        /// <param name="canvas">Output canvas to draw into</param>
        /// <param name="pose">Current pose of the platform (used to derive the new pose of the platform after this command is executed)</param>
        /// <param name="activeCmd">Currently executed command. Can be used to highlight the command while it is executed (e.g. color highlighting).</param>
        /// <param name="draw">Draw the visuazation if true. </param>
        override public Pose Draw(Canvas canvas, Pose pose, int activeCmd, bool last, bool draw)
        {

            // The area is drawn only for the command whose cmdNr equals activeCmd + 1 and only when
            // draw is set, e.g. with activeCmd 4 only the alignment step numbered 5 draws; every
            // other alignment step takes the else branch and clears the shared flag only if its own
            // area is highlighted.
            if (draw && MyCommand.cmdNr == activeCmd + 1)
            {
                // Compute AiO corners for target search
                MyCommand.ComputeAiOCorners();
                // Draw Line around area of interest
                SensorMaster.Instance.HighlightedArea = MyCommand.AiOCorners;
                // Together with the HighlightedArea assignment just above, this hands SensorMaster
                // the same corner data that the outline below draws.
                SensorMaster.Instance.HighlightScanInArea = true;
                // Lines go 0 to 1, 1 to 3, 3 to 2 and 2 back to 0, so corners 1 and 2 are never
                // joined directly; the outline is a closed rim only if 0, 1, 3, 2 is the order
                // around the edge in AiOCorners.
                int[] pnt = { 0, 1, 3, 2 };
                for (int i = 0; i < 4; i++)
                {
                    System.Windows.Shapes.Line myLine = new System.Windows.Shapes.Line();
                    // Corner coordinates go onto the canvas unscaled, in the canvas's own units,
                    // the same units the stroke thickness uses.
                    myLine.X1 = (double)MyCommand.AiOCorners[pnt[i]].x;
                    myLine.Y1 = (double)MyCommand.AiOCorners[pnt[i]].y;
                    // The first three lines end at the next corner in the table; the fourth (i =
                    // 3) ends at pnt[0] to close the outline.
                    if (i <= 2)
                    {
                        myLine.X2 = (double)MyCommand.AiOCorners[pnt[i + 1]].x;
                        myLine.Y2 = (double)MyCommand.AiOCorners[pnt[i + 1]].y;
                    }
                    else
                    {
                        myLine.X2 = (double)MyCommand.AiOCorners[pnt[0]].x;
                        myLine.Y2 = (double)MyCommand.AiOCorners[pnt[0]].y;
                    }
                    myLine.Stroke = System.Windows.Media.Brushes.White;
                    myLine.StrokeThickness = 0.014;
                    myLine.Opacity = 1.0;
                    canvas.Children.Add(myLine);
                }
            }
            else if (ReferenceEquals(SensorMaster.Instance.HighlightedArea, MyCommand.AiOCorners))
            {
                // Disable Scan In Area String because command is not executed actively
                SensorMaster.Instance.HighlightScanInArea = false;
            }

            // The pose is returned unchanged, so the next step is drawn from the same pose;
            // HighlightedArea is never cleared here, only the flag in the else branch is reset.
            return pose;
        }
        

        /// <summary>
        /// x command position in [mm]
        /// </summary>            
        private void MyXCoord_ValueChanged(object sender, EventArgs e)
        {
            if (null != MyCommand)
            {
                SignalBeginEdit();
                // An emptied box gives a null Value, which is stored as 0, and the double is
                // narrowed to float for the command; every handler here follows the same bracket
                // of begin edit, write one field, announce a new caption, end edit.
                MyCommand.TargetPoseDiff.x = (float)(MyXCoord.Value ?? 0.0000);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        /// <summary>
        /// y command position in [mm]
        /// </summary>            
        private void MarkerY_ValueChanged(object sender, EventArgs e)
        {
            if (null != MyCommand)
            {
                SignalBeginEdit();
                // Marker values are written even while MarkerPoseKnown is false, so they stay on
                // the command when the box is later ticked.
                MyCommand.MarkerPose.y = (float)(MarkerY.Value ?? 0.0000);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// heading command position in [deg]
        /// </summary>            
        private void MarkerH_ValueChanged(object sender, EventArgs e)
        {
            if (null != MyCommand)
            {
                SignalBeginEdit();
                MyCommand.MarkerPose.HeadingDeg = (float)(MarkerHeading.Value ?? 0.0000);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// check box for control of marker pose known
        /// </summary>
        private void MarkerPoseCheckbox_Changed(object sender, EventArgs e)
        {
            if (null != MyCommand)
            {
                SignalBeginEdit();
                // The markup makes this a two-state checkbox, so IsChecked is true or false here;
                // unchecking only clears the flag and leaves MarkerPose as it was.
                MyCommand.MarkerPoseKnown = (bool)cbPosKnown.IsChecked;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// x command position in [mm]
        /// </summary>            
        private void MarkerX_ValueChanged(object sender, EventArgs e)
        {
            if (null != MyCommand)
            {
                SignalBeginEdit();
                MyCommand.MarkerPose.x = (float)(MarkerX.Value ?? 0.0000);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// y command position in [mm]
        /// </summary>            
        private void MyYCoord_ValueChanged(object sender, EventArgs e)
        {
            if (null != MyCommand)
            {
                SignalBeginEdit();
                MyCommand.TargetPoseDiff.y = (float)(MyYCoord.Value ?? 0.0000);  // Prevents an error if navigating on and off the tab, which causes a null reference exception due to an empty value in the position text box
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        

        /// <summary>
        /// heading command position in [deg]
        /// </summary>            
        private void MyHeading_ValueChanged(object sender, EventArgs e)
        {
            if (null != MyCommand)
            {
                SignalBeginEdit();
                MyCommand.TargetPoseDiff.HeadingDeg = (float)(MyHeading.Value ?? 0.0000);   // Prevents an error if navigating on and off the tab, which causes a null reference exception due to an empty value in the position text box
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        /// <summary>
        /// command description
        /// </summary>            
        private void MyDescription_TextChanged(object sender, EventArgs e)
        {
            if (null != MyCommand)
            {
                SignalBeginEdit();
                // Every text change, one per keystroke, is stored at once and the caption is
                // announced again.
                MyCommand.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();                
            }
        }


        /// <summary>
        /// commanded forward velocity [mm/s]
        /// </summary>            
        private void MyLinearVelocity_ValueChanged(object sender, EventArgs e)
        {
            if (null != MyCommand)
            {
                SignalBeginEdit();
                MyCommand.ForwardVelocity = (float)(MyLinearVelocity.Value ?? 0.0000);  // Prevents an error if navigating on and off the tab, which causes a null reference exception due to an empty value in the position text box
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        /// <summary>
        /// commanded angular velocity [degrees/s]
        /// </summary>            
        private void MyAngularVelocity_ValueChanged(object sender, EventArgs e)
        {
            if (null != MyCommand)
            {
                SignalBeginEdit();
                MyCommand.RotationalVelocity = (float)(MyAngularVelocity.Value ?? 0.0000);   // Prevents an error if navigating on and off the tab, which causes a null reference exception due to an empty value in the position text box
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        /// <summary>
        /// commanded lateral velocity [mm/s]
        /// </summary>            
        private void MyLateralVelocity_ValueChanged(object sender, EventArgs e)
        {
            if (null != MyCommand)
            {
                SignalBeginEdit();
                MyCommand.LateralVelocity = (float)(MyLateralVelocity.Value ?? 0.0000);  // Prevents an error if navigating on and off the tab, which causes a null reference exception due to an empty value in the position text box
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }



    }
}
