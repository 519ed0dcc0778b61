/*
 * Fills an about panel with application details from App and, while a robot is connected, with the
 * robot's name, type, server version, velocity setting and simulation state, refreshing whenever
 * KinematicsManager reports a connection change. A hidden gesture of ten quick clicks toggles
 * expert mode on the Blackboard, saves the startup configuration and reports the new state in a
 * dialog.
 */
using System;
using System.Windows.Input;

using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Message;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Interaktionslogik für AboutControl.xaml
    /// </summary>
    public partial class AboutControl
    {
        public AboutControl()
        {
            InitializeComponent();

            Version.Text = App.SWVersionMajorMinorPatch + ", " + App.SWDate.ToShortDateString();
            Contact.Text = App.SWContactInfo;
            Copyright.Text = App.SWCopyright;
            Company.Text = App.SWVendor;
            Product.Text = App.SWName;

            KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;
            UpdateCoreInfo();
        }

        private void OnConnectionChanged(bool isConnected)
        {
            UpdateCoreInfo();
        }

        private void UpdateCoreInfo()
        {
            // ConnectionChanged may be raised off the UI thread; then the method re-queues itself
            // on the dispatcher and returns, because WPF controls may only be touched from their
            // owning thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(UpdateCoreInfo));
                return;
            }

            RobotMaster robot = KinematicsManager.Instance.Robot;
            // A null robot and a disconnected robot both take the else branch, which hides the
            // whole robot panel without clearing its old text.
            if (robot?.IsConnected == true)
            {
                CoreRobotName.Text = robot.RobotName;
                CoreRobotType.Text = robot.RobotType;
                CoreVersion.Text = robot.CYVIREL.ServerVersion;

                // Exactly one of the three velocity labels is made visible; a value outside these
                // cases leaves the labels as they were.
                switch (robot.VelocitySetting)
                {
                    case VelocitySetting.Automatic:

                        CoreVelocitySetting24V.Visibility = System.Windows.Visibility.Hidden;
                        CoreVelocitySetting48V.Visibility = System.Windows.Visibility.Hidden;
                        CoreVelocitySettingAutomatic.Visibility = System.Windows.Visibility.Visible;
                        break;

                    case VelocitySetting.Voltage24V:
                        CoreVelocitySetting24V.Visibility = System.Windows.Visibility.Visible;
                        CoreVelocitySetting48V.Visibility = System.Windows.Visibility.Hidden;
                        CoreVelocitySettingAutomatic.Visibility = System.Windows.Visibility.Hidden;
                        break;

                    case VelocitySetting.Voltage48V:
                        CoreVelocitySetting24V.Visibility = System.Windows.Visibility.Hidden;
                        CoreVelocitySetting48V.Visibility = System.Windows.Visibility.Visible;
                        CoreVelocitySettingAutomatic.Visibility = System.Windows.Visibility.Hidden;
                        break;
                }

                // Collapsed rather than Hidden, so the unused simulation label takes no layout
                // space.
                CoreSimulationYes.Visibility = robot.IsSimulation ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
                CoreSimulationNo.Visibility = robot.IsSimulation ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;

                spAboutRobot.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                spAboutRobot.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        private static readonly TimeSpan maxClickDelay = TimeSpan.FromSeconds(10);

        private DateTime lastClick = DateTime.Now;
        private int clickCount;

        private void TextBlock_MouseDown(object sender, MouseButtonEventArgs e)
        {
            DateTime currentTime = DateTime.Now;
            // The gap is measured from the previous click, not the first, so clicks at 0, 5 and 12
            // seconds give a count of 3, since 12 minus 5 is under 10; a gap of 10 seconds or more
            // restarts the count at 1.
            if (currentTime - lastClick < maxClickDelay)
            {
                clickCount++;
            }
            else
            {
                clickCount = 1;
            }

            lastClick = currentTime;

            if (clickCount >= 10)
            {
                // Reset to 0 so the next toggle needs another ten clicks.
                clickCount = 0;
                Blackboard.Instance.ExpertMode = !Blackboard.Instance.ExpertMode;

                // Writes the configuration so the toggled expert mode is saved.
                Blackboard.Instance.StartUpConfiguration.Write();

                if (Blackboard.Instance.ExpertMode)
                {
                    MessageDialog.ShowInfo("You are now an expert, be careful!", null, true, MessageDialog.Buttons.OK, true);
                }
                else
                {
                    MessageDialog.ShowInfo("Expert mode disabled!", null, true, MessageDialog.Buttons.OK, true);
                }
            }
        }
    }
}
