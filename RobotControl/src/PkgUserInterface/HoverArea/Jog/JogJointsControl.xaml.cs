/*
 * Jog panel for joint mode: one row per robot joint A1-A6 with a - and a + button and the joint's
 * current value. While the panel is visible a timer copies the joints of the robot's state into
 * the view model, shows only the rows of the joints the robot has and enables them while the
 * robot is connected. Holding a button jogs that joint (see Jogging); hiding the panel stops it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RobotControl.Kinematic;

namespace RobotControl.PkgUserInterface.HoverArea.Jog
{
    /// <summary>
    /// Jogs the robot joints one at a time.
    /// </summary>
    public partial class JogJointsControl : UserControl
    {
        /// <summary>
        /// Robot of the last refresh; another robot can have other joint units, so its values are
        /// formatted anew.
        /// </summary>
        private RobotMaster m_robot;

        public JogJointsControl()
        {
            InitializeComponent();

            Jogging.RefreshWhileVisible(this, UpdateValues);
        }

        private void UpdateValues()
        {
            JogJointsControl_ViewModel vm = (JogJointsControl_ViewModel)DataContext;
            RobotMaster robot = KinematicsManager.Instance.Robot;
            bool connected = robot?.IsConnected == true;
            int joints = robot?.KinematicInfo.RobotAxes.Count ?? 0;

            vm.IsA1Enabled = connected;
            vm.IsA2Enabled = connected;
            vm.IsA3Enabled = connected;
            vm.IsA4Enabled = connected;
            vm.IsA5Enabled = connected;
            vm.IsA6Enabled = connected;

            vm.VisibilityA1 = joints >= 1 ? Visibility.Visible : Visibility.Collapsed;
            vm.VisibilityA2 = joints >= 2 ? Visibility.Visible : Visibility.Collapsed;
            vm.VisibilityA3 = joints >= 3 ? Visibility.Visible : Visibility.Collapsed;
            vm.VisibilityA4 = joints >= 4 ? Visibility.Visible : Visibility.Collapsed;
            vm.VisibilityA5 = joints >= 5 ? Visibility.Visible : Visibility.Collapsed;
            vm.VisibilityA6 = joints >= 6 ? Visibility.Visible : Visibility.Collapsed;

            if (robot != null)
            {
                double[] axis = robot.RobotState.axis;
                vm.ValueA1 = axis[0];
                vm.ValueA2 = axis[1];
                vm.ValueA3 = axis[2];
                vm.ValueA4 = axis[3];
                vm.ValueA5 = axis[4];
                vm.ValueA6 = axis[5];
            }
            if (robot != m_robot)
            {
                m_robot = robot;
                vm.ForceUpdateAxisValues();
            }
        }

        private void JogButton_Down(object sender, MouseButtonEventArgs e)
        {
            Jogging.Press(sender);
        }

        private void JogButton_Up(object sender, MouseEventArgs e)
        {
            Jogging.Release();
        }
    }
}
