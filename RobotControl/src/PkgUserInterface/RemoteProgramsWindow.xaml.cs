/*
 * Lets the operator browse the robot's Programs folder one level at a time and act on the listed
 * entries. The remote listing is fetched on a worker task and pushed into the list box on the UI
 * thread. Every selection change recomputes which buttons are enabled or visible, and the buttons
 * and double-click then load, open, download or delete through the robot's CYVIREL. m_currentDirectory
 * is the shared state: every action joins it with the selected entry's text, so it must always
 * match the folder whose contents the list shows.
 */
using log4net;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Message;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RobotControl.PkgUserInterface
{
	/// <summary>
	/// Interaction logic for RemoteProgramsWindow.xaml
	/// </summary>
	public partial class RemoteProgramsWindow : Window
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Throws when there is no robot or it is not connected, so callers must be ready to catch.
		/// The list is filled asynchronously, after the constructor has returned.
		/// </summary>
		public RemoteProgramsWindow()
		{
			InitializeComponent();

			RobotMaster robot = KinematicsManager.Instance.Robot;
			if (robot == null)
			{
				throw new Exception(App.LoadString("RemoteProgramsExceptionInvalidRobot"));
			}
			if (!robot.IsConnected)
			{
				throw new Exception(App.LoadString("RemoteProgramsExceptionNotConnected"));
			}

			UpdateProgramsList();
		}

		private static bool IsProgramFile(string fileName)
		{
			return fileName.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase);
		}

		private static bool IsPathFile(string fileName)
		{
			return fileName.EndsWith(".csv", StringComparison.InvariantCultureIgnoreCase)
				|| fileName.EndsWith(".dxf", StringComparison.InvariantCultureIgnoreCase)
				|| fileName.EndsWith(".gcode", StringComparison.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// Entries are classified by extension only, so anything that is neither a program (.xml)
		/// nor a path file (.csv, .dxf, .gcode) counts as a folder. That includes the ".." entry
		/// and the trailing-slash names shown in the list.
		/// </summary>
		private static bool IsDirectory(string fileName)
		{
			return !IsProgramFile(fileName) && !IsPathFile(fileName);
		}

		/// <summary>
		/// Path of the open folder below Programs, with no leading or trailing slash, e.g.
		/// "sub/deeper"; empty means the top level.
		/// </summary>
		private string m_currentDirectory = "";

		/// <summary>
		/// Counts listing requests so only the newest one may fill the list.
		/// </summary>
		private int m_listRequest = 0;

		private void UpdateProgramsList()
		{
			// The query is waited on inside a pool task so the UI thread is not blocked. A failed
			// query comes back as an empty list, so the box is then cleared and shows only ".." or
			// nothing.
			int request = ++m_listRequest;
			string directory = m_currentDirectory;
			var task = System.Threading.Tasks.Task.Factory.StartNew(() =>
			{
				try
				{
					var queryTask = QueryProgramsListAsync(directory);
					queryTask.Wait();
					List<string> programs = queryTask.Result;

					// switch back to UI thread
					this.Dispatcher.InvokeAsync(() =>
					{
						if (request != m_listRequest)
						{
							return;
						}
						ListPrograms.Items.Clear();
						// Below the top level a ".." entry is prepended so the user can climb back
						// up.
						if (!string.IsNullOrEmpty(m_currentDirectory))
						{
							programs.Insert(0, "..");
						}
						foreach (var program in programs)
						{
							// Only the last path segment is shown, and folders get a trailing
							// slash: "sub/a.xml" shows as "a.xml", "sub/tools" as "tools/".
							string programName = program;
							int index = programName.LastIndexOf('/');
							if (index >= 0)
							{
								programName = programName.Substring(index + 1);
							}
							if (IsDirectory(programName) && programName != "..")
							{
								programName += "/";
							}
							var item = new TextBlock();
							item.Text = programName;
							ListPrograms.Items.Add(item);
						}
					});
				}
				catch (Exception ex)
				{
					log.ErrorFormat("Could not update programs list: {0}", ex.Message);
				}
			});
		}

		/// <summary>
		/// Returns an empty list when the robot is missing or disconnected. It also returns an
		/// empty list when the listing, which is given 5 seconds, throws; that exception is only
		/// logged.
		/// </summary>
		private async System.Threading.Tasks.Task<List<string>> QueryProgramsListAsync(string directory)
		{
			var programsList = new List<string>();
			RobotMaster robot = KinematicsManager.Instance.Robot;
			if (robot?.IsConnected == true)
			{
				try
				{
					var fileList = await robot.CYVIREL.ListFilesAsync("Programs/" + directory, TimeSpan.FromSeconds(5));
					foreach (var item in fileList)
					{
						programsList.Add(item);
					}
				}
				catch (Exception ex)
				{
					log.ErrorFormat("Could not get programs list: {0}", ex.Message);
				}
			}

			return programsList;
		}

		/// <summary>
		/// Select is offered only for a single program. Open takes Select's place for a single
		/// folder. Download needs files only, and Delete is allowed for anything except a lone ".."
		/// entry.
		/// </summary>
		private void UpdateSelection()
		{
			var selection = ListPrograms.SelectedItems;
			if (selection.Count == 0)
			{
				ButtonSelectProgram.IsEnabled = false;
				ButtonSelectProgram.Visibility = Visibility.Visible;
				ButtonOpenDirectory.IsEnabled = false;
				ButtonOpenDirectory.Visibility = Visibility.Collapsed;
				ButtonDownloadProgram.IsEnabled = false;
				ButtonDelete.IsEnabled = false;
			}
			else if (selection.Count == 1)
			{
				var item = selection[0] as TextBlock;
				string fileName = item.Text;
				if (IsProgramFile(fileName))
				{
					ButtonSelectProgram.IsEnabled = true;
					ButtonSelectProgram.Visibility = Visibility.Visible;
					ButtonOpenDirectory.IsEnabled = false;
					ButtonOpenDirectory.Visibility = Visibility.Collapsed;
					ButtonDownloadProgram.IsEnabled = true;
				}
				else if (IsPathFile(fileName))
				{
					ButtonSelectProgram.IsEnabled = false;
					ButtonSelectProgram.Visibility = Visibility.Visible;
					ButtonOpenDirectory.IsEnabled = false;
					ButtonOpenDirectory.Visibility = Visibility.Collapsed;
					ButtonDownloadProgram.IsEnabled = true;
				}
				else
				{
					ButtonSelectProgram.IsEnabled = false;
					ButtonSelectProgram.Visibility = Visibility.Collapsed;
					ButtonOpenDirectory.IsEnabled = true;
					ButtonOpenDirectory.Visibility = Visibility.Visible;
					ButtonDownloadProgram.IsEnabled = false;
				}
				// The ".." entry is the parent link, not a real file, so on its own it cannot be
				// deleted.
				ButtonDelete.IsEnabled = !fileName.EndsWith("..") && !fileName.EndsWith("../");
			}
			else
			{
				// multiple file selection
				bool hasDirectoryItems = false;
				foreach (var data in selection)
				{
					var program = data as TextBlock;
					if (IsDirectory(program.Text))
					{
						hasDirectoryItems = true;
					}
				}
				ButtonSelectProgram.IsEnabled = false;
				ButtonSelectProgram.Visibility = Visibility.Visible;
				ButtonOpenDirectory.IsEnabled = false;
				ButtonOpenDirectory.Visibility = Visibility.Collapsed;
				ButtonDownloadProgram.IsEnabled = !hasDirectoryItems;
				ButtonDelete.IsEnabled = true;
			}
		}

		private void SelectProgram()
		{
			RobotMaster robot = KinematicsManager.Instance.Robot;
			if (robot?.IsConnected != true)
			{
				return;
			}

			var selection = ListPrograms.SelectedItems;
			if (selection.Count != 1)
			{
				return;
			}

			// With m_currentDirectory "sub", selecting "a.xml" loads "sub/a.xml".
			string fileName = (selection[0] as TextBlock).Text;
			if (m_currentDirectory.Length != 0)
			{
				fileName = m_currentDirectory + "/" + fileName;
			}
			robot.CYVIREL.LoadProgram(fileName, true);
		}

		private void OpenDirectory()
		{
			RobotMaster robot = KinematicsManager.Instance.Robot;
			if (robot?.IsConnected != true)
			{
				return;
			}

			var selection = ListPrograms.SelectedItems;
			if (selection.Count != 1)
			{
				return;
			}

			string fileName = (selection[0] as TextBlock).Text;
			if (fileName.EndsWith("/"))
			{
				// remove the "/" to avoid weird strings when appending the fileName to the current directory
				fileName = fileName.Substring(0, fileName.Length - 1);
			}
			// Going up drops the last segment: "a/b" becomes "a", and "a" becomes the empty top
			// level.
			if (fileName == "..")
			{
				int lastPos = m_currentDirectory.LastIndexOf('/');
				if (lastPos >= 0)
				{
					m_currentDirectory = m_currentDirectory.Substring(0, lastPos);
				}
				else
				{
					m_currentDirectory = "";
				}
			}
			else
			{
				// Going down appends the name: "" plus "tools/" becomes "tools", then "x/" gives
				// "tools/x".
				if (m_currentDirectory.Length != 0)
				{
					m_currentDirectory += "/";
				}
				m_currentDirectory += fileName;
			}
			// The shown names are relative to the folder, so every change of folder refetches the
			// list.
			UpdateProgramsList();
		}

		private void DeleteItems()
		{
			RobotMaster robot = KinematicsManager.Instance.Robot;
			if (robot?.IsConnected != true)
			{
				return;
			}

			var selection = ListPrograms.SelectedItems;
			if (selection.Count == 0)
			{
				return;
			}

			string text = "";
			if (selection.Count == 1)
			{
				text = App.LoadString("RemoteProgramsDeleteSingle", (selection[0] as TextBlock).Text);
			}
			else if (selection.Count > 1)
			{
				text = App.LoadString("RemoteProgramsDeleteMultiple", selection.Count.ToString());
			}
			// Nothing is deleted unless the user answers Yes. Files are deleted one request at a
			// time with a 2 ms pause between them, and the list is refreshed afterwards.
			if (MessageDialog.ShowQuestion(
					text,
					App.LoadString("RemoteProgramsMessageBoxTitle"),
					isModal: true,
					MessageDialog.Buttons.YesNo
				).Result == MessageDialog.ButtonResult.Yes)
			{
				foreach (TextBlock selectedItem in selection)
				{
					string fileName = selectedItem.Text;
					if (m_currentDirectory.Length != 0)
					{
						fileName = m_currentDirectory + "/" + fileName;
					}
					robot.CYVIREL.DeleteProgramFile(fileName);
					Thread.Sleep(2);
				}

				UpdateProgramsList();
			}
		}

		private async void DownloadPrograms()
		{
			RobotMaster robot = KinematicsManager.Instance.Robot;
			if (robot?.IsConnected != true)
			{
				return;
			}

			// only download files, no folders
			var selection = ListPrograms.SelectedItems;
			foreach (var item in new System.Collections.ArrayList(selection))
			{
				if ((item as TextBlock).Text.EndsWith("/"))
				{
					selection.Remove(item);
				}
			}

			if (selection.Count == 0)
			{
				return;
			}

			bool download = true;
			// A single file is downloaded without asking; several need a Yes.
			if (selection.Count > 1)
			{
				download = (MessageDialog.ShowQuestion(
					App.LoadString("RemoteProgramsDownload", selection.Count),
					App.LoadString("RemoteProgramsMessageBoxTitle"),
					isModal: true,
					MessageDialog.Buttons.YesNo
				).Result == MessageDialog.ButtonResult.Yes);
			}
			if (download)
			{
				foreach (TextBlock selectedItem in new System.Collections.ArrayList(selection))
				{
					string fileName = selectedItem.Text;
					if (m_currentDirectory.Length != 0)
					{
						fileName = m_currentDirectory + "/" + fileName;
					}
					// The local folder mirroring the remote one is created first, e.g. "sub/a.xml"
					// needs ProgramsBaseDir/sub to exist.
					string localFileName = PathSingleton.Instance.ProgramsBaseDir + "/" + fileName;
					localFileName = Path.GetDirectoryName(localFileName);
					if (!Directory.Exists(localFileName))
					{
						Directory.CreateDirectory(localFileName);
					}
					// Awaited, not waited on: the client asks on the UI thread before overwriting a changed local copy.
					await robot.CYVIREL.DownloadProgramWithSubprogramsAsync(fileName, true);
				}
			}
		}

		private void ButtonDelete_Click(object sender, RoutedEventArgs e)
		{
			DeleteItems();
		}

		private void ButtonDownloadProgram_Click(object sender, RoutedEventArgs e)
		{
			DownloadPrograms();
		}

		private void ButtonOpenDirectory_Click(object sender, RoutedEventArgs e)
		{
			OpenDirectory();
		}

		private void ButtonSelectProgram_Click(object sender, RoutedEventArgs e)
		{
			SelectProgram();
		}

		/// <summary>
		/// Double-click loads a program or opens a folder, including ".."; path files are ignored
		/// here and can only be downloaded.
		/// </summary>
		private void ListPrograms_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			var selection = ListPrograms.SelectedItems;
			if (selection.Count == 1)
			{
				string fileName = (selection[0] as TextBlock).Text;
				if (IsProgramFile(fileName))
				{
					SelectProgram();
					return;
				}
				else if (IsDirectory(fileName))
				{
					OpenDirectory();
				}
			}
		}

		private void ListPrograms_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UpdateSelection();
		}
	}
}
