/*
 * Edits a relative move: per joint (axes A1..A6, speed in percent) or Cartesian in the base or the
 * tool frame (X, Y, Z and A, B, C, speed in mm/s), with the external axes E1..E3 for every move
 * type, acceleration, smoothing, the user frame of a base move, the abort condition and the
 * description. UpdateLogic fills the controls from the command and shows the fields of its move
 * type and of the axes the kinematics has; each handler writes its value back between
 * SignalBeginEdit and SignalEndEdit. Changing the move type is one edit, the fields it refills
 * included.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface;
using RobotControl.Programs;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaction logic for CommandCtrl_Relative.xaml
    /// </summary>
    public partial class CommandCtrl_Relative : CommandCtrl
    {
        /// <summary>
        /// The relative move being edited, or null; only the constructor assigns it.
        /// </summary>
        private CommandRelative MyCommand;

        /// <summary>
        /// The joint fields by axis index: A1..A6 at 0..5, E1..E3 at 6..8.
        /// </summary>
        private readonly DoubleUpDown[] MyJoints;
        /// <summary>
        /// Labels in the same index order as MyJoints, so one index shows or hides a field together
        /// with its label.
        /// </summary>
        private readonly TextBlock[] MyJointLabels;
        /// <summary>
        /// Unit texts indexed like MyJoints; UpdateLogic fills each from UnitsProvider for its
        /// axis.
        /// </summary>
        private readonly TextBlock[] MyJointUnits;

        public CommandCtrl_Relative(CommandRelative command, KinematicInfo kinematicInfo) : base(kinematicInfo)
        {
            InitializeComponent();
            // The arrays are built after InitializeComponent, which sets the named fields, and
            // before UpdateLogic, which indexes them.
            MyJoints = new[] { MyJoint1, MyJoint2, MyJoint3, MyJoint4, MyJoint5, MyJoint6, MyJoint7, MyJoint8, MyJoint9 };
            MyJointLabels = new[] { MyJointLabel1, MyJointLabel2, MyJointLabel3, MyJointLabel4, MyJointLabel5, MyJointLabel6, MyJointLabel7, MyJointLabel8, MyJointLabel9 };
            MyJointUnits = new[] { MyUnits1, MyUnits2, MyUnits3, MyUnits4, MyUnits5, MyUnits6, MyUnits7, MyUnits8, MyUnits9 };
            MyCommand = command;
            UpdateLogic();
        }

        public override Command GenericCommand => MyCommand;

        /// <summary>
        /// False when there is no command, so a null command shows the Cartesian group and the mm/s
        /// speed unit.
        /// </summary>
        private bool IsJointMove => MyCommand?.moType == CommandRelative.RelMoType.Joint;

        protected override void UpdateLogic()
        {
            // Setting values below fires the ValueChanged and TextChanged handlers; all but the
            // type handler go on to write the same values back into the command, while the type
            // handler returns early on IsUpdating.
            IsUpdating = true;

            bool hasCommand = MyCommand != null;
            MyTypeGroupBox.IsEnabled = hasCommand;
            MyParamsGroupBox.IsEnabled = hasCommand;
            MyCartesianGroupBox.IsEnabled = hasCommand;
            MyJointGroupBox.IsEnabled = hasCommand;
            MyAbortConditionGroupBox.IsEnabled = hasCommand;
            MyDescriptionGroupBox.IsEnabled = hasCommand;

            if (hasCommand)
            {
                // The index is the enum value cast to int, so the order of the combo box entries
                // must match RelMoType.
                MyTypeComboBox.SelectedIndex = (int)MyCommand.moType;

                // The translation offsets come from column 3 of the matrix, rows 0..2 for X, Y and
                // Z; the rotations come from the A, B and C properties.
                MyCoordX.Value = MyCommand.deltaPos.mat[0, 3];
                MyCoordY.Value = MyCommand.deltaPos.mat[1, 3];
                MyCoordZ.Value = MyCommand.deltaPos.mat[2, 3];
                MyCoordA.Value = MyCommand.deltaPos.A;
                MyCoordB.Value = MyCommand.deltaPos.B;
                MyCoordC.Value = MyCommand.deltaPos.C;

                // All nine fields are filled whatever the kinematics has; UpdateMoveType decides
                // afterwards which of them are shown.
                for (int i = 0; i < MyJoints.Length; i++)
                {
                    MyJoints[i].FormatString = UnitsProvider.Instance.JointFormatString(i);
                    MyJoints[i].Increment = JointIncrement(i);
                    MyJointUnits[i].Text = UnitsProvider.Instance.JointUnits(i);
                    MyJoints[i].Value = MyCommand.deltaPos.axis[i];
                }

                // The fraction is dropped for these fields, so an acceleration of 12.7 is shown as
                // 12.
                MyAcceleration.Value = (int)MyCommand.accelerationPercent;
                MySmoothing.Value = (int)MyCommand.smoothness;

                // Refilling the list clears the editable text, which the handler writes into the
                // command; the frame is therefore taken first and written back.
                string frame = MyCommand.FrameOfReference;
                FillFrames();
                MyFrame.Text = frame;

                MyAbortCondition.Text = MyCommand.abortCondition;
                MyDescription.Text = MyCommand.Description;
            }
            else
            {
                // With no command only the two text boxes are cleared; the numeric fields keep
                // what they showed, inside disabled groups.
                MyAbortCondition.Text = "";
                MyDescription.Text = "";
            }

            // Runs in both branches, after the type index is set, to choose the visible fields and
            // the speed unit.
            UpdateMoveType();
            IsUpdating = false;
        }

        /// <summary>
        /// Shows the fields of the move type and of the axes the kinematics has, and the speed in
        /// the unit of the move type.
        /// </summary>
        private void UpdateMoveType()
        {
            bool joint = IsJointMove;
            MyCartesianGroupBox.Visibility = joint ? Visibility.Collapsed : Visibility.Visible;

            bool anyJoint = false;
            for (int i = 0; i < MyJoints.Length; i++)
            {
                // A1..A6 show only on joint moves and only up to the robot's axis count, all six
                // when RobotAxes is empty; E1..E3 show for every move type as far as ExternalAxes
                // reaches. With 5 robot axes and 1 external axis a joint move shows A1..A5 and E1,
                // a Cartesian move only E1.
                bool visible = i < 6
                    ? joint && (KinematicInfo.RobotAxes.Count == 0 || i < KinematicInfo.RobotAxes.Count)
                    : i - 6 < KinematicInfo.ExternalAxes.Count;
                Visibility visibility = visible ? Visibility.Visible : Visibility.Collapsed;
                MyJoints[i].Visibility = visibility;
                MyJointLabels[i].Visibility = visibility;
                MyJointUnits[i].Visibility = visibility;
                anyJoint |= visible;
            }
            // The joint group hides only when none of its fields is visible, as for a Cartesian
            // move on a robot without external axes.
            MyJointGroupBox.Visibility = anyJoint ? Visibility.Visible : Visibility.Collapsed;

            // The frame can be edited only for base moves; joint and tool moves keep the frame
            // stored in the command.
            MyFrame.IsEnabled = MyCommand?.moType == CommandRelative.RelMoType.CartBase;
            MyVelocityUnits.Text = joint ? "%" : UnitsProvider.Instance.UnitMM + "/s";
            // The limit of the other unit must not clip the value shown next.
            MyVelocity.Maximum = double.PositiveInfinity;
            MyVelocity.Value = joint ? MyCommand?.velPercent : MyCommand?.velMms;
            // The maximum follows the unit: 100 for percent, the kinematics' Cartesian limit for
            // mm/s.
            MyVelocity.Maximum = joint ? 100 : KinematicInfo.VelocityMaxCart;
        }

        /// <summary>
        /// Offers the robot's user frames and the base frame while it is connected.
        /// </summary>
        private void FillFrames()
        {
            // The list is emptied on every call; while the robot is missing or disconnected it
            // stays empty.
            MyFrame.Items.Clear();
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null && robot.CYVIREL.IsConnected)
            {
                foreach (KeyValuePair<string, UserFrame> pair in robot.CYVIREL.GetUserFrames())
                {
                    MyFrame.Items.Add(pair.Key);
                }
                // The base frame is added last, after the robot's user frames.
                MyFrame.Items.Add(LorviRel.BaseFrame);
            }
        }

        /// <summary>
        /// The offsets with speed, acceleration and smoothing, in the form of the joint or the
        /// linear move captions.
        /// </summary>
        public override string Caption
        {
            get
            {
                if (MyCommand == null)
                    return "";

                string offsets = "";
                string caption;
                if (IsJointMove)
                {
                    // Lists as many A offsets as the robot has, capped at six; when no robot axes
                    // are known all six are listed.
                    int axes = KinematicInfo.RobotAxes.Count > 0 ? System.Math.Min(KinematicInfo.RobotAxes.Count, 6) : 6;
                    for (int i = 0; i < axes; i++)
                    {
                        // Each offset uses its axis format from UnitsProvider and ends with ", ",
                        // so the text passed to the caption ends in a separator.
                        offsets += string.Format("A{0}={1}, ", i + 1, string.Format(UnitsProvider.Instance.JointFormat(i), MyCommand.deltaPos.axis[i]));
                    }
                    offsets += ExternalAxesText();
                    caption = App.LoadString("CommandCtrl_Joint_Caption_Constant", offsets, MyCommand.velPercent.ToString("F0"),
                        MyCommand.accelerationPercent.ToString("0"), MyCommand.smoothness.ToString("0"));
                }
                else
                {
                    // Translations are shown as whole millimetres and rotations with one decimal,
                    // as in "X=12 mm" and "A=90.0°".
                    offsets += "X=" + string.Format("{0:F0} mm", MyCommand.deltaPos.mat[0, 3]) + ", ";
                    offsets += "Y=" + string.Format("{0:F0} mm", MyCommand.deltaPos.mat[1, 3]) + ", ";
                    offsets += "Z=" + string.Format("{0:F0} mm", MyCommand.deltaPos.mat[2, 3]) + ", ";
                    offsets += "A=" + string.Format("{0:F1}°", MyCommand.deltaPos.A) + ", ";
                    offsets += "B=" + string.Format("{0:F1}°", MyCommand.deltaPos.B) + ", ";
                    offsets += "C=" + string.Format("{0:F1}°", MyCommand.deltaPos.C) + ", ";
                    // External offsets follow in both forms, so E1..E3 appear on Cartesian
                    // captions too.
                    offsets += ExternalAxesText();
                    caption = App.LoadString("CommandCtrl_Linear_Caption_Constant", offsets, MyCommand.velMms.ToString("F0"),
                        MyCommand.accelerationPercent.ToString("0"), MyCommand.smoothness.ToString("0"));
                }

                if (MyCommand.Description != "")
                    caption += " - " + MyCommand.Description;
                return caption;
            }
        }

        private string ExternalAxesText()
        {
            string text = "";
            // At most three external axes are listed, read from deltaPos.axis at 6..8, the same
            // indexes as the E fields in MyJoints.
            for (int i = 0; i < KinematicInfo.ExternalAxes.Count && i < 3; i++)
            {
                text += string.Format("E{0}={1}, ", i + 1, string.Format(UnitsProvider.Instance.JointFormat(6 + i), MyCommand.deltaPos.axis[6 + i]));
            }
            return text;
        }

        private void MyTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returning while IsUpdating keeps the index set by UpdateLogic from opening an edit
            // and from changing cmdType or the frame.
            if (MyCommand == null || IsUpdating)
                return;

            SignalBeginEdit();
            MyCommand.moType = (CommandRelative.RelMoType)MyTypeComboBox.SelectedIndex;
            // Base and tool moves both get the Cartesian command type; only the joint move type
            // maps to joint motion.
            MyCommand.cmdType = IsJointMove ? CommandType.cmdTypeMotionJoint : CommandType.cmdTypeMotionCartesian;
            if (IsJointMove)
            {
                // Joint moves always run in the base frame.
                MyCommand.FrameOfReference = LorviRel.BaseFrame;
            }
            // The refilled fields belong to this edit and record nothing of their own.
            IsUpdating = true;
            UpdateMoveType();
            // After a switch to joint the box shows the base frame just written; for other types
            // it shows the stored frame.
            MyFrame.Text = MyCommand.FrameOfReference;
            IsUpdating = false;
            // The caption change is signalled once, after the refill and still inside the edit
            // opened above.
            SignalCaptionChanged();
            SignalEndEdit();
        }

        private void MyCoord_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            // The Tag, which must parse as an integer, picks the target: X, Y and Z carry 0..2 and
            // address a row in column 3 of the matrix, A, B and C carry 3..5 and go to the
            // rotation properties. Tag "1" writes mat[1, 3], the Y offset.
            var box = (DoubleUpDown)sender;
            // A cleared box has no value and is ignored, leaving the command's offset as it was.
            if (MyCommand == null || !box.Value.HasValue)
                return;

            SignalBeginEdit();
            int index = int.Parse((string)box.Tag);
            double value = box.Value.Value;
            switch (index)
            {
                case 3:
                    MyCommand.deltaPos.A = value;
                    break;
                case 4:
                    MyCommand.deltaPos.B = value;
                    break;
                case 5:
                    MyCommand.deltaPos.C = value;
                    break;
                default:
                    MyCommand.deltaPos.mat[index, 3] = value;
                    break;
            }
            SignalCaptionChanged();
            SignalEndEdit();
        }

        private void MyJoint_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var box = (DoubleUpDown)sender;
            if (MyCommand == null || !box.Value.HasValue)
                return;

            SignalBeginEdit();
            // The Tag is the axis index, 0..5 for A1..A6 and 6..8 for E1..E3, matching the order
            // of MyJoints.
            MyCommand.deltaPos.axis[int.Parse((string)box.Tag)] = box.Value.Value;
            SignalCaptionChanged();
            SignalEndEdit();
        }

        private void MyVelocity_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand == null || !MyVelocity.Value.HasValue)
                return;

            SignalBeginEdit();
            // The speed goes to velPercent or velMms by the current move type; the other field
            // keeps its value and is shown again when the type is switched back.
            if (IsJointMove)
                MyCommand.velPercent = MyVelocity.Value.Value;
            else
                MyCommand.velMms = MyVelocity.Value.Value;
            SignalCaptionChanged();
            SignalEndEdit();
        }

        private void MyAcceleration_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand == null || !MyAcceleration.Value.HasValue)
                return;

            SignalBeginEdit();
            MyCommand.accelerationPercent = MyAcceleration.Value.Value;
            SignalCaptionChanged();
            SignalEndEdit();
        }

        private void MySmoothing_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (MyCommand == null || !MySmoothing.Value.HasValue)
                return;

            SignalBeginEdit();
            MyCommand.smoothness = MySmoothing.Value.Value;
            SignalCaptionChanged();
            SignalEndEdit();
        }

        private void MyFrame_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // The text is stored as it stands; it is not checked against the frames FillFrames
                // offers.
                MyCommand.FrameOfReference = MyFrame.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        private void MyAbortCondition_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (MyCommand != null)
            {
                SignalBeginEdit();
                // The abort condition is stored as plain text and does not appear in the caption.
                MyCommand.abortCondition = MyAbortCondition.Text;
                SignalCaptionChanged();
                SignalEndEdit();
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
    }
}
