/*
 * Shows the CYVIREL connection details of the robot, and stays disabled with every detail panel
 * collapsed until a connection is reported. The constructor subscribes to the KinematicsManager
 * connection event. The handler queues work onto the UI thread, re-reads the robot there, and
 * chooses between a simulation panel (port only) and a real-robot panel (IP and port), plus a
 * multi-client note. A hyperlink in the view opens its target through MainWindow.OpenWebsite.
 */
#region Using Directives

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

using RobotControl.Hardware;
using RobotControl.Kinematic;

#endregion

namespace RobotControl.PkgUserInterface.Configuration
{
    /// <summary>
    /// Information view.
    /// </summary>
    public partial class CYVIRELConfigurationControl : UserControl
    {
        #region Constructor

        /// <summary>
        /// Constructor
        /// </summary>
        public CYVIRELConfigurationControl()
        {
            InitializeComponent();

            // The control starts inert, and only the connection handler below enables it or
            // reveals any panel.
            IsEnabled = false;

            spRealRobot.Visibility = Visibility.Collapsed;
            spSimulation.Visibility = Visibility.Collapsed;
            tbMultiClientSupport.Visibility = Visibility.Collapsed;

            KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;
        }

        #endregion Constructor

        #region Event Methods

        /// <summary>
        /// Handles the ConnectionChanged event of the KinematicsManager.
        /// </summary>
        /// <param name="isConnected">if set to <c>true</c> [is connected].</param>
        private void OnConnectionChanged(bool isConnected)
        {
            // Determine what connection type we have; by default we expect a real robot
            bool showSimulation = false;
            // All flags start false, so a disconnected or null robot collapses all three panels.
            bool showRealRobot = false;
            bool showMultiClientSupport = false;

            // The event may not arrive on the UI thread, and controls must only be touched through
            // their Dispatcher. The queued action reads the robot state itself rather than using
            // isConnected, so it reflects the state when it runs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                RobotMaster robot = KinematicsManager.Instance.Robot;
                if (robot?.IsConnected == true)
                {

                    if (robot.CYVIREL.IsLocalHost)
                    {
                        showMultiClientSupport = true;
                        // A localhost core counts as simulation only if this application started
                        // it in simulation mode. Otherwise it is shown as a real robot at the
                        // loopback address.
                        if (ConnectionSingleton.Instance.IsCoreStartedByUs && ConnectionSingleton.Instance.IsSimulation)
                        {
                            showSimulation = true;
                            tbSimulationPort.Text = robot.CYVIREL.Port.ToString();
                        }
                        else
                        {
                            showRealRobot = true;
                            tbRealRobotIP.Text = "127.0.0.1";
                            tbRealRobotPort.Text = robot.CYVIREL.Port.ToString();
                        }
                    }
                    else
                    {
                        // A remote endpoint always shows the real-robot panel and the multi-client
                        // note.
                        showMultiClientSupport = true;
                        showRealRobot = true;

                        tbRealRobotIP.Text = robot.CYVIREL.IpAddress;
                        tbRealRobotPort.Text = robot.CYVIREL.Port.ToString();
                    }

                    IsEnabled = true;
                }
                else
                {
                    IsEnabled = false;
                }

                // Visibility is applied after both branches, so each event overwrites the previous
                // layout.
                spRealRobot.Visibility = showRealRobot ? Visibility.Visible : Visibility.Collapsed;
                spSimulation.Visibility = showSimulation ? Visibility.Visible : Visibility.Collapsed;
                tbMultiClientSupport.Visibility = showMultiClientSupport ? Visibility.Visible : Visibility.Collapsed;
            }));
        }

        /// <summary>
        /// Handles the RequestNavigate event of the Hyperlink control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="RequestNavigateEventArgs"/> instance containing the event data.</param>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            MainWindow.OpenWebsite(e.Uri.AbsoluteUri);
            // Marking the event handled stops the default navigation after the link has been
            // opened.
            e.Handled = true;
        }
        #endregion Event Methods
    }
}
