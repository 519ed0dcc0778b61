/*
 * Provides the mobile platform's ribbon controls, which send mission and map commands to the CYVIREL
 * object of KinematicsManager.Instance.Robot and keep every button's enabled state in line with
 * the robot. The constructor subscribes to five KinematicsManager state events. Each event leads
 * to UpdateEnabledButtons, which moves itself onto the UI thread and recomputes all flags from the
 * connection, CYVIREL link, motor state, mission run state, mission file and the program editor's
 * selected tab. The click handlers send CYVIREL commands or open dialogs and windows, and some also
 * change the 2D map control or the program editor singleton.
 */
using log4net;
using Microsoft.Win32;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Kinematic;
using RobotControl.Programs;
using RobotControl.PkgUserInterface.MainView.Ribbon.Components;
using System;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.MainView.Ribbon
{
    /// <summary>
    /// Ribbon section of the mobile platform. It controls the mission run state, the loaded
    /// mission program and the map of the platform, and enables its buttons depending on the
    /// connection, the motor state and the mission run state of the robot.
    /// </summary>
    public partial class MobilePlatformRibbon : UserControl
    {
        #region Member variables

        /// <summary>
        /// Static logger shared by all instances, named after the declaring type; it records
        /// mission load failures and window errors.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        #endregion
        #region Constructor

        public MobilePlatformRibbon()
        {
            InitializeComponent();
            // Every subscription leads to the same full refresh, and UpdateEnabledButtons marshals
            // itself to the dispatcher, so these events may be raised from any thread.
            KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;
            KinematicsManager.Instance.CYVIRELIsActiveChanged += OnCYVIRELIsActiveChanged;
            KinematicsManager.Instance.MainMissionChanged += OnMainMissionChanged;
            KinematicsManager.Instance.MissionRunStateChanged += OnMissionRunStateChanged;
            KinematicsManager.Instance.MotorsEnabledChanged += OnMotorsEnabledChanged;

            // Sets the initial state before any event fires; with no robot every flag is false, so
            // all buttons start disabled, and because a null run state is not Running, Start is
            // shown and Pause is collapsed.
            UpdateEnabledButtons();
        }
        #endregion
        #region Event Methods

        /// <summary>
        /// All five handlers ignore their arguments and recompute every button from current state.
        /// </summary>
        private void OnConnectionChanged(bool isConnected)
        {
            UpdateEnabledButtons();
        }

        private void OnCYVIRELIsActiveChanged(bool value)
        {
            UpdateEnabledButtons();
        }

        private void OnMainMissionChanged()
        {
            UpdateEnabledButtons();
        }

        private void OnMissionRunStateChanged()
        {
            UpdateEnabledButtons();
        }
        
        private void OnMotorsEnabledChanged()
        {
            UpdateEnabledButtons();
        }


        private void UpdateEnabledButtons()
        {
            // Off the UI thread the call is queued asynchronously and returns, so the refresh
            // reads the state as it is when the dispatcher runs it, not as it was when the event
            // fired.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(UpdateEnabledButtons), null);
                return;
            }
            RobotMaster robot = KinematicsManager.Instance.Robot;
            // A missing robot turns each flag into false; when a robot exists, its CYVIREL is
            // dereferenced without a null check.
            bool isConnected = robot?.IsConnected ?? false;
            bool motorsEnabled = robot?.IsMotorsEnabled ?? false;
            bool cyvirelPortActive = robot?.CYVIREL.IsConnectionActive ?? false;
            bool isTabModified = false;
            bool isProgramLoaded = false;

            // The editor tab is read only while connected; otherwise both tab flags stay false,
            // which disables Save Mission and Unload Mission.
            if (isConnected)
            {
                ProgramEditor.ProgramTabItem tab = ProgramEditor.ProgramEditorSingleton.Instance.ProgramEditor.MyTabControl.SelectedItem as ProgramEditor.ProgramTabItem;
                // True when the selected tab's program has unsaved modifications; no selected tab
                // gives false.
                isTabModified = tab?.ProgramControl.IsModified ?? false;
                // A selected tab with zero commands, or no tab at all, counts as no program
                // loaded.
                isProgramLoaded = (tab?.ProgramControl.CommandCount ?? 0) != 0;
            }

            // Start needs connection, an active CYVIREL link, a state other than Running, enabled
            // motors and a non-empty mission file; for example, Paused with motors on and a file
            // set enables it, but the same state with motors off does not.
            this.ButtonStartMission.IsEnabled = (isConnected && cyvirelPortActive && robot?.CYVIREL.MissionRunState != RunState.Running) && motorsEnabled && !String.IsNullOrEmpty(robot?.CYVIREL.MissionFile);
            this.ButtonPauseMission.IsEnabled = isConnected && cyvirelPortActive && robot?.CYVIREL.MissionRunState == RunState.Running;
            // Stop stays enabled for every state except Stopped, so both Running and Paused can be
            // stopped.
            this.ButtonStopMission.IsEnabled = isConnected && cyvirelPortActive && (robot?.CYVIREL.MissionRunState != RunState.Stopped);
            this.MenuReplayMode.IsEnabled = isConnected && cyvirelPortActive;

            this.ButtonSaveMission.IsEnabled = isConnected && cyvirelPortActive && isTabModified;
            this.ButtonLoadMission.IsEnabled = isConnected && cyvirelPortActive;
            this.ButtonUnloadMission.IsEnabled = isConnected && cyvirelPortActive && isProgramLoaded;

            this.ButtonEditMission.IsEnabled = isConnected && cyvirelPortActive;

            this.ButtonSaveMap.IsEnabled = isConnected && cyvirelPortActive;
            this.ButtonLoadMap.IsEnabled = isConnected && cyvirelPortActive;
            this.ButtonUnloadMap.IsEnabled = isConnected && cyvirelPortActive;

            // SLAM parameters need only the connection, not an active CYVIREL link.
            this.ButtonSLAMParameters.IsEnabled = isConnected;

            // Start and Pause share one slot: Running shows Pause, and any other state, or no
            // robot, shows Start.
            this.ButtonStartMission.Visibility = robot?.CYVIREL.MissionRunState != RunState.Running ? Visibility.Visible : Visibility.Collapsed;
            this.ButtonPauseMission.Visibility = ButtonStartMission.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }
        #endregion
        #region Button Handler

        private void ButtonStartMission_Click(object sender, RoutedEventArgs e)
        {
            // Does nothing when no robot exists; the same holds for Pause.
            KinematicsManager.Instance.Robot?.CYVIREL.StartMission();
        }

        private void ButtonPauseMission_Click(object sender, RoutedEventArgs e)
        {
            KinematicsManager.Instance.Robot?.CYVIREL.PauseMission();
        }

        private void ButtonStopMission_Click(object sender, RoutedEventArgs e)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null)
            {
                //stop localisation and keep current mission position
                MainWindow.Instance.MainCtrl.MobilePlatformMap.map2DControl.ResetDrawParams(false);
                // The map's initial pose is taken from the current platform position before
                // StopMission is sent.
                MainWindow.Instance.MainCtrl.MobilePlatformMap.map2DControl.InitialPose = robot.RobotState.platformPosition;
                robot?.CYVIREL.StopMission();
            }
        }

        private void ButtonSaveMission_Click(object sender, RoutedEventArgs e)
        {
            // Reachable only when the selected tab is modified, because that is what enables this
            // button.
            ProgramEditor.ProgramEditorSingleton.Instance.ProgramEditor.SaveCurrentProgram();
        }

        private void ButtonLoadMission_Click(object sender, RoutedEventArgs e)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null)
            {
                // Any mission is stopped before the dialog opens, so it stays stopped even if the
                // user cancels.
                robot.CYVIREL?.StopMission();
                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Filter = App.LoadString("ProgramFilesFilter");
                // RestoreDirectory puts the process's current directory back after the dialog
                // closes.
                dlg.InitialDirectory = PathSingleton.Instance.MissionsBaseDir;
                dlg.RestoreDirectory = true;

                if (dlg.ShowDialog() == true)
                {
                    string filePath = dlg.FileName;
                    try
                    {
                        // Wenn der Dateidialog den Pfad als relativen Pfad übergibt, ist hier keine vernünftige Bestimmung des Verzeichnisses
                        // möglich. (Der Pfad wird relativ zum Server-Programmverzeichnis aufgefasst und es kommt bei der Programmausführung 
                        // zu einem Fehler).
                        if (!Path.IsPathRooted(filePath))
                        {
                            filePath = Path.Combine(PathSingleton.Instance.MissionsBaseDir, filePath);
                        }

                        // The local path is translated against the missions base directory into
                        // the name used on the robot; upload and load both use that name, and load
                        // runs only if the upload did not throw.
                        string filename = ProgramHelper.TranslateToRemoteProgramFileName(PathSingleton.Instance.MissionsBaseDir, filePath);
                        robot.CYVIREL.UploadMission(filePath, filename);
                        robot.CYVIREL.LoadMission(filename);
                    }
                    catch (Exception ex)
                    {
                        // A failure in translation, upload or load is logged and shown; the
                        // mission remains stopped as set above.
                        log.ErrorFormat("Failed to load robot program '{0}': {1}", filePath, ex.Message);
                        Message.MessageDialog.ShowError(App.LoadString("MainControl_CouldNotUploadProg") + "\r\n\r\n" + ex.Message, App.LoadString("MainControl_ProgramUploadTitle"), true, Message.MessageDialog.Buttons.OK, true);
                    }
                }
            }
        }

        private void ButtonUnloadMission_Click(object sender, RoutedEventArgs e)
        {
            // Only a Yes answer continues; the handler reads the dialog's Result to get the
            // answer.
            if (Message.MessageDialog.ShowQuestion(App.LoadString("MainControl_ClearButtonConfirm"), App.LoadString("MainControl_ClearButtonConfirmTitle"), true, Message.MessageDialog.Buttons.YesNo, false).Result == Message.MessageDialog.ButtonResult.Yes)
            {
                KinematicsManager.Instance.Robot?.CYVIREL?.RemoveMission();
                // The tab is deselected before all tabs close, then the map's active mission name
                // is cleared, and a new file is opened so the editor is not left without a
                // program.
                ProgramEditor.ProgramEditorSingleton.Instance.ProgramEditor.MyTabControl.SelectedItem = null;
                
                ProgramEditor.ProgramEditorSingleton.Instance.ProgramEditor.CloseAllTabs();
                MainWindow.Instance.MainCtrl.MobilePlatformMap.map2DControl.ActiveMission = "";
                // force new program
                ProgramEditor.ProgramEditorSingleton.Instance.ProgramEditor.NewFile();
            }
        }

        private void ButtonEditMission_Click(object sender, RoutedEventArgs e)
        {
            ProgramEditor.ProgramEditorSingleton.Instance.ShowProgramEditor();
        }

        private void ButtonSaveMap_Click(object sender, RoutedEventArgs e)
        {
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = App.LoadString("MapFilesFilter");
            string dir = PathSingleton.Instance.MapsBaseDir;
            dlg.InitialDirectory = dir;
            dlg.RestoreDirectory = true;

            if (dlg.ShowDialog() == true)
            {
                // Only the file name is sent, without its directory, so the robot receives just
                // the name chosen in the dialog; cancelling sends nothing.
                KinematicsManager.Instance.Robot?.CYVIREL.RequestSaveMap(Path.GetFileName(dlg.FileName));
            }
        }

        private void ButtonLoadMap_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Modal and owned by the main window; any exception while creating or showing it
                // is only logged as a warning, and the user sees no message.
                RemotePlatformFilesWindow wnd = new RemotePlatformFilesWindow() { Owner = MainWindow.Instance };
                wnd.ShowDialog();
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
            }            
        }

        private void ButtonUnloadMap_Click(object sender, RoutedEventArgs e)
        {
            // Clears the map at once, without the confirmation that unloading a mission asks for.
            KinematicsManager.Instance.Robot?.CYVIREL.ClearMap();
        }

        private void ButtonSLAMParameters_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Modal like the map window, but an exception here is both logged and shown to the
                // user in an error dialog.
                AdjustSLAMParametersWindow wnd = new AdjustSLAMParametersWindow() { Owner = MainWindow.Instance };
                wnd.ShowDialog();
            }
            catch (Exception ex)
            {
                log.Warn(ex.Message);
                Message.MessageDialog.ShowError(ex.Message, App.LoadString("RemotePlatformFilesMessageBoxTitle"), true, Message.MessageDialog.Buttons.OK, true);
            }
        }




        #endregion
    }
}
