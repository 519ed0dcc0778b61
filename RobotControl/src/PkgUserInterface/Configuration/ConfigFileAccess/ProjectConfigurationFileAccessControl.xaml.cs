/*
 * Downloads the project file that the connected controller has loaded, and uploads a local project
 * file over it, through the controller's own file transfer (CYVIREL). The file name is asked from
 * the controller each time the control becomes visible; its remote path is relative to the
 * controller's data folder ("Projects/..."). Uploads accept only XML files whose root element is
 * ProjectFile. Transfers run on a worker thread and report their result in a message.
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
	/// Interaction logic for ProjectConfigurationFileAccessControl.xaml
	/// </summary>
	public partial class ProjectConfigurationFileAccessControl : UserControl
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private static readonly TimeSpan TransferTimeout = TimeSpan.FromSeconds(10);

		/// <summary>
		/// Remote project file relative to the controller's data folder, or null while unknown.
		/// </summary>
		private string m_remoteProject;

		public ProjectConfigurationFileAccessControl()
		{
			InitializeComponent();
			IsVisibleChanged += OnIsVisibleChanged;
		}

		private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (IsVisible)
			{
				Task.Factory.StartNew(QueryRemoteProjectFile);
			}
		}

		/// <summary>
		/// Asks the controller for its project file and shows it. The controller reports a path in
		/// its data folder; the part from "Projects/" on is kept, e.g. "/x/Data/Projects/a.prj"
		/// becomes "Projects/a.prj".
		/// </summary>
		private void QueryRemoteProjectFile()
		{
			string remoteProject = null;
			LorviRel client = KinematicsManager.Instance.Robot?.CYVIREL;
			if (client?.IsConnected == true)
			{
				try
				{
					var task = client.GetProjectFileAsync(TimeSpan.FromSeconds(2));
					task.Wait();
					remoteProject = task.Result.Replace('\\', '/');
					int idx = remoteProject.IndexOf("/Projects/");
					if (idx > 0)
					{
						remoteProject = remoteProject.Substring(idx + 1);
					}
				}
				catch (Exception ex)
				{
					log.ErrorFormat("Could not get the project file of the robot control: {0}", ex.InnerException?.Message ?? ex.Message);
				}
			}

			Dispatcher.Invoke(() =>
			{
				m_remoteProject = remoteProject;
				tbProjectFile.Text = remoteProject ?? App.LoadString("NotAvailable");
			});
		}

		private void bDownloadProject_Click(object sender, RoutedEventArgs e)
		{
			LorviRel client = KinematicsManager.Instance.Robot?.CYVIREL;
			if (client?.IsConnected != true || string.IsNullOrEmpty(m_remoteProject))
			{
				MessageDialog.ShowError(App.LoadString("RemoteConfigCtrl_CouldNotDownloadProject") + ": " + App.LoadString("RemoteConfigCtrl_NotConnected"));
				return;
			}

			var dialog = new Microsoft.Win32.SaveFileDialog();
			dialog.Title = App.LoadString("RemoteConfigCtrl_DownloadProject");
			dialog.Filter = App.LoadString("ProjectFilesAllFilter");
			dialog.FileName = Path.GetFileName(m_remoteProject);
			if (dialog.ShowDialog() != true)
			{
				return;
			}

			string remoteFile = m_remoteProject;
			string localFile = dialog.FileName;
			Task.Factory.StartNew(() =>
			{
				try
				{
					if (!client.DownloadFile(remoteFile, localFile, TransferTimeout, false))
					{
						throw new Exception(App.LoadString("ToolConfigCtrl_DownloadFailed"));
					}
					MessageDialog.ShowInfo(App.LoadString("RemoteConfigCtrl_ProjectDownloaded"));
				}
				catch (Exception ex)
				{
					log.ErrorFormat("Could not download project file '{0}' to '{1}': {2}", remoteFile, localFile, ex.Message);
					MessageDialog.ShowError(App.LoadString("RemoteConfigCtrl_CouldNotDownloadProject") + ": " + ex.Message);
				}
			});
		}

		/// <summary>
		/// Replaces the controller's project file by a local one; the remote name stays, whatever
		/// the local file is called.
		/// </summary>
		private void bUploadProject_Click(object sender, RoutedEventArgs e)
		{
			LorviRel client = KinematicsManager.Instance.Robot?.CYVIREL;
			if (client?.IsConnected != true || string.IsNullOrEmpty(m_remoteProject))
			{
				MessageDialog.ShowError(App.LoadString("RemoteConfigCtrl_CouldNotUploadProject") + ": " + App.LoadString("RemoteConfigCtrl_NotConnected"));
				return;
			}

			var dialog = new Microsoft.Win32.OpenFileDialog();
			dialog.Title = App.LoadString("RemoteConfigCtrl_UploadProject");
			dialog.Filter = App.LoadString("ProjectFilesAllFilter");
			dialog.FileName = Path.GetFileName(m_remoteProject);
			if (dialog.ShowDialog() != true)
			{
				return;
			}

			string localFile = dialog.FileName;
			if (!File.Exists(localFile))
			{
				MessageDialog.ShowError(App.LoadString("RemoteConfigCtrl_CouldNotUploadProject") + ": " + App.LoadString("RemoteConfigCtrl_FileNotExist", localFile));
				return;
			}
			if (!ToolConfigurationFileAccessControl.ValidateXmlRoot(localFile, "ProjectFile"))
			{
				MessageDialog.ShowError(App.LoadString("RemoteConfigCtrl_CouldNotUploadProject") + ": " + App.LoadString("RemoteConfigCtrl_WrongFileType", localFile));
				return;
			}

			string remoteFile = m_remoteProject;
			Task.Factory.StartNew(() =>
			{
				try
				{
					client.UploadFile(localFile, remoteFile, LorviRel.FileTransferMode.Text);
					MessageDialog.ShowInfo(App.LoadString("RemoteConfigCtrl_ProjectUploaded"));
				}
				catch (Exception ex)
				{
					log.ErrorFormat("Could not upload project file '{0}' to '{1}': {2}", localFile, remoteFile, ex.Message);
					MessageDialog.ShowError(App.LoadString("RemoteConfigCtrl_CouldNotUploadProject") + ": " + ex.Message);
				}
			});
		}
	}
}
