/*
 * Binds one CommandJoint to the panel's controls in both directions. UpdateLogic copies the
 * command's target axes, source mode, speed, acceleration, smoothing, abort condition and
 * description into the controls. Each control's change handler writes its value straight back into
 * the same command between SignalBeginEdit and SignalEndEdit, with SignalCaptionChanged in
 * between, and Caption is rebuilt from the command on every read. Joint slots 1 to 6 follow
 * KinematicInfo.RobotAxes and slots 7 to 9 follow KinematicInfo.ExternalAxes, always using axis
 * indices 6 to 8 for the external ones. TouchUpCommand replaces the target with the pose read from
 * Blackboard when the source is not a variable.
 */
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface;
using RobotControl.Programs;
using System;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaction logic for CommandCtrl_Joint.xaml
    /// </summary>
    public partial class CommandCtrl_Joint : CommandCtrl
    {
        /// <summary>
        /// The command being edited. It may be null; UpdateLogic then shows every field as n/a, and
        /// every change handler returns without doing anything.
        /// </summary>
        private CommandJoint MyCommand;

        public CommandJoint Command
        {
            get { return MyCommand; }
            set
            {
                // Setting the command rebinds the panel. UpdateLogic runs after the field changes,
                // so every control shows the new command or, for null, the disabled n/a state.
                MyCommand = value;
                UpdateLogic();
            }
        }

        public CommandCtrl_Joint(CommandJoint command, KinematicInfo kinematicInfo) : base(kinematicInfo)
        {
            // InitializeComponent has to come first because UpdateLogic writes to the named
            // controls it creates. Change events raised while the controls are built find
            // MyCommand still null and leave every command untouched.
            InitializeComponent();
            // The field is set directly rather than through Command, so UpdateLogic runs exactly
            // once here.
            MyCommand = command;
            UpdateLogic();
        }

        /// <summary>
        /// Exposes the same object as Command through the base type.
        /// </summary>
        public override Command GenericCommand { get { return Command; } }

        /// <summary>
        /// Touch-up is offered only for constant targets. Any coordSource other than the exact
        /// string "Variable", such as "Numerical", counts as constant, and TouchUpCommand checks
        /// the same condition again before reading the pose.
        /// </summary>
        public override bool CanTouchUp { get { return MyCommand != null && MyCommand.coordSource != "Variable"; } }

        public override void TouchUpCommand()
        {
            if (MyCommand.coordSource != "Variable")
            {
                // Get Pos from Blackboard 
                Blackboard.Instance.GetNameAndType(0, out string robotName, out string robotType, out string toolName);
                // The name and type returned for index 0 select which robot's pose GetPose reads.
                // The pose then becomes the command's new targetPos through the RobotState
                // constructor.
                Blackboard.Instance.GetPose(robotName, robotType, out RobotState pos); // gets the robot pose

                // Save
                Command.targetPos = new RobotState(pos);

                // Update display components
                if (KinematicInfo.RobotAxes.Count >= 1) { MyJoint1.Value = MyCommand.targetPos.axis[0]; }
                // Only the slots that UpdateLogic shows for this kinematic are refreshed; slot 1
                // is set on the line above. A changed value raises that control's ValueChanged,
                // whose handler writes it back into targetPos. Formats, limits and visibility stay
                // as they were, since UpdateLogic is not called.
                if (KinematicInfo.RobotAxes.Count >= 2) { MyJoint2.Value = MyCommand.targetPos.axis[1]; }
                if (KinematicInfo.RobotAxes.Count >= 3) { MyJoint3.Value = MyCommand.targetPos.axis[2]; }
                if (KinematicInfo.RobotAxes.Count >= 4) { MyJoint4.Value = MyCommand.targetPos.axis[3]; }
                if (KinematicInfo.RobotAxes.Count >= 5) { MyJoint5.Value = MyCommand.targetPos.axis[4]; }
                if (KinematicInfo.RobotAxes.Count >= 6) { MyJoint6.Value = MyCommand.targetPos.axis[5]; }
                // External axes come from fixed indices 6 to 8 whatever the robot axis count,
                // matching UpdateLogic and Caption.
                if (KinematicInfo.ExternalAxes.Count >= 1) { MyJoint7.Value = MyCommand.targetPos.axis[6]; }
                if (KinematicInfo.ExternalAxes.Count >= 2) { MyJoint8.Value = MyCommand.targetPos.axis[7]; }
                if (KinematicInfo.ExternalAxes.Count >= 3) { MyJoint9.Value = MyCommand.targetPos.axis[8]; }
            }
        }
        /// <summary>
        /// Copies the command into the controls, or shows the empty n/a state when there is no
        /// command. It is called from the constructor and from the Command setter.
        /// </summary>
        protected override void UpdateLogic()
        {
            // IsUpdating stays true across every control assignment below and is lowered only on
            // the last line. No branch returns early.
            IsUpdating = true;

            if (MyCommand == null)
            {
                // With no command, every joint slot is replaced by its n/a label, including the
                // slots the kinematic would otherwise show.
                MyJoint1.Visibility = System.Windows.Visibility.Hidden;
                MyUnits1.Visibility = System.Windows.Visibility.Hidden;
                MyJointNa1.Visibility = System.Windows.Visibility.Visible;
                MyJoint2.Visibility = System.Windows.Visibility.Hidden;
                MyUnits2.Visibility = System.Windows.Visibility.Hidden;
                MyJointNa2.Visibility = System.Windows.Visibility.Visible;
                MyJoint3.Visibility = System.Windows.Visibility.Hidden;
                MyUnits3.Visibility = System.Windows.Visibility.Hidden;
                MyJointNa3.Visibility = System.Windows.Visibility.Visible;
                MyJoint4.Visibility = System.Windows.Visibility.Hidden;
                MyUnits4.Visibility = System.Windows.Visibility.Hidden;
                MyJointNa4.Visibility = System.Windows.Visibility.Visible;
                MyJoint5.Visibility = System.Windows.Visibility.Hidden;
                MyUnits5.Visibility = System.Windows.Visibility.Hidden;
                MyJointNa5.Visibility = System.Windows.Visibility.Visible;
                MyJoint6.Visibility = System.Windows.Visibility.Hidden;
                MyUnits6.Visibility = System.Windows.Visibility.Hidden;
                MyJointNa6.Visibility = System.Windows.Visibility.Visible;
                MyJoint7.Visibility = System.Windows.Visibility.Hidden;
                MyUnits7.Visibility = System.Windows.Visibility.Hidden;
                MyJointNa7.Visibility = System.Windows.Visibility.Visible;
                MyJoint8.Visibility = System.Windows.Visibility.Hidden;
                MyUnits8.Visibility = System.Windows.Visibility.Hidden;
                MyJointNa8.Visibility = System.Windows.Visibility.Visible;
                MyJoint9.Visibility = System.Windows.Visibility.Hidden;
                MyUnits9.Visibility = System.Windows.Visibility.Hidden;
                MyJointNa9.Visibility = System.Windows.Visibility.Visible;

                // Both target panels are hidden, so neither the joint grid nor the variable box is
                // visible without a command.
                MyConstantGroupBox.Visibility = System.Windows.Visibility.Hidden;

                MyVariableTextBox.Text = UnitsProvider.Instance.NA;
                MyVariableGroupBox.Visibility = System.Windows.Visibility.Hidden;

                MySourceComboBox.SelectedIndex = 0;
                MySourceGroupBox.IsEnabled = false;

                // The parameter fields are disabled but filled with the Blackboard defaults
                // instead of being blanked. No command receives these values, because the handlers
                // return while MyCommand is null.
                MyParamsGroupBox.IsEnabled = false;
                MyAcceleration.Value = Blackboard.Instance.DefaultAcceleration;
                MyVelocity.Value = Blackboard.Instance.DefaultVelPercent;
                MySmoothing.Value = Blackboard.Instance.DefaultSmoothing;

                MyDescriptionGroupBox.IsEnabled = false;
                MyDescription.Text = UnitsProvider.Instance.NA;

                // The abort condition is left empty, while the variable and description boxes show
                // the NA placeholder text.
                MyAbortConditionGroupBox.IsEnabled = false;
                MyAbortCondition.Text = "";

            }
            else
            {
                // The abort condition box is enabled and filled first. The joint slots follow,
                // each shown only when the kinematic has that many axes.
                MyAbortConditionGroupBox.IsEnabled = true;
                MyAbortCondition.Text = MyCommand.abortCondition;

                // Slot k (k = 1 to 6) is shown when RobotAxes.Count >= k and then gets its value,
                // units, display format, step and limits for axis index k-1. Example: with 4 robot
                // axes, slots 1 to 4 are filled from axis[0] to axis[3], and slots 5 and 6 show
                // n/a.
                if (KinematicInfo.RobotAxes.Count >= 1)
                {
                    MyJoint1.Visibility = System.Windows.Visibility.Visible;
                    MyUnits1.Visibility = System.Windows.Visibility.Visible;
                    MyJointNa1.Visibility = System.Windows.Visibility.Hidden;

                    MyJoint1.Value = MyCommand.targetPos.axis[0];
                    MyUnits1.Text = UnitsProvider.Instance.JointUnits(0);
                    MyJoint1.FormatString = UnitsProvider.Instance.JointFormatString(0);
                    // Increment, Maximum and Minimum come from the base helpers JointIncrement,
                    // JointMax and JointMin for the same index as the value.
                    MyJoint1.Increment = JointIncrement(0);
                    MyJoint1.Maximum = JointMax(0);
                    MyJoint1.Minimum = JointMin(0);
                }
                else
                {
                    MyJoint1.Visibility = System.Windows.Visibility.Hidden;
                    MyUnits1.Visibility = System.Windows.Visibility.Hidden;
                    MyJointNa1.Visibility = System.Windows.Visibility.Visible;
                }

                if (KinematicInfo.RobotAxes.Count >= 2)
                {
                    MyJoint2.Visibility = System.Windows.Visibility.Visible;
                    MyUnits2.Visibility = System.Windows.Visibility.Visible;
                    MyJointNa2.Visibility = System.Windows.Visibility.Hidden;

                    MyJoint2.Value = MyCommand.targetPos.axis[1];
                    MyUnits2.Text = UnitsProvider.Instance.JointUnits(1);
                    MyJoint2.FormatString = UnitsProvider.Instance.JointFormatString(1);
                    MyJoint2.Increment = JointIncrement(1);
                    MyJoint2.Maximum = JointMax(1);
                    MyJoint2.Minimum = JointMin(1);
                }
                else
                {
                    MyJoint2.Visibility = System.Windows.Visibility.Hidden;
                    MyUnits2.Visibility = System.Windows.Visibility.Hidden;
                    MyJointNa2.Visibility = System.Windows.Visibility.Visible;
                }

                if (KinematicInfo.RobotAxes.Count >= 3)
                {
                    MyJoint3.Visibility = System.Windows.Visibility.Visible;
                    MyUnits3.Visibility = System.Windows.Visibility.Visible;
                    MyJointNa3.Visibility = System.Windows.Visibility.Hidden;

                    MyJoint3.Value = MyCommand.targetPos.axis[2];
                    MyUnits3.Text = UnitsProvider.Instance.JointUnits(2);
                    MyJoint3.FormatString = UnitsProvider.Instance.JointFormatString(2);
                    MyJoint3.Increment = JointIncrement(2);
                    MyJoint3.Maximum = JointMax(2);
                    MyJoint3.Minimum = JointMin(2);
                }
                else
                {
                    MyJoint3.Visibility = System.Windows.Visibility.Hidden;
                    MyUnits3.Visibility = System.Windows.Visibility.Hidden;
                    MyJointNa3.Visibility = System.Windows.Visibility.Visible;
                }

                if (KinematicInfo.RobotAxes.Count >= 4)
                {
                    MyJoint4.Visibility = System.Windows.Visibility.Visible;
                    MyUnits4.Visibility = System.Windows.Visibility.Visible;
                    MyJointNa4.Visibility = System.Windows.Visibility.Hidden;

                    MyJoint4.Value = MyCommand.targetPos.axis[3];
                    MyUnits4.Text = UnitsProvider.Instance.JointUnits(3);
                    MyJoint4.FormatString = UnitsProvider.Instance.JointFormatString(3);
                    MyJoint4.Increment = JointIncrement(3);
                    MyJoint4.Maximum = JointMax(3);
                    MyJoint4.Minimum = JointMin(3);
                }
                else
                {
                    MyJoint4.Visibility = System.Windows.Visibility.Hidden;
                    MyUnits4.Visibility = System.Windows.Visibility.Hidden;
                    MyJointNa4.Visibility = System.Windows.Visibility.Visible;
                }

                if (KinematicInfo.RobotAxes.Count >= 5)
                {
                    MyJoint5.Visibility = System.Windows.Visibility.Visible;
                    MyUnits5.Visibility = System.Windows.Visibility.Visible;
                    MyJointNa5.Visibility = System.Windows.Visibility.Hidden;

                    MyJoint5.Value = MyCommand.targetPos.axis[4];
                    MyUnits5.Text = UnitsProvider.Instance.JointUnits(4);
                    MyJoint5.FormatString = UnitsProvider.Instance.JointFormatString(4);
                    MyJoint5.Increment = JointIncrement(4);
                    MyJoint5.Maximum = JointMax(4);
                    MyJoint5.Minimum = JointMin(4);
                }
                else
                {
                    MyJoint5.Visibility = System.Windows.Visibility.Hidden;
                    MyUnits5.Visibility = System.Windows.Visibility.Hidden;
                    MyJointNa5.Visibility = System.Windows.Visibility.Visible;
                }

                if (KinematicInfo.RobotAxes.Count >= 6)
                {
                    MyJoint6.Visibility = System.Windows.Visibility.Visible;
                    MyUnits6.Visibility = System.Windows.Visibility.Visible;
                    MyJointNa6.Visibility = System.Windows.Visibility.Hidden;

                    MyJoint6.Value = MyCommand.targetPos.axis[5];
                    MyUnits6.Text = UnitsProvider.Instance.JointUnits(5);
                    MyJoint6.FormatString = UnitsProvider.Instance.JointFormatString(5);
                    MyJoint6.Increment = JointIncrement(5);
                    MyJoint6.Maximum = JointMax(5);
                    MyJoint6.Minimum = JointMin(5);
                }
                else
                {
                    MyJoint6.Visibility = System.Windows.Visibility.Hidden;
                    MyUnits6.Visibility = System.Windows.Visibility.Hidden;
                    MyJointNa6.Visibility = System.Windows.Visibility.Visible;
                }

                // Slots 7 to 9 follow ExternalAxes.Count instead and read axis indices 6 to 8.
                // Example: a 4-axis robot with one external axis shows slots 1 to 4 and 7, and
                // axis[4] and axis[5] are never displayed.
                if (KinematicInfo.ExternalAxes.Count >= 1)
                {
                    MyJoint7.Visibility = System.Windows.Visibility.Visible;
                    MyUnits7.Visibility = System.Windows.Visibility.Visible;
                    MyJointNa7.Visibility = System.Windows.Visibility.Hidden;

                    MyJoint7.Value = MyCommand.targetPos.axis[6];
                    MyUnits7.Text = UnitsProvider.Instance.JointUnits(6);
                    MyJoint7.FormatString = UnitsProvider.Instance.JointFormatString(6);
                    MyJoint7.Increment = JointIncrement(6);
                    MyJoint7.Maximum = JointMax(6);
                    MyJoint7.Minimum = JointMin(6);
                }
                else
                {
                    MyJoint7.Visibility = System.Windows.Visibility.Hidden;
                    MyUnits7.Visibility = System.Windows.Visibility.Hidden;
                    MyJointNa7.Visibility = System.Windows.Visibility.Visible;
                }


                if (KinematicInfo.ExternalAxes.Count >= 2)
                {
                    MyJoint8.Visibility = System.Windows.Visibility.Visible;
                    MyUnits8.Visibility = System.Windows.Visibility.Visible;
                    MyJointNa8.Visibility = System.Windows.Visibility.Hidden;

                    MyJoint8.Value = MyCommand.targetPos.axis[7];
                    MyUnits8.Text = UnitsProvider.Instance.JointUnits(7);
                    MyJoint8.FormatString = UnitsProvider.Instance.JointFormatString(7);
                    MyJoint8.Increment = JointIncrement(7);
                    MyJoint8.Maximum = JointMax(7);
                    MyJoint8.Minimum = JointMin(7);
                }
                else
                {
                    MyJoint8.Visibility = System.Windows.Visibility.Hidden;
                    MyUnits8.Visibility = System.Windows.Visibility.Hidden;
                    MyJointNa8.Visibility = System.Windows.Visibility.Visible;
                }

                if (KinematicInfo.ExternalAxes.Count >= 3)
                {
                    MyJoint9.Visibility = System.Windows.Visibility.Visible;
                    MyUnits9.Visibility = System.Windows.Visibility.Visible;
                    MyJointNa9.Visibility = System.Windows.Visibility.Hidden;

                    MyJoint9.Value = MyCommand.targetPos.axis[8];
                    MyUnits9.Text = UnitsProvider.Instance.JointUnits(8);
                    MyJoint9.FormatString = UnitsProvider.Instance.JointFormatString(8);
                    MyJoint9.Increment = JointIncrement(8);
                    MyJoint9.Maximum = JointMax(8);
                    MyJoint9.Minimum = JointMin(8);
                }
                else
                {
                    MyJoint9.Visibility = System.Windows.Visibility.Hidden;
                    MyUnits9.Visibility = System.Windows.Visibility.Hidden;
                    MyJointNa9.Visibility = System.Windows.Visibility.Visible;
                }

                MySourceGroupBox.IsEnabled = true;
                // Only the exact string "Variable" selects variable mode (combo index 0). Every
                // other value shows the joint grid and selects index 1.
                if (MyCommand.coordSource == "Variable")
                {
                    MyConstantGroupBox.Visibility = System.Windows.Visibility.Hidden;
                    MyVariableGroupBox.Visibility = System.Windows.Visibility.Visible;
                    MySourceComboBox.SelectedIndex = 0;
                }
                else
                {
                    MyConstantGroupBox.Visibility = System.Windows.Visibility.Visible;
                    MyVariableGroupBox.Visibility = System.Windows.Visibility.Hidden;
                    MySourceComboBox.SelectedIndex = 1;
                }

                // The variable name is loaded in both modes, so switching the combo to Variable
                // later shows the stored name.
                MyVariableTextBox.Text = MyCommand.varName;

                MyParamsGroupBox.IsEnabled = true;
                // Acceleration and smoothing are rounded to whole numbers for display. The velocity
                // keeps its fractional part, since MyVelocity is a DoubleUpDown.
                MyAcceleration.Value = (int)Math.Round(MyCommand.accelerationPercent);
                MyVelocity.Value = MyCommand.velPercent;
                MySmoothing.Value = (int)Math.Round(MyCommand.smoothness);

                MyDescriptionGroupBox.IsEnabled = true;
                MyDescription.Text = MyCommand.Description;
            }

            // Lowered only after every control has been written.
            IsUpdating = false;
        }

        /// <summary>
        /// Built anew on every read from the current command, so it always reflects the latest
        /// edits. It is empty when there is no command.
        /// </summary>
        public override string Caption
        {
            get
            {
                if (MyCommand == null)
                {
                    return "";
                }

                string result;
                // Variable mode passes the variable name and the three parameters to the localized
                // format. Each parameter is formatted with "0", so a velPercent of 37.6 appears as
                // 38.
                if (MyCommand.coordSource == "Variable")
                {
                    result = App.LoadString("CommandCtrl_Joint_Caption_Variable",
                        MyCommand.varName,
                        MyCommand.velPercent.ToString("0"),
                        MyCommand.accelerationPercent.ToString("0"),
                        MyCommand.smoothness.ToString("0"));
                }
                else
                {
                    string s = "";
                    // Builds the axis list with one entry per axis, each ending in ", ". Example:
                    // two robot axes with values 10 and 20, and a format that yields plain
                    // numbers, give "A1=10, A2=20, ", trailing separator included.
                    for (int i = 0; i < KinematicInfo.RobotAxes.Count; i++)
                    {
                        s += string.Format("A{0}={1}, ", i + 1,
                            string.Format(UnitsProvider.Instance.JointFormat(i), MyCommand.targetPos.axis[i]));
                    }
                    for (int i = 0; i < KinematicInfo.ExternalAxes.Count; i++)
                    {
                        // External axes are numbered E1, E2 and so on, but each is read from axis
                        // index 6 + i and formatted with JointFormat(6 + i), the same fixed slots
                        // UpdateLogic uses.
                        s += string.Format("E{0}={1}, ", i + 1,
                            string.Format(UnitsProvider.Instance.JointFormat(6 + i), MyCommand.targetPos.axis[6 + i]));
                    }

                    result = App.LoadString("CommandCtrl_Joint_Caption_Constant", s,
                        MyCommand.velPercent.ToString("0"),
                        MyCommand.accelerationPercent.ToString("0"),
                        MyCommand.smoothness.ToString("0"));
                }
                // A non-empty description is appended after " - ". An empty one leaves the caption
                // exactly as the localized format produced it.
                if (MyCommand.Description != "")
                {
                    result += " - " + MyCommand.Description;
                }
                return result;
            }
        }

        /// <summary>
        /// Switching the combo swaps which target panel is visible and stores the mode. Index 0
        /// writes "Variable" and any other index writes "Numerical". With no command, nothing
        /// happens.
        /// </summary>
        private void MySourceComboBox_SelectedIndexChanged(object sender, System.EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                if (MySourceComboBox.SelectedIndex == 0)
                {
                    MyConstantGroupBox.Visibility = System.Windows.Visibility.Hidden;
                    MyVariableGroupBox.Visibility = System.Windows.Visibility.Visible;
                    MyCommand.coordSource = "Variable";
                }
                else
                {
                    MyConstantGroupBox.Visibility = System.Windows.Visibility.Visible;
                    MyVariableGroupBox.Visibility = System.Windows.Visibility.Hidden;
                    MyCommand.coordSource = "Numerical";
                }
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Every text change stores the whole current text as varName, so the caption follows the
        /// typed name as it is entered.
        /// </summary>
        private void MyVariableTextBox_TextChanged(object sender, System.EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.varName = MyVariableTextBox.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// All joint handlers follow one pattern: write the control's value to the matching
        /// targetPos.axis index, between SignalBeginEdit and SignalEndEdit, with
        /// SignalCaptionChanged in between. A cleared box has a null Value, which GetValueOrDefault
        /// stores as 0.
        /// </summary>
        private void MyJoint1_ValueChanged(object sender, System.EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.axis[0] = MyJoint1.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyJoint2_ValueChanged(object sender, System.EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.axis[1] = MyJoint2.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyJoint3_ValueChanged(object sender, System.EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.axis[2] = MyJoint3.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyJoint4_ValueChanged(object sender, System.EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.axis[3] = MyJoint4.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyJoint5_ValueChanged(object sender, System.EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.axis[4] = MyJoint5.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyJoint6_ValueChanged(object sender, System.EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.axis[5] = MyJoint6.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Slot 7 is the first external axis and writes index 6 regardless of the robot axis count,
        /// the same fixed offset UpdateLogic and Caption use.
        /// </summary>
        private void MyJoint7_ValueChanged(object sender, System.EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.axis[6] = MyJoint7.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyJoint8_ValueChanged(object sender, System.EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.axis[7] = MyJoint8.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyJoint9_ValueChanged(object sender, System.EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.axis[8] = MyJoint9.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// The velocity is stored with its fractional part here, and UpdateLogic displays it
        /// unrounded.
        /// </summary>
        private void MyVelocity_ValueChanged(object sender, System.EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.velPercent = MyVelocity.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// MyAcceleration is an IntegerUpDown, so only whole numbers reach accelerationPercent from
        /// this control, and a cleared box stores 0.
        /// </summary>
        private void MyAcceleration_ValueChanged(object sender, System.EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.accelerationPercent = MyAcceleration.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Like acceleration, smoothness receives whole numbers only from its IntegerUpDown, and a
        /// cleared box stores 0.
        /// </summary>
        private void MySmoothing_ValueChanged(object sender, System.EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.smoothness = MySmoothing.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// The description changes the caption's " - " suffix, so the caption signal matters here
        /// as well.
        /// </summary>
        private void MyDescription_TextChanged(object sender, System.EventArgs e)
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
        /// The abort condition is stored as typed. It does not appear in Caption, yet it goes
        /// through the same signal sequence as every other field.
        /// </summary>
        private void MyAbortCondition_TextChanged(object sender, System.EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.abortCondition = MyAbortCondition.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
    }
}
