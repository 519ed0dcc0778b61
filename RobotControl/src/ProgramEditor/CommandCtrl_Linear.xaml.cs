/*
 * Edits one straight-line motion command in place. UpdateLogic copies the command's target,
 * parameters, source, frame and texts into the controls, and each control's change handler writes
 * its value straight back into the same command between SignalBeginEdit and SignalEndEdit, then
 * signals a caption change. Caption rebuilds the one-line summary from the command every time it
 * is read. TouchUpCommand replaces the target with the current control pose, expressed in the
 * active user frame or BASE, and then refreshes the coordinate fields. A null command leaves the
 * panel disabled with default values, and the E1 to E3 fields appear only for as many external
 * axes as KinematicInfo reports, up to three.
 */
using RobotControl.DataTypes;
using RobotControl.Programs;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using RobotControl.Kinematic;
using RobotControl.Hardware;
using RobotControl.PkgUserInterface;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaction logic for CommandCtrl_Linear.xaml
    /// </summary>
    public partial class CommandCtrl_Linear : CommandCtrl
    {
        // The Target Destination of a Linear Cartesian Motion Command
        CommandLinear MyCommand;
        /// <summary>
        /// Assigning a command, or null, reruns UpdateLogic so every control is reloaded from it;
        /// later edits then go directly into that same object.
        /// </summary>
        public CommandLinear Command
        {
            get { return MyCommand; }
            set
            {
                MyCommand = value;
                UpdateLogic();
            }
        }

        /// <summary>
        /// The base constructor receives kinematicInfo, whose external axis count and cartesian
        /// velocity limit UpdateLogic reads. InitializeComponent must run before UpdateLogic,
        /// because UpdateLogic sets the named controls declared in the XAML.
        /// </summary>
        public CommandCtrl_Linear(CommandLinear command, KinematicInfo kinematicInfo) : base(kinematicInfo)
        {
            InitializeComponent();

            MyCommand = command;
            UpdateLogic();
        }

        /// <summary>
        /// Returns the same object as Command, for callers that work through the CommandCtrl base
        /// type.
        /// </summary>
        public override Command GenericCommand
        {
            get { return Command; }
        }

        /// <summary>
        /// Returns false with no command or when coordSource is exactly Variable; any other string,
        /// including Numerical, allows touch-up.
        /// </summary>
        public override bool CanTouchUp
        {
            get
            {
                return MyCommand != null && MyCommand.coordSource != "Variable";
            }
        }

        /// <summary>Update/change the command with the current robot control coordinates. An Exception is thrown in case of error(s).
        /// <para></para>
        /// The command MUST NOT be changed/updated before calling this function. Otherwise undefined results.
        /// <para></para>
        /// </summary>
        public override void TouchUpCommand()
        {
            // With no robot loaded the method throws before anything is assigned, so the command
            // is left unchanged in that case.
            RobotMaster master = KinematicsManager.Instance.Robot;
            if (master == null) throw new Exception(App.LoadString("NoRobotLoaded"));

            // Touchup is currently relative to the Active User Frame (which can be BASE)
            Command.frameOfReference = master.CYVIREL.ActiveUserFrame;

            // The frame was assigned above, before this check, so a variable-sourced command still
            // takes the active frame name while its target stays as it was.
            if (MyCommand.coordSource != "Variable")
            {
                // Get current control pose
                string control_type;
                string control_name;
                string control_units;
                // Reads the name, type and units for index 0 from the blackboard, then fetches the
                // pose for that name and type; the units are not used.
                Blackboard.Instance.GetNameAndType(0, out control_name, out control_type, out control_units);
                RobotState control_pos;
                Blackboard.Instance.GetPose(control_name, control_type, out control_pos);
                Matrix44 control_mat = control_pos.mat;

                // Convert to user frame
                IReadOnlyDictionary<string, UserFrame> user_frames = master.CYVIREL.GetUserFrames();
                string user_frame_name = master.CYVIREL.ActiveUserFrame;
                // An active frame name that is not among the user frames goes to the else branch,
                // which keeps the pose as read and labels it with the base frame constant.
                if (user_frames.ContainsKey(user_frame_name))
                {
                    // Custom User Frame
                    UserFrame user_frame = user_frames[user_frame_name];
                    Vector3 user_pos;
                    Vector3 user_ori;
                    // Converts the control matrix into a position and an A/B/C orientation in
                    // degrees relative to the user frame. Both are written into the existing
                    // targetPos matrix, so its external axis values are kept as before.
                    user_frame.GetUserPose(control_mat, out user_pos, out user_ori);

                    Command.targetPos.mat.SetRotationABCDeg(user_ori);
                    Command.targetPos.mat.SetTranslation(user_pos);
                    // UpdateABC runs after both matrix writes and before the fields below read
                    // targetPos.A, B and C.
                    Command.targetPos.UpdateABC();
                    Command.frameOfReference = user_frame_name;
                }
                else
                {
                    // BASE Frame 
                    Command.targetPos = new RobotState(control_pos);
                    // Unlike the user-frame branch, the assignment above replaced the whole target
                    // state, external axis values included.
                    Command.frameOfReference = LorviRel.BaseFrame;
                }

                // update user interface
                MyCoordX.Value = MyCommand.targetPos.mat[0, 3];
                // Each of these assignments raises that control's ValueChanged handler, which
                // writes the value back into the command (X, Y and Z cast to float) and signals a
                // caption change; IsUpdating is not set in this method.
                MyCoordY.Value = MyCommand.targetPos.mat[1, 3];
                MyCoordZ.Value = MyCommand.targetPos.mat[2, 3];
                MyCoordA.Value = MyCommand.targetPos.A;
                MyCoordB.Value = MyCommand.targetPos.B;
                MyCoordC.Value = MyCommand.targetPos.C;

                // E1 to E3 map to axis indexes 6, 7 and 8 and are filled only when KinematicInfo
                // reports at least one, two or three external axes.
                if (KinematicInfo.ExternalAxes.Count >= 1)
                {
                    MyJoint7.Value = MyCommand.targetPos.axis[6];
                }
                if (KinematicInfo.ExternalAxes.Count >= 2)
                {
                    MyJoint8.Value = MyCommand.targetPos.axis[7];
                }
                if (KinematicInfo.ExternalAxes.Count >= 3)
                {
                    MyJoint9.Value = MyCommand.targetPos.axis[8];
                }

                // Shows the frame now stored in the command; if a frame event fires later,
                // CopyDestinationToCommand finds the text equal and records no further edit.
                MyFrame.Text = Command.frameOfReference;
            }
        }

        /// <summary>
        /// Reloads every control from MyCommand. IsUpdating is raised for the whole refresh because
        /// many assignments below raise the controls' change handlers, and it is cleared only after
        /// the velocity limits at the end.
        /// </summary>
        protected override void UpdateLogic()
        {
            IsUpdating = true;

            // Cleared on every call and refilled below only with a connected robot, so repeated
            // refreshes never accumulate duplicate frame names.
            MyFrame.Items.Clear();

            // With no command, every group is disabled and shows placeholders or blackboard
            // defaults; all change handlers return early on a null command, so none of these
            // values is stored anywhere.
            if (MyCommand == null)
            {
                // Hide axis views
                MyJoint7.Visibility = Visibility.Hidden;
                MyUnits7.Visibility = Visibility.Hidden;
                MyJointNa7.Visibility = Visibility.Visible;

                MyJoint8.Visibility = Visibility.Hidden;
                MyUnits8.Visibility = Visibility.Hidden;
                MyJointNa8.Visibility = Visibility.Visible;

                MyJoint9.Visibility = Visibility.Hidden;
                MyUnits9.Visibility = Visibility.Hidden;
                MyJointNa9.Visibility = Visibility.Visible;

                // Source
                MyConstantGroupBox.Visibility = Visibility.Hidden;
                MyVariableTextBox.Text = UnitsProvider.Instance.NA;
                MyVariableGroupBox.Visibility = Visibility.Hidden;
                MySourceComboBox.SelectedIndex = 0;
                MySourceGroupBox.IsEnabled = false;

                // Params
                MyParamsGroupBox.IsEnabled = false;
                MyAcceleration.Value = Blackboard.Instance.DefaultAcceleration;
                MyVelocity.Value = Blackboard.Instance.DefaultVelMms;
                MySmoothing.Value = Blackboard.Instance.DefaultSmoothing;

                // Desc
                MyDescriptionGroupBox.IsEnabled = false;
                MyDescription.Text = UnitsProvider.Instance.NA;

                // AbortCondition
                MyAbortConditionGroupBox.IsEnabled = false;
                MyAbortCondition.Text = "";

                // Target frame
                MyFrame.Text = "";
                MyFrame.IsEnabled = false;
            }
            else
            {
                // AbortCondition
                MyAbortConditionGroupBox.IsEnabled = true;
                MyAbortCondition.Text = MyCommand.abortCondition;

                // Translation comes from the matrix's last column, rows 0 to 2; orientation comes
                // from the stored A, B and C values.
                MyCoordX.Value = MyCommand.targetPos.mat[0, 3];
                MyCoordY.Value = MyCommand.targetPos.mat[1, 3];
                MyCoordZ.Value = MyCommand.targetPos.mat[2, 3];
                MyCoordA.Value = MyCommand.targetPos.A;
                MyCoordB.Value = MyCommand.targetPos.B;
                MyCoordC.Value = MyCommand.targetPos.C;

                // Prevent exception
                MyCoordX.Maximum = double.PositiveInfinity;
                MyCoordY.Maximum = double.PositiveInfinity;
                MyCoordZ.Maximum = double.PositiveInfinity;
                MyCoordA.Maximum = double.PositiveInfinity;
                MyCoordB.Maximum = double.PositiveInfinity;
                MyCoordC.Maximum = double.PositiveInfinity;

                MyCoordX.Minimum = double.NegativeInfinity;
                MyCoordY.Minimum = double.NegativeInfinity;
                MyCoordZ.Minimum = double.NegativeInfinity;
                MyCoordA.Minimum = double.NegativeInfinity;
                MyCoordB.Minimum = double.NegativeInfinity;
                MyCoordC.Minimum = double.NegativeInfinity;

                // For example, with one external axis E1 shows axis[6], while E2 and E3 hide their
                // fields and show n/a instead.
                if (KinematicInfo.ExternalAxes.Count >= 1)
                {
                    MyJoint7.Visibility = Visibility.Visible;
                    MyUnits7.Visibility = Visibility.Visible;
                    MyJointNa7.Visibility = Visibility.Hidden;

                    MyJoint7.Value = MyCommand.targetPos.axis[6];
                    // Units, display format and step size are looked up by axis index, so each
                    // external axis field gets its own.
                    MyUnits7.Text = UnitsProvider.Instance.JointUnits(6);
                    MyJoint7.FormatString = UnitsProvider.Instance.JointFormatString(6);
                    MyJoint7.Increment = JointIncrement(6);

                    // Prevent exception
                    MyJoint7.Maximum = double.PositiveInfinity;
                    MyJoint7.Minimum = double.NegativeInfinity;
                }
                else
                {
                    MyJoint7.Visibility = Visibility.Hidden;
                    MyUnits7.Visibility = Visibility.Hidden;
                    MyJointNa7.Visibility = Visibility.Visible;
                }

                if (KinematicInfo.ExternalAxes.Count >= 2)
                {
                    MyJoint8.Visibility = Visibility.Visible;
                    MyUnits8.Visibility = Visibility.Visible;
                    MyJointNa8.Visibility = Visibility.Hidden;

                    MyJoint8.Value = MyCommand.targetPos.axis[7];
                    MyUnits8.Text = UnitsProvider.Instance.JointUnits(7);
                    MyJoint8.FormatString = UnitsProvider.Instance.JointFormatString(7);
                    MyJoint8.Increment = JointIncrement(7);

                    // Prevent exception
                    MyJoint8.Maximum = double.PositiveInfinity;
                    MyJoint8.Minimum = double.NegativeInfinity;
                }
                else
                {
                    MyJoint8.Visibility = Visibility.Hidden;
                    MyUnits8.Visibility = Visibility.Hidden;
                    MyJointNa8.Visibility = Visibility.Visible;
                }

                if (KinematicInfo.ExternalAxes.Count >= 3)
                {
                    MyJoint9.Visibility = Visibility.Visible;
                    MyUnits9.Visibility = Visibility.Visible;
                    MyJointNa9.Visibility = Visibility.Hidden;

                    MyJoint9.Value = MyCommand.targetPos.axis[8];
                    MyUnits9.Text = UnitsProvider.Instance.JointUnits(8);
                    MyJoint9.FormatString = UnitsProvider.Instance.JointFormatString(8);
                    MyJoint9.Increment = JointIncrement(8);

                    // Prevent exception
                    MyJoint9.Maximum = double.PositiveInfinity;
                    MyJoint9.Minimum = double.NegativeInfinity;
                }
                else
                {
                    MyJoint9.Visibility = Visibility.Hidden;
                    MyUnits9.Visibility = Visibility.Hidden;
                    MyJointNa9.Visibility = Visibility.Visible;
                }

                // Source
                MySourceGroupBox.IsEnabled = true;
                // Any coordSource other than the exact string Variable is shown as Numerical, the
                // same rule CanTouchUp and Caption apply.
                if (MyCommand.coordSource == "Variable")
                {
                    MyConstantGroupBox.Visibility = Visibility.Hidden;
                    MyVariableGroupBox.Visibility = Visibility.Visible;
                    MySourceComboBox.SelectedIndex = 0; // The string "Variable"
                }
                else
                {
                    MyConstantGroupBox.Visibility = Visibility.Visible;
                    MyVariableGroupBox.Visibility = Visibility.Hidden;
                    MySourceComboBox.SelectedIndex = 1; // The string "Numerical"
                }
                // The variable name is loaded in both cases, so switching the source later still
                // shows the stored name.
                MyVariableTextBox.Text = MyCommand.varName;

                // Params
                MyParamsGroupBox.IsEnabled = true;
                // The integer controls receive the stored percentages rounded with Math.Round; for
                // example an acceleration of 37.6 is shown as 38.
                MyAcceleration.Value = (int) Math.Round(MyCommand.accelerationPercent);
                MyVelocity.Value= MyCommand.velMms;
                MySmoothing.Value = (int)Math.Round(MyCommand.smoothness);

                // Desc
                MyDescriptionGroupBox.IsEnabled = true;
                MyDescription.Text = MyCommand.Description;

                // Get user frames
                RobotMaster master = KinematicsManager.Instance.Robot;
                // Frame choices are listed only with a loaded and connected robot: the user frames
                // first, then the base and tool frame constants. Without a connection the list
                // stays empty, but the editable box still shows the stored frame name as text.
                if (master != null && master.CYVIREL.IsConnected)
                {
                    IReadOnlyDictionary<string, UserFrame> user_frames = master.CYVIREL.GetUserFrames();
                    foreach (string str in user_frames.Keys)
                    {
                        MyFrame.Items.Add(str);
                    }
                    MyFrame.Items.Add(LorviRel.BaseFrame);
                    MyFrame.Items.Add(LorviRel.ToolFrame);
                }

                // Update target frame after new items added
                MyFrame.Text = MyCommand.frameOfReference;
                MyFrame.IsEnabled = true;
            }

            // Finally prevent exception
            MyVelocity.Maximum = KinematicInfo.VelocityMaxCart;
            // Velocity limits apply in both branches and are set after the value, ranging from 0
            // up to the cartesian maximum from KinematicInfo.
            MyVelocity.Minimum = 0;

            IsUpdating = false;
        }

        /// <summary>
        /// Built fresh on each read and empty for a null command. Velocity uses F0 and acceleration
        /// and smoothing use format 0, so 249.6, 37.6 and 10.2 appear as 250, 38 and 10.
        /// </summary>
        public override string Caption
        {
            get
            {
                if (MyCommand == null) return "";

                string s = "";
                if (MyCommand.coordSource == "Variable")
                {
                    s = App.LoadString("CommandCtrl_Linear_Caption_Variable", MyCommand.varName,
                        string.Format("{0:F0}", MyCommand.velMms), MyCommand.accelerationPercent.ToString("0"), MyCommand.smoothness.ToString("0"));
                }
                else
                {
                    // X, Y and Z are shown to whole millimetres and A, B, C to one decimal, every
                    // entry followed by a comma and space, the last one included; for example
                    // X=100.4 and A=12.34 give X=100 mm and A=12.3°.
                    string coord_string = "";
                    coord_string += "X=" + string.Format("{0:F0} mm", MyCommand.targetPos.mat[0, 3]) + ", ";
                    coord_string += "Y=" + string.Format("{0:F0} mm", MyCommand.targetPos.mat[1, 3]) + ", ";
                    coord_string += "Z=" + string.Format("{0:F0} mm", MyCommand.targetPos.mat[2, 3]) + ", ";
                    coord_string += "A=" + string.Format("{0:F1}°", MyCommand.targetPos.A) + ", ";
                    coord_string += "B=" + string.Format("{0:F1}°", MyCommand.targetPos.B) + ", ";
                    coord_string += "C=" + string.Format("{0:F1}°", MyCommand.targetPos.C) + ", ";
                    if (KinematicInfo.ExternalAxes.Count >= 1)
                    {
                        // External axis values use the per-axis format from UnitsProvider and are
                        // added only for axes that exist.
                        coord_string += "E1=" + string.Format(UnitsProvider.Instance.JointFormat(6), MyCommand.targetPos.axis[6]) + ", ";
                    }
                    if (KinematicInfo.ExternalAxes.Count >= 2)
                    {
                        coord_string += "E2=" + string.Format(UnitsProvider.Instance.JointFormat(7), MyCommand.targetPos.axis[7]) + ", ";
                    }
                    if (KinematicInfo.ExternalAxes.Count >= 3)
                    {
                        coord_string += "E3=" + string.Format(UnitsProvider.Instance.JointFormat(8), MyCommand.targetPos.axis[8]) + ", ";
                    }

                    s = App.LoadString("CommandCtrl_Linear_Caption_Constant", coord_string,
                       string.Format("{0:F0}", MyCommand.velMms), MyCommand.accelerationPercent.ToString("0"), MyCommand.smoothness.ToString("0"));
                }

                // A non-empty description is appended after a dash, so a description of pick part
                // ends the caption with - pick part.
                if (MyCommand.Description != "")
                {
                    s += " - " + MyCommand.Description;
                }

                return s;
            }
        }

        /// <summary>
        /// Index 0 is the first XAML item, Variable; any other index, including no selection,
        /// stores Numerical. The target group boxes are swapped to match before the caption is
        /// refreshed.
        /// </summary>
        private void MySourceComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                if (MySourceComboBox.SelectedIndex == 0)
                {
                    MyConstantGroupBox.Visibility = Visibility.Hidden;
                    MyVariableGroupBox.Visibility = Visibility.Visible;
                    MyCommand.coordSource = "Variable";
                }
                else
                {
                    MyConstantGroupBox.Visibility = Visibility.Visible;
                    MyVariableGroupBox.Visibility = Visibility.Hidden;
                    MyCommand.coordSource = "Numerical";
                }
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// TextChanged fires on every keystroke, so each character typed forms its own begin/end
        /// edit pair and caption update.
        /// </summary>
        private void MyVariableTextBox_TextChanged(object sender, EventArgs e)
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
        /// Clearing the field leaves Value null, which GetValueOrDefault turns into 0, so the X
        /// translation becomes 0 mm; the double is cast to float before it is stored in the matrix.
        /// </summary>
        private void MyCoordX_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.mat[0, 3] = (float) MyCoordX.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void MyCoordY_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.mat[1, 3] = (float)MyCoordY.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void MyCoordZ_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.mat[2, 3] = (float)MyCoordZ.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        /// <summary>
        /// Orientation edits go to targetPos.A, B and C rather than into the matrix that the X, Y
        /// and Z handlers write.
        /// </summary>
        private void MyCoordA_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.A = MyCoordA.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void MyCoordB_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.B = MyCoordB.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void MyCoordC_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.C = MyCoordC.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// External axis values are stored without a float cast; a cleared field stores 0.
        /// </summary>
        private void MyJoint7_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.axis[6] = MyJoint7.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void MyJoint8_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.targetPos.axis[7] = MyJoint8.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void MyJoint9_ValueChanged(object sender, EventArgs e)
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
        /// A cleared velocity field stores 0, which is also the control's minimum.
        /// </summary>
        private void MyVelocity_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.velMms = MyVelocity.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        /// <summary>
        /// The integer percentage is converted to float on the way into the command; a cleared
        /// field stores 0.
        /// </summary>
        private void MyAcceleration_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.accelerationPercent = (float) MyAcceleration.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        private void MySmoothing_ValueChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.smoothness = (float) MySmoothing.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }
        /// <summary>
        /// The description feeds the caption suffix, so the caption change is signalled on every
        /// keystroke.
        /// </summary>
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
        private void MyAbortCondition_TextChanged(object sender, EventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                MyCommand.abortCondition = MyAbortCondition.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Shared by the three frame events. The comparison skips the edit when the command already
        /// holds this text, so several events for one choice record a single change.
        /// </summary>
        private void CopyDestinationToCommand()
        {
            if ((MyCommand != null) && (MyCommand.frameOfReference != MyFrame.Text))
            {
                SignalBeginEdit();
                MyCommand.frameOfReference = MyFrame.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Commits the item chosen when the drop-down closes.
        /// </summary>
        private void MyFrame_DropDownClosed(object sender, EventArgs e)
        {
            CopyDestinationToCommand();
        }

        /// <summary>
        /// Commits an item selected from the list.
        /// </summary>
        private void MyFrame_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CopyDestinationToCommand();
        }

        /// <summary>
        /// Commits a frame name typed into the editable box once focus leaves it.
        /// </summary>
        private void MyFrame_LostFocus(object sender, RoutedEventArgs e)
        {
            CopyDestinationToCommand();
        }
    }
}
