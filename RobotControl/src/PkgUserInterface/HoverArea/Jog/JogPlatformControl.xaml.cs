/*
 * Jog panel for platform mode: forward (X), lateral (Y) and rotation with a - and a + button each,
 * and the platform's pose from odometry (x and y in metres, heading in degrees). While the panel
 * is visible a timer refreshes the pose and enables the buttons while a robot with a platform is
 * connected. Holding a button moves the platform (see Jogging); hiding the panel stops it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RobotControl.DataTypes;
using RobotControl.Kinematic;

namespace RobotControl.PkgUserInterface.HoverArea.Jog
{
    /// <summary>
    /// Jogs the mobile platform.
    /// </summary>
    public partial class JogPlatformControl : UserControl
    {
        public JogPlatformControl()
        {
            InitializeComponent();

            Jogging.RefreshWhileVisible(this, UpdateValues);
        }

        private void UpdateValues()
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            bool enabled = robot?.IsConnected == true && robot.HasPlatform;
            spAxes.IsEnabled = enabled;

            if (enabled)
            {
                Pose pose = robot.RobotState.platformPosition;
                ValueX.Text = string.Format(UnitsProvider.Instance.FormatM, pose.x);
                ValueY.Text = string.Format(UnitsProvider.Instance.FormatM, pose.y);
                ValueHeading.Text = string.Format(UnitsProvider.Instance.FormatDegree, pose.HeadingDeg);
            }
            else
            {
                ValueX.Text = ValueY.Text = ValueHeading.Text = UnitsProvider.Instance.NA;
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
