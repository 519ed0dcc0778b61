/*
 * Runs the backstage panel: a group of tab radio buttons on the left picks which one of several
 * stacked content views on the right is visible, and two Save buttons copy the project and robot
 * configuration from the controller to local disk. Every Checked event and every ShowView call
 * ends in UpdateSelectedTab, which collapses all content views except the one for the checked tab.
 * Theme and system preference events give the header controls a light or dark Tag. Connection
 * events enable the Save buttons. SaveProject pushes the camera, waits for the controller to write
 * its configuration, copies the files with CopyConfigurationAsync and then writes a thumbnail next
 * to the project.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ControlzEx.Theming;
using RobotControl.DataTypes;
using static RobotControl.Hardware.CoreProcessController;
using static RobotControl.Hardware.LorviRel;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Message;
using RobotControl.Scene;
using log4net.Config;
using System.Reflection;
using Microsoft.Win32.SafeHandles;
using System.Runtime.InteropServices;
using Xceed.Wpf.Toolkit;
using ControlzEx;
using System.Linq;


#pragma warning disable CA1031 // Do not catch general exception types

namespace RobotControl.PkgUserInterface.MainView
{
    /// <summary>
    /// Interaction logic for Backstage.xaml
    /// </summary>
    public partial class Backstage : UserControl
    {
        /// <summary>
        /// One logger for the whole class, named after the declaring type and shared by the static
        /// CopyConfigurationAsync.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
            
        /// <summary>
        /// Raised just before a simulation connection starts, so a listener can switch away from
        /// the backstage.
        /// </summary>
        public event CloseRequest ShowRobotViewRequest;
        public delegate void CloseRequest();

        /// <summary>
        /// Names of the views ShowView can bring up; Any has no case there, so passing it leaves
        /// the current tab as it is.
        /// </summary>
        public enum View
        {
            Any,
            Configuration,
            ConnectRemote,
            ProjectSelection,
            Referencing,
            AccessRemoteConfiguration,
            FirmwareParameterConfiguration,
            ShutdownAndRestart,
            License,
            About

        }

        public Backstage()
        {
            this.InitializeComponent();
            // No tab is checked by the markup, so this first call collapses every content view;
            // the guard in TabSelected skips any Checked events raised while the markup is still
            // loading.
            this.UpdateSelectedTab();


            // These are static sources that keep a reference to this control through the handlers;
            // they are never unsubscribed here.
            ThemeManager.Current.ThemeChanged += OnThemeChanged;
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            this.UpdateTheme();

            KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;
            // The event only reports later changes, so the current connection state is applied
            // once now; a missing robot counts as disconnected.
            this.OnConnectionChanged(KinematicsManager.Instance.Robot?.IsConnected ?? false);
        }

        private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
        {
            this.UpdateTheme();
        }

        private void OnThemeChanged(object sender, ThemeChangedEventArgs e)
        {
            this.UpdateTheme();
        }

        /// <summary>
        /// Falls back to light when no theme is detected; otherwise any theme whose name contains
        /// "Light" counts as light and everything else as dark.
        /// </summary>
        private void UpdateTheme()
        {
            bool isLightScheme = true;
            var theme = ThemeManager.Current.DetectTheme();
            if (theme != null)
            {
                isLightScheme = theme.Name.Contains("Light");
            }

            // Every child of the header panel, radio buttons and Save buttons alike, gets the same
            // "light" or "dark" Tag string.
            foreach (var control in TabHeaderPanel.Children)
            {
                (control as Control).Tag = isLightScheme ? "light" : "dark";
            }

        }

        /// <summary>
        /// Saving needs a connected controller, so both Save buttons follow the connection state.
        /// </summary>
        private void OnConnectionChanged(bool isConnected)
        {
            if (!this.Dispatcher.CheckAccess())
            {
                // Our caller is not in the dispatcher's thread.
                // We need to call this method in the dispatcher's
                // thread to access the WPF controls like MenuSave.IsEnabled.
                // https://docs.microsoft.com/en-us/dotnet/desktop/wpf/advanced/threading-model?view=netframeworkdesktop-4.8#multiple-threads-and-a-single-dispatcher

                _ = Dispatcher.BeginInvoke(new Action<bool>(OnConnectionChanged), isConnected);

                // The queued call re-enters this method on the UI thread, where the check passes
                // and the buttons are updated.
                return;
            }

            this.ButtonSaveProject.IsEnabled = isConnected;
            this.ButtonSaveProjectAs.IsEnabled = isConnected;
        }

        /// <summary>
        /// Works out every visibility first and assigns them all at the end, so exactly one content
        /// view is visible, or none when no tab is checked. The checks run in a fixed order, but
        /// the buttons share one GroupName, so at most one is checked anyway.
        /// </summary>
        private void UpdateSelectedTab()
        {
            Visibility visRemoteConnect = Visibility.Collapsed;
            Visibility visOpenProject = Visibility.Collapsed;
            Visibility visConfiguration = Visibility.Collapsed;
            Visibility visFirmwareParameterConfiguration = Visibility.Collapsed;
            Visibility visLicense = Visibility.Collapsed;
            Visibility visAbout = Visibility.Collapsed;
            Visibility visAccessRemoteConfiguration = Visibility.Collapsed;
            Visibility visReferencing = Visibility.Collapsed;
            Visibility visShutdownAndRestart = Visibility.Collapsed;

            if (this.ButtonConnectToRobot.IsChecked == true)
            {
                visRemoteConnect = Visibility.Visible;
            }
            else if (this.ButtonSimulateRobot.IsChecked == true)
            {
                visOpenProject = Visibility.Visible;
            }
            else if (this.ButtonReferencing.IsChecked == true)
            {
                visReferencing = Visibility.Visible;
            }
            else if (this.ButtonConfiguration.IsChecked == true)
            {
                visConfiguration = Visibility.Visible;
            }
            else if (this.ButtonAccessRemoteConfiguration.IsChecked == true)
            {
                visAccessRemoteConfiguration = Visibility.Visible;
            }
            else if (this.ButtonFirmwareParameterConfiguration.IsChecked == true)
            {
                visFirmwareParameterConfiguration = Visibility.Visible;
            }
            else if (this.ButtonShutdownAndRestart.IsChecked == true)
            {
                visShutdownAndRestart = Visibility.Visible;
            }
            else if (this.ButtonLicense.IsChecked == true)
            {
                visLicense = Visibility.Visible;
            }
            else if (this.ButtonAbout.IsChecked == true)
            {
                visAbout = Visibility.Visible;
            }

            this.ContentRemoteConnection.Visibility = visRemoteConnect;
            this.ContentProjectSelection.Visibility = visOpenProject;
            this.ContentConfigurationFileAccess.Visibility = visAccessRemoteConfiguration;
            this.ContentReferencing.Visibility = visReferencing;
            this.ContentConfiguration.Visibility = visConfiguration;
            this.ContentFirmwareParameterConfiguration.Visibility = visFirmwareParameterConfiguration;
            this.ContentShutdownRestart.Visibility = visShutdownAndRestart;
            this.ContentLicense.Visibility = visLicense;
            this.ContentAbout.Visibility = visAbout;
        }

        /// <summary>
        /// Only checks a tab button; the resulting Checked event runs TabSelected, which does the
        /// actual view switch. Checking a button that is already checked raises no event and
        /// changes nothing.
        /// </summary>
        public void ShowView(View view)
        {
            switch (view)
            {
                case View.Configuration:
                    {
                        this.ButtonConfiguration.IsChecked = true;
                    }
                    break;
                case View.ConnectRemote:
                    {
                        this.ButtonConnectToRobot.IsChecked = true;
                    }
                    break;
                case View.ProjectSelection:
                    {
                        this.ButtonSimulateRobot.IsChecked = true;
                    }
                    break;
                case View.Referencing:
                    {
                        this.ButtonReferencing.IsChecked = true;
                    }
                    break;
                case View.AccessRemoteConfiguration:
                    {
                        this.ButtonAccessRemoteConfiguration.IsChecked = true;
                    }
                    break;
                case View.FirmwareParameterConfiguration:
                    {
                        this.ButtonFirmwareParameterConfiguration.IsChecked = true;
                    }
                    break;
                case View.ShutdownAndRestart:
                    {
                        this.ButtonShutdownAndRestart.IsChecked = true;
                    }
                    break;
                case View.License:
                    {
                        this.ButtonLicense.IsChecked = true;
                    }
                    break;
                case View.About:
                    {
                        this.ButtonAbout.IsChecked = true;
                    }
                    break;
            }
        }

        /// <summary>
        /// Handles a chosen simulation project: it shortens the file name, shows the robot view,
        /// starts the simulation connection and turns off the start screen setting once; a failed
        /// connection is shown when it has ended.
        /// </summary>
        private async void SimulationProjectSelected(string filename, VelocitySetting velocitySetting, bool connectToHardware, TimerPrecision timerPrecision)
        {
            log.InfoFormat("User selected simulation \"{0}\" with velocity setting {1}, connect to hardware {2}, timer precision {3}", filename, velocitySetting, connectToHardware, timerPrecision);

            // A path under the projects data folder is cut down to the part after it, e.g.
            // "C:\App\Data\Projects\Demo\cell.projectbin" becomes "Demo\cell.projectbin"; other
            // names pass through unchanged.
            if (filename.Contains("Data\\Projects\\"))
            {
                int idx = filename.IndexOf("Data\\Projects\\");
                filename = filename.Substring(idx + "Data\\Projects\\".Length);
            }

            // The robot view is requested before the connection starts; the returned task of
            // ConnectSimulationAsync is awaited only after the start screen setting.
            this.ShowRobotViewRequest?.Invoke();

            Task<bool> connected = ConnectionSingleton.Instance.ConnectSimulationAsync(timerPrecision, filename, velocitySetting, connectToHardware);

            if (Blackboard.Instance.StartUpConfiguration.ShowStartScreen)
            {
                // The user wants to get there 'fastly'!
                Blackboard.Instance.StartUpConfiguration.ShowStartScreen = false;
                // Write persists the changed start-up setting, so it only happens when the flag
                // was still set.
                Blackboard.Instance.StartUpConfiguration.Write();
            }

            if (!await connected)
            {
                MessageDialog.ShowError(App.LoadString("ConnMan_ConnErr_AttemptFailed"), App.LoadString("ConnMan_DialogTitle"));
            }
        }

        /// <summary>
        /// Does nothing when no robot exists or it is not connected. Otherwise the work runs as a
        /// background task and the caller returns at once. A null name saves over the current
        /// project; a relative name is resolved against the projects base folder.
        /// </summary>
        public void SaveProject(string requestedProjectFileName = null)
        {
            var robot = KinematicsManager.Instance.Robot;

            if (robot?.IsConnected ?? false)
            {
                // Make the task async, so that we can wait for the
                // async version returning a Task from Robot.CYVIREL.

                // https://devblogs.microsoft.com/pfxteam/task-run-vs-task-factory-startnew/
                _ = Task.Factory.StartNew(async () =>
                {
                    // The wait cursor is pushed here and popped in the finally block, so it is
                    // restored even when saving throws.
                    MainWindow.Instance.PushCursorWait();
                    try
                    {
                        // The camera goes to the controller before the configuration save is
                        // started.
                        this.SaveViewportCamera();

                        // Start writing project settings to active FSU
                        var saveTask = robot.CYVIREL.SaveConfigAsync(TimeSpan.FromSeconds(5));

                        // Check for project manually selected target file name
                        string projectConfigTarget = null;
                        // A rooted name is kept as given; e.g. "cell.projectbin" becomes
                        // "<ProjectsBaseDir>\cell.projectbin".
                        if (requestedProjectFileName != null)
                        {
                            projectConfigTarget = requestedProjectFileName;
                            if (!Path.IsPathRooted(projectConfigTarget))
                            {
                                projectConfigTarget = Path.Combine(PathSingleton.Instance.ProjectsBaseDir, projectConfigTarget);
                            }
                        }

                        // Wait for active FSU to be written
                        try
                        {
                            // A failed or timed-out controller save is only logged; the local copy
                            // below still runs with whatever the controller holds.
                            await saveTask;
                        }
                        catch (Exception e)
                        {
                            log.ErrorFormat("Failed to write queued configuration changes on remote control: {0}", e.Message);
                        }

                        // Copy project and robot configuration to local PC
                        projectConfigTarget = await CopyConfigurationAsync(projectConfigTarget);

                        // Create thumbnail (requires local project file name)
                        if (!string.IsNullOrEmpty(projectConfigTarget))
                        {
                            // The thumbnail sits beside the project with a .png extension, e.g.
                            // "...\cell.projectbin" gives "...\cell.png". An empty result from the
                            // copy, as when no robot exists, skips it.
                            string thumbnailFile = Path.ChangeExtension(projectConfigTarget, ".png");
                            ConnectionSingleton.Instance.ConnectionManager.CreateThumbnail(thumbnailFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Errors from the camera, the copy or the thumbnail end up here and are
                        // both logged and shown to the user.
                        log.Error("Failed to save project: " + ex.Message);
                        MessageDialog.ShowError(App.LoadString("MainControl_SaveProjectFailed", ex.Message));
                    }
                    finally
                    {
                        MainWindow.Instance.PopCursor();
                    }
                });
            }
        }

        /// <summary>
        /// Sends the scene camera position and orientation to the controller. Pitch is the negated
        /// X orientation and roll the Z orientation. Nothing is sent when the robot is missing or
        /// disconnected.
        /// </summary>
        private void SaveViewportCamera()
        {
            var robot = KinematicsManager.Instance.Robot;
            if (robot?.IsConnected == true)
            {
                var scene = SceneManager.Instance;

                var cameraPosition = scene.Camera.Position;

                robot.CYVIREL.SetViewportCamera(
                    xPos: cameraPosition.x,
                    yPos: cameraPosition.y,
                    zPos: cameraPosition.z,
                    yRot: -scene.Camera.OrientationX,
                    zRot: scene.Camera.OrientationZ,
                    pivotDistance: scene.Camera.PivotDistance);
            }
        }

        /// <summary>
        /// Copies the currently loaded project and robot configuration from remote control to local filesystem.
        /// projectConfigTarget is optional and can be used to override the currently loaded project name or
        /// if no project is loaded.
        /// copyRobotConfig can be set to false to leave the currently configured robot configuration file intact.
        /// </summary>
        /// <returns>Project file name of the copied project</returns>
        public static async Task<string> CopyConfigurationAsync(string projectConfigTarget, bool copyRobotConfig = true)
        {
            // No robot means nothing to copy; the empty string tells callers that no project file
            // was written.
            var robot = KinematicsManager.Instance.Robot;

            if (robot == null)
            {
                log.Error("Could not copy configuration from Core: No RobotMaster");
                return "";
            }
            // Asks the controller which project file it has loaded; this path is the copy source
            // in both branches.
            var projectConfigSource = await robot.CYVIREL.GetProjectFileAsync(TimeSpan.FromSeconds(10));

            // When this application started the core, its data folder is on this machine and files
            // are copied directly. Otherwise they are downloaded from the controller.
            if (ConnectionSingleton.Instance.IsCoreStartedByUs)
            {
                // Source path of the loaded project file
                var absoluteProjectFile = Path.Combine(ConnectionSingleton.DataDirCoreAbsolute, projectConfigSource.Replace('/', '\\'));

                // Target path of the loaded project file. Usually Data/Projects/<project>.projectbin
                if (projectConfigTarget == null)
                {
                    // With no target given, the project is saved back to the latest project file
                    // recorded in the start-up configuration.
                    projectConfigTarget = Blackboard.Instance.StartUpConfiguration.LatestProjectFile;
                }

                // If simple project name with no path was given, make it relative to projects base directory
                if (!Path.IsPathRooted(projectConfigTarget))
                {
                    // Exceptions from File.Copy are not caught here and go to the caller, e.g. the
                    // handler in SaveProject.
                    projectConfigTarget = Path.Combine(PathSingleton.Instance.ProjectsBaseDir, projectConfigTarget);
                }

                // Source path of the nominal robot configuration
                var robotType = robot.LocalRobotType;
                // The nominal robot description is read from <core
                // data>\Robots\<LocalRobotType>\<RobotTypeSimple>.xml.
                var absoluteRobotTypeFile = Path.Combine(ConnectionSingleton.DataDirCoreAbsolute, "Robots", robotType, robot.RobotTypeSimple + ".xml");

                // Target path of the robot configuration file.
                string robotConfigTarget = robot.RobotConfigFileName;

                log.InfoFormat("Saving local project: {0} to {1}", absoluteProjectFile, projectConfigTarget);
                // The third argument allows overwriting, so an existing project file with the same
                // name is replaced.
                File.Copy(absoluteProjectFile, projectConfigTarget, true);

                if (copyRobotConfig)
                {
                    // Save robot type config to RobotConfig.xml
                    log.InfoFormat("Saving local robot config: {0} to {1}", absoluteRobotTypeFile, robotConfigTarget);
                    // Skipped when copyRobotConfig is false, which leaves the local robot
                    // configuration file untouched.
                    File.Copy(absoluteRobotTypeFile, robotConfigTarget, true);
                }

                // Update temp config folder and tool config folder
                var robotTypeLocal = robot.RobotType;
                var deviceId = ConnectionSingleton.Instance.ConnectionManager.CurrentDeviceID;
                // Separators are normalised first, so both "\MyRobots\" and "/MyRobots/" match;
                // only targets inside such a folder update the temporary and tool configuration
                // paths in this branch.
                if (projectConfigTarget.Replace('\\', '/').Contains("/MyRobots/"))
                {
                    ConnectionManager.UpdateTemporaryPaths(projectConfigTarget, ConnectionManager.GetLocalTempRobotConfigDir(deviceId, robotTypeLocal), ConnectionManager.GetLocalToolConfigDir(deviceId));
                }
            }
            else
            {
                // Strip off /rc_fsu/Data on the NUC
                string sourceProjectNameNoNUCPath = projectConfigSource;
                // Cuts off the controller's folder prefix but keeps "Projects/", e.g.
                // "/x/Data/Projects/a.projectbin" becomes "Projects/a.projectbin". A path that
                // starts with "/Projects/" gives index 0 and is kept unchanged.
                int idx = sourceProjectNameNoNUCPath.IndexOf("/Projects/");
                if (idx > 0)
                {
                    sourceProjectNameNoNUCPath = sourceProjectNameNoNUCPath.Substring(idx + 1);
                }

                // Data/Projects/<project>.projectbin
                if (projectConfigTarget == null)
                {
                    // Here the default target comes from ProjectManager, not from the start-up
                    // configuration as in the local branch.
                    projectConfigTarget = ProjectManager.Instance.LastestProjectFile;
                }

                // If simple project name with no path was given, make it relative to projects base directory
                if (!Path.IsPathRooted(projectConfigTarget))
                {
                    // The remote robot file path uses forward slashes, so any backslashes in
                    // RobotType are turned into slashes.
                    projectConfigTarget = Path.Combine(PathSingleton.Instance.ProjectsBaseDir, projectConfigTarget);
                }

                // Robots/<type>/<simple type>.xml
                string sourceRobotTypeFile = "Robots/" + robot.RobotType.Replace('\\', '/') + "/" + robot.RobotTypeSimple + ".xml";

                // Robot config file
                string targetRobotConfig = robot.RobotConfigFileName;

                log.InfoFormat("Saving local project: {0} to {1}", sourceProjectNameNoNUCPath, projectConfigTarget);
                // Each download has a ten-second timeout; the robot file is again skipped when
                // copyRobotConfig is false.
                robot.CYVIREL.DownloadFileFast(sourceProjectNameNoNUCPath, projectConfigTarget, TimeSpan.FromSeconds(10), false);

                if (copyRobotConfig)
                {
                    // Save robot type config to the robot config file
                    log.InfoFormat("Saving local robot config: {0} to {1}", sourceRobotTypeFile, targetRobotConfig);
                    robot.CYVIREL.DownloadFileFast(sourceRobotTypeFile, targetRobotConfig, TimeSpan.FromSeconds(10), false);
                }

                // Update temp config folder and tool config folder
                var robotTypeLocal = robot.RobotType;
                var deviceId = robot.CYVIREL.DeviceID;
                // Unlike the local branch, the temporary and tool paths are always updated here,
                // using the device ID the controller reports.
                ConnectionManager.UpdateTemporaryPaths(projectConfigTarget, ConnectionManager.GetLocalTempRobotConfigDir(deviceId, robotTypeLocal), ConnectionManager.GetLocalToolConfigDir(deviceId));
            }

            // Return project file name that was written to
            return projectConfigTarget;
        }

        /// <summary>
        /// Handles the save dialog's OK: only files inside the projects base folder are accepted.
        /// Any other choice shows an error and cancels the event, which keeps the dialog open for a
        /// new choice.
        /// </summary>
        private void OnProjectFileOk(object sender, CancelEventArgs e)
        {
            FileDialog dlg = sender as FileDialog;

            if (dlg != null)
            {
                var projectsPath = new System.Uri(PathSingleton.Instance.ProjectsBaseDir);
                var absoluteFilePath = new System.Uri(dlg.FileName);
                // Compares the two paths as file URIs, so the chosen file may also sit in a
                // subfolder of the projects folder.
                if (projectsPath.IsBaseOf(absoluteFilePath))
                {
                    e.Cancel = false;
                }
                else
                {
                    MessageDialog.ShowError(App.LoadString("ProjectsFolderError",
                                                           projectsPath.AbsolutePath),
                                            App.LoadString("InvalidFolderMsgBoxTitle"));
                    e.Cancel = true;
                }
            }
        }
        /// <summary>
        /// Pending edits in the configuration view are applied before saving, so they are part of
        /// what gets copied.
        /// </summary>
        private void ButtonSaveProject_Click(object sender, RoutedEventArgs e)
        {
            this.ApplyConfigurationArea();
            this.SaveProject();
        }

        /// <summary>
        /// Offers a file dialog that starts in the folder of the latest project and suggests its
        /// file name; the chosen path is then saved through SaveProject.
        /// </summary>
        private void ButtonSaveProjectAs_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dialog = new SaveFileDialog();
            dialog.Filter = App.LoadString("ProjectFilesFilter");

            var filename = Blackboard.Instance.StartUpConfiguration.LatestProjectFile;
            // A relative latest project name is resolved against the projects base folder, so that
            // GetDirectoryName gets a full path.
            if (!Path.IsPathRooted(filename))
            {
                filename = Path.Combine(PathSingleton.Instance.ProjectsBaseDir, filename);
            }

            dialog.InitialDirectory = Path.GetDirectoryName(Path.GetFullPath(filename)) ?? PathSingleton.Instance.ProjectsBaseDir;
            dialog.FileName = Path.GetFileName(Blackboard.Instance.StartUpConfiguration.LatestProjectFile) ?? "";
            // Hooking FileOk limits the dialog's result to files in the projects folder.
            dialog.FileOk += OnProjectFileOk;

            if (dialog.ShowDialog() == true)
            {
                // Runs only after the user confirms; the dialog returns a rooted path, so
                // SaveProject uses it without combining it with the base folder.
                this.ApplyConfigurationArea();
                this.SaveProject(dialog.FileName);
            }
        }

        /// <summary>
        /// Commits unsaved changes of the configuration view, but only while that view is shown; a
        /// hidden view's edits are left alone.
        /// </summary>
        private void ApplyConfigurationArea()
        {
            var configurationControl = MainWindow.Instance.MainCtrl.Backstage.ContentConfiguration;
            if (configurationControl.IsVisible)
            {
                configurationControl.SaveIfChanged();
            }
        }

        /// <summary>
        /// Checked can fire while the markup is still loading, when the content views further down
        /// are not yet created; the IsInitialized check skips those early events.
        /// </summary>
        private void TabSelected(object sender, RoutedEventArgs e)
        {
            if (this.IsInitialized)
            {
                UpdateSelectedTab();
            }
        }
    }
}
