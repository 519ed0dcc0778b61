/*
 * Shows the current robot's type name and server version in a status tile, refreshed whenever the
 * kinematics singleton reports a robot-list or connection change. Handlers are attached on Loaded
 * and detached on Unloaded, so the tile listens only while it is loaded. Each refresh runs on the
 * UI thread before it touches the text blocks.
 */
using System.Windows;
using System.Windows.Controls;
using RobotControl.Hardware;
using RobotControl.Kinematic;

namespace RobotControl.PkgUserInterface.RobotStatusBar.Tiles
{
	public partial class RobotTypeTile : UserControl
    {
		public RobotTypeTile()
        {
			InitializeComponent();
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Unsubscribing in OnUnloaded stops the long-lived singleton from keeping a reference
            // to this tile. Update runs once here so the tile shows the state at load time instead
            // of waiting for the first event.
            KinematicsManager.Instance.RobotListChanged += Update;
            KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;
            Update();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            KinematicsManager.Instance.RobotListChanged -= Update;
            KinematicsManager.Instance.ConnectionChanged -= OnConnectionChanged;
        }

        /// <summary>
        /// The flag is ignored because the tile re-reads all of its state from the manager.
        /// </summary>
        private void OnConnectionChanged(bool isConnected)
        {
            Update();
        }

        private void Update()
        {
            // Events may arrive on another thread, and Invoke blocks that thread until
            // InvokeUpdate has run on the dispatcher.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(InvokeUpdate);
                return;
            }
            InvokeUpdate();
        }

        private void InvokeUpdate()
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null)
            {
				string[] robotTypePath = robot.LocalRobotType.Split('\\');
				if (robotTypePath.Length >= 1)
				{
					// Only the last backslash-separated segment is shown, so "Robots\Arm6"
					// displays as "Arm6".
					RobotType.Text = robotTypePath[robotTypePath.Length - 1];
                    RobotTypeNotAvailable.Visibility = Visibility.Collapsed;
                    RobotType.Visibility = Visibility.Visible;
                    IsEnabled = true;
				}
				else
				{
					RobotTypeNotAvailable.Visibility = Visibility.Visible;
					RobotType.Visibility = Visibility.Collapsed;
					IsEnabled = false;
				}

                string coreVersion = robot.CYVIREL.ServerVersion;
                if (!string.IsNullOrEmpty(coreVersion))
				{
                    // Replaces the prefix with "V", so "V980-2.1" displays as "V2.1". A null or
                    // empty version hides the text block.
                    coreVersion = coreVersion.Replace("V980-", "V");
                    CoreVersion.Text = coreVersion;
					CoreVersion.Visibility = Visibility.Visible;
				}
                else
                    CoreVersion.Visibility = Visibility.Collapsed;
            }
            else
            {
                RobotTypeNotAvailable.Visibility = Visibility.Visible;
                RobotType.Visibility = Visibility.Collapsed;
                CoreVersion.Visibility = Visibility.Collapsed;
                IsEnabled = false;
            }
        }
    }
}
