using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using RobotControl.Kinematic;
using RobotControl.Hardware;
using RobotControl.PkgUserInterface.Message;

namespace RobotControl.PkgUserInterface
{
	/// <summary>
	/// Interaction logic for ShutdownControl.xaml
	/// </summary>
	public partial class ShutdownControl : UserControl
	{
		private delegate void UpdateConnectionInvoker(bool available);

		public ShutdownControl()
		{
			InitializeComponent();
			this.IsVisibleChanged += IsVisibleChangedHandler;
		}

		//**************************************************************************************

		private void IsVisibleChangedHandler(object sender, DependencyPropertyChangedEventArgs e)
		{
			if ((bool)e.NewValue)
			{
				Init();
			}
		}

		//**************************************************************************************

		private void Init()
		{
			if (this.Dispatcher.CheckAccess() == false)
			{
				this.Dispatcher.BeginInvoke(new Action(Init));
				return;
			}
			UpdateHardwareConnection();
		}

		//**************************************************************************************

		private void UpdateHardwareConnection()
		{
			RobotMaster robot = KinematicsManager.Instance.Robot;
			bool connected = robot?.IsConnected ?? false;
			// add CPU/Module restart button, but not for simulation & PC version
			bool modules_available = connected && (robot?.IsBelbefenCan == true) && (robot?.IsSimulation == false);
			bool shutdownSupported = robot?.IsShutDownSupported ?? false;

			// Hardware specific commands
			bool isRaspberry = false;
			if (connected)
			{
				isRaspberry = (robot.CYVIREL.rServices.GetBoardType() == BoardType.Raspberry);
			}
			// Buttons
			bShutdownEmbCtrl.IsEnabled = connected && shutdownSupported && !ConnectionSingleton.Instance.IsCoreStartedByUs;
			bRebootEmbCtrl.IsEnabled = isRaspberry && shutdownSupported;
			bRestartRobotControl.IsEnabled = isRaspberry && shutdownSupported;
			spModules.Visibility = modules_available ? Visibility.Visible : Visibility.Collapsed;
			bRestartModules.IsEnabled = modules_available;
		}

		//**************************************************************************************

		private void UpdateUIDelayed()
		{
			// Update connection status after some time, e.g. after shutdown/reboot
			RobotMaster robot = KinematicsManager.Instance.Robot;
			if (robot != null)
			{
				Task.Factory.StartNew(() =>
				{
					for (int i = 0; i < 10; ++i)
					{
						// Wait for some time for the disconnect to happen when robot is connected
						if (!robot.IsConnected)
							break;
						Thread.Sleep(500);
					}
					Init();   // Will run on UI thread and check for invokation!
				});
			}
		}

		//**************************************************************************************

		public void ShutdownEmbCtrl() // public for automation testing
		{
			// Connected?
			RobotMaster robot = KinematicsManager.Instance.Robot;
			if (robot == null)
			{
				return;
			}

			// Confirmation
			if (MessageDialog.ShowQuestion(App.LoadString("ShutdownCtrl_ConfirmShutdown"), App.LoadString("ShutdownCtrl_ConfirmShutdownTitle")).Result == MessageDialog.ButtonResult.Yes)
			{
				// Send command to core or via rServices
				if (robot.IsConnected)
				{
					robot.CYVIREL.SendShutdownSystem();
				}
				else
				{
					robot.CYVIREL.rServices.Shutdown();
				}

				// Inform user
				MessageDialog.ShowInfo(App.LoadString("ShutdownCtrl_ShutdownEmbCtrlSent"));
				UpdateUIDelayed();   // This will disable the options when the connection is lost...
			}
		}

		//**************************************************************************************

		public void RebootEmbCtrl() // public for automation testing
		{
			// Connected?
			RobotMaster robot = KinematicsManager.Instance.Robot;
			if (robot == null)
			{
				return;
			}

			// Confirmation
			if (MessageDialog.ShowQuestion(App.LoadString("ShutdownCtrl_ConfirmReboot"), App.LoadString("ShutdownCtrl_ConfirmRebootTitle")).Result == MessageDialog.ButtonResult.Yes)
			{
				// Send command to core via rservices, as we want to restart the TC
				if (robot.CYVIREL.rServices.Reboot())
				{
					// Inform user
					MessageDialog.ShowInfo(App.LoadString("ShutdownCtrl_RebootEmbCtrlSent"));
					UpdateUIDelayed();   // This will disable the options when the connection is lost...
				}
				else
				{
					// Inform user
					MessageDialog.ShowInfo(App.LoadString("ShutdownCtrl_RebootEmbCtrlFailed"));
				}
			}
		}

		//**************************************************************************************

		public void RestartRobotControl() // public for automation testing
		{
			// Connected?
			RobotMaster robot = KinematicsManager.Instance.Robot;
			if (robot == null)
			{
				return;
			}

			// Confirmation
			if (MessageDialog.ShowQuestion(App.LoadString("ShutdownCtrl_ConfirmRestartTC"), App.LoadString("ShutdownCtrl_ConfirmRestartTCTitle")).Result == MessageDialog.ButtonResult.Yes)
			{
				// Send command to core via rservices, as we want to restart the TC
				if (robot.CYVIREL.rServices.RestartRobotControl())
				{
					// Inform user
					MessageDialog.ShowInfo(App.LoadString("ShutdownCtrl_RestartEmbCtrlSent"));
					UpdateUIDelayed();   // This will disable the options when the connection is lost...
				}
				else
				{
					// Inform user
					MessageDialog.ShowInfo(App.LoadString("ShutdownCtrl_RestartEmbCtrlFailed"));
				}
			}
		}

		//**************************************************************************************

		public void RestartModules() // public for automation testing
		{
			// Connected?
			RobotMaster robot = KinematicsManager.Instance.Robot;
			if (robot == null)
			{
				return;
			}

			// Confirmation
			if (MessageDialog.ShowQuestion(App.LoadString("ShutdownCtrl_ConfirmModuleRestart"), App.LoadString("ShutdownCtrl_ConfirmModuleRestartTitle")).Result != MessageDialog.ButtonResult.Yes)
			{
				// User answer was no so exit
				return;
			}

			// Clear error so the robot can be restarted
			robot.ResetError();

			// Give the error reset some time
			Thread.Sleep(1000);

			// Do module restart
			robot.HardwareInterface.RestartModules();
		}

		//**************************************************************************************

		private void bShutdownEmbCtrl_Click(object sender, RoutedEventArgs e)
		{
			ShutdownEmbCtrl();
		}

		//**************************************************************************************

		private void bRebootEmbCtrl_Click(object sender, RoutedEventArgs e)
		{
			RebootEmbCtrl();
		}

		//**************************************************************************************

		private void bRestartRobotControl_Click(object sender, RoutedEventArgs e)
		{
			RestartRobotControl();
		}

		//**************************************************************************************

		private void bRestartModules_Click(object sender, RoutedEventArgs e)
		{
			RestartModules();
		}

		//**************************************************************************************
	}
}
