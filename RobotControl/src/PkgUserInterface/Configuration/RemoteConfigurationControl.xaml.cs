/*
 * Moves the robot controller's configuration files between this PC and the controller over SFTP,
 * driven by the button handlers wired in the matching XAML. Connection state comes from two
 * sources: the embedded SSH connection control and the robot held by KinematicsManager. Their
 * change events feed UpdateUI, which switches to the dispatcher thread, shows or hides the
 * transfer groups and enables the buttons that fit the loaded robot. Remote paths for the robot,
 * mobile platform and CANopen files are derived from the local robot's config file names, while
 * the project path is asked from the robot and cached in m_remoteProject. Tool file names are
 * listed into m_remoteTools off the UI thread and pushed to the combo box through UpdateToolsUI.
 * Every upload first checks that the chosen local file exists and that its XML root element has
 * the expected name.
 */
using log4net;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using RobotControl;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Kinematic;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml;
using SaveFileDialog = System.Windows.Forms.SaveFileDialog;

namespace RobotControl.PkgUserInterface.Configuration
{
    /// <summary>
    /// Interaction logic for RemoteConfigurationControl.xaml
    /// </summary>
    public partial class RemoteConfigurationControl : UserControl
    {
        /// <summary>
        /// Logger named after this class. It records failures while reading the remote project name
        /// and while downloading tool files.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Sorted tool file names, such as "Gripper.xml", read from the remote Data/Tools folder;
        /// this list is the combo box's ItemsSource. InvokeLoadTools replaces the whole instance
        /// and becoming visible clears it, so the instance the combo box shows changes over time.
        /// </summary>
        private List<string> m_remoteTools = new List<string>();
        /// <summary>
        /// Project path relative to the controller's Data/Projects folder, as reported by the
        /// robot, or null when no robot is connected. The project download and upload handlers
        /// refuse to work while it is null or empty.
        /// </summary>
        private string m_remoteProject;
        #region Constructors and initialization

        /// <summary>
        /// Only wires events here; nothing is fetched yet. The first connection check and tool
        /// listing start when the control becomes visible.
        /// </summary>
        public RemoteConfigurationControl()
        {
            InitializeComponent();

            IsVisibleChanged += IsVisibleChangedHandler;
            // Robot connection changes refresh the project name shown in the Project group.
            KinematicsManager.Instance.ConnectionChanged += OnCyvirelConnectionChanged;
            // SSH availability decides which groups are visible and triggers the tool listing;
            // ConnectingChanged only refreshes the UI.
            sshConnectionControl.ConnectionChanged += OnSshConnectionChanged;
            sshConnectionControl.ConnectingChanged += OnSshConnecting;
        }

 

        /// <summary>
        /// Re-queries the project file name, which blocks while waiting on the robot, and then
        /// clears the tool selection on the UI thread. Dispatcher.Invoke is synchronous, so the
        /// handler returns only after the UI has been updated.
        /// </summary>
        void OnCyvirelConnectionChanged(bool isConnected)
        {
            QueryRemoteProjectFileName();

            Dispatcher.Invoke(() =>
            {
                // remote robot project could not be loaded, or the robot has been disconnected. Update the UI.
                cbRemoteTool.SelectedValue = "";
            });
        }

        /// <summary>
        /// Receives the new SSH availability. The UI refresh is queued first so that the transfer
        /// groups appear or vanish, and the tool list is fetched only when a connection exists.
        /// </summary>
        void OnSshConnectionChanged(bool connAvailable)
        {
            UpdateUI();
            
            // InvokeLoadTools runs synchronously on the thread that raised the event, so the SFTP
            // listing finishes before this handler returns. UpdateToolsUI then moves the combo box
            // update to the dispatcher when needed.
            if (connAvailable)
                InvokeLoadTools();
        }

        /// <summary>
        /// Reads the project path from the robot and shows it in tbProjectFile. Only a robot that
        /// is already connected is queried. Otherwise the cached name is reset to null and the
        /// label shows the localized NotAvailable text.
        /// </summary>
        private void QueryRemoteProjectFileName()
        {
            var robot = KinematicsManager.Instance.Robot;
            if(robot != null && robot.CYVIREL?.IsConnected == true)
            {
                try
                {
                    // Passes a two-second timeout to the robot call and waits on the task
                    // synchronously, so the calling thread blocks until the task completes or
                    // throws.
                    Task<string> ret = robot.CYVIREL.GetProjectFileAsync(TimeSpan.FromSeconds(2));
                    ret.Wait();
                    m_remoteProject = ret.Result;
                    const string prefix = @"/Data/Projects/";
                    // Keeps only the part after the first "/Data/Projects/":
                    // "/opt/app/Data/Projects/Cell/Main.xml" becomes "Cell/Main.xml", which the
                    // project handlers later prefix with "Data/Projects/". A path without that
                    // prefix is kept whole.
                    int index = m_remoteProject.IndexOf(prefix);
                    if (index >= 0)
                        m_remoteProject = m_remoteProject.Substring(index + prefix.Length);
                }
                catch (Exception e)
                {
                    // Any exception is logged and the cached name is reset to null, so the label
                    // below shows the NotAvailable text.
                    log.ErrorFormat("Remote Configuration Control: Could get remote project file name: {0}", e.Message);
                    m_remoteProject = null;
                }
            }
            else
            {
                m_remoteProject = null;
            }

            // The label must be set on the dispatcher thread. Invoke works from any thread and
            // waits until the text has been set.
            Dispatcher.Invoke(() =>
            {
                // remote robot project could not be loaded, or the robot has been disconnected. Update the UI.
                tbProjectFile.Text = m_remoteProject ?? App.LoadString("NotAvailable");
            });
        }

        /// <summary>
        /// The connecting state only affects whether the SSH control is visible, so a full UI
        /// refresh is enough.
        /// </summary>
        void OnSshConnecting(bool connecting)
        {
            UpdateUI();
        }


