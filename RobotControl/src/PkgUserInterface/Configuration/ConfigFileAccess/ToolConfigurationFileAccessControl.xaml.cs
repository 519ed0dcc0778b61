/*
 * Lists, downloads, uploads and deletes tool definition XML files and their 3D model files on the
 * connected controller. Each operation first asks KinematicsManager for the robot and picks the
 * controller's own client when it is connected, otherwise an SSH/SFTP route through
 * RemoteServices. Listing runs on a worker thread and hands its result to UpdateToolsUI, which
 * fills the combo box on the UI thread. Download, add and delete parse the tool XML with
 * ToolFactory to find the 3D files that belong to it, so the XML must be on hand locally before
 * those files can be handled. Changes to the list are announced through AvailableToolsChanged.
 */
using Renci.SshNet;

using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Kinematic;
using RobotControl.Kinematic.Tools;
using RobotControl.PkgUserInterface.Message;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace RobotControl.PkgUserInterface.Configuration.ConfigFileAccess
{
	/// <summary>
	/// Interaction logic for ToolConfigurationFileAccessControl.xaml
	/// </summary>
	public partial class ToolConfigurationFileAccessControl : UserControl
	{
		/// <summary>
		/// Returns null when no robot is present, and every SSH path checks for that before use.
		/// </summary>
		private RemoteServices GetRemoteServices() => KinematicsManager.Instance.Robot?.CYVIREL.rServices;
		/// <summary>
		/// Items source of cbRemoteTool, so it may only be changed on the UI thread.
		/// </summary>
		private readonly ObservableCollection<string> m_remoteTools = new ObservableCollection<string>();
		public delegate void ToolListChange();
		public event ToolListChange AvailableToolsChanged;
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Initializes a new instance of the <see cref="ToolConfigurationFileAccessControl"/> class.
		/// </summary>
		public ToolConfigurationFileAccessControl()
		{
			this.InitializeComponent();

			cbRemoteTool.ItemsSource = m_remoteTools;
		}

		/// <summary>
		/// Set add/download buttons visibility
		/// </summary>
		public void SetAlternativeButtonsVisible()
		{
			bAddTool.Visibility = Visibility.Collapsed;
			bAddTool2.Visibility = Visibility.Visible;

			bDownloadTool.Visibility = Visibility.Collapsed;
			bDownloadTool2.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// The caller gets the task back but the list itself is applied later through the
		/// dispatcher.
		/// </summary>
		public Task InitAsync()
		{
			return Task.Factory.StartNew(() =>
			{
				LoadTools();
			});
		}

		/// <summary>
		/// Callback for changes in the SSH connection.
		/// </summary>
		/// <param name="connAvailable">if set to <c>true</c> [connection available].</param>
		private void OnSshConnectionChanged(bool connAvailable)
		{
			if (connAvailable)
			{
				LoadTools();
			}
		}

		private void LoadTools()
		{
			UpdateToolsUI(GetAvailableTools());
		}

		private void UpdateToolsUI(List<string> availableTools)
		{
			// LoadTools runs on a pool thread via InitAsync or LoadToolsAsync, so the update is
			// re-posted to the dispatcher before the bound collection is touched.
			if (!Dispatcher.CheckAccess())
			{
				Dispatcher.BeginInvoke(() => UpdateToolsUI(availableTools));
				return;
			}

			// The list is rebuilt on every call, so refreshing twice leaves no duplicates.
			m_remoteTools.Clear();
			availableTools.ForEach(t =>
			{
				m_remoteTools.Add(t);
			});
		}

		/// <summary>
		/// Loads the tools from the control asynchronuously.
		/// </summary>
		private void LoadToolsAsync()
		{
			Task.Factory.StartNew(LoadTools);
		}

		/// <summary>
		/// The route is chosen by the controller link alone; with no robot at all the result is an
		/// empty list and no error is logged.
		/// </summary>
		private List<string> GetAvailableTools()
		{
			RobotMaster master = KinematicsManager.Instance.Robot;
			if (master != null)
			{
				if (master.CYVIREL.IsConnected)
				{
					return GetAvailableToolsCYVIREL(master.CYVIREL);
				}
				else
				{
					return GetAvailableToolsSSH();
				}
			}
			else
			{
				return new List<string>();
			}
		}

		private List<string> GetAvailableToolsCYVIREL(LorviRel client)
		{
			List<string> availableTools = [];

			if (!client.IsConnected)
			{
				log.Error("Could not get available tools, CYVIREL is not connected");
				return availableTools;
			}

			try
			{
				// Blocks the calling thread for up to 2 seconds; a timeout or failure surfaces
				// from Wait and lands in the catch below, leaving the list empty.
				var task = client.ListFilesAsync("Tools", TimeSpan.FromSeconds(2));
				task.Wait();

				foreach (var f in task.Result)
				{
					string fileName;
					// Entries may carry a directory prefix, e.g. "Tools/gripper.xml" becomes
					// "gripper.xml"; hidden names such as ".old.xml" and non-XML files are
					// dropped.
					if (f.Contains("/"))
					{
						fileName = f.Substring(f.LastIndexOf('/') + 1);
					}
					else
					{
						fileName = f;
					}
					if (fileName.EndsWith(".xml") && !fileName.StartsWith("."))
					{
						availableTools.Add(fileName);
					}
				}

				availableTools.Sort();
			}
			catch (Exception e)
			{
				log.ErrorFormat("Could not get available tools: {0}", e.Message);
			}

			return availableTools;
		}

		private List<string> GetAvailableToolsSSH()
		{
			List<string> availableTools = [];

			RemoteServices remoteServices = GetRemoteServices();

			if (remoteServices == null)
			{
				log.Error("Could not get available tools, SSH connection is not set");
				return availableTools;
			}
			if (remoteServices.GetBoardType() == BoardType.NotConnected)
			{
				log.Error("Could not get available tools, SSH is not connected");
				return availableTools;
			}

			try
			{
				// A fresh SFTP session is opened and disposed for each listing; if it fails to
				// connect, the cached connection info is reset and an empty list comes back.
				using (var sftp = new SftpClient(remoteServices.SshConnectionInfo))
				{
					sftp.Connect();
					if (sftp.IsConnected)
					{
						foreach (var file in sftp.ListDirectory("./RobotControl/Data/Tools"))
						{
							if (file.IsRegularFile)
							{
								if (file.Name.EndsWith(".xml") && !file.Name.StartsWith("."))
								{
									availableTools.Add(file.Name);
								}
							}
						}
						availableTools.Sort();
					}
					else
					{
						remoteServices.ResetConnectionInfo();
					}
				}
			}
			catch (Exception e)
			{
				log.ErrorFormat("Could not get available tools: {0}", e.Message);
			}

			return availableTools;
		}

		private void bDownloadTool_Click(object sender, RoutedEventArgs e)
		{
			// Nothing happens when no tool is selected, though Download is only enabled with a
			// selection.
			object selection = cbRemoteTool.SelectedValue;
			if (selection != null)
			{
				string selectedTool = selection.ToString();
				var fdialog = new System.Windows.Forms.SaveFileDialog()
				{
					Title = App.LoadString("ToolConfigCtrl_DownloadTool"),
					Filter = App.LoadString("ToolFilesAllFilter"),
					FilterIndex = 1,
					InitialDirectory = PathSingleton.Instance.ToolsBaseDir,
					FileName = selectedTool,
				};
				// Errors from either download route come back as exceptions and are shown in one
				// message box; reaching the info message means the XML arrived.
				if (fdialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
					try
					{
						var master = KinematicsManager.Instance.Robot;
						if (master?.CYVIREL.IsConnected == true)
						{
							DownloadToolCYVIREL(selectedTool, fdialog.FileName, master.CYVIREL);
						}
						else
						{
							DownloadToolSSH(selectedTool, fdialog.FileName);
						}

						MessageDialog.ShowInfo(App.LoadString("ToolConfigCtrl_ToolDownloaded"), App.LoadString("ToolConfigCtrl_MessageBoxTitle"));
					}
					catch (Exception ex)
					{
						MessageDialog.ShowError(App.LoadString("ToolConfigCtrl_CouldNotDownloadTool") + ": " + ex.Message, App.LoadString("ToolConfigCtrl_MessageBoxTitle"));
					}
				}
			}
		}

		private void DownloadToolCYVIREL(string toolFileName, string targetFileName, LorviRel client)
		{
			if (!client.IsConnected)
			{
				throw new Exception(App.LoadString("ToolConfigCtrl_CYVIRELNotConnected"));
			}

			var sourceToolConfig = "Tools/" + toolFileName;
			// The XML must land locally first because its 3D file list is read from the downloaded
			// copy.
			if (!client.DownloadFile(sourceToolConfig, targetFileName, TimeSpan.FromSeconds(3), true, 1))
			{
				log.ErrorFormat("Could not load tool configuration file '{0}' from robot control to '{1}'", sourceToolConfig, targetFileName);
				throw new Exception(App.LoadString("ToolConfigCtrl_DownloadFailed"));
			}

			var localDir = System.IO.Path.GetDirectoryName(targetFileName);

			// Get additional 3d files
			var tool = ToolFactory.Load(targetFileName);
			// Each 3D file is stored relative to the folder the user picked, keeping the same
			// layout as on the controller.
			var tool3DFiles = tool.GetKinematic().Get3DFiles();
			foreach (var file in tool3DFiles)
			{
				var dest = System.IO.Path.Combine(localDir, file);
				if (!IsInsideDirectory(localDir, dest))
				{
					log.ErrorFormat("Skipping 3D file '{0}': path is outside of '{1}'", file, localDir);
					continue;
				}
				var src = "Tools/" + file;
				// Failures of individual 3D transfers are not checked, so the call can succeed
				// with some models missing.
				client.DownloadFileFast(src, dest, TimeSpan.FromSeconds(5), true, false, 1);
			}
		}

		private void DownloadToolSSH(string toolFileName, string targetFileName)
		{
			RemoteServices remoteServices = GetRemoteServices();

			if (remoteServices == null)
			{
				log.Error("Could not download tool, SSH connection control is not set");
				throw new Exception(App.LoadString("ToolConfigCtrl_SSHNotAvailable"));
			}
			if (remoteServices.GetBoardType() == BoardType.NotConnected)
			{
				log.Error("Could not download tool configuration file: SSH could not connect");
				throw new Exception(App.LoadString("ToolConfigCtrl_SSHNotConnected"));
			}

			var sourceToolConfig = toolFileName;
			// Backslashes are turned into forward slashes to form the remote path.
			var sourceUri = "Data/Tools/" + toolFileName.Replace("\\", "/");
			var dstFile = targetFileName;
			if (!remoteServices.DownloadFileFromRemoteServer(sourceUri, dstFile, false, true))
			{
				log.ErrorFormat("Could not load tool configuration file '{0}' from robot control to '{1}'", sourceToolConfig, dstFile);
				throw new Exception(App.LoadString("ToolConfigCtrl_DownloadFailed"));
			}

			var localDir = System.IO.Path.GetDirectoryName(targetFileName);

			// Get additional 3d files
			var tool = ToolFactory.Load(targetFileName);
			var tool3DFiles = tool.GetKinematic().Get3DFiles();
			foreach (var file in tool3DFiles)
			{
				var dstFile3D = System.IO.Path.Combine(localDir, file);
				// Entries whose resolved path would leave the chosen folder are logged and skipped
				// instead of written.
				if (!IsInsideDirectory(localDir, dstFile3D))
				{
					log.ErrorFormat("Skipping 3D file '{0}': path is outside of '{1}'", file, localDir);
					continue;
				}
				var sourceUri3D = "Data/Tools/" + file;
				remoteServices.DownloadFileFromRemoteServer(sourceUri3D, dstFile3D, true, true);
			}
		}

		/// <summary>
		/// Resolves both paths and checks prefix. Example: base "C:\T" and "C:\T\..\x.stl" resolve
		/// to "C:\T\" and "C:\x.stl", giving false. The trailing separator keeps "C:\TX\a.stl" from
		/// matching "C:\T". An empty base means the current directory, and the comparison ignores
		/// case.
		/// </summary>
		private static bool IsInsideDirectory(string baseDir, string path)
		{
			string fullBase = System.IO.Path.GetFullPath(string.IsNullOrEmpty(baseDir) ? "." : baseDir);
			if (!fullBase.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
			{
				fullBase += System.IO.Path.DirectorySeparatorChar;
			}
			string fullPath = System.IO.Path.GetFullPath(path);
			return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
		}

		private void bDeleteTool_Click(object sender, RoutedEventArgs e)
		{
			object selection = cbRemoteTool.SelectedValue;
			if (selection != null)
			{
				string selectedTool = selection.ToString();
				var master = KinematicsManager.Instance.Robot;
				// Deleting the tool the connected robot has loaded is refused before any question
				// is asked.
				if ((master?.IsConnected == true) && (master.ToolName == selectedTool))
				{
					string msg = App.LoadString("ToolConfigCtrl_ToolIsLoaded", selectedTool);
					MessageDialog.ShowError(msg, App.LoadString("ToolConfigCtrl_MessageBoxTitle"));
					return;
				}

				var res = MessageDialog.ShowQuestion(
										App.LoadString("ToolConfigCtrl_AskDeleteTool", selectedTool),
										App.LoadString("ToolConfigCtrl_MessageBoxTitle"),
										buttons: MessageDialog.Buttons.YesNo);
				if (res.Result == MessageDialog.ButtonResult.Yes)
				{
					try
					{
						// Unlike add and download, the route is chosen by the robot's IsConnected,
						// not by CYVIREL.IsConnected.
						if (master?.IsConnected == true)
						{
							DeleteToolCYVIREL(selectedTool, master.CYVIREL);
						}
						else
						{
							DeleteToolSSH(selectedTool);
						}
					}
					catch (Exception ex)
					{
						MessageDialog.ShowError(App.LoadString("ToolConfigCtrl_CouldNotDeleteTool") + ": " + ex.Message, App.LoadString("ToolConfigCtrl_MessageBoxTitle"));
					}

					// Raised after the try block, so listeners are told even when the delete
					// failed.
					AvailableToolsChanged?.Invoke();
				}
			}
		}

		private void DeleteToolCYVIREL(string toolFileName, LorviRel client)
		{
			if (!client.IsConnected)
			{
				log.Error("Could delete tool, CYVIREL is not connected");
				throw new Exception(App.LoadString("ToolConfigCtrl_CYVIRELNotConnected"));
			}

			try
			{
				// Get files to delete
				string tmpFile = System.IO.Path.GetTempFileName();
				client.DownloadFile("Tools/" + toolFileName, tmpFile, TimeSpan.FromSeconds(3), false, 1);

				// If the fetch produced no file, only the XML itself is deleted.
				if (System.IO.File.Exists(tmpFile))
				{
					var tool = ToolFactory.Load(tmpFile);
					var tool3DFiles = tool.GetKinematic().Get3DFiles();
					foreach (var file in tool3DFiles)
					{
						var dest = "Tools/" + file;

						client.DeleteFile(dest);
					}
				}
			}
			catch (Exception ex)
			{
				log.ErrorFormat("Could not delete 3D files for tool {0}: {1}", toolFileName, ex.Message);
			}

			client.DeleteFile("Tools/" + toolFileName);

			LoadToolsAsync();
		}

		private void DeleteToolSSH(string toolFileName)
		{
			RemoteServices remoteServices = GetRemoteServices();

			if (remoteServices == null)
			{
				log.Error("Could not delete tool, SSH connection control is not set");
				throw new Exception(App.LoadString("ToolConfigCtrl_SSHNotAvailable"));
			}
			if (remoteServices.GetBoardType() == BoardType.NotConnected)
			{
				log.Error("Could not delete tool: SSH could not connect");
				throw new Exception(App.LoadString("ToolConfigCtrl_SSHNotConnected"));
			}

			try
			{
				// Errors here are discarded by the outer catch, so the click handler shows no
				// message for them.
				using (var sftp = new SftpClient(remoteServices.SshConnectionInfo))
				{
					sftp.Connect();
					if (sftp.IsConnected)
					{
						// delete additional 3d files
						string src = "./RobotControl/Data/Tools/" + toolFileName;
						string fileToTransfer = "";
						try
						{
							fileToTransfer = System.IO.Path.GetTempFileName();
							using (var stream = new System.IO.FileStream(fileToTransfer, System.IO.FileMode.Create))
							{
								sftp.DownloadFile(src, stream);
							}
							var tool = ToolFactory.Load(fileToTransfer);
							var tool3DFiles = tool.GetKinematic().Get3DFiles();
							// A set keeps a 3D file named several times from being deleted twice.
							HashSet<string> files = new HashSet<string>();
							foreach (var file in tool3DFiles)
							{
								string file3D = "./RobotControl/Data/Tools/" + file;
								files.Add(file3D);
							}
							foreach (string file3D in files)
							{
								try
								{
									// Each file is checked and deleted on its own, so one failure
									// does not stop the rest.
									if (sftp.Exists(file3D))
									{
										sftp.Delete(file3D);
									}
								}
								catch (Exception ex)
								{
									log.ErrorFormat("Could not delete 3D file '{0}' for tool '{1}': {2}", file3D, toolFileName, ex.Message);
								}
							}
						}
						catch (Exception ex)
						{
							log.ErrorFormat("Could not delete 3D files for tool '{0}': {1}", toolFileName, ex.Message);
						}
						finally
						{
							// Removes the temp copy whether or not parsing succeeded.
							System.IO.File.Delete(fileToTransfer);
						}

						// delete tool
						sftp.Delete(src);

						LoadToolsAsync();
					}
					else
					{
						MessageDialog.ShowError(App.LoadString("ToolConfigCtrl_CouldNotDeleteTool"), App.LoadString("ToolConfigCtrl_MessageBoxTitle"));
					}
				}
			}
			catch (Exception)
			{
			}
		}

		private void bAddTool_Click(object sender, RoutedEventArgs e)
		{
			var fdialog = new System.Windows.Forms.OpenFileDialog()
			{
				Title = App.LoadString("ToolConfigCtrl_UploadToolTitle"),
				Filter = App.LoadString("RobotFilesAllFilter"),
				FilterIndex = 1,
				InitialDirectory = PathSingleton.Instance.ToolsBaseDir,
			};
			if (fdialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
			{
				// Check order: the file must exist, then its XML root must be "Tool"; either
				// failure shows an error and uploads nothing.
				if (!System.IO.File.Exists(fdialog.FileName))
				{
					MessageDialog.ShowError(App.LoadString("ToolConfigCtrl_CouldNotUploadTool") + ": " + App.LoadString("RemoteConfigCtrl_FileNotExist", fdialog.FileName), App.LoadString("ToolConfigCtrl_MessageBoxTitle"));
					return;
				}

				if (!ValidateToolConfig(fdialog.FileName))
				{
					MessageDialog.ShowError(App.LoadString("ToolConfigCtrl_CouldNotUploadTool") + ": " + App.LoadString("RemoteConfigCtrl_WrongFileType", fdialog.FileName), App.LoadString("ToolConfigCtrl_MessageBoxTitle"));
					return;
				}

				try
				{
					var master = KinematicsManager.Instance.Robot;
					if (master?.CYVIREL.IsConnected == true)
					{
						// SafeFileName is the bare file name, so the tool lands directly in the
						// remote Tools folder.
						AddToolCYVIREL(fdialog.FileName, fdialog.SafeFileName.Replace("\\", "/"), master.CYVIREL);
					}
					else
					{
						AddToolSSH(fdialog.FileName, fdialog.SafeFileName.Replace("\\", "/"));
					}
				}
				catch (Exception ex)
				{
					MessageDialog.ShowError(App.LoadString("ToolConfigCtrl_CouldNotAddTool") + ": " + ex.Message, App.LoadString("ToolConfigCtrl_MessageBoxTitle"));
				}

				// Refresh
				LoadToolsAsync();

				AvailableToolsChanged?.Invoke();
			}
		}

		private void AddToolCYVIREL(string localToolConfig, string targetToolConfig, LorviRel client)
		{
			if (!client.IsConnected)
			{
				log.Error("Could add tool, CYVIREL is not connected");
				throw new Exception(App.LoadString("ToolConfigCtrl_CYVIRELNotConnected"));
			}

			// Upload config
			client.UploadFile(localToolConfig, "Tools/" + targetToolConfig, LorviRel.FileTransferMode.Text);

			// Get additional 3d files
			var tool = ToolFactory.Load(localToolConfig);
			var tool3DFiles = tool.GetKinematic().Get3DFiles();
			foreach (var file in tool3DFiles)
			{
				// 3D files are looked up under the local tools base folder, not next to the chosen
				// XML; missing ones are skipped silently.
				var local = System.IO.Path.Combine(PathSingleton.Instance.ToolsBaseDir, file);
				var dest = "Tools/" + file;
				if (System.IO.File.Exists(local))
				{
					client.UploadFile(local, dest, LorviRel.FileTransferMode.Binary);
				}
			}
		}

		private void AddToolSSH(string localToolConfig, string targetToolConfig)
		{
			RemoteServices remoteServices = GetRemoteServices();
			if (remoteServices == null)
			{
				log.Error("Could not add tool, SSH connection control is not set");
				// Unlike the other SSH routes, this returns without an exception, so the caller
				// sees no error.
				return;
			}
			if (remoteServices.GetBoardType() == BoardType.NotConnected)
			{
				log.Error("Could not add tool: SSH could not connect");
				throw new Exception(App.LoadString("ToolConfigCtrl_SSHNotConnected"));
			}

			// Upload config
			if (!remoteServices.UploadFileToRemoteServer(localToolConfig, "Data/Tools/" + targetToolConfig, false))
			{
				MessageDialog.ShowError(App.LoadString("ToolConfigCtrl_CouldNotUploadTool"), App.LoadString("ToolConfigCtrl_MessageBoxTitle"));
			}
			else
			{
				MessageDialog.ShowInfo(App.LoadString("ToolConfigCtrl_ToolUploaded"), App.LoadString("ToolConfigCtrl_MessageBoxTitle"));
			}

			// Get additional 3d files
			var tool = ToolFactory.Load(localToolConfig);
			var tool3DFiles = tool.GetKinematic().Get3DFiles();
			foreach (var file in tool3DFiles)
			{
				var local = System.IO.Path.Combine(PathSingleton.Instance.ToolsBaseDir, file);
				var dest = "Data/Tools/" + file;
				if (System.IO.File.Exists(local))
				{
					remoteServices.UploadFileToRemoteServer(local, dest, false);
				}
			}
		}

		/// <summary>
		/// Validates the tool configuration file.
		/// </summary>
		/// <param name="filename">The filename.</param>
		/// <returns>bool.</returns>
		private bool ValidateToolConfig(string filename)
		{
			return ValidateXmlRoot(filename, "Tool");
		}

		/// <summary>
		/// Validates the XML root of a <c>filename</c> with the given <c>rootTag</c>.
		/// </summary>
		/// <param name="filename">The filename.</param>
		/// <param name="rootTag">The root tag.</param>
		/// <returns>bool.</returns>
		internal static bool ValidateXmlRoot(string filename, string rootTag)
		{
			try
			{
				System.Xml.XmlDocument doc = new System.Xml.XmlDocument();
				doc.LoadXml(System.IO.File.ReadAllText(filename));

				// The document's child nodes can include the declaration and comments, so only an
				// element is compared. Example: "<Tool>…</Tool>" gives true and "<Robot>…</Robot>"
				// gives false; an unreadable file or bad XML also gives false.
				foreach (var node in doc.ChildNodes)
				{
					if (node is XmlElement element && element.Name == rootTag)
					{
						return true;
					}
				}
			}
			catch
			{
			}

			return false;
		}

		#region UI update

		private void cbRemoteTool_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			bool enable;
			string selection = cbRemoteTool.SelectedItem as string;

			// Delete and Download are enabled only for a non-empty selection; bDownloadTool2 is
			// not affected by this handler.
			if (selection != null && !string.IsNullOrEmpty(selection))
			{
				enable = true;
			}
			else
			{
				enable = false;
			}
			bDeleteTool.IsEnabled = enable;
			bDownloadTool.IsEnabled = enable;
		}

		#endregion
	}
}
