/*
 * Edits one circular motion step: it loads the step's values into the panel's controls, and each
 * control's change handler writes its value straight back into Command. Every write is wrapped in
 * SignalBeginEdit and SignalEndEdit, with SignalCaptionChanged called after the fields change so
 * the Caption summary line can be rebuilt. IsUpdating is the shared flag that stops position
 * handlers from copying control values back while code, not the user, is filling those controls.
 * The touch-up buttons read the robot's current pose, convert it into the active user frame when
 * the robot knows that frame, and write both the step and the boxes. The frame combo box copies
 * its text into the step on three separate events, but an edit is raised only when the text really
 * differs.
 */
using Xceed.Wpf.Toolkit;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using RobotControl.Programs;
using RobotControl.Kinematic;
using RobotControl.Hardware;
using RobotControl.PkgUserInterface;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaktionslogik für CommandCtrl_Circular.xaml
    /// </summary>
    public partial class CommandCtrl_Circular : CommandCtrl
    {
        /// <summary>
        /// Every handler checks this for null, because controls can raise events during
        /// InitializeComponent, before the constructor assigns it.
        /// </summary>
        public CommandCircular Command { get; set; }

        /// <summary>
        /// Hands the same object to the base class under the general command type.
        /// </summary>
        public override Command GenericCommand => Command;

        /// <summary>
        /// InitializeComponent must run first so the named controls exist, and Command must be set
        /// before UpdateLogic, which reads it.
        /// </summary>
        public CommandCtrl_Circular(CommandCircular command, KinematicInfo kinematicInfo) : base(kinematicInfo)
        {
            InitializeComponent();
            Command = command;
            UpdateLogic();

        }


        /// <summary>
        /// Copies every field of Command into the controls, shows or hides the external-axis boxes,
        /// and fills the frame list from the connected robot.
        /// </summary>
        protected override void UpdateLogic()
        {
            // While this is true, TbPosition_ValueChanged ignores the value changes caused below;
            // otherwise setting tbP2X would copy the still-stale tbP2Y through tbE3 back into
            // Command.
            IsUpdating = true;
            MyVelocity.Value = Command.velMms;
            // The acceleration and smoothing boxes hold integers, so stored values are rounded for
            // display; 49.6 shows as 50, and an edit then stores 50.
            MyAcceleration.Value = (int)Math.Round(Command.accelerationPercent);
            MySmoothing.Value = (int)Math.Round(Command.smoothness);
            tbP2X.Value = Command.PosHelper.x;
            tbP2Y.Value = Command.PosHelper.y;
            tbP2Z.Value = Command.PosHelper.z;
            tbP3X.Value = Command.PosEnd.x;
            tbP3Y.Value = Command.PosEnd.y;
            tbP3Z.Value = Command.PosEnd.z;
            tbP3A.Value = Command.OriTarget.x;
            tbP3B.Value = Command.OriTarget.y;
            tbP3C.Value = Command.OriTarget.z;

            // Each extra axis maps to joint index 6, 7 or 8 for its unit text and number format;
            // with fewer external axes, the unused box and unit are hidden and "n/a" is shown in
            // their place.
            if (KinematicInfo.ExternalAxes.Count >= 1) { tbE1.Visibility = Visibility.Visible;  tE1NA.Visibility = Visibility.Collapsed; tE1Unit.Visibility = Visibility.Visible; tE1Unit.Text = UnitsProvider.Instance.JointUnits(6); tbE1.FormatString = UnitsProvider.Instance.JointFormatString(6); tbE1.Value = Command.ExtTarget[0];}
            else                                           { tbE1.Visibility = Visibility.Collapsed; tE1NA.Visibility = Visibility.Visible;   tE1Unit.Visibility = Visibility.Collapsed; }
            if (KinematicInfo.ExternalAxes.Count >= 2) { tbE2.Visibility = Visibility.Visible;  tE2NA.Visibility = Visibility.Collapsed; tE2Unit.Visibility = Visibility.Visible; tE2Unit.Text = UnitsProvider.Instance.JointUnits(7); tbE2.FormatString = UnitsProvider.Instance.JointFormatString(7); tbE2.Value = Command.ExtTarget[1]; }
            else                                           { tbE2.Visibility = Visibility.Collapsed; tE2NA.Visibility = Visibility.Visible;   tE2Unit.Visibility = Visibility.Collapsed; }
            if (KinematicInfo.ExternalAxes.Count >= 3) { tbE3.Visibility = Visibility.Visible;  tE3NA.Visibility = Visibility.Collapsed; tE3Unit.Visibility = Visibility.Visible; tE3Unit.Text = UnitsProvider.Instance.JointUnits(8); tbE3.FormatString = UnitsProvider.Instance.JointFormatString(8); tbE3.Value = Command.ExtTarget[2]; }
            else                                           { tbE3.Visibility = Visibility.Collapsed; tE3NA.Visibility = Visibility.Visible;   tE3Unit.Visibility = Visibility.Collapsed; }

            // The angle box is enabled only when the step ends at an angle instead of at the end
            // point.
            tbAngle.Value = Command.Angle;
            tbAngle.IsEnabled = Command.UseAngle;
            rbEndAtAngle.IsChecked = Command.UseAngle;
            
            MyAbortCondition.Text = Command.AbortCondition;
            MyDescription.Text = Command.Description;

            // Index 0 is the "Variable" item and 1 is "Constant", following the item order in the
            // XAML; only the matching group box is visible.
            MySourceComboBox.SelectedIndex = Command.FromVariable ? 0 : 1;
            MyVariableGroupBox.Visibility = Command.FromVariable ? Visibility.Visible : Visibility.Collapsed;
            MyConstantGroupBox.Visibility = Command.FromVariable ? Visibility.Collapsed : Visibility.Visible;

            tbP2Var.Text = Command.VariableHelperName;
            tbP3Var.Text = Command.VariableEndName;

            // Destination: fill combo box list
            RobotMaster robot = KinematicsManager.Instance.Robot;
            MyFrame.Items.Clear();
            // Frame names are offered only while the robot is connected: its user frames, then the
            // base and tool frames.
            if (robot != null)
            {
                if (robot.CYVIREL.IsConnected)
                {
                    foreach (KeyValuePair<string, DataTypes.UserFrame> pair in robot.CYVIREL.GetUserFrames())
                    {
                        MyFrame.Items.Add(pair.Key);
                    }
                    MyFrame.Items.Add(LorviRel.BaseFrame);
                    MyFrame.Items.Add(LorviRel.ToolFrame);
                }
            }
            // MyFrame is editable, so the stored frame name is shown even when it is not in the
            // list, for example when the robot is offline.
            MyFrame.Text = Command.frameOfReference;
            MyFrame.IsEnabled = true;


            // Speed may range from 0 to the kinematics' maximum Cartesian velocity.
            MyVelocity.Maximum = KinematicInfo.VelocityMaxCart;
            MyVelocity.Minimum = 0.0;

            IsUpdating = false;
        }


        /// <summary>
        /// Shared by all fifteen position, orientation and external-axis boxes; any one change
        /// rewrites every field from the boxes, so Command always mirrors the whole grid.
        /// </summary>
        private void TbPosition_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (Command != null && !IsUpdating)
            {
                SignalBeginEdit();
                // Boxes hold doubles and the step holds floats, so each value is narrowed; an
                // empty box stores 0.
                Command.PosHelper.x = (float)tbP2X.Value.GetValueOrDefault(0.0);
                Command.PosHelper.y = (float)tbP2Y.Value.GetValueOrDefault(0.0);
                Command.PosHelper.z = (float)tbP2Z.Value.GetValueOrDefault(0.0);
                Command.PosEnd.x    = (float)tbP3X.Value.GetValueOrDefault(0.0);
                Command.PosEnd.y    = (float)tbP3Y.Value.GetValueOrDefault(0.0);
                Command.PosEnd.z    = (float)tbP3Z.Value.GetValueOrDefault(0.0);
                Command.OriTarget.x = (float)tbP3A.Value.GetValueOrDefault(0.0);
                Command.OriTarget.y = (float)tbP3B.Value.GetValueOrDefault(0.0);
                Command.OriTarget.z = (float)tbP3C.Value.GetValueOrDefault(0.0);
                // All three external-axis slots are written even when their boxes are hidden; a
                // box that has no value gives 0.
                Command.ExtTarget[0] = (float)tbE1.Value.GetValueOrDefault(0.0);
                Command.ExtTarget[1] = (float)tbE2.Value.GetValueOrDefault(0.0);
                Command.ExtTarget[2] = (float)tbE3.Value.GetValueOrDefault(0.0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        /// <summary>
        /// Both radio buttons use this handler; only rbEndAtAngle is read, because checking either
        /// one decides the other.
        /// </summary>
        private void RbEndAtChanged(object sender, RoutedEventArgs e)
        {
            if (Command != null)
            {
                SignalBeginEdit();
                Command.UseAngle = rbEndAtAngle.IsChecked.GetValueOrDefault(false);
                tbAngle.IsEnabled = Command.UseAngle;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        /// <summary>
        /// The angle is stored as a double with no narrowing; an empty box stores 0.
        /// </summary>
        private void TbAngle_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (Command != null)
            {
                SignalBeginEdit();
                Command.Angle = tbAngle.Value.GetValueOrDefault(0.0);
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        /// <summary>
        /// Keeps the visibility of the two group boxes in step with FromVariable, the same way
        /// UpdateLogic sets it.
        /// </summary>
        private void MySourceComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (Command != null)
            {
                SignalBeginEdit();
                if (MySourceComboBox.SelectedIndex == 0)
                {
                    MyConstantGroupBox.Visibility = Visibility.Collapsed;
                    MyVariableGroupBox.Visibility = Visibility.Visible;
                    Command.FromVariable = true;
                }
                else
                {
                    MyConstantGroupBox.Visibility = Visibility.Visible;
                    MyVariableGroupBox.Visibility = Visibility.Collapsed;
                    Command.FromVariable = false;
                }
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        private void TbP2Var_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (Command != null)
            {
                SignalBeginEdit();
                Command.VariableHelperName = tbP2Var.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        private void TbP3Var_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (Command != null)
            {
                SignalBeginEdit();
                Command.VariableEndName = tbP3Var.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        /// <summary>
        /// Clearing the box stores 0 mm/s.
        /// </summary>
        private void MyVelocity_ValueChanged(object sender, EventArgs e)
        {
            if (Command != null)
            {
                SignalBeginEdit();
                Command.velMms = MyVelocity.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        /// <summary>
        /// The integer percent is stored as a float.
        /// </summary>
        private void MyAcceleration_ValueChanged(object sender, EventArgs e)
        {
            if (Command != null)
            {
                SignalBeginEdit();
                Command.accelerationPercent = (float)MyAcceleration.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        /// <summary>
        /// The integer smoothing value is stored as a float.
        /// </summary>
        private void MySmoothing_ValueChanged(object sender, EventArgs e)
        {
            if (Command != null)
            {
                SignalBeginEdit();
                Command.smoothness = (float)MySmoothing.Value.GetValueOrDefault();
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        /// <summary>
        /// The abort condition is stored as free text, with no check here.
        /// </summary>
        private void MyAbortCondition_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (Command != null)
            {
                SignalBeginEdit();
                Command.AbortCondition = MyAbortCondition.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }


        private void MyDescription_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (Command != null)
            {
                SignalBeginEdit();
                Command.Description = MyDescription.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Builds the one-line summary from localized templates: the point source, an optional
        /// angle part, then the speed, acceleration and smoothing, then the description.
        /// </summary>
        public override string Caption
        {
            get
            {
                if (Command == null)
                    return "";

                // Numbers use F0, so they are rounded to whole units; a helper X of 123.6 appears
                // as 124. In variable mode, only the two variable names are shown.
                string C = Command.FromVariable ? App.LoadString("CommandCtrl_Circular_Caption_Variable", Command.VariableHelperName, Command.VariableEndName) :
                                                  App.LoadString("CommandCtrl_Circular_Caption_Constant", 
                                                      String.Format("{0:F0}", Command.PosHelper.x), String.Format("{0:F0}", Command.PosHelper.y), String.Format("{0:F0}", Command.PosHelper.z),
                                                      String.Format("{0:F0}", Command.PosEnd.x), String.Format("{0:F0}", Command.PosEnd.y), String.Format("{0:F0}", Command.PosEnd.z));

                if (Command.UseAngle)
                {
                    // Added only when the step ends at an angle; an angle of 90.4 adds "90".
                    C += App.LoadString("CommandCtrl_Circular_Caption_Angle", String.Format("{0:F0}", Command.Angle));
                }

                C += App.LoadString("CommandCtrl_Circular_Caption_End", 
                    String.Format("{0:F0}", Command.velMms), String.Format("{0:F0}", Command.accelerationPercent), String.Format("{0:F0}", Command.smoothness));

                // A description is appended after " - " only when it is not empty.
                if (Command.Description != "") C += " - " + Command.Description;

                return C;
            }
        }

        /// <summary>
        /// Sets only the helper point from the robot's current pose; the orientation is left
        /// untouched.
        /// </summary>
        private void bTouchUpPos1_Click(object sender, RoutedEventArgs e)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            // Ignored while another update is running, and when no robot is present.
            if (Command != null && !IsUpdating && robot != null)
            {
                SignalBeginEdit();
                // Stops TbPosition_ValueChanged from firing on the box writes below; Command is
                // already written field by field.
                IsUpdating = true;
                DataTypes.RobotState rs = robot.RobotState;
                DataTypes.Matrix44 mat = rs.mat;
                IReadOnlyDictionary<string, DataTypes.UserFrame> userFrames = robot.CYVIREL.GetUserFrames();
                string activeUserFrame = robot.CYVIREL.ActiveUserFrame;
                // When the robot reports an active user frame it knows, the pose is converted into
                // that frame; otherwise the raw base-frame matrix position is used.
                if (userFrames.ContainsKey(activeUserFrame))
                {
                    // GetUserPose turns the robot's matrix into a position and orientation in the
                    // user frame; this button uses only the position.
                    userFrames[activeUserFrame].GetUserPose(mat, out DataTypes.Vector3 userPos, out DataTypes.Vector3 userOri);
                    Command.PosHelper.x = userPos.x;
                    Command.PosHelper.y = userPos.y;
                    Command.PosHelper.z = userPos.z;
                    tbP2X.Value = userPos.x;
                    tbP2Y.Value = userPos.y;
                    tbP2Z.Value = userPos.z;
                    // The frame is stored together with the coordinates, so they stay consistent
                    // with each other.
                    Command.frameOfReference = activeUserFrame;
                }
                else
                {
                    // Fallback: the matrix translation is used directly, and the frame is recorded
                    // as the base frame.
                    Command.PosHelper.x = rs.mat.X;
                    Command.PosHelper.y = rs.mat.Y;
                    Command.PosHelper.z = rs.mat.Z;
                    tbP2X.Value = rs.mat.X;
                    tbP2Y.Value = rs.mat.Y;
                    tbP2Z.Value = rs.mat.Z;
                    Command.frameOfReference = LorviRel.BaseFrame;
                }
                // Updates the frame box to match; CopyDestinationToCommand will then find no
                // difference.
                MyFrame.Text = Command.frameOfReference;
                IsUpdating = false;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Sets the end point and the target orientation together from the current pose, in the
        /// same frame.
        /// </summary>
        private void bTouchUpPos2_Click(object sender, RoutedEventArgs e)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (Command != null && !IsUpdating && robot != null)
            {
                SignalBeginEdit();
                IsUpdating = true;
                DataTypes.RobotState rs = robot.RobotState;
                DataTypes.Matrix44 mat = rs.mat;
                IReadOnlyDictionary<string, DataTypes.UserFrame> userFrames = robot.CYVIREL.GetUserFrames();
                string activeUserFrame = robot.CYVIREL.ActiveUserFrame;
                if (userFrames.ContainsKey(activeUserFrame))
                {
                    userFrames[activeUserFrame].GetUserPose(mat, out DataTypes.Vector3 userPos, out DataTypes.Vector3 userOri);
                    Command.PosEnd.x = userPos.x;
                    Command.PosEnd.y = userPos.y;
                    Command.PosEnd.z = userPos.z;
                    tbP3X.Value = userPos.x;
                    tbP3Y.Value = userPos.y;
                    tbP3Z.Value = userPos.z;
                    // The orientation comes from the same user-frame conversion as the position.
                    Command.OriTarget.x = userOri.x;
                    Command.OriTarget.y = userOri.y;
                    Command.OriTarget.z = userOri.z;
                    tbP3A.Value = Command.OriTarget.x;
                    tbP3B.Value = Command.OriTarget.y;
                    tbP3C.Value = Command.OriTarget.z;
                    Command.frameOfReference = activeUserFrame;
                }
                else
                {
                    Command.PosEnd.x = rs.mat.X;
                    Command.PosEnd.y = rs.mat.Y;
                    Command.PosEnd.z = rs.mat.Z;
                    tbP3X.Value = rs.mat.X;
                    tbP3Y.Value = rs.mat.Y;
                    tbP3Z.Value = rs.mat.Z;
                    // In the base-frame case, the orientation comes from the robot state's A, B
                    // and C angles, narrowed to float.
                    Command.OriTarget.x = (float)rs.A;
                    Command.OriTarget.y = (float)rs.B;
                    Command.OriTarget.z = (float)rs.C;
                    tbP3A.Value = Command.OriTarget.x;
                    tbP3B.Value = Command.OriTarget.y;
                    tbP3C.Value = Command.OriTarget.z;
                    Command.frameOfReference = LorviRel.BaseFrame;
                }
                MyFrame.Text = Command.frameOfReference;
                IsUpdating = false;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Sets the target orientation from the current pose, and the external-axis targets from
        /// the current joint values.
        /// </summary>
        private void bTouchUpOriExt_Click(object sender, RoutedEventArgs e)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (Command != null && !IsUpdating && robot != null)
            {
                SignalBeginEdit();
                IsUpdating = true;
                DataTypes.RobotState rs = robot.RobotState;
                DataTypes.Matrix44 mat = rs.mat;
                IReadOnlyDictionary<string, DataTypes.UserFrame> userFrames = robot.CYVIREL.GetUserFrames();
                string activeUserFrame = robot.CYVIREL.ActiveUserFrame;
                if (userFrames.ContainsKey(activeUserFrame))
                {
                    userFrames[activeUserFrame].GetUserPose(mat, out DataTypes.Vector3 userPos, out DataTypes.Vector3 userOri);
                    Command.OriTarget.x = userOri.x;
                    Command.OriTarget.y = userOri.y;
                    Command.OriTarget.z = userOri.z;
                    tbP3A.Value = Command.OriTarget.x;
                    tbP3B.Value = Command.OriTarget.y;
                    tbP3C.Value = Command.OriTarget.z;
                    Command.frameOfReference = activeUserFrame;
                }
                else
                {
                    Command.OriTarget.x = (float)rs.A;
                    Command.OriTarget.y = (float)rs.B;
                    Command.OriTarget.z = (float)rs.C;
                    tbP3A.Value = Command.OriTarget.x;
                    tbP3B.Value = Command.OriTarget.y;
                    tbP3C.Value = Command.OriTarget.z;
                    Command.frameOfReference = LorviRel.BaseFrame;
                }
                MyFrame.Text = Command.frameOfReference;
                // Joint indices 6 to 8 are the same ones UpdateLogic uses for the E1 to E3 units;
                // they are copied whether or not those axes exist.
                Command.ExtTarget.x = (float)rs.axis[6];
                Command.ExtTarget.y = (float)rs.axis[7];
                Command.ExtTarget.z = (float)rs.axis[8];
                tbE1.Value = Command.ExtTarget[0];
                tbE2.Value = Command.ExtTarget[1];
                tbE3.Value = Command.ExtTarget[2];
                IsUpdating = false;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Writes the frame box text into the step only when it differs from the stored frame, so
        /// several events for one change raise at most one edit.
        /// </summary>
        private void CopyDestinationToCommand()
        {
            if (Command != null && Command.frameOfReference != MyFrame.Text)
            {
                SignalBeginEdit();
                Command.frameOfReference = MyFrame.Text;
                SignalCaptionChanged();
                SignalEndEdit();
            }
        }

        /// <summary>
        /// Picks up a choice made from the drop-down list.
        /// </summary>
        private void MyFrame_DropDownClosed(object sender, EventArgs e)
        {
            CopyDestinationToCommand();
        }

        /// <summary>
        /// SelectionChanged can fire before Text reflects the new item, so the other two events
        /// repeat this check.
        /// </summary>
        private void MyFrame_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            CopyDestinationToCommand();
        }

        /// <summary>
        /// Picks up a frame name typed directly into the editable box.
        /// </summary>
        private void MyFrame_LostFocus(object sender, RoutedEventArgs e)
        {
            CopyDestinationToCommand();
        }
    }
}
