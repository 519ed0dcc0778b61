/*
 * Hosts the project, robot and tool configuration panels and shows them only while a robot is
 * connected, with a "Not connected" message otherwise. It follows the connection through
 * KinematicsManager.ConnectionChanged and reloads the tool list each time the control becomes
 * visible. A firmware parameter section, shown only for IsBelbefenCan robots, reads and writes
 * drive parameters on a worker thread and opens the backup folder.
 */
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Hardware.AmpParameter;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Message;

using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.ConfigFileAccess
{
	/// <summary>
	/// Class RemoteConfigurationControl.
	/// Implements the <see cref="System.Windows.Controls.UserControl" />
	/// Implements the <see cref="System.Windows.Markup.IComponentConnector" />
	/// </summary>
	/// <seealso cref="System.Windows.Controls.UserControl" />
	/// <seealso cref="System.Windows.Markup.IComponentConnector" />
	public partial class RemoteConfigurationControl : UserControl
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Initializes a new instance of the <see cref="RemoteConfigurationControl"/> class.
		/// </summary>
		public RemoteConfigurationControl()
		{
			InitializeComponent();

			IsVisibleChanged += OnIsVisibleChanged;
			// Subscribes to a singleton event. The call below applies the current state at once,
			// because the event only reports later changes.
			KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;

			ContentToolConfig.SetAlternativeButtonsVisible();

			OnConnectionChanged(KinematicsManager.Instance.Robot?.IsConnected ?? false);
		}

		/// <summary>
		/// Callback for visibility changes.
		/// </summary>
		/// <param name="sender">Object sending the event.</param>
		/// <param name="e">Arguments for event.</param>
		private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (IsVisible)
			{
				ContentToolConfig.InitAsync();
			}
		}

		private void OnConnectionChanged(bool isConnected)
		{
			// The event may fire on another thread, so the handler posts itself to the dispatcher.
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke((Action<bool>)OnConnectionChanged, isConnected);
				return;
			}

			RobotMaster master = KinematicsManager.Instance.Robot;

			MessageNotConnected.Visibility = isConnected ? Visibility.Collapsed : Visibility.Visible;
			spConfiguration.Visibility = isConnected ? Visibility.Visible : Visibility.Collapsed;
			spFirmwareParameters.Visibility = (master?.IsBelbefenCan == true) ? Visibility.Visible : Visibility.Collapsed;
			// With no robot, master?.IsSimulation is null, which is not false, so both buttons are
			// disabled.
			bFirmwareParameterDownload.IsEnabled = (master?.IsSimulation == false);
			bFirmwareParameterUpload.IsEnabled = (master?.IsSimulation == false);
		}

		#region Firmware Parameters Section

		private void bFirmwareParameterDownload_Click(object sender, RoutedEventArgs e)
		{
			// Runs off the UI thread; the result and the out value are discarded here.
			Task.Factory.StartNew(() =>
			{
				KinematicsManager.Instance.Robot?.HardwareInterface.GetFirmwareParameters("", true, out _);
			});
		}

		private void bFirmwareParameterUpload_Click(object sender, RoutedEventArgs e)
		{
			var master = KinematicsManager.Instance.Robot;

			if (master != null)
			{
				string question = App.LoadString("SetAmpConfigConfirmation");
				string caption = App.LoadString("ConfirmationMsgBoxTitle");

				// The user confirms before choosing a file, and cancelling either step writes
				// nothing.
				var result = MessageDialog.ShowQuestion(question, caption, buttons: MessageDialog.Buttons.YesNo);
				if (result.Result != MessageDialog.ButtonResult.Yes)
				{
					return;
				}

				var fdialog = new Microsoft.Win32.OpenFileDialog();
				fdialog.Filter = App.LoadString("AmpConfigFilesFilter");
				fdialog.InitialDirectory = PathSingleton.Instance.FirmwareParameterBackupDir;
				fdialog.RestoreDirectory = true;
				if (fdialog.ShowDialog() == true)
				{
					Task.Factory.StartNew(() =>
					{
						master.HardwareInterface.SetFirmwareParameters(fdialog.FileName);
					});
				}
			}
		}

		private void bFirmwareParameterOpenDirectory_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				string dir = PathSingleton.Instance.FirmwareParameterBackupDir;
				// Any failure to start Explorer is logged and not shown to the user.
				System.Diagnostics.Process.Start("explorer.exe", dir);
			}
			catch (Exception ex)
			{
				log.Error("Could not open Windows Explorer: " + ex.Message);
			}
		}

		#endregion Firmware Parameters Section
	}
}