        /// <summary>
        /// If this control becomes visible, check if connection to board is possible or if configuration has to be loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void IsVisibleChangedHandler(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only the change to visible does any work; hiding the control leaves the connection
            // and the tool list untouched.
            if ((bool)e.NewValue)
            {
                // clear tool collection on display. update happens any time the connection availability changes.
                m_remoteTools = new List<string>();
                // Because the list is cleared before UpdateUI, the combo box stays empty until the
                // next SSH availability change reloads the tools.
                UpdateUI();
                // reset connection status, and attempt to re-connect.
                sshConnectionControl.Reset();
                // Reset followed by the async check restarts connection detection each time the
                // screen is shown. The result arrives later through ConnectionChanged and
                // ConnectingChanged, which drive UpdateUI and the tool listing.
                sshConnectionControl.CheckNetworkStuffAsync();
            }
        }

        #endregion

        #region UI Updates

        /// <summary>
        /// Touches WPF elements, so it must run on the UI thread; UpdateUI makes sure of that. The
        /// SSH control stays visible while connecting or disconnected and collapses once a
        /// connection is available.
        /// </summary>
        private void InvokeUpdateUI()
        {
            // enable or disable remote connection controls
            sshConnectionControl.Visibility = sshConnectionControl.Connecting || !sshConnectionControl.ConnectionAvailable ? Visibility.Visible : Visibility.Collapsed;

            // With a robot loaded, the robot buttons are always enabled, the platform buttons
            // follow HasPlatform, and the CANopen group appears only for the CANopen hardware
            // protocol. Without a robot, all of these are disabled or hidden.
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null)
            {
                // Shows the bare config name. "Data\Robots\R1\R1.xml" loses ".xml" and then its
                // folders, which leaves "R1".
                this.LabelRobotType.Text = Path.GetFileName(robot.RobotConfigFileName.Replace(".xml", ""));
                if (robot.HasPlatform)
                    this.LabelPlatformType.Text = robot.MobilePlatformConfigFileName;

                this.ButtonLoadRobot.IsEnabled = true;
                this.ButtonWriteRobot.IsEnabled = true;
                this.ButtonLoadMobilePlatform.IsEnabled = robot.HasPlatform;
                this.ButtonWriteMobilePlatform.IsEnabled = robot.HasPlatform;

                this.gbCANopen.Visibility = robot.RemoteHardwareProtocolType == RobotMaster.HardwareProtocolType.CANopen ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                // Without a robot, the label shows a localized hint that includes the short
                // software name.
                this.LabelRobotType.Text = App.LoadString("RemoteConfigCtrl_NoRobotLoaded", App.LoadString("SWNameShort"));
                this.ButtonLoadRobot.IsEnabled = false;
                this.ButtonWriteRobot.IsEnabled = false;
                this.ButtonLoadMobilePlatform.IsEnabled = false;
                this.ButtonWriteMobilePlatform.IsEnabled = false;
                this.gbCANopen.Visibility = Visibility.Collapsed;
            }

            // show file transfer functions only if connection is okay
            this.gConnectionAvailable.Visibility = sshConnectionControl.ConnectionAvailable ? Visibility.Visible : Visibility.Collapsed;

