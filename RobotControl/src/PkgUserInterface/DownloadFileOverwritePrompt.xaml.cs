/*
 * Asks the user, when a program or map file downloaded from the robot differs from the local copy,
 * which version to keep, then moves or deletes the files to match. ShowAndUpdate is the entry
 * point: it builds the dialog, reuses the stored previous choice when RememberChoice is set, and
 * shows the dialog modally only if no choice exists yet. It then applies the choice with
 * UpdateFile and stores it for next time. RememberChoice, CreateBackup and PreviousChoice are
 * static, so their values carry over to every later dialog in the process.
 */
using log4net;
using System.Reflection;
using System;
using System.Windows;
using RobotControl.DataTypes;
using System.IO;
using System.Windows.Controls;
using SharpDX.Win32;

namespace RobotControl.PkgUserInterface
{
	/// <summary>
	/// Interaction logic for DownloadFileOverwritePrompt.xaml
	/// </summary>
	public partial class DownloadFileOverwritePrompt : Window
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		public string RenamedFileName { get; private set;  }		
		/// <summary>
		/// After the constructor runs, this holds the path relative to m_Directory when a marker
		/// matched, otherwise the path exactly as it was passed in.
		/// </summary>
		public readonly string TargetFileName;
		public static bool RememberChoice { get; set; } = false;
		public static bool CreateBackup { get; set; } = true;
		/// <summary>
		/// Stays null when neither marker is found, and UpdateFile then uses TargetFileName as the
		/// full target path.
		/// </summary>
		private string m_Directory;
		public enum UserResponse
		{
			/// <summary>
			/// Remains set if the dialog is closed without pressing either button; UpdateFile then
			/// touches no file and leaves the downloaded file where it is.
			/// </summary>
			None,
			KeepDownloaded,  // Replace local file by the downloaded file
			KeepLocal		 // Keep the local file and delete the downloaded file
		}

		public UserResponse Choice { get; set; } = UserResponse.None;
		public static UserResponse PreviousChoice { get; set; } = UserResponse.None;

		public DownloadFileOverwritePrompt(string targetFileName)
		{
			TargetFileName = targetFileName;
			InitializeComponent();
			Owner = Window.GetWindow(MainWindow.Instance);

			string marker = "/Data/Programs/";
			// The index is found on a copy that uses forward slashes, but it is the same length,
			// so Substring on the original works: "D:\R\Data\Programs\sub\a.prog" becomes
			// "sub\a.prog".
			int pos = TargetFileName.Replace('\\', '/').IndexOf(marker);
			if (pos >= 0)
			{
				TargetFileName = TargetFileName.Substring(pos + marker.Length);
				tbWarning.Visibility = Visibility.Visible;
				m_Directory = RobotControl.DataTypes.PathSingleton.Instance.ProgramsBaseDir;
			}
			else
			{
				// The maps marker is checked only if the programs marker was not found; the
				// message text and title are then changed for maps.
				marker = "/Data/Maps/";
				pos = TargetFileName.Replace('\\', '/').IndexOf(marker);
				if (pos >= 0)
				{
					TargetFileName = TargetFileName.Substring(pos + marker.Length);
					tbMainMsg.Text = "The map downloaded from the robot control differs from the local file on your PC:";
					Title = "Map Download";
					tbWarning.Visibility = Visibility.Collapsed;
					m_Directory = RobotControl.DataTypes.PathSingleton.Instance.MapsBaseDir;
				}
			}

            tbFile.Text = TargetFileName;
			cbRememberChoice.IsChecked = RememberChoice;
			cbCreateBackup.IsChecked = CreateBackup;
		}


		public static void ShowAndUpdate(string sourceFile, string targetFile)
		{
			DownloadFileOverwritePrompt dlg = new DownloadFileOverwritePrompt(targetFile);
			if (RememberChoice)
				dlg.Choice = PreviousChoice;
			// A remembered choice of None still shows the dialog.
			if (dlg.Choice == UserResponse.None)
				dlg.ShowDialog();
			dlg.UpdateFile(sourceFile);
			PreviousChoice = dlg.Choice;
		}

