/*
 * Collects diagnostic files from up to four sources into a fresh temporary folder, zips it and
 * then either stops (save mode) or attaches the archive to a prefilled MAPI support mail. The
 * constructor picks the controller address, chooses a RemoteServices object and decides whether
 * the controller is reached over SSH or over the live CYVIREL connection; the two flags it sets steer
 * CollectLogFiles later. ButtonOkay_Click reads the checkboxes, picks the archive path and calls
 * CollectLogFiles, which dispatches to the SSH, CYVIREL, local, simulation and remote-log collectors.
 * All collectors catch and log their own errors, so a partial or missing archive never stops the
 * dialog.
 */
using System;
using System.Collections.Generic;
using System.CodeDom;
using System.CodeDom.Compiler;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Xml;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using log4net;
using Microsoft.Win32;
using Renci.SshNet;

using RobotControl.Hardware;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Message;
using RobotControl.Scene;
using RobotControl.DataTypes;
using RobotControl.PkgHardware;


namespace RobotControl.PkgUserInterface
{
    public partial class LogFilesDialog : Window
    {
        /// <summary>
        /// Chosen by the caller; it decides which of the Save and Send buttons is visible (both
        /// share one click handler) and whether a mail is built after collecting.
        /// </summary>
        public enum Mode
        {
            SaveAs,
            Email
        }
        /// <summary>
        /// Checkbox states copied in ButtonOkay_Click; CollectLogFiles and the mail text read them
        /// afterwards, so they are only valid after a click.
        /// </summary>
        private readonly Mode mode;
        private bool m_CollectGUI;
        private bool m_CollectSim;
        private bool m_CollectEmbCtrl;
        private bool m_CollectGUIRemoteLogs;
        /// <summary>
        /// Set only in the constructor: available means the controller answered and either reported
        /// a board type (SSH) or is the address of the live CYVIREL connection (CYVIREL fallback).
        /// </summary>
        private bool m_RemoteAvailable;
        private bool m_RemoteViaCYVIREL;
        /// <summary>
        /// Either the connected robot's own rServices object or a private instance; IsPingable
        /// changes its IpAddress, and all SSH work and the mail's board type query go through it.
        /// </summary>
        private readonly RemoteServices remoteServices;
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Initializes a new instance of the LogFilesDialog class.
        /// </summary>
        public LogFilesDialog(Mode mode)
        {
            InitializeComponent();
            this.mode = mode;
            this.bSend.Visibility = (mode == Mode.Email) ? Visibility.Visible : Visibility.Collapsed;
            this.bSave.Visibility = (mode == Mode.SaveAs) ? Visibility.Visible : Visibility.Collapsed;

            // GetRemoteServices must run before IsPingable, because IsPingable reads and changes
            // the remoteServices field.
            string remoteAddress = GetRemoteAddress();
            remoteServices = GetRemoteServices(remoteAddress);
            if (!string.IsNullOrEmpty(remoteAddress) && IsPingable(remoteAddress))
            {
                // Prefer a SSH-connection over CYVIREL: CYVIREL may currently blocked by other processes
                var boardType = remoteServices.GetBoardType();
                // A known board type is taken to mean SSH works, so SSH is preferred even when a
                // CYVIREL connection to the same address exists.
                if (boardType != BoardType.Unknown && boardType != BoardType.NotConnected)
                {
                    m_RemoteAvailable = true;
                    m_RemoteViaCYVIREL = false;
                }
                else
                {
                    // Peek into master only for fallback
                    var robot = KinematicsManager.Instance.Robot;
                    // The CYVIREL fallback is only used when the live robot connection points at
                    // exactly the same address; otherwise the controller counts as unavailable.
                    if (robot?.IsConnected == true)
                    {
                        if (robot.CYVIREL?.IpAddress == remoteAddress)
                        {
                            m_RemoteAvailable = true;
                            m_RemoteViaCYVIREL = true;
                        }
                    }
                }
            }
            // The embedded controller box is preselected only when a route was found, and the
            // warning text is shown otherwise; the user may still tick the box, and the collector
            // then just logs its failures.
            cbEmbCtrlLogs.IsChecked = m_RemoteAvailable;
            this.tbNoEmbCtrl.Visibility = m_RemoteAvailable ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Returns the live CYVIREL address only when connected to a core this GUI did not start
        /// itself; otherwise the first entry of PreviousConnectionsByTime, or null if that list is
        /// empty.
        /// </summary>
        private static string GetRemoteAddress()
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            bool isConnected = robot?.IsConnected == true;
            bool coreAutoStarted = ConnectionSingleton.Instance.IsCoreStartedByUs;
            
            // An auto-started core is treated like no connection at all, so the controller address
            // is taken from the stored connection history rather than from the current link.
            if (isConnected == false || (isConnected == true && coreAutoStarted == true))
            {
                // Case where no connection exists, or core was launched automatically, peek into connection log
                var prevAddresses = ConnectionSingleton.Instance.ConnectionManager.PreviousConnectionsByTime;
                return prevAddresses.Count > 0 ? prevAddresses[0].Address : null;
            }
            return robot.CYVIREL.IpAddress;
        }