            // update tools UI
            this.cbRemoteTool.ItemsSource = m_remoteTools;
        }

        /// <summary>
        /// Runs InvokeUpdateUI directly when already on the UI thread. From any other thread it is
        /// queued with BeginInvoke, so callers on worker threads never wait for the UI.
        /// </summary>
        private void UpdateUI()
        {
            if (!Dispatcher.CheckAccess())
                Dispatcher.BeginInvoke(new Action(InvokeUpdateUI));
            else
                InvokeUpdateUI();
        }

        /// <summary>
        /// Re-binds the combo box to the current m_remoteTools instance. InvokeLoadTools assigns a
        /// new list, so the combo box receives a new reference that holds the fresh names.
        /// </summary>
        private void InvokeUpdateToolsUI()
        {
            this.cbRemoteTool.ItemsSource = m_remoteTools;
        }

        /// <summary>
        /// Same dispatcher check as UpdateUI, but limited to the tool combo box.
        /// </summary>
        private void UpdateToolsUI()
        {
            if (!Dispatcher.CheckAccess())
                Dispatcher.BeginInvoke(new Action(InvokeUpdateToolsUI));
            else
                InvokeUpdateToolsUI();
        }
        #endregion

        #region Auxiliary methods

        /// <summary>
        /// Fetches the remote tool list on the calling thread and then publishes it. The click
        /// handlers reach it through LoadTools so that the SFTP round trip stays off the UI thread.
        /// </summary>
        private void InvokeLoadTools()
        {
            m_remoteTools = GetAvailableTools();
            UpdateToolsUI();
        }

        private void LoadTools()
        {
            // Starts InvokeLoadTools on a thread-pool task and returns at once without waiting for
            // it.
            Task task = new Task(InvokeLoadTools);
            task.Start();
        }

        /// <summary>
        /// Get all tool config files that are part of the current localhost project
        /// </summary>
        /// <returns>may return an empty list if no tool configuration file exists or an error occured</returns>
        private List<string> GetAvailableTools()
        {
            // The same list object is returned on every exit path, so callers always get a list
            // and never null.
            List<string> ret = new List<string>();
            RemoteServices remote = sshConnectionControl.RemoteServices;
            // No detected board means there is no SSH target; the empty result leaves the combo
            // box empty.
            if (remote.BoardType == RemoteServices.RemoteBoardType.None)
                return ret;
            
            try
            {
                // Opens a fresh SFTP session for each call and disposes it through using, so
                // nothing stays open between listings.
                using(SftpClient sshClient = new SftpClient(remote.SshConnectionInfo))
                {
                    sshClient.Connect();
                    if (sshClient.IsConnected)
                    {
                        // retrieve list of all robots presently known at the host
                        IEnumerable<ISftpFile> files = sshClient.ListDirectory("./RobotControl/Data/Tools");
                        // Keeps regular files that end in ".xml" (case-sensitive) and do not start
                        // with a dot. "Gripper.xml" is listed; ".Gripper.xml", "Gripper.XML" and
                        // subfolders are not.
                        foreach (ISftpFile file in files)
                        {
                            if (file.IsRegularFile && file.Name.EndsWith(".xml") && !file.Name.StartsWith("."))
                            {
                                ret.Add(file.Name);
                            }
                        }

                        // Sorted with the default string comparison, so the combo box order is
                        // stable between reloads.
                        ret.Sort();
                    }
                    else
                    {
                        // When the session reports not connected after Connect, the stored
                        // connection info in RemoteServices is cleared.
                        remote.ResetConnectionInfo();
                    }
                }
            }
            catch (Exception)
            {   
            }

            // Exceptions, for example an unreachable host or a missing Tools folder, are
            // swallowed. The caller then sees the entries collected so far, usually none, so an
            // error and an empty folder look the same.
            return ret;
        }

        #endregion
        #region Directory Path Select

        /// <summary>
        /// Downloads the controller's current project file. It needs a detected board and a project
        /// name from the robot. The save dialog proposes the remote file's own name, for example
        /// "Main.xml" for "Cell/Main.xml".
        /// </summary>
        void ButtonLoadProject_Click(object sender, RoutedEventArgs e)
        {
            RemoteServices remote = sshConnectionControl.RemoteServices;
            if (remote.BoardType == RemoteServices.RemoteBoardType.None)
            {
                MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_DownloadConfigNoRobot"), "Error");
                return;
            }
            if (string.IsNullOrEmpty(m_remoteProject))
            {
                MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotDownloadProject") + ": " + App.LoadString("RemoteConfigCtrl_NotConnected"), "Error");
                return;
            }

            // RestoreDirectory puts the process working directory back after the dialog closes, so
            // later relative paths are not affected by the folder the user picked.
            SaveFileDialog ofd = new SaveFileDialog();
            ofd.Title = App.LoadString("RemoteConfigCtrl_DownloadProject");
            ofd.Filter = App.LoadString("ProjectFilesAllFilter");
            ofd.FilterIndex = 1;
            ofd.RestoreDirectory = true;
            
            ofd.FileName = Path.GetFileName(m_remoteProject);
            
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The remote path is rebuilt from the cached relative name, for example
                // "Data/Projects/Cell/Main.xml". A failed transfer shows an error and skips the
                // success message.
                if (!remote.DownloadFileFromRemoteServer("Data/Projects/" + m_remoteProject, ofd.FileName))
                {
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotDownloadProject"), "Error");
                    return;
                }

                MainWindow.ShowInfoMessage(App.LoadString("RemoteConfigCtrl_ProjectDownloaded"), "Info");
            }
        }

        /// <summary>
        /// Overwrites the controller's current project file with a local one. The target is always
        /// the path the robot reported, whatever name the user picks locally.
        /// </summary>
        void ButtonWriteProject_Click(object sender, RoutedEventArgs e)
        {
            RemoteServices remote = sshConnectionControl.RemoteServices;
            if (remote.BoardType == RemoteServices.RemoteBoardType.None)
            {
                MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_UploadConfigNoRobot"), "Error");
                return;
            }
            if (string.IsNullOrEmpty(m_remoteProject))
            {
                MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotUploadProject") + ": " + App.LoadString("RemoteConfigCtrl_NotConnected"), "Error");
                return;
            }

            var ofd = new System.Windows.Forms.OpenFileDialog();
            ofd.Title = App.LoadString("RemoteConfigCtrl_UploadProject");
            ofd.Filter = App.LoadString("ProjectFilesAllFilter");
            ofd.FilterIndex = 1;
            ofd.RestoreDirectory = true;

            ofd.FileName = Path.GetFileName(m_remoteProject);
            
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                // The file is checked again before it is read, so a name typed into the dialog
                // that does not exist gets its own message.
                if (!File.Exists(ofd.FileName))
                {
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotUploadProject") + ": " + App.LoadString("RemoteConfigCtrl_FileNotExist", ofd.FileName), "Error");
                    return;
                }

                // Rejects any file whose XML root element is not ProjectFile before anything is
                // sent.
                if (!ValidateProjectConfig(ofd.FileName))
                {
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotUploadProject") + ": " + App.LoadString("RemoteConfigCtrl_WrongFileType", ofd.FileName), "Error");
                    return;
                }

                if (!remote.UploadFileToRemoteServer(ofd.FileName, "Data/Projects/" + m_remoteProject))
                {
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotUploadProject"), "Error");
                    return;
                }

                MainWindow.ShowInfoMessage(App.LoadString("RemoteConfigCtrl_ProjectUploaded"), "Info");
            }
        }

        /// <summary>
        /// Downloads the robot configuration used by the loaded robot, taken from the same path
        /// below Data on the controller as on this PC. The dialog still opens when no robot is
        /// loaded, but then only an error is shown after it closes.
        /// </summary>
        void ButtonLoadRobot_Click(object sender, RoutedEventArgs e)
        {
            // check if the remote board type is valid. If not, this button can be reset!
            RemoteServices remote = sshConnectionControl.RemoteServices;
            if (remote.BoardType == RemoteServices.RemoteBoardType.None)
            {
                MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_DownloadConfigNoRobot"), "Error");
                return;
            }

            var robot = KinematicsManager.Instance.Robot;
            // Stays empty when no robot is loaded, which gives the dialog an empty proposed name.
            string fileName = "";
            string dirName = "";
            // This is the path on the robot control app side.
            if (robot != null)
            {
                // Robot file name usually looks like: "Data\Robots\KR1000_400_PA_CR1\KR1000_400_PA_CR1.xml", or: "Robots\Mobile_Kuka_KR1000_400_PA_CR1\Mobile_Kuka_KR1000_400_PA_CR1.xml"
                string robotConfig = ConnectionManager.RemoveTemporaryPath(robot.RobotConfigFileName);
                fileName = Path.GetFileName(robotConfig);
                // Cuts just after the backslash in front of the last "\Robots\".
                // "Data\Robots\R1\R1.xml" gives index 4, so the result is "Robots\R1\R1.xml". For
                // "Robots\R1\R1.xml" the search returns -1, +1 gives 0 and the whole string is
                // kept, so both forms map to the same remote path.
                dirName = robotConfig.Substring(robotConfig.LastIndexOf(@"\Robots\") + 1);
            }
            
            SaveFileDialog ofd = new SaveFileDialog();
            ofd.Title = App.LoadString("RemoteConfigCtrl_DownloadRobot");
            ofd.Filter = App.LoadString("RobotFilesAllFilter");
            ofd.FilterIndex = 1;
            ofd.RestoreDirectory = true;
            ofd.FileName = fileName;
            
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {                
                if (robot != null)
                {
                    // Backslashes become slashes for the remote side, giving for example
                    // "Data/Robots/R1/R1.xml".
                    if (!remote.DownloadFileFromRemoteServer("Data/" + dirName.Replace("\\", "/"), ofd.FileName))
                    {
                        MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotDownloadRobot"), "Error");
                        return;
                    }
                    
                    MainWindow.ShowInfoMessage(App.LoadString("RemoteConfigCtrl_RobotDownloaded"), "Info");
                }
                else
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_DownloadConfigNoRobot", ofd.FileName), "Error");
            }
        }

        /// <summary>
        /// Uploads a local robot file over the loaded robot's configuration on the controller,
        /// using the same path derivation as ButtonLoadRobot_Click. Checks run in this order:
        /// board, dialog, file exists, robot loaded, root element Robot, then the transfer.
        /// </summary>
        void ButtonWriteRobot_Click(object sender, RoutedEventArgs e)
        {
            // check if the remote board type is valid. If not, this button can be reset!
            RemoteServices remote = sshConnectionControl.RemoteServices;
            if (remote.BoardType == RemoteServices.RemoteBoardType.None)
            {
                MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_UploadConfigNoRobot"), "Error");
                return;
            }

            var robot = KinematicsManager.Instance.Robot;
            string fileName = "";
            string dirName = "";
            // This is the path on the robot control app side.
            if (robot != null)
            {
                // Robot file name usually looks like: "Data\Robots\KR1000_400_PA_CR1\KR1000_400_PA_CR1.xml", or: "Robots\Mobile_Kuka_KR1000_400_PA_CR1\Mobile_Kuka_KR1000_400_PA_CR1.xml"
                string robotConfig = ConnectionManager.RemoveTemporaryPath(robot.RobotConfigFileName);
                fileName = Path.GetFileName(robotConfig);
                // Same derivation as in the download. The upload target is always the loaded
                // robot's file, not the name of the chosen local file.
                dirName = robotConfig.Substring(robotConfig.LastIndexOf(@"\Robots\") + 1);
            }

            var ofd = new System.Windows.Forms.OpenFileDialog();
            ofd.Title = App.LoadString("RemoteConfigCtrl_UploadRobot");
            ofd.Filter = App.LoadString("RobotFilesAllFilter");
            ofd.FilterIndex = 1;
            ofd.RestoreDirectory = true;
            ofd.FileName = fileName;
            
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (!File.Exists(ofd.FileName))
                {
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotUploadRobot") + ": " + App.LoadString("RemoteConfigCtrl_FileNotExist", ofd.FileName), "Error");
                    return;
                }

                if (robot == null)
                {
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_UploadConfigNoRobot", ofd.FileName), "Error");
                    return;
                }

                if (!ValidateRobotConfig(ofd.FileName))
                {
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotUploadRobot") + ": " + App.LoadString("RemoteConfigCtrl_WrongFileType", ofd.FileName), "Error");
                    return;
                }

                // The remote name comes from the loaded robot, so a local file with a different
                // name still replaces the robot's file, for example "Data/Robots/R1/R1.xml".
                if (!remote.UploadFileToRemoteServer(ofd.FileName, "Data/" + dirName.Replace("\\", "/")))
                {
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotUploadRobot"), "Error");
                    return;
                }
                
                MainWindow.ShowInfoMessage(App.LoadString("RemoteConfigCtrl_RobotUploaded"), "Info");
            }
        }

        /// <summary>
        /// Downloads the selected tool file and then the meshes it references. Unlike the other
        /// handlers, this one checks the board after the save dialog.
        /// </summary>
        private void bDownloadTool_Click(object sender, RoutedEventArgs e)
        {
            // allow download of tool config file
            var selected = cbRemoteTool.SelectedValue;
            if (selected != null)
            {
                string remoteFile = selected.ToString();

                var ofd = new SaveFileDialog();
                ofd.Title = App.LoadString("RemoteConfigCtrl_DownloadRobot");
                ofd.Filter = App.LoadString("RobotFilesAllFilter");
                ofd.FilterIndex = 1;
                // The dialog opens in the local Data\Tools folder under the application's root
                // directory and proposes the remote file name.
                ofd.InitialDirectory = Path.Combine(Blackboard.Instance.RootDirectory, @"Data\Tools");
                ofd.FileName = remoteFile;

                if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    RemoteServices remote = sshConnectionControl.RemoteServices;
                    if (remote.BoardType == RemoteServices.RemoteBoardType.None)
                    {
                        MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_DownloadConfigNoRobot"), "Error");
                        return;
                    }

                    string localFile = ofd.FileName;
                    // Only a failure of the tool file itself is reported; the mesh downloads below
                    // ignore their results.
                    if (!remote.DownloadFileFromRemoteServer("Data/Tools/" + remoteFile.Replace("\\", "/"), localFile))
                    {
                        log.ErrorFormat("Could not load tool configuration file '{0}' from robot control to '{1}'", remoteFile, localFile);
                        MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotDownloadTool"), "Error");
                        return;
                    }

                    string fileStandardLocal, fileActiveLocal, fileStandardRelative, fileActiveRelative;
                    // The mesh paths are read from the copy just downloaded, so they describe the
                    // remote tool and not a local tool with the same name.
                    ReadTool3DFiles(localFile, out fileStandardLocal, out fileActiveLocal, out fileStandardRelative, out fileActiveRelative);

                    if (!string.IsNullOrEmpty(fileStandardRelative))
                    {
                        // Local targets come from the paths stored in the tool file, not from the
                        // dialog's folder. Both the mesh and its collision variant are fetched,
                        // for example "Data/Tools/grip.obj" and "Data/Tools/gripColl.obj".
                        remote.DownloadFileFromRemoteServer(fileStandardRelative, fileStandardLocal, true, true);
                        remote.DownloadFileFromRemoteServer(fileStandardRelative.Replace(".obj", "Coll.obj"), fileStandardLocal.Replace(".obj", "Coll.obj"), true, true);
                    }

                    // The active mesh is skipped when its remote path equals the standard one, so
                    // the same pair is not transferred twice.
                    if (!string.IsNullOrEmpty(fileActiveRelative) && fileStandardRelative != fileActiveRelative)
                    {
                        remote.DownloadFileFromRemoteServer(fileActiveRelative, fileActiveLocal, true, true);
                        remote.DownloadFileFromRemoteServer(fileActiveRelative.Replace(".obj", "Coll.obj"), fileActiveLocal.Replace(".obj", "Coll.obj"), true, true);
                    }
                    
                    MainWindow.ShowInfoMessage(App.LoadString("RemoteConfigCtrl_ToolDownloaded"), "Info");
                }
            }
        }

        /// <summary>
        /// Reads the standard and active mesh paths from a tool XML through ToolOffset.GetToolInfo
        /// and derives, for each, a remote path that starts at "Data/Tools/". The offsets and the
        /// collision flag are read but not used. An empty or null path gives "", so callers can
        /// test the result with string.IsNullOrEmpty.
        /// </summary>
        private void ReadTool3DFiles(string localToolFile, out string fileStandardLocal, out string fileActiveLocal, out string fileStandardRelative, out string fileActiveRelative)
        {
            ToolOffset tMgr = new ToolOffset();
            DataTypes.Vector3 tcpOffset, activeOffset;
            bool collisionEnabled;
            tMgr.GetToolInfo(localToolFile, out fileStandardLocal, out fileActiveLocal, out tcpOffset, out activeOffset, out collisionEnabled);

            if (!string.IsNullOrEmpty(fileStandardLocal))
            {
                // Case-sensitive search for "Data\Tools\". "C:\App\Data\Tools\Grip\grip.obj"
                // becomes "Data/Tools/Grip/grip.obj", keeping subfolders. A path outside such a
                // folder, like "D:\mesh\grip.obj", falls back to "Data/Tools/grip.obj".
                int pathIndex = fileStandardLocal.IndexOf(@"Data\Tools\");
                if (pathIndex != -1)
                    fileStandardRelative = fileStandardLocal.Substring(pathIndex).Replace('\\', '/');
                else
                    fileStandardRelative = "Data/Tools/" + Path.GetFileName(fileStandardLocal);
            }
            else
                fileStandardRelative = "";

            if (!string.IsNullOrEmpty(fileActiveLocal))
            {
                // Same mapping for the active mesh, so equal local paths give equal relative
                // paths, which the callers compare.
                int pathIndex = fileActiveLocal.IndexOf(@"Data\Tools\");
                if (pathIndex != -1)
                    fileActiveRelative = fileActiveLocal.Substring(pathIndex).Replace('\\', '/');
                else
                    fileActiveRelative = "Data/Tools/" + Path.GetFileName(fileActiveLocal);
            }
            else
                fileActiveRelative = "";
        }

        /// <summary>
        /// Deletes the selected tool file on the controller and then its meshes, after the user
        /// confirms. Nothing happens without a selection or a loaded robot. The robot's current
        /// tool is refused only when its name equals the selected entry exactly.
        /// </summary>
        private void bDeleteTool_Click(object sender, RoutedEventArgs e)
        {
            var robot = KinematicsManager.Instance.Robot;

            var selected = cbRemoteTool.SelectedValue;
            if (selected != null && robot != null)
            {
                string toolName = selected.ToString();

                if (robot.ToolName == toolName)
                {
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_ToolIsLoaded", toolName), "Error");
                    return;
                }

                MessageBoxResult mbr = MainWindow.ShowYesNoMessage(App.LoadString("RemoteConfigCtrl_AskDeleteTool", toolName), App.LoadString("RobotConfigurationMessageBoxTitle"));
                if (mbr == MessageBoxResult.Yes)
                {
                    RemoteServices remote = sshConnectionControl.RemoteServices;
                    if (remote.BoardType == RemoteServices.RemoteBoardType.None)
                    {
                        MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_DownloadConfigNoRobot"), "Error");
                        return;
                    }
                    try
                    {
                        // One SFTP session covers reading the tool, deleting it and deleting its
                        // meshes.
                        using (SftpClient sshClient = new SftpClient(remote.SshConnectionInfo))
                        {
                            sshClient.Connect();
                            if (sshClient.IsConnected)
                            {
                                // Direct SftpClient paths need the "./RobotControl/" prefix, which
                                // matches the folder GetAvailableTools lists.
                                string remotePath = "./RobotControl/Data/Tools/" + toolName;
                                string localTempFile = "", standardMeshFile = null, activeMeshFile = null;

                                try
                                {
                                    // create temporary local file and download remote file
                                    localTempFile = Path.GetTempFileName();
                                    // The tool file is read before it is deleted because
                                    // afterwards its mesh references could no longer be read. If
                                    // the download fails, finally still removes the temp file, the
                                    // exception reaches the outer catch, and the remote tool is
                                    // left in place.
                                    using (FileStream outStream = new FileStream(localTempFile, FileMode.Create))
                                        sshClient.DownloadFile(remotePath, outStream);

                                    // evaluate 3D object filepaths
                                    string fileStandardLocal, fileActiveLocal;
                                    // Only the relative paths are kept. They start at
                                    // "Data/Tools/" and get the "./RobotControl/" prefix below.
                                    ReadTool3DFiles(localTempFile, out fileStandardLocal, out fileActiveLocal, out standardMeshFile, out activeMeshFile);
                                }
                                finally
                                {
                                    // remove temporary file - cleanup in any case
                                    File.Delete(localTempFile);
                                }

                                // Deleted only after the mesh paths are known.
                                sshClient.Delete(remotePath);

                                if (!string.IsNullOrEmpty(standardMeshFile))
                                {
                                    try
                                    {
                                        // don't care if these okay or not
                                        string fileMesh = "./RobotControl/" + standardMeshFile;
                                        // Gives for example "./RobotControl/Data/Tools/grip.obj"
                                        // and "./RobotControl/Data/Tools/gripColl.obj". Each is
                                        // deleted only if it exists, and any error here is ignored
                                        // because the tool file is already gone.
                                        string fileMeshColl = "./RobotControl/" + standardMeshFile.Replace(".obj", "Coll.obj");
                                        if (sshClient.Exists(fileMesh))
                                            sshClient.Delete(fileMesh);
                                        if (sshClient.Exists(fileMeshColl))
                                            sshClient.Delete(fileMeshColl);
                                    }
                                    catch (Exception)
                                    { }
                                }

                                // Skipped when the active and standard meshes are the same file,
                                // which was already removed above.
                                if (!string.IsNullOrEmpty(activeMeshFile) && standardMeshFile != activeMeshFile)
                                {
                                    try
                                    {
                                        // don't care if these okay or not
                                        string fileMesh = "./RobotControl/" + activeMeshFile;
                                        string fileMeshColl = "./RobotControl/" + activeMeshFile.Replace(".obj", "Coll.obj");
                                        if (sshClient.Exists(fileMesh))
                                            sshClient.Delete(fileMesh);
                                        if (sshClient.Exists(fileMeshColl))
                                            sshClient.Delete(fileMeshColl);
                                    }
                                    catch (Exception)
                                    { }
                                }

                                // Reloads the list on a background task so the deleted tool
                                // disappears from the combo box.
                                LoadTools();
                            }
                            else
                            {
                                // Shown when the session reports not connected. Exceptions
                                // anywhere in the session, including a failed Connect, are
                                // logged and reported in the catch below.
                                MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotDeleteTool"), "Error");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("Could not delete tool configuration file '{0}' on robot control: {1}", toolName, ex.Message);
                        MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotDeleteTool"), "Error");
                    }
                }
            }
        }

        /// <summary>
        /// Uploads a local tool XML into the controller's Data/Tools folder under its own file
        /// name, then the meshes it references, and finally refreshes the tool list.
        /// </summary>
        private void bAddTool_Click(object sender, RoutedEventArgs e)
        {
            RemoteServices remote = sshConnectionControl.RemoteServices;
            if (remote.BoardType == RemoteServices.RemoteBoardType.None)
            {
                MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_UploadConfigNoRobot"), "Error");
                return;
            }

            var ofd = new System.Windows.Forms.OpenFileDialog();
            ofd.Title = App.LoadString("RemoteConfigCtrl_UploadRobot");
            ofd.Filter = App.LoadString("RobotFilesAllFilter");
            ofd.FilterIndex = 1;
            ofd.InitialDirectory = Path.Combine(Blackboard.Instance.RootDirectory, @"Data\Tools");

            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (!File.Exists(ofd.FileName))
                {
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotUploadTool")+": "+ App.LoadString("RemoteConfigCtrl_FileNotExist",ofd.FileName), "Error");
                    return;
                }

                // The root element must be Tool, so robot or project files are not stored as
                // tools.
                if (!ValidateToolConfig(ofd.FileName))
                {
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotUploadTool") + ": " + App.LoadString("RemoteConfigCtrl_WrongFileType", ofd.FileName), "Error");
                    return;
                }

                
                // SafeFileName is the bare name, so "C:\x\Gripper.xml" is sent to
                // "Data/Tools/Gripper.xml" whatever its local folder.
                string localFile = ofd.FileName;
                // upload tool configuration file
                if (!remote.UploadFileToRemoteServer(localFile, "Data/Tools/" + ofd.SafeFileName.Replace("\\", "/")))
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotUploadTool"), "Error");
                else
                    MainWindow.ShowInfoMessage(App.LoadString("RemoteConfigCtrl_ToolUploaded"), "Info");

                // try to upload associate 3D meshes, if they exist.
                string fileStandardLocal, fileActiveLocal, fileStandardRelative, fileActiveRelative;
                // Mesh paths come from the local tool file. Each mesh and its collision variant is
                // sent only if it exists locally, and the upload results are not checked.
                ReadTool3DFiles(localFile, out fileStandardLocal, out fileActiveLocal, out fileStandardRelative, out fileActiveRelative);

                if (!string.IsNullOrEmpty(fileStandardLocal))
                {
                    if(File.Exists(fileStandardLocal))
                        remote.UploadFileToRemoteServer(fileStandardLocal, fileStandardRelative);
                    // "grip.obj" becomes "gripColl.obj"; every ".obj" in the path is replaced.
                    string collFile = fileStandardLocal.Replace(".obj","Coll.obj");
                    if (File.Exists(collFile))
                        remote.UploadFileToRemoteServer(collFile, fileStandardRelative.Replace(".obj", "Coll.obj"));
                }

                // Compares the derived remote paths, so a mesh shared by both entries is uploaded
                // once.
                if (!string.IsNullOrEmpty(fileActiveLocal) && fileStandardRelative != fileActiveRelative)
                {
                    if (File.Exists(fileActiveLocal))
                        remote.UploadFileToRemoteServer(fileActiveLocal, fileActiveRelative);
                    string collFile = fileActiveLocal.Replace(".obj", "Coll.obj");
                    if (File.Exists(collFile))
                        remote.UploadFileToRemoteServer(collFile, fileActiveRelative.Replace(".obj", "Coll.obj"));
                }

                // Refreshes the combo box in the background so the new tool appears.
                LoadTools();
            }
        }

        /// <summary>
        /// Downloads CANopenParameter.xml from the folder that holds the loaded robot's
        /// configuration on the controller.
        /// </summary>
        private void ButtonLoadCANopenConfig_Click(object sender, RoutedEventArgs e)
        {
            // check if the remote board type is valid. If not, this button can be reset!
            RemoteServices remote = sshConnectionControl.RemoteServices;
            if (remote.BoardType == RemoteServices.RemoteBoardType.None)
            {
                MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_DownloadConfigNoRobot"), "Error");
                return;
            }

            var robot = KinematicsManager.Instance.Robot;
            // This is the path on the robot control app side.
            string robotDir = "";
            if (robot != null)
            {
                // Robot file name usually looks like: "Data\Robots\KR1000_400_PA_CR1\KR1000_400_PA_CR1.xml", or: "Robots\Mobile_Kuka_KR1000_400_PA_CR1\Mobile_Kuka_KR1000_400_PA_CR1.xml"
                string robotConfig = ConnectionManager.RemoveTemporaryPath(robot.RobotConfigFileName);
                // "Data\Robots\R1\R1.xml" becomes "Robots/R1/R1.xml". The next line drops the file
                // name and appends the fixed name, giving "Robots/R1/CANopenParameter.xml", which
                // is downloaded from "Data/Robots/R1/CANopenParameter.xml".
                string dirName = robotConfig.Substring(robotConfig.LastIndexOf(@"\Robots\") + 1).Replace("\\", "/");
                robotDir = dirName.Substring(0, dirName.LastIndexOf("/"))+"/CANopenParameter.xml";
            }
            // The proposed local name is always the fixed remote name, with or without a robot.
            string fileName = "CANopenParameter.xml";

            SaveFileDialog ofd = new SaveFileDialog();
            ofd.Title = App.LoadString("RemoteConfigCtrl_DownloadCANopenConfig");
            ofd.Filter = App.LoadString("XMLFilesAllFilter");
            ofd.FilterIndex = 1;
            ofd.RestoreDirectory = true;
            ofd.FileName = fileName;

            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (robot != null)
                {
                    if (!remote.DownloadFileFromRemoteServer("Data/"+ robotDir,ofd.FileName))
                    {
                        MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotDownloadCANopenConfig"), "Error");
                        return;
                    }

                    MainWindow.ShowInfoMessage(App.LoadString("RemoteConfigCtrl_CANopenConfigDownloaded"), "Info");
                }
                else
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_DownloadConfigNoRobot", ofd.FileName), "Error");
            }
        }

        /// <summary>
        /// Uploads a local file as CANopenParameter.xml next to the loaded robot's configuration,
        /// using the same path derivation as the download. Whatever the local file is called, it
        /// lands under the fixed name.
        /// </summary>
        private void ButtonWriteCANopenConfig_Click(object sender, RoutedEventArgs e)
        {
            // check if the remote board type is valid. If not, this button can be reset!
            RemoteServices remote = sshConnectionControl.RemoteServices;
            if (remote.BoardType == RemoteServices.RemoteBoardType.None)
            {
                MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_UploadConfigNoRobot"), "Error");
                return;
            }

            var robot = KinematicsManager.Instance.Robot;
            // This is the path on the robot control app side.
            string robotDir = "";
            if (robot != null)
            {
                // Robot file name usually looks like: "Data\Robots\KR1000_400_PA_CR1\KR1000_400_PA_CR1.xml", or: "Robots\Mobile_Kuka_KR1000_400_PA_CR1\Mobile_Kuka_KR1000_400_PA_CR1.xml"
                string robotConfig = ConnectionManager.RemoveTemporaryPath(robot.RobotConfigFileName);
                string dirName = robotConfig.Substring(robotConfig.LastIndexOf(@"\Robots\") + 1).Replace("\\", "/");
                robotDir = dirName.Substring(0, dirName.LastIndexOf("/")) + "/CANopenParameter.xml";
            }
            string fileName = "CANopenParameter.xml";

            var ofd = new System.Windows.Forms.OpenFileDialog();
            ofd.Title = App.LoadString("RemoteConfigCtrl_UploadRobot");
            ofd.Filter = App.LoadString("RobotFilesAllFilter");
            ofd.FilterIndex = 1;
            ofd.RestoreDirectory = true;
            ofd.FileName = fileName;

            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (!File.Exists(ofd.FileName))
                {
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotUploadCANopenConfig") + ": " + App.LoadString("RemoteConfigCtrl_FileNotExist", ofd.FileName), "Error");
                    return;
                }

                if (robot == null)
                {
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotUploadCANopenConfig", ofd.FileName), "Error");
                    return;
                }

                // The root element must be CANopenParameter before the file replaces the remote
                // one.
                if (!ValidateCANopenConfig(ofd.FileName))
                {
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotUploadCANopenConfig") + ": " + App.LoadString("RemoteConfigCtrl_WrongFileType", ofd.FileName), "Error");
                    return;
                }

                if (!remote.UploadFileToRemoteServer(ofd.FileName, "Data/" + robotDir))
                {
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotUploadCANopenConfig"), "Error");
                    return;
                }

                MainWindow.ShowInfoMessage(App.LoadString("RemoteConfigCtrl_RobotUploaded"), "Info");
            }
        }

        /// <summary>
        /// Validates if the given XML file has a valid root node named "Robot"
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private bool ValidateRobotConfig(string filename)
        {
            // Used before robot uploads; the check rests only on the root element's name, not on
            // the file's contents.
            return ValidateXmlRoot(filename, "Robot");
        }

        /// <summary>
        /// Validates if the given XML file has a valid root node named "MobilePlatform"
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private bool ValidateMobilePlatformConfig(string filename)
        {
            return ValidateXmlRoot(filename, "MobilePlatform");
        }

        /// <summary>
        /// Validates if the given XML file has a valid root node named "ProjectFile"
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private bool ValidateProjectConfig(string filename)
        {
            return ValidateXmlRoot(filename, "ProjectFile");
        }

        /// <summary>
        /// Validates if the given XML file has a valid root node named "Tool"
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private bool ValidateToolConfig(string filename)
        {
            return ValidateXmlRoot(filename, "Tool");
        }

        /// <summary>
        /// Validates if the given XML file has a valid root node named "CANopenParameter"
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private bool ValidateCANopenConfig(string filename)
        {
            return ValidateXmlRoot(filename, "CANopenParameter");
        }

        /// <summary>
        /// Validate if the given XML file contains one root node named by the "rootTag" parameter.
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="rootTag"></param>
        /// <returns></returns>
        private bool ValidateXmlRoot(string filename, string rootTag)
        {
            // Any exception, such as a missing or unreadable file or malformed XML, ends in the
            // empty catch and returns false.
            try
            {
                XmlDocument doc = new XmlDocument();
                // A null resolver stops the parser from fetching external DTDs or entities that
                // the file refers to.
                doc.XmlResolver = null;
                doc.LoadXml(File.ReadAllText(filename));

                // Top-level children include the XML declaration, comments and processing
                // instructions, and only the single root element is an XmlElement. The name match
                // is exact, case-sensitive and includes any prefix, so "<Robot>" passes for
                // "Robot" while "<robot>" or "<ns:Robot>" do not.
                foreach (var node in doc.ChildNodes)
                {
                    XmlElement elem = node as XmlElement;
                    if (elem != null && elem.Name == rootTag)
                        return true;
                }
            }
            catch { }

            return false;
        }
        #endregion

        private void cbRemoteTool_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool enableDelete;
            // The items are plain strings, so the cast yields the file name or null.
            string selected = cbRemoteTool.SelectedItem as string;
            // Download and Delete are enabled only while a non-empty name is selected, and
            // disabled when the selection is cleared.
            enableDelete = selected != null && selected != "";
            this.bDeleteTool.IsEnabled = enableDelete;
            this.bDownloadTool.IsEnabled = enableDelete;
        }

        /// <summary>
        /// Uploads a local platform file over the loaded robot's mobile platform configuration.
        /// MobilePlatformConfigFileName is used as a bare name; for "P1" the target is
        /// "Data/MobilePlatforms/P1/P1.xml".
        /// </summary>
        void ButtonWriteMobilePlatform_Click(object sender, RoutedEventArgs e)
        {
            RemoteServices remote = sshConnectionControl.RemoteServices;
            if (remote.BoardType == RemoteServices.RemoteBoardType.None)
            {
                MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_UploadConfigNoRobot"), "Error");
                return;
            }
            
            var robot = KinematicsManager.Instance.Robot;
            string fileName = "", subdir = "";
            if (robot != null)
            {
                // Robot file name usually looks like: "Data\Robots\KR1000_400_PA_CR1\KR1000_400_PA_CR1.xml", or: "Robots\Mobile_Kuka_KR1000_400_PA_CR1\Mobile_Kuka_KR1000_400_PA_CR1.xml"
                string platformConfig = ConnectionManager.RemoveTemporaryPath(robot.MobilePlatformConfigFileName);
                fileName = platformConfig + ".xml";
                // Path.Combine joins the parts with backslashes on Windows, and the upload turns
                // them into slashes.
                subdir = Path.Combine("MobilePlatforms", platformConfig, fileName);
            }
            
            var ofd = new System.Windows.Forms.OpenFileDialog();
            ofd.Title = App.LoadString("RemoteConfigCtrl_UploadRobot");
            ofd.Filter = App.LoadString("PlatformFilesAllFilter");
            ofd.FilterIndex = 1;
            ofd.RestoreDirectory = true;
            ofd.FileName = fileName;
            
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (!File.Exists(ofd.FileName))
                {
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotUploadMobilePlatform") + ": " + App.LoadString("RemoteConfigCtrl_FileNotExist", ofd.FileName), "Error");
                    return;
                }

                if (robot == null)
                {
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_UploadConfigNoRobot", ofd.FileName), "Error");
                    return;
                }

                // The root element must be MobilePlatform before anything is sent.
                if (!ValidateMobilePlatformConfig(ofd.FileName))
                {
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotUploadMobilePlatform") + ": " + App.LoadString("RemoteConfigCtrl_WrongFileType", ofd.FileName), "Error");
                    return;
                }

                if (!remote.UploadFileToRemoteServer(ofd.FileName, "Data/" + subdir.Replace("\\", "/")))
                {
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotUploadMobilePlatform"), "Error");
                    return;
                }

                MainWindow.ShowInfoMessage(App.LoadString("RemoteConfigCtrl_MobilePlatformUploaded"), "Info");
            }
        }

        /// <summary>
        /// Downloads the mobile platform file using the same path derivation as the upload. Its
        /// button is enabled only for robots that have a platform.
        /// </summary>
        private void ButtonLoadMobilePlatform_Click(object sender, RoutedEventArgs e)
        {
            RemoteServices remote = sshConnectionControl.RemoteServices;
            if (remote.BoardType == RemoteServices.RemoteBoardType.None)
            {
                MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_DownloadConfigNoRobot"), "Error");
                return;
            }

            var robot = KinematicsManager.Instance.Robot;
            string fileName = "", subdir = "";
            if (robot != null)
            {
                // Robot file name usually looks like: "Data\Robots\KR1000_400_PA_CR1\KR1000_400_PA_CR1.xml", or: "Robots\Mobile_Kuka_KR1000_400_PA_CR1\Mobile_Kuka_KR1000_400_PA_CR1.xml"
                string platformConfig = ConnectionManager.RemoveTemporaryPath(robot.MobilePlatformConfigFileName);
                fileName = platformConfig + ".xml";
                subdir = Path.Combine("MobilePlatforms", platformConfig, fileName);
            }
            
            SaveFileDialog ofd = new SaveFileDialog();
            ofd.Title = App.LoadString("RemoteConfigCtrl_DownloadRobot");
            ofd.Filter = App.LoadString("PlatformFilesAllFilter");
            ofd.FilterIndex = 1;
            ofd.RestoreDirectory = true;
            ofd.FileName = fileName;
            
            if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                if (robot != null)
                {
                    // Gives for example "Data/MobilePlatforms/P1/P1.xml" for platform "P1".
                    if (!remote.DownloadFileFromRemoteServer("Data/" + subdir.Replace("\\", "/"), ofd.FileName))
                    {
                        MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_CouldNotDownloadMobilePlatform"), "Error");
                        return;
                    }

                    MainWindow.ShowInfoMessage(App.LoadString("RemoteConfigCtrl_MobilePlatformDownloaded"), "Info");
                }
                else
                    MainWindow.ShowErrorMessage(App.LoadString("RemoteConfigCtrl_DownloadConfigNoRobot", ofd.FileName), "Error");
            }
        }
    }
}
