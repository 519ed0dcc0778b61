/*
 * Drives the linear gripper panel, which has a progress bar and text showing how far the current
 * robot's gripper is open. It also has buttons that open or close the gripper fully or in steps of
 * 10. Loaded and five kinematics manager events all lead to UpdateState, which marshals onto the
 * UI thread and refreshes the display and the buttons from the tool link's CurrentState. The full
 * buttons send 100 or 0 through SetGripper. The step buttons read the current position, add or
 * subtract 10, and clamp the result to 0..100 before sending it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RobotControl.Kinematic;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Programs;

namespace RobotControl.PkgUserInterface
{

    /// <summary>
    /// Zeigt GUI-Steuerung für einen linearen Greifer ab
    /// </summary>
    public partial class GripperLinearControl
    {

        #region --- Lokale Variablen ---



        #endregion

        #region --- Konstruktor ---



        public GripperLinearControl()
        {
            this.InitializeComponent();

            KinematicsManager.Instance.RobotListChanged += UpdateState;
            KinematicsManager.Instance.ToolStateChanged += UpdateState;
            KinematicsManager.Instance.ToolConfigChanged += UpdateState;
            KinematicsManager.Instance.RunStateChanged += UpdateState;
            KinematicsManager.Instance.MotionEnabledChanged += UpdateState;

            this.Loaded += this.OnLoaded;
        }

        #endregion

        #region --- Funktionen/Methoden ---


        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            UpdateState();
        }


        private void InvokeUpdateState()
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null)
            {
                // The display is live only while the run state is Disabled and the robot is either
                // disconnected or has its motors enabled. Otherwise the reset block at the end of
                // the method runs.
                if (robot.HardwareInterface?.ToolLink != null && robot.RunState == RunState.Disabled)
                {
                    if (robot.IsConnected == false || robot.IsMotorsEnabled == true)
                    {
                        double pos = robot.HardwareInterface.ToolLink.CurrentState;
                        this.ProgressOpen.Value = pos;
                        // The position is substituted into the localized GripperLinearState text
                        // as format argument 0.
                        this.PercentOpen.Text   = String.Format(App.LoadString("GripperLinearState"), pos);
                        // Closing is allowed above 0 and opening below 100. At 0 only the open
                        // buttons work, at 100 only the close buttons work, and at 40 all four
                        // work.
                        if (pos > 0.0)
                        {
                            this.CloseFullButton.IsEnabled = true;
                            this.CloseStepButton.IsEnabled = true;
                        }
                        else
                        {
                            this.CloseFullButton.IsEnabled = false;
                            this.CloseStepButton.IsEnabled = false;
                        }
                        if (pos < 100.0)
                        {
                            this.OpenFullButton.IsEnabled = true;
                            this.OpenStepButton.IsEnabled = true;
                        }
                        else
                        {
                            this.OpenFullButton.IsEnabled = false;
                            this.OpenStepButton.IsEnabled = false;
                        }
                        return;
                    }
                }
            }
            // This fallback covers a missing robot, a missing tool link or a blocking state. The
            // bar and the text show 0 % and all four buttons are disabled.
            this.ProgressOpen.Value        = 0.0;
            this.PercentOpen.Text          = "0 %";
            this.OpenFullButton.IsEnabled  = false;
            this.OpenStepButton.IsEnabled  = false;
            this.CloseFullButton.IsEnabled = false;
            this.CloseStepButton.IsEnabled = false;
        }


        /// <summary>
        /// Matches the tool-event signature; the passed tool is ignored and the current robot is
        /// read again.
        /// </summary>
        private void UpdateState(Kinematic.Tools.Tool source) => UpdateState();


        private void UpdateState()
        {
            if (!this.Dispatcher.CheckAccess())
                this.Dispatcher.BeginInvoke(new Action(() => InvokeUpdateState()));
            else
                this.InvokeUpdateState();
        }


        private void SetGripper(double position)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null)
                robot.CYVIREL.SetGripper(position);
            
        }


        private void OnOpenFull_Click(object sender, RoutedEventArgs e)
        {
            this.SetGripper(100.0);
        }


        private void OnCloseFull_Click(object sender, RoutedEventArgs e)
        {
            this.SetGripper(0.0);
        }


        private void OnOpenStep_Click(object sender, RoutedEventArgs e)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null)
            {
                double position = robot.HardwareInterface.ToolLink.CurrentState;
                // Steps up by 10 with a ceiling of 100, so 95 becomes 100 and 40 becomes 50.
                position = Math.Min(100.0, position + 10.0);
                this.SetGripper(position);
            }
        }


        private void OnCloseStep_Click(object sender, RoutedEventArgs e)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null)
            {
                double position = robot.HardwareInterface.ToolLink.CurrentState;
                // Steps down by 10 with a floor of 0, so 7 becomes 0 and 40 becomes 30.
                position = Math.Max(0.0, position - 10.0);
                this.SetGripper(position);
            }
        }


        #endregion

    }

}
