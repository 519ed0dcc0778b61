/*
 * Edits a single move command whose target is either a Cartesian pose typed as numbers or the name
 * of a variable. UpdateLogic copies the shared MyCommand into every control, or blanks and
 * disables them when there is no command. Each control's change handler writes its one value back
 * into MyCommand between SignalBeginEdit and SignalEndEdit, calling SignalCaptionChanged in
 * between. TouchUpCommand reads the robot's current pose from the Blackboard and expresses it in
 * the active user frame when possible. It then stores the pose in the command and pushes it into
 * the controls. Caption renders the command as a one-line summary.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using log4net;

using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface;
using RobotControl.Programs;

namespace RobotControl.ProgramEditor
{
	/// <summary>
	/// CommandCtrl_JointToCart.xaml interaction logic
	/// </summary>
	public partial class CommandCtrl_JointToCart : RobotControl.ProgramEditor.CommandCtrl
	{
		/// <summary>
		/// The command being edited, shared by every method here; null puts the panel into its
		/// disabled placeholder state, and every handler checks for null before writing.
		/// </summary>
		private CommandJointToCart MyCommand = null;

		/// <summary>
		/// Assigning a new command is enough to rebind the panel, because the setter refreshes all
		/// controls at once.
		/// </summary>
		public CommandJointToCart Command
		{
			set
			{
				MyCommand = value;
				UpdateLogic();
			}
			get
			{
				return MyCommand;
			}
		}

		/// <summary>
		/// InitializeComponent must run before UpdateLogic, which touches the named controls;
		/// kinematicInfo goes to the base and supplies the ExternalAxes count used throughout.
		/// </summary>
		public CommandCtrl_JointToCart(CommandJointToCart command, KinematicInfo kinematicInfo) : base(kinematicInfo)
		{
			InitializeComponent();

			// Sets the field rather than the property, so UpdateLogic runs once, on the next line.
			MyCommand = command;

			UpdateLogic();
		}

		public override Command GenericCommand
		{
			get
			{
				return (Command);
			}
		}

		/// <summary>
		/// With no command touch-up is unavailable; otherwise only the exact string "Variable"
		/// blocks touch-up, and any other source value allows it.
		/// </summary>
		public override bool CanTouchUp
		{
			get
			{
				return (MyCommand != null && MyCommand.coordSource != "Variable");
			}
		}

		public override void TouchUpCommand()
		{
			RobotMaster robot = KinematicsManager.Instance.Robot;
			if (robot == null)
				throw new Exception(App.LoadString("NoRobotLoaded"));

			// The active user frame is stored even when the source is a variable, although nothing
			// else changes in that case.
			Command.frameOfReference = robot.CYVIREL.ActiveUserFrame;
			if (MyCommand.coordSource != "Variable")
			{
				// Reads the pose of the Blackboard entry at index 0; the units value is not used.
				Blackboard.Instance.GetNameAndType(0, out string name, out string type, out string units);
				Blackboard.Instance.GetPose(name, type, out RobotState pose);
				Matrix44 tran = pose.mat;

				IReadOnlyDictionary<string, UserFrame> frames = robot.CYVIREL.GetUserFrames();
				string frame = robot.CYVIREL.ActiveUserFrame;
				// When the active frame is a known user frame, GetUserPose gives the origin and
				// ABC angles in that frame. The rotation is written before the translation, and
				// UpdateABC runs after both writes, before A, B and C are read back below.
				if (frames.ContainsKey(frame))
				{
					frames[frame].GetUserPose(tran, out Vector3 origin, out Vector3 angles);
					// Convert to user reference frame
					Command.targetPos.mat.SetRotationABCDeg(angles);
					Command.targetPos.mat.SetTranslation(origin);
					Command.targetPos.UpdateABC();

					Command.frameOfReference = frame;
				}
				else
				{
					// Use FCS.  AuxAxis info gets lost...
					Command.targetPos = new RobotState(pose);
					// The frame name switches to BaseFrame so that it matches the unconverted
					// pose.
					Command.frameOfReference = Hardware.LorviRel.BaseFrame;
				}

				// Each write raises that control's ValueChanged handler when the value differs.
				// The handler stores the value into targetPos again and signals an edit.
				MyCoordX.Value = MyCommand.targetPos.mat[0, 3];
				MyCoordY.Value = MyCommand.targetPos.mat[1, 3];
				MyCoordZ.Value = MyCommand.targetPos.mat[2, 3];
				MyCoordA.Value = MyCommand.targetPos.A;
				MyCoordB.Value = MyCommand.targetPos.B;
				MyCoordC.Value = MyCommand.targetPos.C;

				// External axes sit at axis indices 6 to 8, after the six robot axes; only as many
				// are copied as KinematicInfo declares.
				if (KinematicInfo.ExternalAxes.Count >= 1)
					MyJoint7.Value = MyCommand.targetPos.axis[6];
				if (KinematicInfo.ExternalAxes.Count >= 2)
					MyJoint8.Value = MyCommand.targetPos.axis[7];
				if (KinematicInfo.ExternalAxes.Count >= 3)
					MyJoint9.Value = MyCommand.targetPos.axis[8];

				// Because this equals frameOfReference, a later CopyDestinationToCommand
				// comparison finds nothing to change.
				MyFrame.Text = Command.frameOfReference;
			}
		}

		/// <summary>
		/// Clearing the frame items first means the list is rebuilt on every call instead of
		/// gathering duplicates. IsUpdating stays raised from here until the end of the refresh.
		/// </summary>
		protected override void UpdateLogic()
		{
			IsUpdating = true;
			MyFrame.Items.Clear();

			// With no command, the external-axis editors are replaced by their N/A labels and both
			// target boxes are hidden. Speed, acceleration and smoothing show the Blackboard
			// defaults, and every group is disabled.
			if (MyCommand == null)
			{
				MyJoint7.Visibility = Visibility.Hidden;
				MyUnits7.Visibility = Visibility.Hidden;
				MyJointNa7.Visibility = Visibility.Visible;
				MyJoint8.Visibility = Visibility.Hidden;
				MyUnits8.Visibility = Visibility.Hidden;
				MyJointNa8.Visibility = Visibility.Visible;
				MyJoint9.Visibility = Visibility.Hidden;
				MyUnits9.Visibility = Visibility.Hidden;
				MyJointNa9.Visibility = Visibility.Visible;

				MyConstantGroupBox.Visibility = Visibility.Hidden;

				MyVariableTextBox.Text = UnitsProvider.Instance.NA;
				MyVariableGroupBox.Visibility = Visibility.Hidden;

				MySourceComboBox.SelectedIndex = 0;
				MySourceGroupBox.IsEnabled = false;
				MyParamsGroupBox.IsEnabled = false;
				MyAcceleration.Value = Blackboard.Instance.DefaultAcceleration;
				MyVelocity.Value = Blackboard.Instance.DefaultVelPercent;
				MySmoothing.Value = Blackboard.Instance.DefaultSmoothing;
				MyDescriptionGroupBox.IsEnabled = false;

				MyDescription.Text = UnitsProvider.Instance.NA;

				MyAbortConditionGroupBox.IsEnabled = false;
				MyAbortCondition.Text = "";

				MyFrame.Text = "";
				MyFrame.IsEnabled = false;
			}
			else
			{
				MyAbortConditionGroupBox.IsEnabled = true;
				MyAbortCondition.Text = MyCommand.abortCondition;

				MyCoordX.Value = MyCommand.targetPos.mat[0, 3];
				MyCoordY.Value = MyCommand.targetPos.mat[1, 3];
				MyCoordZ.Value = MyCommand.targetPos.mat[2, 3];
				MyCoordA.Value = MyCommand.targetPos.A;
				MyCoordB.Value = MyCommand.targetPos.B;
				MyCoordC.Value = MyCommand.targetPos.C;

				// NOTE: Overwrite XAML limits, in case previously specified limits located this point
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

				// Each external axis gets its units, format string and increment for its own
				// index. With two external axes, for example, E1 and E2 are editable and E3 shows
				// N/A.
				if (KinematicInfo.ExternalAxes.Count >= 1)
				{
					MyJoint7.Visibility = Visibility.Visible;
					MyUnits7.Visibility = Visibility.Visible;
					MyJointNa7.Visibility = Visibility.Hidden;
					MyJoint7.Value = MyCommand.targetPos.axis[6];
					MyUnits7.Text = UnitsProvider.Instance.JointUnits(6);
					MyJoint7.FormatString = UnitsProvider.Instance.JointFormatString(6);
					MyJoint7.Increment = JointIncrement(6);
					// NOTE: Overwrite XAML limits, in case previously specified limits located this point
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
					// NOTE: Overwrite XAML limits, in case previously specified limits located this point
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
					// NOTE: Overwrite XAML limits, in case previously specified limits located this point
					MyJoint9.Maximum = double.PositiveInfinity;
					MyJoint9.Minimum = double.NegativeInfinity;
				}
				else
				{
					MyJoint9.Visibility = Visibility.Hidden;
					MyUnits9.Visibility = Visibility.Hidden;
					MyJointNa9.Visibility = Visibility.Visible;
				}

				MySourceGroupBox.IsEnabled = true;
				// Only the exact "Variable" selects index 0. If setting SelectedIndex changes the
				// selection, MySourceComboBox_SelectedIndexChanged fires and rewrites coordSource
				// as "Variable" or "Numerical".
				if (MyCommand.coordSource == "Variable")
				{
					MyConstantGroupBox.Visibility = Visibility.Hidden;
					MyVariableGroupBox.Visibility = Visibility.Visible;
					MySourceComboBox.SelectedIndex = 0;
				}
				else
				{
					MyConstantGroupBox.Visibility = Visibility.Visible;
					MyVariableGroupBox.Visibility = Visibility.Hidden;
					MySourceComboBox.SelectedIndex = 1;
				}

				// The variable name is loaded even in numeric mode, so switching the source back
				// still shows it.
				MyVariableTextBox.Text = MyCommand.varName;
				MyParamsGroupBox.IsEnabled = true;
				// Acceleration and smoothing are rounded for the integer controls, and Math.Round
				// sends halves to even, so 2.5 shows as 2. If that changes the control's value,
				// its handler then stores the rounded number in the command.
				MyAcceleration.Value = (int)Math.Round(MyCommand.accelerationPercent);
				MyVelocity.Value = MyCommand.velPercent;
				MySmoothing.Value = (int)Math.Round(MyCommand.smoothness);

				MyDescriptionGroupBox.IsEnabled = true;
				MyDescription.Text = MyCommand.Description;

				// Add Frame(s)
				RobotMaster robot = KinematicsManager.Instance.Robot;
				// The frame list is filled only while the robot is connected. The combo box is
				// editable, so a typed or stored frame name still shows without the list.
				if (robot != null && robot.CYVIREL.IsConnected)
				{
					// Add names of defined frames to use in display dropdown
					IReadOnlyDictionary<string, UserFrame> frames = robot.CYVIREL.GetUserFrames();
					foreach (string name in frames.Keys)
						MyFrame.Items.Add(name);

					// Add predefined frames
					MyFrame.Items.Add(Hardware.LorviRel.BaseFrame);
					MyFrame.Items.Add(Hardware.LorviRel.ToolFrame);
				}

				MyFrame.Text = MyCommand.frameOfReference;
				MyFrame.IsEnabled = true;
			}

			IsUpdating = false;
		}

		/// <summary>
		/// Velocity is shown with no decimals, so 37.6 reads as 38. Acceleration and smoothing use
		/// the "0" format.
		/// </summary>
		override public string Caption
		{
			get
			{
				if (MyCommand == null)
					return ("");

				
				string str = "";
				// Variable mode summarises only the variable name and the motion parameters,
				// through a localised resource string.
				if (MyCommand.coordSource == "Variable")
					str = App.LoadString("CommandCtrl_JointToCart_Caption_Variable", MyCommand.varName, string.Format("{0:F0}", MyCommand.velPercent), MyCommand.accelerationPercent.ToString("0"), MyCommand.smoothness.ToString("0"));
				else
				{
					// Build string of values
					string strValue = "";
					// X, Y and Z come from the matrix translation column, rounded to whole
					// millimetres; A, B and C get one decimal in degrees. Every entry, the last
					// included, ends in ", " before the list goes into the resource string.
					strValue += "X=" + string.Format("{0:F0} mm", MyCommand.targetPos.mat[0, 3]) + ", ";
					strValue += "Y=" + string.Format("{0:F0} mm", MyCommand.targetPos.mat[1, 3]) + ", ";
					strValue += "Z=" + string.Format("{0:F0} mm", MyCommand.targetPos.mat[2, 3]) + ", ";
					strValue += "A=" + string.Format("{0:F1}°", MyCommand.targetPos.A) + ", ";
					strValue += "B=" + string.Format("{0:F1}°", MyCommand.targetPos.B) + ", ";
					strValue += "C=" + string.Format("{0:F1}°", MyCommand.targetPos.C) + ", ";
					// External axes use the per-axis format from UnitsProvider and appear only up
					// to the configured axis count.
					if (KinematicInfo.ExternalAxes.Count >= 1)
						strValue += "E1=" + string.Format(UnitsProvider.Instance.JointFormat(6), MyCommand.targetPos.axis[6]) + ", ";
					if (KinematicInfo.ExternalAxes.Count >= 2)
						strValue += "E2=" + string.Format(UnitsProvider.Instance.JointFormat(7), MyCommand.targetPos.axis[7]) + ", ";
					if (KinematicInfo.ExternalAxes.Count >= 3)
						strValue += "E3=" + string.Format(UnitsProvider.Instance.JointFormat(8), MyCommand.targetPos.axis[8]) + ", ";

					str = App.LoadString("CommandCtrl_JointToCart_Caption_Constant", strValue, string.Format("{0:F0}", MyCommand.velPercent), MyCommand.accelerationPercent.ToString("0"), MyCommand.smoothness.ToString("0"));
				}

				// A non-empty description is appended after " - ".
				if (MyCommand.Description != "")
					str += " - " + MyCommand.Description;

				return (str);
			}
		}

		/// <summary>
		/// Index 0 means variable. Any other index, including -1 when nothing is selected, is
		/// stored as "Numerical".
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

		private void MyVariableTextBox_TextChanged(object sender, EventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();

				// Every keystroke updates the command and the caption immediately.
				MyCommand.varName = MyVariableTextBox.Text;

				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

		private void MyCoordX_ValueChanged(object sender, EventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();

				// An empty control stores 0. The value is narrowed to float because it is written
				// straight into the pose matrix.
				MyCommand.targetPos.mat[0, 3] = (float)MyCoordX.Value.GetValueOrDefault();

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
		/// A, B and C go through targetPos properties rather than the matrix, unlike X, Y and Z.
		/// </summary>
		private void MyCoordA_ValueChanged(object sender, EventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();

				MyCommand.targetPos.A = MyCoordA.Value??0;

				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

		private void MyCoordB_ValueChanged(object sender, EventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();

				MyCommand.targetPos.B = MyCoordB.Value??0;

				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

		private void MyCoordC_ValueChanged(object sender, EventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();

				MyCommand.targetPos.C = MyCoordC.Value ?? 0;

				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

		/// <summary>
		/// External-axis values go into targetPos.axis at indices 6 to 8, with an empty control
		/// stored as 0.
		/// </summary>
		private void MyJoint7_ValueChanged(object sender, EventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();

				MyCommand.targetPos.axis[6] = MyJoint7.Value ?? 0;

				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

		private void MyJoint8_ValueChanged(object sender, EventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();

				MyCommand.targetPos.axis[7] = MyJoint8.Value ?? 0;

				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

		private void MyJoint9_ValueChanged(object sender, EventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();

				MyCommand.targetPos.axis[8] = MyJoint9.Value ?? 0;

				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

        /// <summary>
        /// Velocity keeps its double value; acceleration and smoothing below come from integer
        /// controls.
        /// </summary>
        private void MyVelocity_ValueChanged(object sender, EventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();

				MyCommand.velPercent = MyVelocity.Value ?? 0;

				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

		private void MyAcceleration_ValueChanged(object sender, EventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();

				MyCommand.accelerationPercent = MyAcceleration.Value ?? 0;

				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

		private void MySmoothing_ValueChanged(object sender, EventArgs e)
		{
			if (MyCommand != null)
			{
				SignalBeginEdit();

				MyCommand.smoothness = MySmoothing.Value ?? 0;

				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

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
		/// Closing the list, picking an item and losing focus can all fire for one choice. The text
		/// comparison keeps that to at most one edit signal.
		/// </summary>
		private void CopyDestinationToCommand()
		{
			// Only change if we've edited the frame selection
			if (MyCommand != null && MyCommand.frameOfReference != MyFrame.Text)
			{
				SignalBeginEdit();
				MyCommand.frameOfReference = MyFrame.Text;
				SignalCaptionChanged();
				SignalEndEdit();
			}
		}

		/// <summary>
		/// Closing the dropdown commits MyFrame.Text to the command through the shared
		/// compare-and-copy.
		/// </summary>
		private void MyFrame_DropDownClosed(object sender, EventArgs e)
		{
			CopyDestinationToCommand();
		}

		/// <summary>
		/// Picking an item commits the frame through the same path.
		/// </summary>
		private void MyFrame_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			CopyDestinationToCommand();
		}

		/// <summary>
		/// Leaving the editable box commits a frame name typed by hand, one that is not in the
		/// list.
		/// </summary>
		private void MyFrame_LostFocus(object sender, RoutedEventArgs e)
		{
			CopyDestinationToCommand();
		}
	}
}