        /// <summary>
        /// Check whether ping is answered to decide if embedded controller logs will be retrieved or not
        /// </summary>
        /// <returns>True, if we can reach the embedded controller</returns>
        private bool IsPingable(string address)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            // A live connection to the same address counts as reachable without sending a ping;
            // only other addresses are actually pinged.
            if (robot?.IsConnected == true)
            {
                // If a connection exists, we further check if our stored address is EXACTLY the one that is used right now
                if (robot.CYVIREL.IpAddress == address)
                {
                    return true;
                }
            }
            // Fall through using own RemoteServices object
            remoteServices.IpAddress = address;
            return remoteServices.Ping(false);
        }

        /// <summary>
        /// Reuses the connected robot's RemoteServices when its CYVIREL address matches, so the dialog
        /// works on the existing object; otherwise builds a new one for the address, which may be
        /// null when there is no history.
        /// </summary>
        private static RemoteServices GetRemoteServices(string address)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot?.IsConnected == true)
            {
                // Check if current robot connection is pingable: return existing connection
                if (robot.CYVIREL?.IpAddress == address)
                {
                    if (robot.CYVIREL?.rServices != null)
                    {
                        return robot.CYVIREL.rServices;
                    }
                }
            }
            return new RemoteServices(address) { IpAddress = address };
        }

        private void ButtonOkay_Click(object sender, RoutedEventArgs e)
        {
            // An unset (null) checkbox counts as not selected.
            m_CollectGUI = cbPCLogs.IsChecked.GetValueOrDefault(false);
            m_CollectSim = cbSimLogs.IsChecked.GetValueOrDefault(false);
            m_CollectEmbCtrl = cbEmbCtrlLogs.IsChecked.GetValueOrDefault(false);
            m_CollectGUIRemoteLogs = cbRemoteLogs.IsChecked.GetValueOrDefault(false);
            
            string logFileName = null;
            // If nothing is ticked, no archive is made; in mail mode the mail is still sent, just
            // without an attachment, because logFileName stays null.
            if (m_CollectGUI || m_CollectSim || m_CollectEmbCtrl || m_CollectGUIRemoteLogs)
            {
                // Generate default filename
                string logFilesArchive = "logFiles_" + DateTime.Now.ToString("u").Replace(' ', '_').Replace(':', '.') + ".zip";
                if (this.mode == Mode.SaveAs)
                {
                    // Ask the user for the target logfile
                    var dlg = new SaveFileDialog();
                    dlg.Filter = App.LoadString("ZipFilesFilter");
                    dlg.FilterIndex = 1;
                    dlg.FileName = logFilesArchive;
                    // Cancelling the save dialog closes this dialog and returns before any mail
                    // logic, so nothing is collected.
                    if (dlg.ShowDialog() == true)
                    {
                        logFileName = dlg.FileName;
                    } 
                    else
                    {
                        // Dialog was cancelled!
                        Close();
                        return;
                    }
                }
                else
                {
                    // Use temporary pathname
                    logFileName = Path.Combine(Path.GetTempPath(), logFilesArchive);
                }
                
                // Collect all log files and save in logFiles.zip
                if (!string.IsNullOrEmpty(logFileName))
                {
                    // Runs synchronously on the UI thread; SSH and CYVIREL transfers block the window
                    // until they finish or time out.
                    this.CollectLogFiles(logFileName);
                }
            }
            
            // Close Log-Upload dialog
            Close();

            // Save mode ends here; the dialog is already closed and the archive written (or its
            // failure logged).
            if (mode == Mode.SaveAs)
            {
                // Nothing to do here
                return;
            }

            // Prepare support-email and add zip as attachment
            var robotMaster = KinematicsManager.Instance.Robot;
            string message;
            if (robotMaster != null)
            {
                // Collect version and module information
                int numRobotAxes = robotMaster.HardwareInterface.RobotAxes.Count;
                int numExtAxes = robotMaster.HardwareInterface.ExternalAxes.Count;
                int numDigIOs = robotMaster.HardwareInterface.DigitalIOModules.Count;
                // Modules that are neither robot axes, external axes nor digital IO; e.g. 10
                // modules with 6 robot axes, 1 external axis and 2 IO modules give 1 other.
                int numOtherModules = robotMaster.HardwareInterface.AllModulesCount - numRobotAxes - numExtAxes - numDigIOs;
                string robCtrlVersion = App.SWVersionMajorMinorPatch;
                // The server version and a local marker are added only while CYVIREL is connected;
                // otherwise just the GUI version is reported.
                if (robotMaster.CYVIREL.IsConnected)
                {
                    robCtrlVersion += ", RobotControl " + robotMaster.CYVIREL.ServerVersion;
                    if (robotMaster.CYVIREL.IsLocalHost)
                    {
                        robCtrlVersion += " (local)";
                    }
                }

                // Optionally add info about the embedded controller
                message = App.LoadString("LogFilesDlgMailPrompt") + Environment.NewLine + Environment.NewLine
                    + Environment.NewLine + App.LoadString("LogFilesDlgMailSerialNbr")
                    + Environment.NewLine + App.LoadString("LogFilesDlgMailRobotAge") + Environment.NewLine
                    + Environment.NewLine + App.LoadString("LogFilesDlgMailRobotType", robotMaster.RobotType.Replace('\\', '/')) + Environment.NewLine
                    + App.LoadString("LogFilesDlgMailModules", numRobotAxes, numExtAxes, numDigIOs, numOtherModules) + Environment.NewLine
                    + App.LoadString("LogFilesDlgMailVoltage", ProjectManager.Instance.LatestVelocitySetting == VelocitySetting.Voltage48V ? "48V" : "24V")
                    + Environment.NewLine
                    + App.LoadString("LogFilesDlgMailSWVersion", robCtrlVersion) + Environment.NewLine;
                // The board type is queried again over remoteServices, and only when controller
                // logs were requested, so the mail never triggers a query the user did not ask
                // for.
                if (m_CollectEmbCtrl)
                {
                    message += App.LoadString("LogFilesDlgMailBoardType",
                        this.remoteServices.GetBoardType()) + Environment.NewLine;
                }
            }
            else
            {
                // Without a robot object the mail body is empty, but recipient, subject and any
                // attachment are still filled in.
                message = "";
            }

            // prepare email: add dome topic information and platform + HW versions of the software
            Win32Mapi.SimpleMapi mapi = new Win32Mapi.SimpleMapi();
            // The same localized string is used as both recipient name and address.
            string supportEMailAddress = App.LoadString("SWSupportContactInfo");
            mapi.AddRecipient(supportEMailAddress, supportEMailAddress, false);
            // The attachment is checked on disk because compressing may have failed and only been
            // logged by CollectLogFiles.
            if (!string.IsNullOrEmpty(logFileName) && File.Exists(logFileName))
            {
                mapi.Attach(logFileName);
            }
            mapi.Send(App.LoadString("LogFilesDlgMailTitle", App.LoadString("SWNameShort")), message, true);
            // A failed MAPI call is logged and shown to the user with the support address, so they
            // can send the mail by hand.
            if (mapi.ErrorValue != Win32Mapi.SimpleMapi.RETURN_VALUE.SUCCESS)
            {
                log.ErrorFormat("Could not create support email: {0}", mapi.Error());
                MessageDialog.ShowError(App.LoadString("LogFilesDlgMailFailedMsg", supportEMailAddress));
            }
        }

        private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Builds the archive at logFilesArchive from whichever sources the flags select; every
        /// step logs its own errors, so the method itself does not throw for collection or zip
        /// failures.
        /// </summary>
        private void CollectLogFiles(string logFilesArchive)
        {
            if (!(m_CollectGUI || m_CollectSim || m_CollectEmbCtrl || m_CollectGUIRemoteLogs))
            {
                return;
            }

            // Collect files in temp dir and compress to ZIP
            string tempDirectory;
            // Draws new GUID names until one does not exist; GetTempPath ends with a separator, so
            // plain concatenation yields a valid path.
            do
            {
                tempDirectory = Path.GetTempPath() + Guid.NewGuid().ToString();
            }
            while (Directory.Exists(tempDirectory));
            Directory.CreateDirectory(tempDirectory);
            log.InfoFormat("Collecting log files: {0}: {1}, RobotControl: {2}, previous connections: {3}, " +
                "temporary directory: '{4}'",
                App.LoadString("SWNameShort"), m_CollectGUI, m_CollectEmbCtrl, m_CollectGUIRemoteLogs, tempDirectory);

            RobotMaster robot = KinematicsManager.Instance.Robot;
            // An empty robot type or tool name makes the collectors skip those config files.
            string robotTypeFile = robot?.RobotType ?? "";

            // Retrieve log files of current project setting
            string ProjectFile = Blackboard.Instance.StartUpConfiguration.LatestProjectFile;
            // Make the project file relative to "Data\Projects\"
            if (ProjectFile.Contains("Data\\Projects\\"))
            {
                // Keeps only the part after the last "Data\Projects\", e.g.
                // "C:\U\Data\Projects\Cell\a.prj" becomes "Cell\a.prj", which the collectors then
                // join to their own projects folder.
                int index = ProjectFile.LastIndexOf("Data\\Projects\\");
                ProjectFile = ProjectFile.Substring(index + "Data\\Projects\\".Length);
            }
            // Tool files are named after the tool plus ".xml"; the SSH and CYVIREL collectors may
            // replace this with the Tool attribute from the controller's project file.
            string toolConfigFile = (robot?.ToolName) ?? "";
            if (!string.IsNullOrEmpty(toolConfigFile))
            {
                toolConfigFile += ".xml";
            }

            // Controller files go into a "RobotControl" subfolder; the CYVIREL route yields only
            // configuration files, the SSH route also logs and system files.
            if (m_CollectEmbCtrl)
            {
                string embCtrlTargetDir = Path.Combine(tempDirectory, "RobotControl");

                // Copy logfiles from embedded controller
                if (m_RemoteViaCYVIREL)
                {
                    CollectLogFilesCoreCyvirel(embCtrlTargetDir, ProjectFile, robotTypeFile, toolConfigFile);
                }
                else
                {
                    CollectLogFilesCoreSsh(embCtrlTargetDir, ProjectFile, robotTypeFile, toolConfigFile);
                }
            }

            if (m_CollectGUI)
            {
                // Copy logfiles from PC platform
                string localDirectory = Path.Combine(tempDirectory, App.LoadString("SWNameShort"));
                CollectLogFilesLocal(localDirectory, PathSingleton.Instance.UserDataDirectory, ProjectFile, robotTypeFile, toolConfigFile);
            }

            // The local simulation core's files go into a separate "Simulation" folder.
            if (m_CollectSim)
            {
                // Copy local simulation files
                string simulationDir = Path.Combine(tempDirectory, "Simulation");
                Directory.CreateDirectory(simulationDir);
                CollectLogFilesCoreSimulation(simulationDir);
            }
            
            if (m_CollectGUIRemoteLogs)
            {
                // Copy remote logs gathered by this GUI
                string remoteGuiDirectory = Path.Combine(tempDirectory, "Remote logs");
                Directory.CreateDirectory(remoteGuiDirectory);
                CollectLogFilesGUIRemote(remoteGuiDirectory);
            }

            // Compress temporary directory into log-file zip archive
            try
            {
                // ZipFile.CreateFromDirectory throws if the target exists, so an old archive with
                // the same name is removed first; in save mode the save dialog has already
                // confirmed replacing it.
                if (File.Exists(logFilesArchive))
                {
                    File.Delete(logFilesArchive);
                }
                // The temporary folder itself is not an entry; its subfolders become the top-level
                // folders of the zip.
                ZipFile.CreateFromDirectory(tempDirectory, logFilesArchive);
            }
            catch (Exception e)
            {
                log.Error("Could not compress log files: " + e.Message);
            }
            
            // clean up temporary directory
            try
            {
                // Runs even when zipping failed, so the temp folder is removed in either case; a
                // locked file makes this throw and leaves the rest behind.
                DeleteDirectoryRecursive(tempDirectory);
            }
            catch (Exception e)
            {
                log.Error("Could not clean up temporary log files: " + e.Message);
            }
        }
        
        /// <summary>
        /// Delete whole directory tree, including all files he probably contains.
        /// </summary>
        /// <remarks>See also: https://docs.microsoft.com/en-us/dotnet/standard/io/how-to-recursively-search-directories </remarks>
        /// <param name="path"></param>
        private void DeleteDirectoryRecursive(string path)
        {
            // Children are emptied and removed first because the non-recursive Directory.Delete
            // only removes empty folders.
            foreach (string directory in Directory.GetDirectories(path))
            {
                // Recursion over children
                this.DeleteDirectoryRecursive(directory);
            }
            
            foreach (string file in Directory.GetFiles(path))
            {
                File.Delete(file);
            }
            Directory.Delete(path);
        }
        
        
        /// <summary>
        /// Copy log files from PC, whenever available.
        /// </summary>
        /// <param name="targetDir">Target path, usually a temporary directory</param>
        /// <param name="baseDir">Root of user's data files</param>
        /// <param name="projectFile">Path to project file</param>
        /// <param name="robotType">Robot file name (type of the robot)</param>
        /// <param name="toolConfigFile">File name of the tool file</param>
        private void CollectLogFilesLocal(string targetDir, string baseDir, string projectFile, string robotType, string toolConfigFile)
        {
            // One try covers every copy, so the first failure (such as a file name already present
            // in targetDir) skips all later copies from this source.
            try
            {
                if (!Directory.Exists(targetDir))
                {
                    Directory.CreateDirectory(targetDir);
                }

                // Copy *.log log-files
                var reAllLog = new Regex(@"(.*\.log)|(logMessages\.log.*)|(log\d+\.txt)", RegexOptions.Compiled | RegexOptions.Singleline);
                foreach (string dataFile in Directory.GetFiles(baseDir))
                {
                    string fileName = Path.GetFileName(dataFile);
                    if (reAllLog.IsMatch(fileName))
                    {
                        this.CopyFileIfExists(dataFile, targetDir);
                    }
                }
                // StartUp.xml is copied as well because it names the project that was last used.
                this.CopyFileIfExists(Path.Combine(baseDir, "StartUp.xml"), targetDir);

                // Copy project and robot configuration
                if (!string.IsNullOrEmpty(projectFile))
                {
                    // Copy project file
                    string projectFileUser = Path.Combine(baseDir, "Data", "Projects", projectFile);
                    this.CopyFileIfExists(projectFileUser, targetDir);
                }
                if (!string.IsNullOrEmpty(robotType))
                {
                    // Copy robot config file
                    string robotConfigFileUser = Path.Combine(baseDir, "Data", "Robots", robotType, Path.GetFileName(robotType) + ".xml");
                    this.CopyFileIfExists(robotConfigFileUser, targetDir);
                }
                if (!string.IsNullOrEmpty(toolConfigFile))
                {
                    // Copy tool file
                    string toolConfigurationFileUser = Path.Combine(baseDir, "Data", "Tools", toolConfigFile);
                    this.CopyFileIfExists(toolConfigurationFileUser, targetDir);
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not load log file from PC: {0}", e.Message);
            }
        }

        /// <summary>
        /// Returns the File attribute of the first "Project" child element of the root, or "" when
        /// the file is missing, malformed or has no such element; errors are only logged.
        /// </summary>
        private void ReadProjectFromStartupFile(string startupFile, out string projectFile)
        {
            projectFile = "";
            try
            {
                // The whole file is read before parsing, so the file handle is released before the
                // XML is processed.
                string content = File.ReadAllText(startupFile);
                using (TextReader tr = new StringReader(content))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(tr);
                    // Only direct children of the root element are searched; a deeper "Project"
                    // element is not found.
                    foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                    {
                        if (node.NodeType == XmlNodeType.Element && node.Name == "Project")
                        {
                            projectFile = (node as XmlElement).GetAttribute("File") ?? "";
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not read project from StartUp.xml: {0}", e.Message);
            }
        }

        /// <summary>
        /// Same lookup as ReadProjectFromStartupFile, but for the first "Robot" child element,
        /// returning its Type and Tool attributes; both stay "" on any error.
        /// </summary>
        private void ReadRobotFromProjectFile(string projectFile, out string robotType, out string toolType)
        {
            robotType = "";
            toolType = "";
            try
            {
                string content = File.ReadAllText(projectFile);
                using (TextReader tr = new StringReader(content))
                {
                    XmlDocument doc = new XmlDocument();
                    doc.Load(tr);
                    foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                    {
                        if (node.NodeType == XmlNodeType.Element && node.Name == "Robot")
                        {
                            robotType = (node as XmlElement).GetAttribute("Type") ?? "";
                            toolType = (node as XmlElement).GetAttribute("Tool") ?? "";
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not read robot type from project file: {0}", e.Message);
            }
        }
    
        /// <summary>
        /// Collect log files from embedded controller (*.log) via SSH, and check for project and robot configuration files.
        /// </summary>
        /// <param name="targetDir">Path where the local copies are stored</param>
        /// <param name="projectFile">Project file relative to the projects directory</param>
        /// <param name="robotType">Robot type</param>
        /// <param name="toolConfigFile">File name of the tool file</param>
        private void CollectLogFilesCoreSsh(string targetDir, string projectFile, string robotType, string toolConfigFile)
        {
            // check if target directory exists
            if (!Directory.Exists(targetDir))
            {
                Directory.CreateDirectory(targetDir);
            }

            try
            {
                // The SFTP session is opened with the connection info held by remoteServices; it
                // is closed when the using block ends, before the ps and ip commands below.
                using (SftpClient sshClient = new SftpClient(remoteServices.SshConnectionInfo))
                {
                    sshClient.Connect();

                    if (sshClient.IsConnected)
                    {
                        // Load controller log
                        string rDir;
                        // The config directory wins over the auto directory; the paths below are
                        // built by plain concatenation, so both are expected to end with "/".
                        if (sshClient.Exists(this.remoteServices.LinuxControlDirConfig))
                        {
                            rDir = this.remoteServices.LinuxControlDirConfig;
                        }
                        else if (sshClient.Exists(this.remoteServices.LinuxControlDirAuto))
                        {
                            rDir = this.remoteServices.LinuxControlDirAuto;
                        }
                        else
                        {
                            // Without either directory nothing is downloaded; the outer catch logs
                            // this and the ps and ip listings are skipped too.
                            throw new Exception(App.LoadString("RService_ErrCouldNotFindTCDir"));
                        }

                        // Copy logfiles from embedded controller
                        foreach (var fileInfo in sshClient.ListDirectory(rDir))
                        {
                            if (fileInfo.IsRegularFile)
                            {
                                // Takes every regular file in the control directory whose name
                                // starts with "log" or ends with ".xml", not just *.log files.
                                if (fileInfo.Name.StartsWith("log") || fileInfo.Name.EndsWith(".xml"))
                                {
                                    this.SshDownloadFileIfExists(sshClient, fileInfo.FullName, targetDir);
                                }
                            }
                        }

                        // Copy EmbeddedCtrl config
                        string startupFile = this.SshDownloadFileIfExists(sshClient, rDir + "StartUp.xml", targetDir);
                        if (!string.IsNullOrEmpty(startupFile))
                        {
                            string remoteProjectFile;
                            this.ReadProjectFromStartupFile(startupFile, out remoteProjectFile);

                            if (!string.IsNullOrEmpty(remoteProjectFile))
                            {
                                projectFile = remoteProjectFile;
                            }
                        }
                        // The project read from the controller's project file in turn replaces the
                        // robot type and tool name passed in from the PC side.
                        if (!string.IsNullOrEmpty(projectFile))
                        {
                            // Copy project file
                            string projectLocalFile = this.SshDownloadFileIfExists(sshClient, rDir + "Data/Projects/" + projectFile, targetDir);
                            if (!string.IsNullOrEmpty(projectLocalFile))
                            {
                                string localRobotType, localToolConfigFile;
                                this.ReadRobotFromProjectFile(projectLocalFile, out localRobotType, out localToolConfigFile);
                                if (!string.IsNullOrEmpty(localRobotType))
                                {
                                    robotType = localRobotType;
                                }
                                if (!string.IsNullOrEmpty(localRobotType))
                                {
                                    toolConfigFile = localToolConfigFile;
                                }
                            }
                        }
                        // Robot files live in Data/Robots/<type>/, with the last part of the type
                        // as the XML name, next to CANopenParameter.xml.
                        if (!string.IsNullOrEmpty(robotType))
                        {
                            // Copy robot config file
                            this.SshDownloadFileIfExists(sshClient, rDir + "Data/Robots/" + robotType + "/" +
                                Path.GetFileName(robotType) + ".xml",
                                targetDir);

                                // Copy CANopen config file
                                this.SshDownloadFileIfExists(sshClient, rDir + "Data/Robots/" + robotType + "/" +
                                    "CANopenParameter.xml",
                                    targetDir);
                        }
                        if (!string.IsNullOrEmpty(toolConfigFile))
                        {
                            // Copy tool file
                            this.SshDownloadFileIfExists(sshClient, rDir + "Data/Tools/" + toolConfigFile, targetDir);
                        }

                        // Copy user frames
                        this.SshDownloadFileIfExists(sshClient, rDir + "Data/userFrames.xml", targetDir);

                        // Copy syslog
                        foreach (var fileInfo in sshClient.ListDirectory("/var/log"))
                        {
                            if (fileInfo.IsRegularFile)
                            {
                                if (fileInfo.Name.StartsWith("syslog") || fileInfo.Name.StartsWith("messages") ||
                                    fileInfo.Name.StartsWith("kern"))
                                {
                                    this.SshDownloadFileIfExists(sshClient, fileInfo.FullName,
                                        Path.Combine(targetDir, "system"));
                                }
                            }
                            this.SshDownloadFileIfExists(sshClient, "/var/log/RobotControl.log",
                                Path.Combine(targetDir, "system"));
                        }

                        // Copy kernel configuration
                        this.SshDownloadFileIfExists(sshClient, "/boot/config.txt", Path.Combine(targetDir, "system"));
                    }
                    else
                    {
                        // The connection info is reset before the error is raised, so the next
                        // attempt rebuilds it.
                        this.remoteServices.ResetConnectionInfo();
                        throw new Exception(App.LoadString("RServices_CouldNotConnectSSH"));
                    }
                }

                // Execute process listing via SSH, output ASCII with at least 320 chars
                const uint outCharWidth = 320;
                TimeSpan sshCmdTimeout = TimeSpan.FromSeconds(5f);
                remoteServices.ExecuteCommand("ps -efH", /*silent*/ true, false, out string psOutput,
                    sshCmdTimeout, outCharWidth);
                // Writes into the "system" subfolder that the earlier downloads created; if none
                // were made, this write fails and is logged by the catch below.
                File.WriteAllText(Path.Combine(targetDir, "system", "ps.txt"), psOutput);

                // List IP info
                remoteServices.ExecuteCommand("ip address", /*silent*/ true, false, out string ipOutput,
                    sshCmdTimeout, outCharWidth / 2);
                File.WriteAllText(Path.Combine(targetDir, "system", "IP.txt"), ipOutput);
            }
            catch (Exception e)
            {
                log.ErrorFormat("Failed to copy log file(s) from remote system via SSH: {0}", e.Message);
            }
        }
    
        /// <summary>
        /// Load core log files via CYVIREL. Only configuration files are available
        /// </summary>
        /// <param name="targetDir"></param>
        private void CollectLogFilesCoreCyvirel(string targetDir, string projectFile, string robotType,
            string toolConfigFile)
        {
            // The CYVIREL route can only fetch configuration files from the controller, never its log
            // files.
            try
            {
                if (!Directory.Exists(targetDir))
                {
                    log.DebugFormat("Creating directory {0}", targetDir);
                    Directory.CreateDirectory(targetDir);
                }

                RobotMaster robot = KinematicsManager.Instance.Robot;
                if (robot?.IsConnected == true)
                {
                    log.Warn("Log files can not be loaded from the robot control via CYVIREL! Only configuration files are loaded.");
                    // Waits up to one second for the project path; Wait blocks the UI thread, and
                    // a null task leaves project null so the passed-in projectFile is used.
                    var projectTask = robot.CYVIREL.GetProjectFileAsync(TimeSpan.FromSeconds(1.0));
                    projectTask?.Wait();
                    string project = projectTask?.Result;
                    if (!string.IsNullOrEmpty(project))
                    {
                        // Remove path information
                        const String relativeTo = "Data/Projects/";
                        int indexOf = project.IndexOf(relativeTo);
                        // Strips everything up to "Data/Projects/", e.g.
                        // "/opt/x/Data/Projects/Cell/a.prj" becomes "Cell/a.prj"; a path that
                        // starts with the prefix (index 0) or lacks it leaves projectFile
                        // unchanged.
                        if (indexOf > 0)
                        {
                            projectFile = project.Substring(indexOf + relativeTo.Length);
                        }
                    }

                    // Copy project file
                    try
                    {
                        // Get project name only
                        string projectName = projectFile;
                        // Split always returns at least one element, so projectName is the last
                        // segment, e.g. "a.prj" from "Cell/a.prj".
                        var parts = projectFile.Split('/');
                        if (parts.Length != 0)
                        {
                            projectName = parts[parts.Length - 1];
                        }

                        string projectLocalFile = targetDir + @"\" + projectName;
                        // The remote path is relative to the controller's data folder
                        // ("Projects/..."), unlike the SSH route, which builds full paths.
                        Task<bool> projectDlTask = robot.CYVIREL.DownloadFileAsync("Projects/" + projectFile, projectLocalFile, TimeSpan.FromSeconds(10.0), false);
                        projectDlTask?.Wait();
                        if (projectDlTask.Result)
                        {
                            // Find robot type and configuration information in project file
                            string localRobotType, localToolConfigFile;
                            // The downloaded project file decides robot type and tool name, as in
                            // the SSH route.
                            this.ReadRobotFromProjectFile(projectLocalFile, out localRobotType, out localToolConfigFile);
                            if (!string.IsNullOrEmpty(localRobotType))
                            {
                                robotType = localRobotType;
                            }
                            if (!string.IsNullOrEmpty(localRobotType))
                            {
                                toolConfigFile = localToolConfigFile;
                            }
                        }
                        else
                        {
                            log.Error("Failed to copy project file from remote system via CYVIREL");
                        }
                    }
                    catch (Exception e)
                    {
                        log.ErrorFormat("Failed to copy project file from remote system via CYVIREL: {0}", e.Message);
                    }

                    if (!string.IsNullOrEmpty(robotType))
                    {
                        // Copy robot-properties file
                        string robotFileName = Path.GetFileName(robotType) + ".xml";
                        // Each download has its own try with a two-second limit, so one missing
                        // file does not stop the others.
                        try
                        {
                            robot.CYVIREL.DownloadFileAsync("Robots/" + robotType + "/" + robotFileName, targetDir + "/" + robotFileName,
                                TimeSpan.FromSeconds(2.0), false)?.Wait();
                        }
                        catch (Exception e)
                        {
                            log.ErrorFormat("Failed to copy robot configuration file from remote system via CYVIREL: {0}", e.Message);
                        }

                        // Copy CANopen properties file
                        try
                        {
                            robot.CYVIREL.DownloadFileAsync("Robots/" + robotType + "/CANopenParameter.xml", targetDir + "/CANopenParameter.xml",
                                TimeSpan.FromSeconds(2.0), false)?.Wait();
                        }
                        catch (Exception e)
                        {
                            log.ErrorFormat("Failed to copy CANopen configuration file from remote system via CYVIREL: {0}", e.Message);
                        }
                    }
                    
                    if (!string.IsNullOrEmpty(toolConfigFile))
                    {
                        // Copy tool-configuration file
                        try
                        {
                            robot.CYVIREL.DownloadFileAsync("Tools/" + toolConfigFile, targetDir + "/" + toolConfigFile,
                                TimeSpan.FromSeconds(2.0), false)?.Wait();
                        }
                        catch (Exception e)
                        {
                            log.ErrorFormat("Failed to copy tool configuration file from remote system via CYVIREL: {0}", e.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("Failed to load remote logs and configuration: {0}", e.Message);
            }
        }

        /// <summary>
        /// If the simulation is used, log files and configs of the local running core are used insted the embedded controller files
        /// </summary>
        /// <param name="targetDir"></param>
        private void CollectLogFilesCoreSimulation(string targetDir)
        {
            // Reads from the working directory of the locally run core, not from the PC user data
            // folder.
            try
            {
                // Copy logfiles from embedded controller
                foreach (var path in Directory.EnumerateFiles(CoreProcessController.CoreWorkingDirectory))
                {
                    string fileName = Path.GetFileName(path);
                    // Picks files starting with "log" and ending with ".txt", plus
                    // variableStorage.xml.
                    if ((fileName.StartsWith("log") && fileName.EndsWith(".txt")) || fileName == "variableStorage.xml")
                    {
                        this.CopyFileIfExists(path, targetDir);
                    }
                }

                // Copy user frames
                this.CopyFileIfExists(
                    Path.Combine(CoreProcessController.CoreWorkingDirectory, "Data", "userFrames.xml"),
                    targetDir);

                // Copy project file
                this.CopyFileIfExists(
                    Path.Combine(CoreProcessController.CoreWorkingDirectory, "Data", "Projects", "EmbeddedCtrl.prj"),
                    targetDir);

                // Copy robot configuration
                RobotMaster robot = KinematicsManager.Instance.Robot;
                if (robot != null)
                {
                    // Copy robot config file
                    this.CopyFileIfExists(robot.RobotConfigFileName, targetDir);
                    
                    if (!string.IsNullOrEmpty(robot.ToolName))
                    {
                        // Copy tool-configuration file
                        string toolConfigurationFile =
                            Path.Combine(CoreProcessController.CoreWorkingDirectory, "Data", "Tools", robot.ToolName);
                        this.CopyFileIfExists(toolConfigurationFile, targetDir);
                    }
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("Failed to load local simulation logs and configuration: {0}", e.Message);
            }
        }
        
        /// <summary>
        /// Simply copy all log files from the gui-local <see cref="RemoteCoreFileLogger.LogFileTargetPath"/> to the log file collection.
        /// </summary>
        /// <param name="targetDir"></param>
        private void CollectLogFilesGUIRemote(string targetDir)
        {
            // Only files directly in the remote log folder are copied; subfolders are ignored.
            try
            {
                // Copy logfiles from GUI remote log collections
                foreach (string path in Directory.GetFiles(RemoteCoreFileLogger.LogFileTargetPath))
                {
                    this.CopyFileIfExists(path, targetDir);
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("Failed to load GUI remote logs: {0}", e.Message);
            }
        }

        /// <summary>
        /// Download remote file via SSH/SFTP, if file exists
        /// </summary>
        /// <param name="client">SSH client object</param>
        /// <param name="remoteFile"></param>
        /// <param name="targetDir">Path where we store the local copy on the PC</param>
        /// <returns>Returns the local pathname if the file was transferred to the PC; otherwise an empty string</returns>
        private string SshDownloadFileIfExists(SftpClient client, string remoteFile, string targetDir)
        {
            // Windows and Linux have different path separators
            remoteFile = remoteFile.Replace("\\", "/");
            // Only the last path part is used locally, so remote folders are flattened into
            // targetDir.
            string fileName = Path.GetFileName(remoteFile).Replace("\\", "/");
            // File name should be without any path (unless a subdirectory is used, e.g system/syslog.txt)
            string localFileName = Path.Combine(targetDir, targetDir, fileName).Replace('/', '\\');
            
            log.InfoFormat("Downloading file '{0}' to {1}", remoteFile, localFileName);
            try
            {
                // The existence check avoids an SFTP exception for missing files; a missing file
                // only gives a warning and "".
                if (client.Exists(remoteFile))
                {
                    // targetDir is created only once a file is present, so empty subfolders such
                    // as "system" never appear.
                    if (!Directory.Exists(targetDir))
                    {
                        Directory.CreateDirectory(targetDir);
                    }
                    // FileMode.Create overwrites an earlier copy; the stream is closed when the
                    // using block is left, so callers can read the returned file right away.
                    using (var localFileStream = new FileStream(localFileName, FileMode.Create))
                    {
                        client.DownloadFile(remoteFile, localFileStream);
                        return localFileName;
                    }
                }
                else
                {
                    log.WarnFormat("Failed to download remote file '{0}': source file does not exist", remoteFile);
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("Failed to download remote file '{0}': {1}", remoteFile, e.Message);
            }

            // An empty string tells callers such as the StartUp.xml and project lookups that
            // nothing was downloaded.
            return "";
        }

        private void CopyFileIfExists(string sourceFile, string targetDir)
        {
            if (File.Exists(sourceFile))
            {
                var targetFile = Path.Combine(targetDir, Path.GetFileName(sourceFile));
                // File.Copy without overwrite throws if targetDir already holds a file of that
                // name; the caller's catch handles it.
                File.Copy(sourceFile, targetFile);
            }
            else
            {
                log.WarnFormat("Failed to copy file '{0}' to '{1}: source file does note exist", sourceFile, targetDir);
            }
        }
    }
}
