/*
 * Loads the motion and logic program files, velocity override, replay mode and power-on run state
 * from the connected robot into a view model and radio buttons, keeps those values as a baseline,
 * and writes edits back to the controller on Apply. InitAsync must run first: it clears
 * IsConfigInitialized, which disables the control, fills the fields on the UI thread and only then
 * sets the flag. IsChanged and Apply ignore this section until the flag is set. IsChanged compares
 * the current inputs with the m_original fields, and Apply resets that baseline after writing.
 * Every step also forwards to the nested PathGenConfig control, whose init runs in parallel and
 * whose apply always runs.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using RobotControl.DataTypes;
using static RobotControl.Hardware.LorviRel;
using log4net;
using RobotControl.Kinematic;
using RobotControl.Programs;
using System.Reflection;
using RobotControl.PkgUserInterface.Message;

namespace RobotControl.PkgUserInterface.Configuration.Project
{
    /// <summary>
    /// Interaktionslogik für ProgramConfigControl.xaml
    /// </summary>
    public partial class ProgramConfigControl : System.Windows.Controls.UserControl, IConfigurationSection
    {
        /// <summary>
        /// One logger per class, named after the declaring type, so init and apply failures from
        /// this section can be told apart in the log.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Backing field for IsConfigInitialized; it doubles as the gate that keeps IsChanged and
        /// Apply from touching the controller before InitAsync has loaded its values.
        /// </summary>
        private bool m_isConfigInitialized = false;

        /// <summary>
        /// Baseline captured by InitAsync and refreshed by Apply; IsProgramConfigChanged reports a
        /// change when any current input differs from these.
        /// </summary>
        private string m_originalRobotProgramFile;
        private string m_originalLogicProgramFile;
        private double m_originalVelocityOverride; // 0...1
        private ReplayMode m_originalReplayMode;
        private RunState m_originalRunState;

        /// <summary>
        /// The setter only acts on a real change and mirrors the flag into IsEnabled, so the panel
        /// is greyed out while values load. IsEnabled belongs to the UI thread, so calls from a
        /// worker thread queue the update with BeginInvoke and return before it is applied.
        /// </summary>
        public bool IsConfigInitialized
        {
            get => m_isConfigInitialized;
            protected set
            {
                if (m_isConfigInitialized != value)
                {
                    m_isConfigInitialized = value;

                    if (!Dispatcher.CheckAccess())
                    {
                        Dispatcher.BeginInvoke((Action)delegate ()
                        {
                            IsEnabled = m_isConfigInitialized;
                        });
                    }
                    else
                    {
                        IsEnabled = m_isConfigInitialized;
                    }
                }
            }
        }

        /// <summary>
        /// Starts disabled; only a successful connected InitAsync enables it.
        /// </summary>
        public ProgramConfigControl()
        {
            InitializeComponent();

            IsEnabled = false; // disable control until components are initialized (@see IsConfigInitialized)
        }


        /// <summary>
        /// Resets this section and the nested path generation section together, so neither reports
        /// changes or applies stale values while a reload is running.
        /// </summary>
        public void ResetInitialized()
        {
            IsConfigInitialized = false;

            PathGenConfig.ResetInitialized();
        }

        /// <summary>
        /// Returns a task that completes when both this section's worker and
        /// PathGenConfig.InitAsync finish. Errors in the worker are caught and logged, so that part
        /// always completes normally and the control stays disabled.
        /// </summary>
        public Task InitAsync()
        {
            ResetInitialized();

            return Task.WhenAll
            (
                Task.Factory.StartNew(() =>
                {
                    try
                    {
                        Task<RunState> programDefaultStateTask;
                        RobotMaster robot = KinematicsManager.Instance.Robot;
                        // The null-conditional comparison sends a missing robot and a disconnected
                        // robot alike to the not-connected branch.
                        if (robot?.IsConnected == true)
                        {
                            programDefaultStateTask = robot.CYVIREL.GetProgramDefaultStateAsync(TimeSpan.FromSeconds(3.0));

                            // Blocks the worker thread, not the UI thread, for up to the three
                            // second timeout; a fault surfaces here as an AggregateException.
                            programDefaultStateTask.Wait();

                            // Invoke runs synchronously on the UI thread, so the view model, radio
                            // buttons and baseline are all written before the worker task
                            // finishes.
                            Dispatcher.Invoke((System.Action)delegate ()
                            {
                                var viewModel = (ProgramConfigControl_ViewModel)DataContext;

                                // Get current programFile from server.
                                // Hopefully it will not be an error value.
                                if (robot.CYVIREL.RobotProgramFile == "n/a")
                                {
                                    // A controller report of the literal "n/a" is shown as an
                                    // empty field, and the empty string becomes the baseline too,
                                    // so it counts as unchanged.
                                    viewModel.ProgramFile = "";
                                }
                                else
                                {
                                    viewModel.ProgramFile = robot.CYVIREL.RobotProgramFile;
                                }
                                m_originalRobotProgramFile = viewModel.ProgramFile;

                                if (robot.CYVIREL.LogicProgramFile == "n/a")
                                {
                                    viewModel.ProgramLogicFile = "";
                                }
                                else
                                {
                                    viewModel.ProgramLogicFile = robot.CYVIREL.LogicProgramFile;
                                }
                                m_originalLogicProgramFile = viewModel.ProgramLogicFile;

                                // Velocity override 0.0 .. 1.0
                                viewModel.VelocityOverride = robot.Override / 100.0;
                                // Stored as a 0..1 fraction; for example a robot override of 75
                                // becomes 0.75 here.
                                m_originalVelocityOverride = viewModel.VelocityOverride;


                                // Read replay mode
                                ReplayMode replayMode = robot.CYVIREL.MotionProgramReplayMode;
                                m_originalReplayMode = replayMode;
                                // Any mode other than Repeat is shown as Single, so the two
                                // buttons are never both checked.
                                rbReplayModeSingle.IsChecked = replayMode != ReplayMode.Repeat;
                                rbReplayModeRepeat.IsChecked = replayMode == ReplayMode.Repeat;


                                // Read Default state
                                RunState defRunState = programDefaultStateTask.Result;
                                // Every run state except NotRunning checks Pause, and the
                                // baseline takes the same mapping as IsProgramConfigChanged and
                                // Apply (Pause is Paused), so the loaded state reads as unchanged.
                                m_originalRunState = defRunState != RunState.NotRunning ? RunState.Paused : RunState.NotRunning;
                                rbDefStatePause.IsChecked = defRunState != RunState.NotRunning;
                                rbDefStateStop.IsChecked = defRunState == RunState.NotRunning;

                                // Set last, so the panel enables only after every field and the
                                // baseline are filled.
                                IsConfigInitialized = true;
                            });
                        }
                        else
                        {
                            // Not connected
                            Dispatcher.Invoke((System.Action)delegate ()
                            {
                                // The fields are cleared, but IsConfigInitialized stays false, so
                                // the panel stays disabled and IsChanged and Apply skip this
                                // section.
                                var viewModel = (ProgramConfigControl_ViewModel)DataContext;

                                viewModel.ProgramFile = "";
                                viewModel.ProgramLogicFile = "";

                                // Velocity override 0.0 .. 1.0
                                viewModel.VelocityOverride = 0.0;

                                // Read replay mode -> Default
                                rbReplayModeSingle.IsChecked = true;
                                rbReplayModeRepeat.IsChecked = false;
                            });
                        }
                    }
                    catch (AggregateException ae)
                    {
                        // Only the first inner exception's message reaches the log; the exception
                        // is not rethrown.
                        string msg = App.LoadString("ProgramConfigCtrl_InitFailed", ae.InnerException.Message);
                        log.Error(msg);
                    }
                    catch (Exception ex)
                    {
                        string msg = App.LoadString("ProgramConfigCtrl_InitFailed", ex.Message);
                        log.Error(msg);
                    }
                }),

                PathGenConfig.InitAsync()
            );
        }

        /// <summary>
        /// True when either this section or the nested path generation section has unsaved edits.
        /// </summary>
        public bool IsChanged()
        {
            return IsProgramConfigChanged() || PathGenConfig.IsChanged();
        }

        private bool IsProgramConfigChanged()
        {
            // Before initialization the baseline fields may be unset, so comparing them would
            // report false changes.
            if (!IsConfigInitialized)
            {
                return false;
            }

            // The radio buttons and DataContext belong to the UI thread, so a call from another
            // thread runs the check synchronously on the dispatcher and returns its result.
            if (!Dispatcher.CheckAccess())
            {
                bool ret = false;
                Dispatcher.Invoke((System.Action)delegate ()
                {
                    ret = IsChanged();
                });

                return ret;
            }
            else
            {
                var viewModel = (ProgramConfigControl_ViewModel)DataContext;

                // Mirrors the mapping used in Apply, so a value saved by Apply compares equal
                // afterwards.
                ReplayMode replayMode = rbReplayModeRepeat.IsChecked == true ? ReplayMode.Repeat : ReplayMode.Single;
                RunState runState = rbDefStatePause.IsChecked == true ? RunState.Paused : RunState.NotRunning;

                // Exact comparison is enough because the baseline is copied from the same
                // properties it is compared with.
                return m_originalRobotProgramFile != viewModel.ProgramFile ||
                       m_originalLogicProgramFile != viewModel.ProgramLogicFile ||
                       m_originalVelocityOverride != viewModel.VelocityOverride ||
                       m_originalReplayMode != replayMode ||
                       m_originalRunState != runState;
            }
        }

        /// <summary>
        /// Writes only the sections that differ from what the controller reports and asks before
        /// each program upload. Override, replay mode and default state are always written. The
        /// override is stored as a percentage: 0.5 in the field sets 50, and an empty field writes
        /// back the robot's current override.
        /// </summary>
        public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
        {
            // An uninitialized section has no loaded values, so only the nested path generation
            // settings are applied.
            if (IsConfigInitialized)
            {
                try
                {
                    RobotMaster robot = KinematicsManager.Instance.Robot;
                    if (robot != null)
                    {
                        string programFile;

                        //-------------------------------------------------------
                        // Robot program file
                        //-------------------------------------------------------
                        programFile = tbProgramFile.Text ?? "";
                        // Compares with the file the controller currently reports, not the
                        // baseline. A controller reporting "n/a" with an empty field therefore
                        // still triggers RemoveProgram.
                        if (robot.CYVIREL.RobotProgramFile != programFile)
                        {
                            // An empty field means no program, so the controller's program is
                            // removed without asking.
                            if (programFile.Length == 0)
                            {
                                robot.CYVIREL.RemoveProgram();
                            }
                            else
                            {
                                // Waits on the Task's Result, so the upload only proceeds once the
                                // user has answered; answering No leaves the controller untouched.
                                MessageDialog.ButtonResult result = MessageDialog.ShowQuestion(
                                    App.LoadString("ProgramConfigCtrl_UploadMotionProg"),
                                    App.LoadString("ProgramConfigCtrl_UploadConfigTitle"),
                                    true, MessageDialog.Buttons.YesNo, false).Result;
                                if (result == MessageDialog.ButtonResult.Yes)
                                {
                                    try
                                    {
                                        robot.UploadProgramWithSubPrograms(programFile, out string uploadedProgram);
                                        // The name returned by the upload is loaded, not the local
                                        // path; a refused name is also shown in a dialog.
                                        robot.CYVIREL.LoadProgram(uploadedProgram, showErrorDialog: true);
                                    }
                                    catch (Exception ex)
                                    {
                                        // An upload failure is logged and shown, but the remaining
                                        // settings below are still written.
                                        log.ErrorFormat("Uploading robot program '{0}' failed: {1}", programFile, ex.Message);
                                        MessageDialog.ShowError(App.LoadString("MainControl_CouldNotUploadProg") + "\r\n\r\n" + ex.Message, App.LoadString("MainControl_ProgramUploadTitle"), true, MessageDialog.Buttons.OK, true);
                                    }
                                }
                            }
                        }

                        //-------------------------------------------------------
                        // Logic program file
                        //-------------------------------------------------------
                        programFile = tbProgramFileLogic.Text ?? "";
                        // Same flow as the motion program, but uses the logic program calls and
                        // loads without an active flag.
                        if (robot.CYVIREL.LogicProgramFile != programFile)
                        {
                            if (programFile.Length == 0)
                            {
                                robot.CYVIREL.RemoveLogicProgram();
                            }
                            else
                            {
                                MessageDialog.ButtonResult result = MessageDialog.ShowQuestion(
                                    App.LoadString("ProgramConfigCtrl_UploadLogicProg"),
                                    App.LoadString("ProgramConfigCtrl_UploadConfigTitle"),
                                    true, MessageDialog.Buttons.YesNo, false).Result;
                                if (result == MessageDialog.ButtonResult.Yes)
                                {
                                    try
                                    {
                                        robot.UploadProgramWithSubPrograms(programFile, out string uploadedProgram);
                                        robot.CYVIREL.LoadLogicProgram(uploadedProgram);
                                    }
                                    catch (Exception ex)
                                    {
                                        log.ErrorFormat("Uploading logic program '{0}' failed: {1}", programFile, ex.Message);
                                        MessageDialog.ShowError(App.LoadString("MainControl_CouldNotUploadProg") + "\r\n\r\n" + ex.Message, App.LoadString("MainControl_ProgramUploadTitle"), true, MessageDialog.Buttons.OK, true);
                                    }
                                }
                            }
                        }

                        //-------------------------------------------------------
                        // Velocity override
                        // tbProgramOverride.Value 0.0 .. 1.0
                        //-------------------------------------------------------
                        robot.Override = 100.0 * (tbProgramOverride.Value ?? (robot.Override / 100.0));

                        //-------------------------------------------------------
                        // Motion program replay mode
                        //-------------------------------------------------------
                        robot.CYVIREL.SetProgramReplayMode(rbReplayModeRepeat.IsChecked == true ? ReplayMode.Repeat : ReplayMode.Single);

                        //-------------------------------------------------------
                        // Set default state after power on
                        //-------------------------------------------------------
                        robot.CYVIREL.SetProgramDefaultState(rbDefStatePause.IsChecked == true ? RunState.Paused : RunState.NotRunning);
                    }
                    else
                    {
                        log.Warn("Configuration: Could not save program configuration, no active robot");
                    }

                    // Finally save data to remember current state of configuration
                    var viewModel = (ProgramConfigControl_ViewModel)DataContext;

                    // The baseline is refreshed even when no robot exists or the user declined an
                    // upload, so IsChanged then reports no change.
                    m_originalRobotProgramFile = viewModel.ProgramFile;
                    m_originalLogicProgramFile = viewModel.ProgramLogicFile;
                    m_originalVelocityOverride = viewModel.VelocityOverride;
                    m_originalReplayMode = rbReplayModeRepeat.IsChecked == true ? ReplayMode.Repeat : ReplayMode.Single;
                    m_originalRunState = rbDefStatePause.IsChecked == true ? RunState.Paused : RunState.NotRunning;
                }
                catch (Exception ex)
                {
                    // A failure anywhere above skips the baseline update, so IsChanged keeps
                    // reporting the unsaved edits.
                    string msg = App.LoadString("ProgramConfigCtrl_ApplyFailed", ex.Message);
                    log.Error(msg);
                    MessageDialog.ShowError(msg, App.LoadString("ProgramConfigCtrl_UploadConfigTitle"), true, MessageDialog.Buttons.OK, true);
                }
            }

            // Runs outside the guard and the try, so the path generation settings are applied
            // whether or not this section was initialized or failed.
            PathGenConfig.Apply(ref requiresRestartCore, ref requiresRestartGUI);
        }

        /// <summary>
        /// Stores the path relative to the programs base directory by removing that directory and
        /// its separator. For example, picking C:\Progs\sub\a.src with base C:\Progs yields
        /// sub\a.src, while a file outside the base keeps its full path.
        /// </summary>
        private void BSelectProgram_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = App.LoadString("ProgramFilesAllFilesFilter");
            dialog.InitialDirectory = PathSingleton.Instance.ProgramsBaseDir;
            dialog.RestoreDirectory = true;
            if (dialog.ShowDialog() == true)
            {
                // Writing the TextBox text updates the bound ProgramFile through the binding, so
                // IsChanged sees the new file at once.
                tbProgramFile.Text = dialog.FileName.Replace(PathSingleton.Instance.ProgramsBaseDir + "\\", "");
            }
        }

        private void BSelectFileLogic_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog();
            dialog.Filter = App.LoadString("ProgramFilesAllFilesFilter");
            dialog.InitialDirectory = PathSingleton.Instance.ProgramsBaseDir;
            dialog.RestoreDirectory = true;
            if (dialog.ShowDialog() == true)
            {
                tbProgramFileLogic.Text = dialog.FileName.Replace(PathSingleton.Instance.ProgramsBaseDir + "\\", "");
            }
        }

    }
}