		private void bKeepDownloadedFile_Click(object sender, RoutedEventArgs e)
		{			
			Choice = UserResponse.KeepDownloaded;
			// GetValueOrDefault turns an unchecked or indeterminate box into false.
			RememberChoice = cbRememberChoice.IsChecked.GetValueOrDefault();
			CreateBackup = cbCreateBackup.IsChecked.GetValueOrDefault();
			Close();
		}

		private void bKeepLocalFile_Click(object sender, RoutedEventArgs e)
		{
			Choice = UserResponse.KeepLocal;
			RememberChoice = cbRememberChoice.IsChecked.GetValueOrDefault();
			CreateBackup = cbCreateBackup.IsChecked.GetValueOrDefault();
			Close();
		}

		/// <summary>
		/// Update the file as chosen by the user (if the user chose this option)
		/// </summary>
		/// <param name="downloadedFile">File that was downloaded (intermediate file)</param>
		public void UpdateFile(string downloadedFile)
		{
			try
			{
				string targetFile;
				if (!string.IsNullOrEmpty(m_Directory))
					targetFile = Path.Combine(m_Directory, TargetFileName);
				else
					targetFile = TargetFileName;

				switch (Choice)
				{
					case UserResponse.KeepDownloaded:
						log.InfoFormat("User chose to keep the downloaded file for '{0}'", TargetFileName);
						// When the backup succeeds, the local file has already been moved away.
						// The delete handles the case without a backup, because File.Move fails if
						// the destination exists.
						if (CreateBackup)
							BackupLocalFile(targetFile);
						if (File.Exists(targetFile))
							File.Delete(targetFile);
						File.Move(downloadedFile, targetFile);
						break;
					case UserResponse.KeepLocal:
						log.InfoFormat("User chose to keep the local file '{0}'", targetFile);
						// With a backup, the downloaded file is renamed next to the local one and
						// kept; otherwise it is deleted.
						if (CreateBackup)
							BackupDownloadedFile(downloadedFile, targetFile);
						else
							File.Delete(downloadedFile);
						break;				
				}
			}
			catch (Exception ex)
			{
				// Failures are only logged, not rethrown, so ShowAndUpdate still records the
				// choice.
				log.ErrorFormat("Could not update downloaded file '{0}' as chosen by the user (response {1}): {2}", TargetFileName, Choice, ex.Message);
			}
		}

		private void BackupDownloadedFile(string downloadedFile, string targetFile)
		{
			// Builds the name as the target's base name, the robot marker, the current time and
			// the extension, e.g. "a_backup_from_robot_<timestamp>.prog", placed in the target's
			// folder.
			string backupFile = Path.GetFileNameWithoutExtension(targetFile) + "_backup_from_robot_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + Path.GetExtension(TargetFileName);
			backupFile = Path.Combine(Path.GetDirectoryName(targetFile), backupFile);
			log.InfoFormat("Creating backup of file '{0}' from robot to '{1}'", Path.GetFileName(targetFile), backupFile);
			try
			{
				File.Move(downloadedFile, backupFile);
			}
			catch (Exception ex)
			{
				// If the move fails, the downloaded file stays in place under its intermediate
				// name.
				log.ErrorFormat("Could not create backup copy of file '{0}' to '{1}': {2}", downloadedFile, backupFile, ex.Message);
			}
		}

		private void BackupLocalFile(string targetFile)
		{
			string backupFile = Path.GetFileNameWithoutExtension(targetFile) + "_backup_from_PC_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + Path.GetExtension(TargetFileName);
			backupFile = Path.Combine(Path.GetDirectoryName(targetFile), backupFile);
			log.InfoFormat("Creating backup of file '{0}' from PC to '{1}'", Path.GetFileName(targetFile), backupFile);
			try
			{
				File.Move(targetFile, backupFile);
			}
			catch (Exception ex)
			{
				log.ErrorFormat("Could not create backup copy of file '{0}' to '{1}': {2}", targetFile, backupFile, ex.Message);
				// Rethrows only if the local file still exists, which aborts UpdateFile before the
				// local file is overwritten without a backup. If there was no local file to back
				// up, the error is ignored and the download is moved in.
				if (File.Exists(targetFile))
					throw;
			}
		}
	}
}
