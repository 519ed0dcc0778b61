/*
 * Edits a step that sets an external axis speed: the joint chosen in a combo box, a velocity set
 * point, an acceleration percentage, a description and an abort condition. UpdateLogic fills the
 * controls from the command. Without a command, it disables the groups and shows default values
 * instead. It then applies the velocity limits. UpdateVelocityLimit bounds the velocity box to
 * plus or minus the selected axis maximum and runs again whenever the joint changes. Handlers
 * write each edit back into the command and signal the caption change inside a begin/end edit
 * pair.
 */
using RobotControl.DataTypes;
using RobotControl.Programs;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// ViewModel for editing set velocity commands.
    /// </summary>
    public class CommandCtrl_SetVelocity_ViewModel : INotifyPropertyChanged
    {
        private string _abortCondition;
        /// <summary>
        /// Raises PropertyChanged only when the condition text actually changes.
        /// </summary>
        public string AbortCondition
        {
            get { return _abortCondition; }
            set { if (_abortCondition != value) { _abortCondition = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(AbortCondition))); } }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Interaction logic for CommandCtrl_SetVelocity.xaml
    /// </summary>
    public partial class CommandCtrl_SetVelocity : CommandCtrl
    {
        private CommandSetVelocity MyCommand;
        public override Command GenericCommand
        {
            get { return MyCommand; }
        }

        public CommandCtrl_SetVelocity(CommandSetVelocity command, Kinematic.KinematicInfo kinematicInfo)
            : base(kinematicInfo)
        {
            InitializeComponent();
            MyCommand = command;
            UpdateLogic();
        }

        protected override void UpdateLogic()
        {
            IsUpdating = true;

            if (MyCommand == null)
            {
                // Without a command both groups are disabled, and the boxes show the Blackboard
                // defaults and an abort condition of "False".
                MyParametersGroupBox.IsEnabled = false;
                CbJoint.SelectedIndex = 0;
                TbVelocity.Value = Blackboard.Instance.DefaultVelModeVelocity;
                TbAcceleration.Value = Blackboard.Instance.DefaultVelModeAcceleration;
                MyDescriptionGroupBox.IsEnabled = false;
                MyDescription.Text = "";
                MyAbortCondition.Text = "False";
            }
            else
            {
                MyParametersGroupBox.IsEnabled = true;

                int jointIndex = 0;
                // Joints 3 and above are shown as the first combo box entry; for example joint 4
                // selects index 0.
                if (MyCommand.joint < 3)
                {
                    jointIndex = MyCommand.joint;
                }

                CbJoint.SelectedIndex = jointIndex;
                TbVelocity.Value = MyCommand.velSetPoint;
                TbAcceleration.Value = MyCommand.accelerationPercent;

                MyDescriptionGroupBox.IsEnabled = true;
                MyDescription.Text = MyCommand.Description;
                MyAbortCondition.Text = MyCommand.abortCondition;
            }

            // Runs after the values are loaded, so the range fits the joint just shown; in the
            // no-command branch it leaves the range unchanged.
            UpdateVelocityLimit();
            IsUpdating = false;
        }

        private void UpdateVelocityLimit()
        {
            var robotMaster = Kinematic.KinematicsManager.Instance.Robot;

            // Limits change only when a robot is present, a command exists and the joint indexes
            // an existing external axis; otherwise the box keeps its previous range.
            if (robotMaster != null && MyCommand != null && MyCommand.joint < robotMaster.KinematicInfo.ExternalAxes.Count)
            {
                var eaInfo = robotMaster.KinematicInfo.ExternalAxes[MyCommand.joint];
                double vmax = eaInfo.VelocityMax;
                // The range is symmetric around zero: a VelocityMax of 200 allows -200 to 200, so
                // either direction can be set.
                TbVelocity.Maximum = vmax;
                TbVelocity.Minimum = -vmax;
            }
        }

        public override string Caption
        {
            get
            {
                if (MyCommand == null)
                    return "";

                // Velocity and acceleration use the "0" format, so they show rounded to whole
                // numbers; for example 12.6 becomes "13".
                string c = App.LoadString("CommandCtrl_SetVelocity_Caption", MyCommand.joint.ToString(), MyCommand.velSetPoint.ToString("0"), MyCommand.accelerationPercent.ToString("0"));
                if (MyCommand.Description != "")
                {
                    c += " - " + MyCommand.Description;
                }
                return c;
            }
        }

        private void CbJoint_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.joint = CbJoint.SelectedIndex;
                // The limit is refreshed before the caption so the velocity box follows the newly
                // chosen axis.
                UpdateVelocityLimit();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void TbVelocity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                // A cleared box has no value, and the command then keeps its last velocity instead
                // of taking zero.
                if (TbVelocity.Value.HasValue)
                {
                    SignalBeginEdit();
                    // The double from the box is narrowed to float for storage in the command.
                    MyCommand.velSetPoint = (float)TbVelocity.Value.Value;
                    SignalCaptionChanged();
                    SignalEndEdit();
                }
            }
        }

        private void TbAcceleration_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand != null)
            {
                if (TbAcceleration.Value.HasValue)
                {
                    SignalBeginEdit();
                    // As with velocity, an empty acceleration box leaves the stored percentage
                    // unchanged.
                    MyCommand.accelerationPercent = (float)TbAcceleration.Value.Value;
                    SignalCaptionChanged();
                    SignalEndEdit();
                }
            }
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

        private void MyAbortCondition_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // The condition is stored as raw text; nothing here parses or checks it.
                MyCommand.abortCondition = MyAbortCondition.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
    }
}
