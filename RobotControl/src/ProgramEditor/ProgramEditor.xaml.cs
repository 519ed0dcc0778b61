/*
 * The program editor window: one tab (ProgramTabItem with its ProgramCtrl) per open program. It
 * creates, opens, saves and closes programs, routes the menu and keyboard commands (undo, clipboard,
 * moves, folding, touch-up) to the program of the selected tab, and inserts new commands after the
 * selected line. The rest of the program reaches it through ProgramEditorSingleton: the Motion and
 * Mobile-platform ribbons and the program status tile show it, the joystick steps through and edits
 * the selected program, and the 2-D map adds platform commands, draws a mission and marks its
 * running command. The line the robot runs is marked in the tab of its program. Closing the window
 * only hides it; it closes with the main window, after asking about unsaved programs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using log4net;
using Microsoft.Win32;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Message;
using RobotControl.Programs;

namespace RobotControl.ProgramEditor
{
    /// <summary>
    /// Interaction logic for ProgramEditor.xaml
    /// </summary>
    public partial class ProgramEditor : NoMinimizeRibbonWindow
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string m_lastProgramFileDirectory;

        /// <summary>
        /// Set when the main window has closed; until then closing only hides the editor.
        /// </summary>
        private bool m_isMainWindowClosed = false;

        public ProgramEditor()
        {
            InitializeComponent();

            Window mainWindow = Application.Current?.MainWindow;
            if (mainWindow != null && mainWindow != this)
            {
                mainWindow.Closing += MainWindow_Closing;
                mainWindow.Closed += MainWindow_Closed;
            }

            KinematicsManager.Instance.ActiveRobotProgramInfoChanged += UpdateActiveCommands;
            KinematicsManager.Instance.MotionProgramRunStateChanged += UpdateActiveCommands;
            KinematicsManager.Instance.ActiveLogicProgramInfoChanged += UpdateActiveCommands;
            KinematicsManager.Instance.LogicProgramRunStateChanged += UpdateActiveCommands;
            KinematicsManager.Instance.ActiveMissionInfoChanged += UpdateActiveCommands;
            KinematicsManager.Instance.MissionRunStateChanged += UpdateActiveCommands;

            NewFile();
        }

        /// <summary>
        /// Folder the program file dialogs open in; the programs folder until a file was chosen.
        /// </summary>
        public string LastProgramFileDirectory
        {
            get { return m_lastProgramFileDirectory ?? PathSingleton.Instance.ProgramsBaseDir; }
            set { m_lastProgramFileDirectory = value; }
        }

        private ProgramTabItem CurrentTab
        {
            get { return MyTabControl.SelectedItem as ProgramTabItem; }
        }

        private List<ProgramTabItem> Tabs
        {
            get { return MyTabControl.Items.OfType<ProgramTabItem>().ToList(); }
        }

        #region programs

        /// <summary>
        /// Opens a tab with a new, empty program.
        /// </summary>
        public void NewFile()
        {
            SelectTab(CreateTab());
        }

        /// <summary>
        /// Saves the program of the selected tab; a program without a file asks for one.
        /// </summary>
        public void SaveCurrentProgram()
        {
            OnUiThread(() =>
            {
                ProgramTabItem tab = CurrentTab;
                if (tab != null)
                {
                    SaveTab(tab, false);
                }
            });
        }

        /// <summary>
        /// Closes every tab; for a modified program the user chooses whether it is saved first.
        /// </summary>
        public void CloseAllTabs()
        {
            foreach (ProgramTabItem tab in Tabs)
            {
                CloseTab(tab, false);
            }
        }

        /// <summary>
        /// Selects the tab of the named program (its path below the programs folder, or only its
        /// file name) when it is open.
        /// </summary>
        public void ShowTab(string name)
        {
            ProgramTabItem tab = FindTab(name);
            if (tab != null && MyTabControl.SelectedItem != tab)
            {
                MyTabControl.SelectedItem = tab;
            }
        }

        /// <summary>
        /// Marks line cmdIdx of the named program as running; a negative index removes the mark.
        /// </summary>
        public void SetCurrentCommand(string name, int cmdIdx)
        {
            ProgramTabItem tab = FindTab(name);
            if (tab == null)
            {
                return;
            }
            if (cmdIdx >= 0)
            {
                tab.SetActiveCommand((uint)cmdIdx);
            }
            else
            {
                tab.SetNoActiveCommand();
            }
        }

        /// <summary>
        /// Draws the platform commands of the named mission on the map canvas, starting at
        /// initialPose, and returns the end pose of each drawn command in wayPoints. Without a
        /// name the selected tab is drawn when it holds a mission.
        /// </summary>
        public void DrawMissionOnMap(string name, Canvas canvas, Pose initialPose, Pose prePauseMissionSeed, Pose currentPose, int lastCompletedCmd, ref List<Pose> wayPoints, int currentCmdIdx)
        {
            ProgramTabItem tab = string.IsNullOrEmpty(name) ? CurrentTab : FindTab(name);
            if (tab == null || (string.IsNullOrEmpty(name) && !tab.IsMissionTab))
            {
                return;
            }
            tab.ProgramControl.DrawOnMap(canvas, initialPose, prePauseMissionSeed, currentPose, lastCompletedCmd, currentCmdIdx, ref wayPoints);
        }

        #endregion

        #region commands of the selected program

        public void SelectFirstCommand()
        {
            OnUiThread(() => SelectLine(program => 1));
        }

        public void SelectLastCommand()
        {
            OnUiThread(() => SelectLine(program => (int)program.CommandCount));
        }

        public void SelectNextCommand()
        {
            OnUiThread(() => SelectLine(program => program.SelectedCommandIndex + 1));
        }

        public void SelectPreviousCommand()
        {
            OnUiThread(() => SelectLine(program => program.SelectedCommandIndex - 1));
        }

        /// <summary>
        /// Sets the selected command to the robot's current position, as one undoable edit.
        /// </summary>
        public void TouchUpCurrentCommand()
        {
            OnUiThread(() =>
            {
                CommandCtrlHolder holder = CurrentTab?.SelectedCommandCtrl;
                if (holder?.ContainedCtrl == null || !holder.ContainedCtrl.CanTouchUp)
                {
                    return;
                }
                try
                {
                    holder.TouchUpCommand();
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Could not touch up command {0}: {1}", holder.Number, ex.Message);
                    MessageDialog.ShowError(ex.Message, App.LoadString("ProgramErrorMsgBoxTitle"));
                }
            });
        }

        public void DeleteSelectedCommand()
        {
            OnUiThread(() => CurrentTab?.ProgramControl.DeleteSelected());
        }

        public void AddCommandForward(float distance)
        {
            AddMissionCommand(new CommandPltfForward(distance) { velMms = Blackboard.Instance.DefaultVelFwd });
        }

        public void AddCommandLateral(float distance)
        {
            AddMissionCommand(new CommandPltfLateral(distance) { velMms = Blackboard.Instance.DefaultVelLat });
        }

        public void AddCommandRotate(float angle)
        {
            AddMissionCommand(new CommandPltfRotate(angle) { velDegree = Blackboard.Instance.DefaultVelRot });
        }

        public void AddCommandMoveTo(Pose target)
        {
            AddMissionCommand(new CommandPltfMoveTo(target));
        }

        public void AddCommandPltfWait(float time)
        {
            AddMissionCommand(new CommandPltfWait(time));
        }

        public void AddCommandFollowTrack(string trackName)
        {
            AddMissionCommand(new CommandPltfFollowTrack(new RobotState()) { TrackName = trackName ?? "" });
        }

        /// <summary>
        /// Adds a target alignment with the default offsets of the editor settings.
        /// </summary>
        public void AddCommandTargetAlignment()
        {
            var offset = new Pose(Blackboard.Instance.DefaultXOffset, Blackboard.Instance.DefaultYOffset, 0);
            offset.HeadingDeg = Blackboard.Instance.DefaultHOffset;
            AddMissionCommand(new CommandPltfTargetAlignment { cmdType = CommandType.cmdTypePltf, TargetPoseDiff = offset });
        }

        public void AddCommandExecuteProgram(string fileName)
        {
            AddMissionCommand(new CommandPltfExecuteProgram { cmdType = CommandType.cmdTypePltf, ProgramName = fileName });
        }

        /// <summary>
        /// Adds a joint move to the robot's current joint position (the zero position without a
        /// robot) after the selected line.
        /// </summary>
        internal void AddJointCommand()
        {
            OnUiThread(() =>
            {
                var command = new CommandJoint
                {
                    velPercent = Blackboard.Instance.DefaultVelPercent,
                    accelerationPercent = Blackboard.Instance.DefaultAcceleration,
                    smoothness = Blackboard.Instance.DefaultSmoothing,
                };
                if (KinematicsManager.Instance.Robot != null)
                {
                    command.targetPos = CurrentRobotPose();
                }
                InsertCommands(command);
            });
        }

        /// <summary>
        /// Adds a linear move to the robot's current pose, in the active user frame, after the
        /// selected line; without a robot the target is the origin of the base frame.
        /// </summary>
        internal void AddLinearCommand()
        {
            OnUiThread(() =>
            {
                RobotMaster robot = KinematicsManager.Instance.Robot;
                var command = new CommandLinear(new RobotState(), Blackboard.Instance.DefaultVelMms, LorviRel.BaseFrame)
                {
                    accelerationPercent = Blackboard.Instance.DefaultAcceleration,
                    smoothness = Blackboard.Instance.DefaultSmoothing,
                };
                if (robot != null)
                {
                    RobotState pose = CurrentRobotPose();
                    string frameName = robot.CYVIREL.ActiveUserFrame;
                    IReadOnlyDictionary<string, UserFrame> frames = robot.CYVIREL.GetUserFrames();
                    if (frameName != null && frames.ContainsKey(frameName))
                    {
                        frames[frameName].GetUserPose(pose.mat, out Vector3 position, out Vector3 orientation);
                        pose.mat.SetRotationABCDeg(orientation);
                        pose.mat.SetTranslation(position);
                        pose.UpdateABC();
                        command.frameOfReference = frameName;
                    }
                    command.targetPos = pose;
                }
                InsertCommands(command);
            });
        }

        /// <summary>
        /// The pose of the robot as the scene knows it.
        /// </summary>
        private static RobotState CurrentRobotPose()
        {
            Blackboard.Instance.GetNameAndType(0, out string name, out string type, out string units);
            Blackboard.Instance.GetPose(name, type, out RobotState pose);
            return pose;
        }

        private void AddMissionCommand(Command command)
        {
            InsertCommands(command).IsMissionTab = true;
        }

        /// <summary>
        /// Inserts the commands after the selected line (at the end when none is selected) of
        /// the selected program, a new one when no tab is open, and selects the first of them.
        /// </summary>
        private ProgramTabItem InsertCommands(params Command[] commands)
        {
            ProgramTabItem tab = CurrentTab;
            if (tab == null)
            {
                tab = CreateTab();
                SelectTab(tab);
            }
            ProgramCtrl program = tab.ProgramControl;
            int selected = program.SelectedCommandIndex;
            int index = selected >= 0 ? selected + 1 : (int)program.CommandCount + 1;
            program.InsertCommands(index, commands);
            program.SelectCommand(index);
            return tab;
        }

        private void SelectLine(Func<ProgramCtrl, int> line)
        {
            ProgramCtrl program = CurrentTab?.ProgramControl;
            if (program == null || program.CommandCount == 0)
            {
                return;
            }
            program.SelectCommand(Math.Max(1, Math.Min(line(program), (int)program.CommandCount)));
        }

        /// <summary>
        /// Runs the action now on the UI thread, or queues it there from another thread.
        /// </summary>
        private void OnUiThread(Action action)
        {
            if (Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                Dispatcher.BeginInvoke(action);
            }
        }

        #endregion

        #region tabs

        private ProgramTabItem CreateTab()
        {
            var tab = new ProgramTabItem();
            tab.Style = (Style)FindResource("StyleProgramTabItem");
            tab.RequestClose += Tab_RequestClose;
            tab.RequestCut += Tab_RequestCut;
            tab.SetStartRequest += (fileName, number) => StartAt(tab, number);
            tab.RequestToolStripUpdate += Tab_RequestToolStripUpdate;
            tab.ModifiedFlagChanged += Tab_ModifiedFlagChanged;
            MyTabControl.Items.Add(tab);
            return tab;
        }

        private void SelectTab(ProgramTabItem tab)
        {
            if (tab != null)
            {
                MyTabControl.SelectedItem = tab;
            }
        }

        private void RemoveTab(ProgramTabItem tab)
        {
            tab.RequestClose -= Tab_RequestClose;
            tab.RequestCut -= Tab_RequestCut;
            tab.RequestToolStripUpdate -= Tab_RequestToolStripUpdate;
            tab.ModifiedFlagChanged -= Tab_ModifiedFlagChanged;
            MyTabControl.Items.Remove(tab);
        }

        /// <summary>
        /// Closes the tab unless the user keeps it: a modified program is saved first on request.
        /// Without allowCancel the user only chooses whether it is saved.
        /// </summary>
        private void CloseTab(ProgramTabItem tab, bool allowCancel)
        {
            if (tab != null && ConfirmDiscard(tab, allowCancel))
            {
                RemoveTab(tab);
            }
        }

        /// <summary>
        /// Asks whether a modified program is saved; false when the user cancels or the save of a
        /// cancellable question fails.
        /// </summary>
        private bool ConfirmDiscard(ProgramTabItem tab, bool allowCancel)
        {
            if (!tab.ProgramControl.IsModified)
            {
                return true;
            }

            string name = tab.ProgramControl.FileName != null ? Path.GetFileName(tab.ProgramControl.FileName) : App.LoadString("EmptyProgramName");
            MessageDialog.ButtonResult answer = MessageDialog.ShowQuestion(App.LoadString("ProgramEditor_SaveChanges", name), App.LoadString("ProgramEditor_SaveChangesTitle"),
                true, allowCancel ? MessageDialog.Buttons.YesNoCancel : MessageDialog.Buttons.YesNo).Result;
            switch (answer)
            {
                case MessageDialog.ButtonResult.Yes:
                    return SaveTab(tab, false) || !allowCancel;
                case MessageDialog.ButtonResult.No:
                    return true;
                default:
                    return !allowCancel;
            }
        }

        /// <summary>
        /// Saves the program of the tab to its file, or to a file the user chooses (always for
        /// saveAs). True when the program is saved afterwards.
        /// </summary>
        private bool SaveTab(ProgramTabItem tab, bool saveAs)
        {
            string fileName = tab.ProgramControl.FileName;
            if (saveAs || fileName == null)
            {
                var dialog = new SaveFileDialog
                {
                    Filter = App.LoadString("ProgramFilesFilter"),
                    InitialDirectory = fileName != null ? Path.GetDirectoryName(fileName) : (tab.IsMissionTab ? PathSingleton.Instance.MissionsBaseDir : LastProgramFileDirectory),
                    FileName = fileName != null ? Path.GetFileName(fileName) : "",
                };
                if (dialog.ShowDialog(this) != true)
                {
                    return false;
                }
                fileName = dialog.FileName;
                LastProgramFileDirectory = Path.GetDirectoryName(fileName);
            }

            // A new file name is always written, the same one only when something changed.
            tab.SaveToFile(fileName, !SamePath(fileName, tab.ProgramControl.FileName));
            return !tab.ProgramControl.IsModified && SamePath(fileName, tab.ProgramControl.FileName);
        }

        private void OpenFiles()
        {
            var dialog = new OpenFileDialog
            {
                Filter = App.LoadString("ProgramFilesFilter"),
                InitialDirectory = LastProgramFileDirectory,
                Multiselect = true,
            };
            if (dialog.ShowDialog(this) != true)
            {
                return;
            }
            LastProgramFileDirectory = Path.GetDirectoryName(dialog.FileName);

            // One context for all files, so an answer for all files is given only once.
            var context = new ProgramCtrl.ProgramLoadContext();
            foreach (string fileName in dialog.FileNames)
            {
                OpenFile(fileName, ref context);
            }
        }

        /// <summary>
        /// Opens the program in a new tab, or selects its tab when it is open already. A file
        /// below the missions folder is a mission. An untouched new program gives way to it.
        /// </summary>
        private void OpenFile(string fileName, ref ProgramCtrl.ProgramLoadContext context)
        {
            ProgramTabItem open = Tabs.FirstOrDefault(t => SamePath(t.ProgramControl.FileName, fileName));
            if (open != null)
            {
                SelectTab(open);
                return;
            }

            ProgramTabItem previous = CurrentTab;
            ProgramTabItem tab = CreateTab();
            if (!tab.LoadFromFile(fileName, ref context))
            {
                RemoveTab(tab);
                return;
            }
            tab.IsMissionTab = IsBelow(PathSingleton.Instance.MissionsBaseDir, fileName);
            SelectTab(tab);
            UpdateActiveCommands();

            if (previous != null && previous.ProgramControl.FileName == null && !previous.ProgramControl.IsModified && previous.ProgramControl.CommandCount == 0)
            {
                RemoveTab(previous);
            }
        }

        /// <summary>
        /// The open tab of the program given by its path below the programs folder, its full path
        /// or only its file name (as the robot reports it); null when it is not open.
        /// </summary>
        private ProgramTabItem FindTab(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            string fileName = Path.GetFileName(name);
            foreach (ProgramTabItem tab in Tabs)
            {
                string tabFile = tab.FileName;
                if (tabFile != null && (string.Equals(tabFile, name, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(Path.GetFileName(tabFile), fileName, StringComparison.OrdinalIgnoreCase)))
                {
                    return tab;
                }
            }
            return null;
        }

        private static bool SamePath(string a, string b)
        {
            return a != null && b != null && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsBelow(string directory, string fileName)
        {
            string dir = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(fileName).StartsWith(dir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Starts the program of the tab on the robot at the given line; the robot runs the saved
        /// file, so the program is saved first.
        /// </summary>
        private void StartAt(ProgramTabItem tab, uint number)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot == null)
            {
                MessageDialog.ShowError(App.LoadString("NoRobotLoaded"), App.LoadString("ProgramErrorMsgBoxTitle"));
                return;
            }
            if (!SaveTab(tab, false))
            {
                return;
            }

            string fileName = tab.ProgramControl.FileName;
            try
            {
                robot.UploadProgramWithSubPrograms(fileName, out string remoteFile);
                robot.CYVIREL.SendStartProgramAt(remoteFile, (int)number);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Failed to start robot program '{0}' at command {1}: {2}", fileName, number, ex.Message);
                MessageDialog.ShowError(App.LoadString("MainControl_CouldNotUploadProg") + "\r\n\r\n" + ex.Message, App.LoadString("MainControl_ProgramUploadTitle"), true, MessageDialog.Buttons.OK, true);
            }
        }

        /// <summary>
        /// Marks the running line of the robot's motion program, logic program and mission in
        /// their tabs, and removes the mark everywhere else.
        /// </summary>
        private void UpdateActiveCommands()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(UpdateActiveCommands));
                return;
            }

            var running = new Dictionary<ProgramTabItem, int>();
            LorviRel cyvirel = KinematicsManager.Instance.Robot?.CYVIREL;
            if (cyvirel != null)
            {
                MarkRunning(running, cyvirel.MotionProgramRunState, cyvirel.RobotProgramFileActive, cyvirel.RobotProgramCurrentCmd);
                MarkRunning(running, cyvirel.LogicProgramRunState, cyvirel.LogicProgramFileActive, cyvirel.LogicProgramCurrentCmd);
                MarkRunning(running, cyvirel.MissionRunState, cyvirel.MissionFileActive, cyvirel.MissionCurrentCmd);
            }
            foreach (ProgramTabItem tab in Tabs)
            {
                if (running.TryGetValue(tab, out int cmd))
                {
                    tab.SetActiveCommand((uint)cmd);
                }
                else
                {
                    tab.SetNoActiveCommand();
                }
            }
        }

        private void MarkRunning(Dictionary<ProgramTabItem, int> running, RunState state, string fileName, int cmd)
        {
            ProgramTabItem tab = state != RunState.NotRunning && cmd >= 0 ? FindTab(fileName) : null;
            if (tab != null)
            {
                running[tab] = cmd;
            }
        }

        private void Tab_RequestClose(ProgramTabItem tab)
        {
            CloseTab(tab, true);
        }

        /// <summary>
        /// Commands cut in one tab and pasted into another leave the tab they were cut from.
        /// </summary>
        private void Tab_RequestCut(IEnumerable<uint> numbers, Guid id)
        {
            foreach (ProgramTabItem tab in Tabs)
            {
                tab.ProgramControl.Cut(numbers, id);
            }
        }

        private void Tab_RequestToolStripUpdate(string message)
        {
            MyStatusText.Text = message;
        }

        private void Tab_ModifiedFlagChanged()
        {
            CommandManager.InvalidateRequerySuggested();
        }

        private void MyTabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selectors inside the commands raise the same routed event.
            if (e.OriginalSource != MyTabControl)
            {
                return;
            }
            CurrentTab?.ProgramControl.OnSetActive();
            CommandManager.InvalidateRequerySuggested();
        }

        #endregion

        #region window

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            if (!m_isMainWindowClosed)
            {
                e.Cancel = true;
                Hide();
            }
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (e.Cancel)
            {
                return;
            }
            foreach (ProgramTabItem tab in Tabs.Where(t => t.ProgramControl.IsModified))
            {
                SelectTab(tab);
                if (!ConfirmDiscard(tab, true))
                {
                    e.Cancel = true;
                    return;
                }
            }
        }

        private void MainWindow_Closed(object sender, EventArgs e)
        {
            m_isMainWindowClosed = true;
            Close();
        }

        #endregion

        #region menu

        private void New_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            NewFile();
        }

        private void Open_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            OpenFiles();
        }

        private void Save_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            SaveCurrentProgram();
        }

        private void SaveAs_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (CurrentTab != null)
            {
                SaveTab(CurrentTab, true);
            }
        }

        private void Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            CloseTab(CurrentTab, true);
        }

        private void Undo_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            CurrentTab?.ProgramControl.Undo();
        }

        private void Redo_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            CurrentTab?.ProgramControl.Redo();
        }

        private void Cut_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramCtrl program = CurrentTab?.ProgramControl;
            program?.CutCommandsToClipboard(program.ComputeSelection());
        }

        private void Copy_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            ProgramCtrl program = CurrentTab?.ProgramControl;
            program?.CopyCommandsToClipboard(program.ComputeSelection());
        }

        private void Paste_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            CurrentTab?.ProgramControl.Paste();
        }

        private void Delete_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            DeleteSelectedCommand();
        }

        private void SelectAll_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            CurrentTab?.ProgramControl.SelectAll();
        }

        private void HasTab_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CurrentTab != null;
        }

        private void Undo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CurrentTab?.ProgramControl.CanUndo == true;
        }

        private void Redo_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CurrentTab?.ProgramControl.CanRedo == true;
        }

        private void HasSelection_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CurrentTab?.ProgramControl.Selection.Count > 0;
        }

        private void Paste_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = CurrentTab?.ProgramControl.CanPaste == true;
        }

        private void MenuDefaults_Click(object sender, RoutedEventArgs e)
        {
            new ProgramEditorConfiguration { Owner = this }.ShowDialog();
        }

        private void MenuMoveUp_Click(object sender, RoutedEventArgs e)
        {
            ProgramCtrl program = CurrentTab?.ProgramControl;
            program?.MoveUp(program.SelectedCommandIndex);
        }

        private void MenuMoveDown_Click(object sender, RoutedEventArgs e)
        {
            ProgramCtrl program = CurrentTab?.ProgramControl;
            program?.MoveDown(program.SelectedCommandIndex);
        }

        private void MenuExpand_Click(object sender, RoutedEventArgs e)
        {
            CurrentTab?.ProgramControl.ExpandSelection();
        }

        private void MenuCollapse_Click(object sender, RoutedEventArgs e)
        {
            CurrentTab?.ProgramControl.CollapseSelection();
        }

        private void MenuCollapseAll_Click(object sender, RoutedEventArgs e)
        {
            CurrentTab?.ProgramControl.CollapseAll();
        }

        private void MenuTouchUp_Click(object sender, RoutedEventArgs e)
        {
            TouchUpCurrentCommand();
        }

        private void InsertJoint_Click(object sender, RoutedEventArgs e)
        {
            AddJointCommand();
        }

        private void InsertLinear_Click(object sender, RoutedEventArgs e)
        {
            AddLinearCommand();
        }

        private void InsertRelative_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandRelative(LorviRel.BaseFrame)
            {
                velMms = Blackboard.Instance.DefaultVelMms,
                velPercent = Blackboard.Instance.DefaultVelPercent,
                accelerationPercent = Blackboard.Instance.DefaultAcceleration,
                smoothness = Blackboard.Instance.DefaultSmoothing,
            });
        }

        private void InsertJointToCart_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandJointToCart(new RobotState(), Blackboard.Instance.DefaultVelPercent, LorviRel.BaseFrame));
        }

        private void InsertCircular_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandCircular(new RobotState(), Blackboard.Instance.DefaultVelMms, LorviRel.BaseFrame));
        }

        private void InsertPath_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandPath(Blackboard.Instance.DefaultVelMms));
        }

        private void InsertPointSequence_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandPointSequence(Blackboard.Instance.DefaultVelMms, Blackboard.Instance.DefaultAcceleration));
        }

        private void InsertStore_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandStoreData("position", ""));
        }

        private void InsertCopyUserFrame_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandCopyUserFrame("", ""));
        }

        private void InsertSpeak_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandSpeak(""));
        }

        private void InsertSound_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandSound());
        }

        private void InsertCamera_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandCamera());
        }

        private void InsertCameraTrigger_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandCameraTrigger());
        }

        private void InsertApp_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandApp());
        }

        private void InsertMatrix_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandMatrix(), new FakeCommandMatrixEnd());
        }

        private void InsertMatrixDefinition_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandMatrixDefinition());
        }

        private void InsertMatrixQuery_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandMatrixQuery());
        }

        private void InsertOutput_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandDIO { channel = Blackboard.Instance.DefaultDIONum });
        }

        private void InsertGripper_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandGripper());
        }

        private void InsertWait_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandWait(Blackboard.Instance.DefaultWaitDuration * 1000));
        }

        private void InsertSetVelocity_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandSetVelocity(0, (float)Blackboard.Instance.DefaultVelModeVelocity, (float)Blackboard.Instance.DefaultVelModeAcceleration));
        }

        private void InsertMath_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandMathFunction { firstOperandString = "", secondOperandString = "" });
        }

        private void InsertSub_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandSub(""));
        }

        private void InsertComment_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandComment());
        }

        private void InsertPause_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandPause());
        }

        private void InsertStop_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandStop());
        }

        private void InsertLoop_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandLoop(), new FakeCommandEndLoop());
        }

        private void InsertIf_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandIf(), new FakeCommandElse(), new FakeCommandEndIf());
        }

        /// <summary>
        /// A switch with two cases: the first one on the switch line, the second on a case line.
        /// </summary>
        private void InsertSwitchCase_Click(object sender, RoutedEventArgs e)
        {
            InsertCommands(new CommandSwitchCase { NumberOfCases = 2, ValueMin = 0, ValueMax = 0 },
                new FakeCommandCase { ValueMin = 1, ValueMax = 1 }, new FakeCommandDefaultCase(), new FakeCommandEndSwitchCase());
        }

        private void InsertForward_Click(object sender, RoutedEventArgs e)
        {
            AddCommandForward(0);
        }

        private void InsertLateral_Click(object sender, RoutedEventArgs e)
        {
            AddCommandLateral(0);
        }

        private void InsertRotate_Click(object sender, RoutedEventArgs e)
        {
            AddCommandRotate(0);
        }

        private void InsertPltfWait_Click(object sender, RoutedEventArgs e)
        {
            AddCommandPltfWait(Blackboard.Instance.DefaultWaitDuration);
        }

        private void InsertTargetAlignment_Click(object sender, RoutedEventArgs e)
        {
            AddCommandTargetAlignment();
        }

        #endregion
    }
}
