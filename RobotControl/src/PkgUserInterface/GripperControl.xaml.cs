/*
 * Chooses which of two gripper panels to show for the current robot. The digital panel appears
 * when the tool link's protocol is "digital" in any letter case, the linear panel appears for any
 * other protocol, and neither appears when the robot, its hardware interface or its tool link is
 * missing. The choice is made when the control loads and again whenever the kinematics manager
 * reports a changed robot list or tool configuration. Each of these paths goes through
 * UpdateGripper, which moves the work onto the UI thread.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RobotControl.Kinematic;
using RobotControl.DataTypes;
using RobotControl.Hardware;

namespace RobotControl.PkgUserInterface
{

    /// <summary>
    /// Zeigt GUI-Steuerung für den Greifer ab
    /// </summary>
    public partial class GripperControl
    {

        #region --- Lokale Variablen ---



        #endregion

        #region --- Konstruktor ---



        public GripperControl()
        {
            this.InitializeComponent();

            this.Loaded += this.GripperControl_Loaded;

            // Both events lead into UpdateGripper, whose dispatcher check lets them arrive on any
            // thread.
            KinematicsManager.Instance.RobotListChanged += UpdateGripper;
            KinematicsManager.Instance.ToolConfigChanged += UpdateGripper;
        }


        #endregion


        #region --- Funktionen/Methoden ---


        private void GripperControl_Loaded(Object sender, RoutedEventArgs e)
        {
            UpdateGripper();
        }


        private void InvokeUpdateGripper()
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null && robot.HardwareInterface != null && robot.HardwareInterface.ToolLink != null)
            {
                // ToLower makes the match ignore case, so "Digital" or "DIGITAL" also selects the
                // digital panel.
                if (robot.HardwareInterface.ToolLink.Protocol.ToLower() == "digital")
                {
                    this.LinearGripper.Visibility = Visibility.Collapsed;
                    this.DigitalGripper.Visibility = Visibility.Visible;
                }
                else
                {
                    this.LinearGripper.Visibility = Visibility.Visible;
                    this.DigitalGripper.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                this.LinearGripper.Visibility = Visibility.Collapsed;
                this.DigitalGripper.Visibility = Visibility.Collapsed;
            }
        }


        private void UpdateGripper()
        {
            // Off the UI thread the update is queued with BeginInvoke, so the raising thread does
            // not wait; on the UI thread it runs at once.
            if (!this.Dispatcher.CheckAccess())
                this.Dispatcher.BeginInvoke(new Action(() => InvokeUpdateGripper()));
            else
                this.InvokeUpdateGripper();
        }


        #endregion

    }

}
