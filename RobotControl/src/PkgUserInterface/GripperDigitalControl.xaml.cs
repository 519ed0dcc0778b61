/*
 * Drives the two buttons of the digital gripper panel, which fully open or fully close the current
 * robot's gripper. Loaded and five kinematics manager events all lead to UpdateState. UpdateState
 * marshals onto the UI thread and recomputes which buttons are enabled from the robot state and
 * the tool's current position. The click handlers send 100 to open and 0 to close through
 * SetGripper.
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
    /// Zeigt GUI-Steuerung für einen digitalen Greifer ab
    /// </summary>
    public partial class GripperDigitalControl
    {

        #region --- Lokale Variablen ---



        #endregion

        #region --- Konstruktor ---



        public GripperDigitalControl()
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
            ToolOffset   tool  = robot?.HardwareInterface?.ToolLink;
            // The buttons are usable only while the run state is Disabled, and then only if the
            // robot is either not connected or has its motors enabled. Every other combination
            // falls through to the lines that disable both buttons.
            if (tool != null && robot.RunState == RunState.Disabled)
            {
                if (robot.IsConnected == false || robot.IsMotorsEnabled == true)
                {
                    double pos = tool.CurrentState;
                    // On the 0 to 100 scale the click handlers use, close is offered from 1 upward
                    // and open up to 99. A reading of 0.5 allows only opening, 99.5 allows only
                    // closing, and 50 enables both.
                    this.CloseFullButton.IsEnabled = (pos >=  1.0);
                    this.OpenFullButton.IsEnabled  = (pos <= 99.0);
                    return;
                }
            }
            this.CloseFullButton.IsEnabled = false;
            this.OpenFullButton.IsEnabled  = false;
        }


        /// <summary>
        /// Matches the tool-event signature; the passed tool is ignored because the state is
        /// re-read from the current robot.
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


        #endregion

    }

}
