/*
 * Downloads the robot configuration (robot XML) that the connected controller uses, and uploads a
 * local robot XML over it, through the controller's own file transfer (CYVIREL). The remote file
 * is the controller's nominal description of the loaded robot type, "Robots/<type>/<simple
 * type>.xml" in its data folder, the file the project save also copies. Uploads accept only XML
 * files whose root element is Robot. Transfers run on a worker thread and report their result in
 * a message.
 */
using RobotControl.Hardware;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Message;

using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.ConfigFileAccess
{
	/// <summary>
	/// Interaction logic for RobotConfigurationFileAccessControl.xaml
	/// </summary>
	public partial class RobotConfigurationFileAccessControl : UserControl
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private static readonly TimeSpan TransferTimeout = TimeSpan.FromSeconds(10);

		public RobotConfigurationFileAccessControl()
		{
			InitializeComponent();
			IsVisibleChanged += OnIsVisibleChanged;
		}

		private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (IsVisible)
			{
				tbRobotFile.Text = GetRemoteRobotFile() ?? App.LoadString("RemoteConfigCtrl_NoRobotLoaded", App.LoadString("SWNameShort"));
			}
		}

		/// <summary>
		/// The loaded robot's configuration relative to the controller's data folder, e.g.
		/// "Robots/Arms/R1/R1.xml"; null without a robot.
		/// </summary>
		private static string GetRemoteRobotFile()
		{
			RobotMaster robot = KinematicsManager.Instance.Robot;
			if (robot == null)
			{
				return null;
			}
			return "Robots/" + robot.RobotType.Replace('\\', '/') + "/" + robot.RobotTypeSimple + ".xml";
		}

		private void bDownloadRobot_Click(object sender, RoutedEventArgs e)
		{
			LorviRel client = KinematicsManager.Instance.Robot?.CYVIREL;
			string remoteFile = GetRemoteRobotFile();
			if (client?.IsConnected != true || remoteFile == null)
			{
				MessageDialog.ShowError(App.LoadString("RemoteConfigCtrl_DownloadConfigNoRobot"));
				return;
			}

			var dialog = new Microsoft.Win32.SaveFileDialog();
			dialog.Title = App.LoadString("RemoteConfigCtrl_DownloadRobot");
			dialog.Filter = App.LoadString("RobotFilesAllFilter");
			dialog.FileName = Path.GetFileName(remoteFile);
			if (dialog.ShowDialog() != true)
			{
				return;
			}

			string localFile = dialog.FileName;
			Task.Factory.StartNew(() =>
			{
				try
				{
					if (!client.DownloadFile(remoteFile, localFile, TransferTimeout, false))
					{
						throw new Exception(App.LoadString("ToolConfigCtrl_DownloadFailed"));
					}
					MessageDialog.ShowInfo(App.LoadString("RemoteConfigCtrl_RobotDownloaded"));
				}
				catch (Exception ex)
				{
					log.ErrorFormat("Could not download robot configuration '{0}' to '{1}': {2}", remoteFile, localFile, ex.Message);
					MessageDialog.ShowError(App.LoadString("RemoteConfigCtrl_CouldNotDownloadRobot") + " " + ex.Message);
				}
			});
		}

		/// <summary>
		/// Replaces the controller's robot configuration by a local robot XML; the remote name
		/// stays, whatever the local file is called.
		/// </summary>
		private void bUploadRobot_Click(object sender, RoutedEventArgs e)
		{
			LorviRel client = KinematicsManager.Instance.Robot?.CYVIREL;
			string remoteFile = GetRemoteRobotFile();
			if (client?.IsConnected != true || remoteFile == null)
			{
				MessageDialog.ShowError(App.LoadString("RemoteConfigCtrl_UploadConfigNoRobot"));
				return;
			}

			var dialog = new Microsoft.Win32.OpenFileDialog();
			dialog.Title = App.LoadString("RemoteConfigCtrl_UploadRobot");
			dialog.Filter = App.LoadString("RobotFilesAllFilter");
			dialog.FileName = Path.GetFileName(remoteFile);
			if (dialog.ShowDialog() != true)
			{
				return;
			}

			string localFile = dialog.FileName;
			if (!File.Exists(localFile))
			{
				MessageDialog.ShowError(App.LoadString("RemoteConfigCtrl_CouldNotUploadRobot") + ": " + App.LoadString("RemoteConfigCtrl_FileNotExist", localFile));
				return;
			}
			if (!ToolConfigurationFileAccessControl.ValidateXmlRoot(localFile, "Robot"))
			{
				MessageDialog.ShowError(App.LoadString("RemoteConfigCtrl_CouldNotUploadRobot") + ": " + App.LoadString("RemoteConfigCtrl_WrongFileType", localFile));
				return;
			}

			Task.Factory.StartNew(() =>
			{
				try
				{
					client.UploadFile(localFile, remoteFile, LorviRel.FileTransferMode.Text);
					MessageDialog.ShowInfo(App.LoadString("RemoteConfigCtrl_RobotUploaded"));
				}
				catch (Exception ex)
				{
					log.ErrorFormat("Could not upload robot configuration '{0}' to '{1}': {2}", localFile, remoteFile, ex.Message);
					MessageDialog.ShowError(App.LoadString("RemoteConfigCtrl_CouldNotUploadRobot") + ": " + ex.Message);
				}
			});
		}
	}
}
