/*
 * Edits a step that turns the platform in place by a relative angle, and draws that turn on the
 * map. The command object is the single source of truth: UpdateLogic copies its angle, turn
 * velocity and description into the controls, and each change handler writes one control back into
 * it between SignalBeginEdit and SignalEndEdit. Draw takes the pose left by the previous step,
 * marks it before and after the turn, and returns it with the heading advanced. The next step's
 * Draw then starts from that heading.
 */
using System;
using System.Windows.Controls;
using System.Windows.Shapes;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.Programs;
using Brushes = System.Windows.Media.Brushes;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaction logic for CommandCtrlPltf_Rotate.xaml
    /// </summary>
    public partial class CommandCtrlPltf_Rotate : CommandCtrl
    {
        #region Attributes

        /// <summary>
        /// May be null; every handler and UpdateLogic check for that. Draw and Caption read it as
        /// well.
        /// </summary>
        private CommandPltfRotate MyCommand;

        public CommandPltfRotate Command {
            get { return MyCommand; }
            // Replacing the command reloads every control, so the panel never shows values from
            // the previous command.
            set
            {
                MyCommand = value;
                UpdateLogic();
            }
        }

        #endregion Attributes

        #region Methods

        /// <summary>
        /// Initializes a new instance of the CommandCtrlPltf_Rotate class.
        /// </summary>
        /// <param name="kinematicInfo"></param>
        /// <param name="command">the command object of which this control should display/edit</param>
        public CommandCtrlPltf_Rotate(CommandPltfRotate command, KinematicInfo kinematicInfo)
            : base(kinematicInfo)
        {
            this.InitializeComponent();

            MyCommand = command;

            UpdateLogic();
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
            // IsUpdating stays raised while the controls are filled. Each assignment below can
            // raise a ValueChanged or TextChanged handler further down.
            IsUpdating = true;

            if (MyCommand == null)
            {
                // With no command, the controls show neutral values: a zero angle, an empty
                // description and the default turn velocity from Blackboard. The handlers ignore
                // edits until a command is set.
                MyAngle.Value = 0;
                MyDescription.Text = "";
                MyVelocity.Value = Blackboard.Instance.DefaultVelRot;
            }
            else
            {
                MyAngle.Value = MyCommand.Angle;
                MyDescription.Text = MyCommand.Description;
                MyVelocity.Value = MyCommand.velDegree;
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
                    // The angle is formatted with two decimals in the current culture, so an angle
                    // of 45 is shown as "45.00" inside the localized caption.
                    return App.LoadString("CommandCtrlPltf_Rotate_Caption", MyCommand.Angle.ToString("N2"));
                }
            }
        }

        #endregion Methods

        #region Event handling

        private void MyVelocity_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // A cleared up-down box has a null Value, which is stored as a velocity of 0.
                MyCommand.velDegree = MyVelocity.Value ?? 0;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyAngle_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // The control holds a double and Angle is a float, so the value is narrowed here;
                // a null Value becomes 0.
                MyCommand.Angle = (float)(MyAngle.Value??0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Reacts when the value of the displayed and possibly edited command has changed
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Type_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                // No field of the command changes here; the handler only runs the begin, caption
                // and end signals.
                SignalBeginEdit();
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

        
        public override Pose Draw(System.Windows.Controls.Canvas canvas, Pose pose, int activeCmd, bool last, bool draw)
        {
            float radiusHead = 0.05f;
            float radiusPos = 0.125f;

            System.Windows.Media.Brush color;
            // The step whose cmdNr equals activeCmd + 1 is highlighted. For example, activeCmd 2
            // highlights cmdNr 3. It is drawn in yellow and 20% larger: the head radius grows from
            // 0.05 to 0.06 and the position radius from 0.125 to 0.15.
            if (MyCommand != null && MyCommand.cmdNr == activeCmd + 1)
            {
                color = Brushes.Yellow;
                radiusHead *= 1.2f;
                radiusPos *= 1.2f;
            }
            else if (!last)
            {
                color = Brushes.Gray;
            }
            else
            {
                color = Brushes.DarkSlateGray;
            }

            if (draw)
            {
                // Marks the pose before the turn.
                RobotControl.PkgUserInterfaceNavigation.MapGraphics.DrawPoseWithHeading(canvas, pose, color, radiusPos, radiusHead);
            }

           // Even when draw is false the heading is still advanced, so later steps start from the
           // right direction. For example, 90 plus an angle of 45 gives 135; 350 plus 20 gives
           // 370, because the value is not wrapped here.
           if (MyCommand != null) pose.HeadingDeg += Command.Angle; 

            if (draw)
            {
                RobotControl.PkgUserInterfaceNavigation.MapGraphics.DrawPoseWithHeading(canvas, pose, color, radiusPos, radiusHead);
            }

            // The position stays the same and only the heading changes, since a turn in place does
            // not move the platform.
            return pose;
        }

        #endregion Event handling
    }
}
