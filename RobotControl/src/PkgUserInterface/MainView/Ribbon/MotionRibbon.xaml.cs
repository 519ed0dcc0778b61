/*
 * Keeps a ribbon of robot and motion-program controls in step with the robot state held by the
 * KinematicsManager and ConnectionSingleton singletons, and turns operator clicks into calls on
 * the current robot and its CYVIREL connection. Subscriptions are made on Loaded and removed on
 * Unloaded, and right after subscribing the whole ribbon is refreshed once. Singleton events may
 * arrive on any thread, so each update method first moves itself onto the UI dispatcher. Two
 * ReaderWriterLockSlim instances serve as re-entrancy guards: while an update method is pushing a
 * robot value into the zero-torque toggle or the speed slider, the control's own change handlers
 * see the lock held and do not send that value back to the robot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shapes;
using System.Threading;
using RobotControl.DataTypes;
using static RobotControl.Hardware.LorviRel;
using RobotControl.Kinematic;
using RobotControl.Programs;
using RobotControl.ProgramEditor;
using System.Reflection;
using RobotControl.PkgUserInterface.Message;
using System.IO;
using System.Windows.Threading;
using RobotControl.PkgUserInterface.MainView.Ribbon.Primitives;
using Microsoft.Win32;

namespace RobotControl.PkgUserInterface.MainView.Ribbon
{
    /// <summary>
    /// Interaction logic for MotionRibbon.xaml
    /// </summary>
    public partial class MotionRibbon : UserControl
    {
        #region Ctor

        /// <summary>
        /// Subscriptions are not made here but in OnLoaded, paired with removal in OnUnloaded, so
        /// the long-lived singletons hold no reference to the ribbon while it is unloaded.
        /// </summary>
        public MotionRibbon()
        {
            InitializeComponent();

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }
        #endregion // Ctor

        #region Event Subscriptions

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            ConnectionSingleton.Instance.IsConnectingChanged += OnIsConnectingChanged;
            KinematicsManager.Instance.RobotListChanged += OnRobotListChanged;
            KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;
            KinematicsManager.Instance.CYVIRELIsActiveChanged += OnCYVIRELIsActiveChanged;
            KinematicsManager.Instance.ZeroTorqueChanged += UpdateZeroTorqueButton;
            KinematicsManager.Instance.OverrideChanged += OnVelocityOverrideChanged;
            KinematicsManager.Instance.AxisConfigChanged += OnAxisConfigChanged;
            KinematicsManager.Instance.MotorsEnabledChanged += OnMotorsEnabledChanged;
            KinematicsManager.Instance.ErrorMessageChanged += OnErrorMessageChanged;
            KinematicsManager.Instance.ZeroTorqueChanged += OnZeroTorqueChanged;
            KinematicsManager.Instance.MainRobotProgramChanged += OnMainRobotProgramChanged;
            KinematicsManager.Instance.MotionProgramRunStateChanged += OnMotionProgramRunStateChanged;

            // initialize buttons after subscription
            OnConnectionChanged(KinematicsManager.Instance.Robot?.IsConnected ?? false);
            // The velocity slider needs its own initial sync because OnConnectionChanged does not
            // touch it.
            OnVelocityOverrideChanged();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            ConnectionSingleton.Instance.IsConnectingChanged -= OnIsConnectingChanged;
            KinematicsManager.Instance.RobotListChanged -= OnRobotListChanged;
            KinematicsManager.Instance.ConnectionChanged -= OnConnectionChanged;
            KinematicsManager.Instance.CYVIRELIsActiveChanged -= OnCYVIRELIsActiveChanged;
            KinematicsManager.Instance.ZeroTorqueChanged -= UpdateZeroTorqueButton;
            KinematicsManager.Instance.OverrideChanged -= OnVelocityOverrideChanged;
            KinematicsManager.Instance.AxisConfigChanged -= OnAxisConfigChanged;
            KinematicsManager.Instance.MotorsEnabledChanged -= OnMotorsEnabledChanged;
            KinematicsManager.Instance.ErrorMessageChanged -= OnErrorMessageChanged;
            KinematicsManager.Instance.ZeroTorqueChanged -= OnZeroTorqueChanged;
            KinematicsManager.Instance.MainRobotProgramChanged -= OnMainRobotProgramChanged;
            KinematicsManager.Instance.MotionProgramRunStateChanged -= OnMotionProgramRunStateChanged;
        }

        /// <summary>
        /// A different robot may now be current, so the whole ribbon is rebuilt from that robot's
        /// connection state; with no robot it is treated as disconnected.
        /// </summary>
        private void OnRobotListChanged()
        {
            OnConnectionChanged(KinematicsManager.Instance.Robot?.IsConnected ?? false);
        }

        private void OnIsConnectingChanged(bool isConnecting)
        {
            var d = Dispatcher;

            if (!d.CheckAccess())
            {
                // Invoke blocks the raising thread until the buttons are updated.
                d.Invoke(() => OnIsConnectingChanged(isConnecting));
                return;
            }

            // Connect is enabled only when no connection attempt is running and the connection
            // singleton reports that a reconnect is possible.
            ButtonConnect.IsEnabled = !isConnecting && ConnectionSingleton.Instance.IsReconnectAvailable();
            ButtonDisconnect.IsEnabled = !isConnecting;
        }
        /// <summary>
        /// Shows either Connect or Disconnect in the same place and then refreshes every other
        /// group of controls.
        /// </summary>
        private void OnConnectionChanged(bool isConnected)
        {
            var d = Dispatcher;
            if (!d.CheckAccess())
            {
                d.BeginInvoke(new Action<bool>(OnConnectionChanged), isConnected);
                return;
            }
            var isNotLocal = false;
            var robot = KinematicsManager.Instance.Robot;
            if (robot != null)
            {
                // A simulation on localhost counts as local, so Connect stays visible. For
                // example, connected to a local simulation gives isNotLocal false (Connect shown),
                // while connected to a remote robot gives true (Disconnect shown). With no robot,
                // Connect is always shown.
                bool isSimulationOnLocalhost = robot.IsSimulation &&
                                               robot.CYVIREL.IsLocalHost;
                isNotLocal = isConnected && !isSimulationOnLocalhost;
            }
            ButtonConnect.Visibility = !isNotLocal ? Visibility.Visible : Visibility.Collapsed;
            ButtonDisconnect.Visibility = isNotLocal ? Visibility.Visible : Visibility.Collapsed;
            UpdateButtonEnabledStates();
            UpdateEnableMotorsButton();
            UpdateZeroTorqueButton();
            UpdateProgramButtons();
        }

        private void OnCYVIRELIsActiveChanged(bool value)
        {
            var d = Dispatcher;
            if (!d.CheckAccess())
            {
                // BeginInvoke queues the refresh and returns at once, without waiting for the UI
                // thread.
                d.BeginInvoke(() => OnCYVIRELIsActiveChanged(value));
                return;
            }

            UpdateButtonEnabledStates();
        }

        private void OnZeroTorqueChanged()
        {
            UpdateZeroTorqueButton();
        }

        private void OnMainRobotProgramChanged()
        {
            UpdateProgramButtons();
            UpdateButtonEnabledStates();
        }

        private void OnMotionProgramRunStateChanged()
        {
            UpdateButtonEnabledStates();
        }

        /// <summary>
        /// Update the enabled state of most buttons.
        /// </summary>
        private void UpdateButtonEnabledStates()
        {
            var d = Dispatcher;
            if (!d.CheckAccess())
            {
                d.BeginInvoke(UpdateButtonEnabledStates);
                return;
            }
            
            var robot = KinematicsManager.Instance.Robot;
            bool isConnected = robot?.IsConnected ?? false;
            bool isCYVIRELActive = robot?.CYVIREL.IsConnectionActive ?? false;

            // Simulation mode is read from the connection singleton, not the robot, and it
            // disables Referencing and zero torque.
            var isSimulation = ConnectionSingleton.Instance.IsSimulation;

            ButtonResetErrors.IsEnabled = isConnected;

            ButtonEnable.IsEnabled = isConnected && isCYVIRELActive;
            ButtonDisable.IsEnabled = isConnected && isCYVIRELActive;
            ButtonTakeControl.Visibility = (isConnected && !isCYVIRELActive) ? Visibility.Visible : Visibility.Collapsed;
            ButtonReference.IsEnabled = isConnected && isCYVIRELActive && !isSimulation;
            ButtonZeroTorque.IsEnabled = ((isConnected && isCYVIRELActive) && !isSimulation);
            SliderVelocityOverride.IsEnabled = isConnected && isCYVIRELActive;

            // Motion program
            UpdateProgramButtons();
        }

        /// <summary>
        /// Update the enabled state of the Enable/Disable buttons.
        /// </summary>
        private void UpdateEnableMotorsButton()
        {
            var d = Dispatcher;
            if (!d.CheckAccess())
            {
                d.BeginInvoke(UpdateEnableMotorsButton);
                return;
            }

            bool motorsEnabled = KinematicsManager.Instance.Robot?.IsMotorsEnabled ?? false;
            ButtonEnable.Visibility = !motorsEnabled ? Visibility.Visible : Visibility.Collapsed;
            ButtonDisable.Visibility = motorsEnabled ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Update visibility and check state of zero torque button.
        /// </summary>
        private void UpdateZeroTorqueButton()
        {
            var d = Dispatcher;
            if (!d.CheckAccess())
            {
                d.Invoke(UpdateZeroTorqueButton);
                return;
            }

            if (m_zeroTorqueLock.IsWriteLockHeld)
            {
                // A toggle handler on this thread holds the lock; it runs this update when it exits.
                m_zeroTorqueUpdatePending = true;
                return;
            }

            m_zeroTorqueLock.EnterWriteLock();
            try
            {
                var robot = KinematicsManager.Instance.Robot;

                ButtonZeroTorque.Visibility = robot?.CYVIREL.IsZeroTorqueAllowed == true ? Visibility.Visible : Visibility.Collapsed;
                ButtonZeroTorque.IsChecked = robot?.CYVIREL.IsZeroTorqueEnabled ?? false;
            }
            finally
            {
                m_zeroTorqueLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Update the bound text and ticks to reflect the latest velocity override setting.
        /// </summary>
        private void OnVelocityOverrideChanged()
        {
            // invoke since RibbonSlider is a DispatcherObject
            var d = Dispatcher;
            if (!d.CheckAccess())
            {
                d.Invoke(OnVelocityOverrideChanged);
                return;
            }
            // Acquire the lock to prevent looping the slider value changed callback
            m_velocityOverrideLock.EnterWriteLock();
            
            try
            {
                // The robot reports the override in percent while the slider uses a fraction, e.g.
                // 75 becomes 0.75; with no robot the nullable result falls back to 0.0. Holding
                // the lock makes the ValueChanged handler ignore this programmatic change.
                SliderVelocityOverride.SetValue(KinematicsManager.Instance.Robot?.CYVIREL.VelocityOverride / 100d ?? 0.0);
            }
            finally
            {
                m_velocityOverrideLock.ExitWriteLock();
            }
        }

        private void OnAxisConfigChanged()
        {
            UpdateEnableMotorsButton();
        }

        private void OnMotorsEnabledChanged()
        {
            UpdateEnableMotorsButton();
            UpdateProgramButtons();
        }

        private void OnErrorMessageChanged()
        {
            UpdateEnableMotorsButton();
        }

        /// <summary>
        /// Start needs a loaded program file (non-empty path), enabled motors and a run state other
        /// than Running. Pause needs Running, and Stop needs any state but Idle, so a paused
        /// program can still be stopped. Editing and managing programs need only a connection.
        /// Start and Pause share one slot. With no robot the run-state comparison yields null !=
        /// Running, which is true, so Start is shown (but disabled). The replay-mode menu is
        /// enabled only when the robot reports no platform; a null robot gives false.
        /// </summary>
        private void UpdateProgramButtons()
        {
            var d = Dispatcher;
            if (!d.CheckAccess())
            {
                d.Invoke(UpdateProgramButtons);
                return;
            }
            
            var robot = KinematicsManager.Instance.Robot;
            bool isConnected = robot?.IsConnected ?? false;
            bool isMotorsEnabled = robot?.IsMotorsEnabled ?? false;
            bool isCYVIRELActive = robot?.CYVIREL.IsConnectionActive ?? false;
            bool programLoded = !string.IsNullOrEmpty(robot?.CYVIREL.RobotProgramFile);

            ButtonStartProgram.IsEnabled = isConnected && isCYVIRELActive && robot?.CYVIREL.MotionProgramRunState != RunState.Running && isMotorsEnabled && programLoded;
            ButtonPauseProgram.IsEnabled = isConnected && isCYVIRELActive && robot?.CYVIREL.MotionProgramRunState == RunState.Running;
            ButtonStopProgram.IsEnabled = isConnected && isCYVIRELActive && robot?.CYVIREL.MotionProgramRunState != RunState.Idle;
            MenuReplayMode.IsEnabled = isConnected && isCYVIRELActive && robot?.HasPlatform == false;
            ButtonLoadProgram.IsEnabled = isConnected && isCYVIRELActive;
            ButtonUnloadProgram.IsEnabled = isConnected && isCYVIRELActive && programLoded;
            ButtonEditProgram.IsEnabled = isConnected;
            ButtonManagePrograms.IsEnabled = isConnected;

            ButtonStartProgram.Visibility = (robot?.CYVIREL.MotionProgramRunState != RunState.Running) ? Visibility.Visible : Visibility.Collapsed;
            ButtonPauseProgram.Visibility = ButtonStartProgram.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;
        }

        #endregion // Event Subscriptions

        #region Event Handling

        /// <summary>
        /// Sends the off command only for changes the operator made; changes made while a
        /// zero-torque lock is held, whether by this thread or another, are dropped without a
        /// command.
        /// </summary>
        private void ButtonZeroTorque_Unchecked(object sender, RoutedEventArgs e)
        {
            if (m_zeroTorqueLock.IsWriteLockHeld || !m_zeroTorqueLock.TryEnterWriteLock(TimeSpan.Zero))
            {
                return;
            }

            try
            {
                var robot = KinematicsManager.Instance.Robot;

                if (robot == null)
                {
                    return;
                }

                robot.CYVIREL.SendZeroTorqueMode(false);
            }
            finally
            {
                m_zeroTorqueLock.ExitWriteLock();
                RunPendingZeroTorqueUpdate();
            }
        }

        /// <summary>
        /// Converts the slider fraction back to percent, e.g. 0.5 becomes SetOverride(50).
        /// TryEnterWriteLock with a zero timeout drops the change at once when another thread holds
        /// the lock, and IsWriteLockHeld covers the programmatic set done by
        /// OnVelocityOverrideChanged on this thread.
        /// </summary>
        private void SliderVelocityOverride_ValueChanged(double value)
        {
            // Don't allow a feedback loop
            if (m_velocityOverrideLock.IsWriteLockHeld || !m_velocityOverrideLock.TryEnterWriteLock(TimeSpan.Zero))
            {
                return;
            }

            try
            {
                var robot = KinematicsManager.Instance.Robot;

                if (robot == null)
                {
                    return;
                }

                robot.CYVIREL.SetOverride(100.0 * value);
            }
            finally
            {
                m_velocityOverrideLock.ExitWriteLock();
            }
        }

        private async void ButtonConnect_Click(object sender, RoutedEventArgs e)
        {
            ShowConnectionFailure(await ConnectionSingleton.Instance.ReconnectAsync());
        }

        /// <summary>
        /// The Disconnect action is carried out by switching the connection over to the simulation,
        /// using the timer precision from the startup configuration.
        /// </summary>
        private async void ButtonDisconnect_Click(object sender, RoutedEventArgs e)
        {
            ShowConnectionFailure(await ConnectionSingleton.Instance.ConnectSimulationAsync(timerPrecision: Blackboard.Instance.StartUpConfiguration.TimerPrecision));
        }

        private static void ShowConnectionFailure(bool connected)
        {
            if (!connected)
            {
                MessageDialog.ShowError(App.LoadString("ConnMan_ConnErr_AttemptFailed"), App.LoadString("ConnMan_DialogTitle"));
            }
        }

        /// <summary>
        /// If the CYVIREL connection is not active, control is requested first and the UI thread then
        /// sleeps 500 ms to let that take effect. Any program is paused and the mission stopped
        /// before the error reset. A failed reset is only logged, not shown to the operator.
        /// </summary>
        private void ButtonResetErrors_Click(object sender, RoutedEventArgs e)
        {
            var robot = KinematicsManager.Instance.Robot;

            if (robot == null || !robot.IsConnected)
            {
                return;
            }

            if (!robot.CYVIREL.IsConnectionActive)
            {
                robot.CYVIREL.SendSetActive(true);
                Thread.Sleep(500);
            }

            robot.CYVIREL.PauseProgram();
            robot.CYVIREL.StopMission();

            try
            {
                robot.ResetError();
            }
            catch (Exception ex)
            {
                log.Error(App.LoadString("ResetErrorLog", ex.Message));
            }
        }

        /// <summary>
        /// Does nothing when the motors are already enabled. Enabling is refused with an error
        /// dialog while zero-torque mode is on; failures of EnableMotor are logged only.
        /// </summary>
        private void ButtonEnable_Click(object sender, RoutedEventArgs e)
        {
            var robot = KinematicsManager.Instance.Robot;

            if (robot == null || !robot.IsConnected)
            {
                return;
            }

            if (!robot.IsMotorsEnabled)
            {
                if (!robot.CYVIREL.IsZeroTorqueEnabled)
                {
                    try
                    {
                        robot.EnableMotor();
                    }
                    catch (Exception ex)
                    {
                        log.Error(App.LoadString("EnableErrorLog", ex.Message));
                    }
                }
                else
                {
                    MessageDialog.ShowError(App.LoadString("EnableFailedMsgZeroTorque"));
                }
            }
        }

        /// <summary>
        /// Switches the motors off when they are on. Failures are logged only.
        /// </summary>
        private void ButtonDisable_Click(object sender, RoutedEventArgs e)
        {
            var robot = KinematicsManager.Instance.Robot;

            if (robot == null || !robot.IsConnected)
            {
                return;
            }

            if (robot.IsMotorsEnabled)
            {
                try
                {
                    robot.DisableMotor();
                }
                catch (Exception ex)
                {
                    log.Error(App.LoadString("DisableErrorLog", ex.Message));
                }
            }
        }

        private void ButtonReference_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Instance.MainCtrl.ShowBackstage(Backstage.View.Referencing);
        }

        /// <summary>
        /// The write lock makes this run only for operator clicks and lets it uncheck the toggle
        /// without re-entering through the Unchecked handler. With no robot nothing is sent and the
        /// toggle stays checked.
        /// </summary>
        private void ButtonZeroTorque_Checked(object sender, RoutedEventArgs e)
        {
            if (m_zeroTorqueLock.IsWriteLockHeld || !m_zeroTorqueLock.TryEnterWriteLock(TimeSpan.Zero))
            {
                return;
            }

            try
            {
                var robot = KinematicsManager.Instance.Robot;

                if (robot != null)
                {
                    List<bool> affectedAxes = robot.CYVIREL.ZeroTorqueAllowedAxes;

                    List<int> lstAffectedAxis = new List<int>();
                    string sAffectedAxes = "";
                    // Builds a 1-based label list of the axes the CYVIREL allows to go torque-free,
                    // e.g. [true, false, true] gives "A1, A3". Any() on the string is false while
                    // it is empty, so only the first label has no leading comma.
                    for (int i = 0; i < affectedAxes.Count; i++)
                    {
                        if (affectedAxes[i])
                        {
                            lstAffectedAxis.Add(i);
                            if (sAffectedAxes.Any() == false)
                            {
                                sAffectedAxes += string.Format("A{0}", i + 1);
                            }
                            else
                            {
                                sAffectedAxes += string.Format(", A{0}", i + 1);
                            }
                        }
                    }
                    // If no axis is allowed, the empty string is passed to the warning as it is,
                    // with no axes wording around it.
                    if (!string.IsNullOrEmpty(sAffectedAxes))
                    {
                        sAffectedAxes = App.LoadString("MainControl_AffectedAxes", sAffectedAxes);
                    }
                    // Zero torque is switched on only if the operator confirms the warning with
                    // OK, and the toggle then stays checked.
                    if (MessageDialog.ShowWarning(App.LoadString("MainControl_ZeroTorqueJointWarning", sAffectedAxes), isModal: true, buttons: MessageDialog.Buttons.OKCancel).Result == MessageDialog.ButtonResult.OK)
                    {
                        robot.CYVIREL.SendZeroTorqueMode(true);
                        return;
                    }

                    // On cancel or close the off command is sent, and the toggle is unchecked here
                    // because the lock held now makes the Unchecked handler return without acting.
                    robot.CYVIREL.SendZeroTorqueMode(false);

                    ButtonZeroTorque.IsChecked = false;
                }
            }
            finally
            {
                m_zeroTorqueLock.ExitWriteLock();
                RunPendingZeroTorqueUpdate();
            }
        }

        private void RunPendingZeroTorqueUpdate()
        {
            if (m_zeroTorqueUpdatePending)
            {
                m_zeroTorqueUpdatePending = false;
                UpdateZeroTorqueButton();
            }
        }

        private void ButtonStartProgram_Click(object sender, RoutedEventArgs e)
        {
            KinematicsManager.Instance.Robot?.CYVIREL?.StartProgram();
        }

        private void ButtonEditProgram_Click(object sender, RoutedEventArgs e)
        {
            ProgramEditorSingleton.Instance.ShowProgramEditor();
        }

        /// <summary>
        /// The running program is stopped before the file dialog opens, so it stays stopped even
        /// when the dialog is cancelled.
        /// </summary>
        private void ButtonLoadProgram_Click(object sender, RoutedEventArgs e)
        {
            var robot = KinematicsManager.Instance.Robot;
            if (robot == null)
                return;

            robot.CYVIREL?.StopProgram();

            OpenFileDialog openFileDlg = new OpenFileDialog()
            {
                Filter = App.LoadString("ProgramFilesFilter"),
                InitialDirectory = ProgramEditorSingleton.Instance.ProgramEditor.LastProgramFileDirectory,
                RestoreDirectory = true
            };

            bool? bFileChosen = openFileDlg.ShowDialog();
            if (bFileChosen == true)
            {
                string filePath = openFileDlg.FileName;
                // The chosen folder is stored so the next dialog opens there.
                ProgramEditorSingleton.Instance.ProgramEditor.LastProgramFileDirectory = System.IO.Path.GetDirectoryName(openFileDlg.FileName);
                try
                {
                    // The main file and its sub-programs are uploaded first; the path handed back
                    // by the upload, not the local file, is what the CYVIREL is told to load.
                    robot.UploadProgramWithSubPrograms(filePath, out var subFilePath);
                    robot.CYVIREL?.LoadProgram(subFilePath, true);
                }
                catch (Exception ex)
                {
                    // Upload or load failures are logged and also shown to the operator together
                    // with the exception text.
                    log.ErrorFormat("Failed to load robot program '{0}': {1}", filePath, ex.Message);
                    MessageDialog.ShowError(App.LoadString("MainControl_CouldNotUploadProg") + "\r\n\r\n" + ex.Message, App.LoadString("MainControl_ProgramUploadTitle"), isModal: true);
                }
            }
        }

        /// <summary>
        /// Removes the loaded program only after a Yes answer; with no robot or CYVIREL the call is
        /// skipped.
        /// </summary>
        private void ButtonUnloadProgram_Click(object sender, RoutedEventArgs e)
        {
            MessageDialog dialog = MessageDialog.ShowQuestion(App.LoadString("MainControl_ClearButtonConfirm"), App.LoadString("MainControl_ClearButtonConfirmTitle"), isModal: true, MessageDialog.Buttons.YesNo);
            if (dialog.Result == MessageDialog.ButtonResult.Yes)
            {
                var robot = KinematicsManager.Instance.Robot;
                robot?.CYVIREL?.RemoveProgram();
            }
        }

        private void ButtonPauseProgram_Click(object sender, RoutedEventArgs e)
        {
            KinematicsManager.Instance.Robot?.CYVIREL?.PauseProgram();
        }

        private void ButtonStopProgram_Click(object sender, RoutedEventArgs e)
        {
            KinematicsManager.Instance.Robot?.CYVIREL?.StopProgram();
        }

        /// <summary>
        /// The program manager opens modally, owned by the main window. An exception while creating
        /// or showing it is logged as a warning and shown, not rethrown.
        /// </summary>
        private void ButtonManagePrograms_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                new RemoteProgramsWindow() { Owner = MainWindow.Instance }.ShowDialog();
            }
            catch (System.Exception ex)
            {
                log.Warn(ex.Message);
                MessageDialog.ShowError(ex.Message, App.LoadString("RemoteProgramsMessageBoxTitle"), isModal: true);
            }
        }

        /// <summary>
        /// Requests control of the robot's CYVIREL connection. The button is visible only while
        /// connected without active control. This call uses no null check on CYVIREL.
        /// </summary>
        private void ButtonTakeControl_Click(object sender, RoutedEventArgs e)
        {
            KinematicsManager.Instance.Robot?.CYVIREL.SendSetActive(true);
        }

        #endregion // Event Handling

        /// <summary>
        /// One logger shared by all instances, named after this class.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Re-entrancy guard between UpdateZeroTorqueButton and the Checked/Unchecked handlers. It
        /// is used only through write locks, which do not recurse: a second EnterWriteLock on the
        /// same thread would throw, which is why the handlers test IsWriteLockHeld first.
        /// </summary>
        private readonly ReaderWriterLockSlim m_zeroTorqueLock = new ReaderWriterLockSlim();
        private bool m_zeroTorqueUpdatePending;
        /// <summary>
        /// Guard between OnVelocityOverrideChanged and the slider's ValueChanged handler, used the
        /// same way as the zero-torque lock.
        /// </summary>
        private readonly ReaderWriterLockSlim m_velocityOverrideLock = new ReaderWriterLockSlim();
    }
}
