/*
 * A window for browsing the files on the connected robot's platform, opening in "Maps". From it
 * the user can load a map or mission, walk into subdirectories, delete entries, or download files
 * into the local data directory. UpdatePlatformFilesList fetches the listing on a background task
 * and fills ListFiles back on the dispatcher. Navigation changes m_currentDirectory, and delete
 * and download put that path in front of the selected names. UpdateSelection sets the state of the
 * Select and Delete buttons after every selection change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using log4net;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Message;

namespace RobotControl.PkgUserInterface
{
	/// <summary>
	/// Interaction logic for RemotePlatformFilesWindow.xaml
	/// </summary>
	public partial class RemotePlatformFilesWindow : Window
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Platform path with parts joined by '/' and no leading or trailing slash, for example
		/// "Maps/sub". An empty string is the root, where the listing gets no ".." entry.
		/// </summary>
		private string m_currentDirectory = "Maps";
		/// <summary>
		/// Incremented for each listing request. A finished listing fills the list only if its
		/// number still matches, so an older query that returns late cannot overwrite a newer one.
		/// </summary>
		private int m_listRequest = 0;

		public RemotePlatformFilesWindow()
		{
			InitializeComponent();

			// Connected?
			RobotMaster robot = KinematicsManager.Instance.Robot;
			if (robot == null)
			{
				// The exception leaves the constructor, so the window cannot be created without a
				// robot that is present and connected.
				throw (new Exception(App.LoadString("RemotePlatformFilesExceptionInvalidRobot")));
			}
			if (robot.IsConnected == false)
			{
				throw (new Exception(App.LoadString("RemotePlatformFilesExceptionNotConnected")));
			}

			// Platform files listing and file list view
			UpdatePlatformFilesList();
			// Runs while the list is still empty, so the buttons start in their no-selection
			// state.
			UpdateSelection();
		}

		//**************************************************************************************

		private static bool IsXMLFile(string fileName)
		{
			return (fileName.EndsWith(".xml", StringComparison.InvariantCultureIgnoreCase));
		}

		//**************************************************************************************

		private static bool IsPathFile(string fileName)
		{
			return (fileName.EndsWith(".csv", StringComparison.InvariantCultureIgnoreCase) ||
			        fileName.EndsWith(".dxf", StringComparison.InvariantCultureIgnoreCase) ||
							fileName.EndsWith(".gcode", StringComparison.InvariantCultureIgnoreCase));
		}

		//**************************************************************************************

		private static bool IsDirectory(string fileName)
		{
			// Any name without an .xml, .csv, .dxf or .gcode extension counts as a directory,
			// including "..". A name such as "notes.txt" therefore gets a trailing '/' and is
			// handled as a folder.
			return (!IsXMLFile(fileName) && !IsPathFile(fileName));
		}

		//**************************************************************************************

		private void UpdatePlatformFilesList()
		{
			// The request number and directory are taken on the UI thread, so the background query
			// uses the values from this call even if the user navigates meanwhile.
			int request = ++m_listRequest;
			string directory = m_currentDirectory;
			Task.Factory.StartNew(() =>
			{
				try
				{
					Task<List<string>> queryTask = QueryPlatformFilesListAsync(directory);
					// Waiting blocks a pool thread, not the UI thread. A faulted task throws here
					// and is logged by the catch below.
					queryTask.Wait();
					List<string> PlatformFiles = queryTask.Result;
					// ListFiles belongs to the UI thread, so the list is filled through the
					// dispatcher.
					this.Dispatcher.InvokeAsync(() =>
					{
						// Only the newest listing fills the list; an older one may finish last.
						if (request != m_listRequest)
						{
							return;
						}
						ListFiles.Items.Clear();
						if (m_currentDirectory != "")
						{
							// At the root there is no parent, so ".." is added only in
							// subdirectories.
							PlatformFiles.Insert(0, "..");
						}
						foreach (string filename in PlatformFiles)
						{
							string str = filename;

							// Remove path from directory entries
							var dirIndex = str.LastIndexOf('/');
							if (dirIndex >= 0)
							{
								// Entries may arrive with a path, and only the last segment is
								// kept, for example "Maps/sub/a.xml" becomes "a.xml".
								str = str.Substring(dirIndex + 1);
							}

							// Add trailing '/' to directories
							if (IsDirectory(str) && (str != ".."))
							{
								// For example "sub" becomes "sub/". OpenDirectory strips this
								// slash again, and DownloadPlatformFiles uses it to skip
								// directories.
								str += "/";
							}

							// The handlers read names back by casting the selected items to
							// TextBlock, so every entry must stay a TextBlock.
							TextBlock tb = new TextBlock();
							tb.Text = str;
							ListFiles.Items.Add(tb);
						}
					});
				}
				catch (Exception e)
				{
					log.ErrorFormat("Could not update PlatformFiles list: {0}", e.Message);
				}
			});
		}

		//**************************************************************************************

		private async Task<List<string>> QueryPlatformFilesListAsync(string directory)
		{
			// The list stays empty when the robot is missing, disconnected or the call fails. In
			// that case the window shows only ".." outside the root.
			List<string> platformFiles = new List<string>();
			RobotMaster robot = KinematicsManager.Instance.Robot;
			if(robot?.IsConnected == true)
			{
				try
				{
					IReadOnlyList<string> fileList = await robot.CYVIREL.ListFilesAsync(directory, TimeSpan.FromSeconds(5));
					foreach (string file in fileList)
					{
						platformFiles.Add(file);
					}
				}
				catch (Exception e)
				{
					log.ErrorFormat("Could not get {0} list: {1}", directory, e.Message);
				}
			}
			return platformFiles;
		}

		//**************************************************************************************

		private void ButtonMissions_Click(object sender, RoutedEventArgs e)
		{
			// Switching resets to the top-level folder and drops any subdirectory path.
			m_currentDirectory = "Missions";
			UpdatePlatformFilesList();
			UpdateSelection();
		}

		//**************************************************************************************

		private void ButtonMaps_Click(object sender, RoutedEventArgs e)
		{
			m_currentDirectory = "Maps";
			UpdatePlatformFilesList();
			UpdateSelection();
		}

		//**************************************************************************************

		private void ButtonDelete_Click(object sender, RoutedEventArgs e)
		{
			DeleteItems();
		}

		//**************************************************************************************

		private void ButtonDownloadFile_Click(object sender, RoutedEventArgs e)
		{
			DownloadPlatformFiles();
		}

		//**************************************************************************************

		private void ButtonOpenDirectory_Click(object sender, RoutedEventArgs e)
		{
			OpenDirectory();
		}

		//**************************************************************************************

		private void ButtonSelectFile_Click(object sender, RoutedEventArgs e)
		{
			SelectFile();
		}

		//**************************************************************************************

		private void ListFiles_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			var items = ListFiles.SelectedItems;
			// Double-clicking an .xml file loads it, and double-clicking a directory entry or ".."
			// navigates into it. Path files and multiple selections do nothing.
			if (items.Count == 1)
			{
				string filename = ((TextBlock)items[0]).Text;
				if (IsXMLFile(filename))
				{
					SelectFile();
				}
				else if (IsDirectory(filename))
				{
					OpenDirectory();
				}
			}
		}

		//**************************************************************************************

		private void ListFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			UpdateSelection();
		}

		//**************************************************************************************

		private void UpdateSelection()
		{
			var items = ListFiles.SelectedItems;
			if (items.Count == 0)
			{
				ButtonSelectFile.IsEnabled = false;
				ButtonSelectFile.Visibility = Visibility.Visible;
			}
			// With one item, Select is enabled only for .xml. Path files show it disabled, and
			// directories hide it.
			if (items.Count == 1)
			{
				string filename = ((TextBlock)items[0]).Text;
				if (IsXMLFile(filename))
				{
					ButtonSelectFile.IsEnabled = true;
					ButtonSelectFile.Visibility = Visibility.Visible;
				}
				else if (IsPathFile(filename))
				{
					ButtonSelectFile.IsEnabled = false;
					ButtonSelectFile.Visibility = Visibility.Visible;
				}
				else
				{
					ButtonSelectFile.IsEnabled = false;
					ButtonSelectFile.Visibility = Visibility.Collapsed;
				}

				// Disable double dot directories
				ButtonDelete.IsEnabled = !(filename.EndsWith("..") || filename.EndsWith("../"));
				// Delete is disabled for the ".." entry.
				return;
			}

			// No or multiple items selected; the double dot directory is not deleted among them either
			ButtonSelectFile.IsEnabled = false;
			ButtonSelectFile.Visibility = Visibility.Visible;
			// Delete is disabled when ".." is among the selected items. With nothing selected, Any
			// is false, so Delete stays enabled and DeleteItems then returns early.
			ButtonDelete.IsEnabled = !items.Cast<TextBlock>().Any(item => item.Text == "..");
		}

		//**************************************************************************************

		private void SelectFile()
		{
			// Connected?
			RobotMaster robot = KinematicsManager.Instance.Robot;
			if (robot?.IsConnected != true)
			{
				return;
			}

			// load file
			var items = ListFiles.SelectedItems;
			if (items.Count != 1)
			{
				return; // invalid selection
			}

			// Only the bare name is passed, without m_currentDirectory. In any directory other
			// than exactly "Maps" or "Missions", nothing is loaded, but the window still closes.
			string filename = ((TextBlock)items[0]).Text;
			if (m_currentDirectory == "Maps")
			{
				robot.CYVIREL.LoadMap(filename);
			}

			if (m_currentDirectory == "Missions")
			{
				robot.CYVIREL.LoadMission(filename);
			}

			Close();
		}

		//**************************************************************************************

		private void OpenDirectory()
		{
			RobotMaster robot = KinematicsManager.Instance.Robot;
			if (robot?.IsConnected != true)
			{
				return;
			}

			// Open directory
			var items = ListFiles.SelectedItems;
			if (items.Count != 1)
			{
				return;
			}

			string directory = ((TextBlock)items[0]).Text;
			if (directory.EndsWith("/"))
			{
				// For example "sub/" becomes "sub" before it is joined to the path.
				directory = directory.Substring(0, directory.Length-1);
			}

			if (directory == "..")
			{
				// Remove the last part of the path from m_currentDirectory
				var dirIndex = m_currentDirectory.LastIndexOf('/');
				// Going up trims the last segment, so "Maps/sub" becomes "Maps". From "Maps",
				// which has no '/', it becomes the root "".
				if (dirIndex >= 0)
				{
					m_currentDirectory = m_currentDirectory.Substring(0, dirIndex);
				}
				else
				{
					m_currentDirectory = "";
				}
			}
			else
			{
				// Add a directory to m_currentDirectory
				if (m_currentDirectory.Length > 0)
				{
					// The separator is added only when a path exists, so entering "x" from the
					// root gives "x" and not "/x".
					m_currentDirectory += "/";
				}
				m_currentDirectory += directory;
			}

			UpdatePlatformFilesList();
		}

		//**************************************************************************************

		private void DeleteItems()
		{
			// Connected?
			RobotMaster robot = KinematicsManager.Instance.Robot;
			if (robot?.IsConnected != true)
			{
				return;
			}

			// Get selection
			var items = ListFiles.SelectedItems;
			if (items.Count == 0)
			{
				return; // Nothing to do
			}

			string message = "";
			if (items.Count == 1)
			{
				// One item is named in the question, while several items are given as a count.
				message = App.LoadString("RemotePlatformFilesDeleteSingle", ((TextBlock)items[0]).Text);
			}
			else if (items.Count > 1)
			{
				// Multiple items to delete
				message = App.LoadString("RemotePlatformFilesDeleteMultiple", items.Count.ToString());
			}

			// Get User Confirmation
			var result = MessageDialog.ShowQuestion(message, App.LoadString("RemotePlatformFilesMessageBoxTitle"));
			if (result.Result == MessageDialog.ButtonResult.Yes)
			{
				foreach (object obj in items)
				{
					string file = ((TextBlock)obj).Text;
					if (m_currentDirectory.Length > 0)
					{
						// Selected directories are sent with the trailing '/' they carry in the
						// list.
						file = m_currentDirectory + "/" + file;
					}
					robot.CYVIREL.DeleteProgramFile(file);
					// There is a 2 ms pause between consecutive delete commands.
					Thread.Sleep(2);
				}

				// Update list afterwards
				UpdatePlatformFilesList();
			}
		}

		//**************************************************************************************

		private async void DownloadPlatformFiles()
		{
			// Connected?
			RobotMaster robot = KinematicsManager.Instance.Robot;
			if (robot?.IsConnected != true)
			{
				return;
			}

			// Get selection
			var items = ListFiles.SelectedItems;

			// Remove directories from the selection
			foreach (object obj in new ArrayList(items))
			{
				if (((TextBlock)obj).Text.EndsWith("/"))
				{
					items.Remove(obj);
				}
			}

			if (items.Count == 0)
			{
				return;
			}

			bool result = true;
			// A single file downloads without a prompt, and several files need confirmation.
			if (items.Count > 1)
			{
				// Ask for confirmation
				result = MessageDialog.ShowQuestion(
					App.LoadString("RemotePlatformFilesDownload", items.Count),
					App.LoadString("RemotePlatformFilesMessageBoxTitle")).Result == MessageDialog.ButtonResult.Yes;
			}

			if (result != false)
			{
				// The loop awaits each download, and the selection can change while it waits, so a
				// snapshot is enumerated.
				foreach (object obj in new ArrayList(items))
				{
					// Platform file name as source
					string file = ((TextBlock)obj).Text;
					if (m_currentDirectory.Length > 0)
					{
						// Path.Combine joins with the Windows separator, so "Maps/sub" and "a.csv"
						// give "Maps/sub\a.csv". That string is both the remote name and the local
						// relative path.
						file = Path.Combine(m_currentDirectory, file);
					}

					// The local target mirrors the platform path under the data directory, for
					// example DataDirectory\Maps\sub\a.csv.
					string filename = Path.Combine(DataTypes.PathSingleton.Instance.DataDirectory, file);
					string directory = Path.GetDirectoryName(filename);

					// create output directory if it does not exist
					if (Directory.Exists(directory) == false)
					{
						// CreateDirectory also creates any missing intermediate folders.
						Directory.CreateDirectory(directory);
					}
					// Files download one after another, each with a 2 second timeout, and a
					// warning is requested when the target already exists.
					await robot.CYVIREL.DownloadFileAsync(file, filename, TimeSpan.FromSeconds(2), warnIfExists: true);
				}
			}
		}

		//**************************************************************************************
	}
}
