/*
 * Polls the selected robot for its referencing state and configuration, and shows them together
 * with per-axis states and the hardware status. Polling follows visibility. Showing the page
 * refreshes once and starts a one-second periodic timer; hiding it stops the timer and drops the
 * cached configuration. Each refresh fetches the state, fetches the configuration only while none
 * is cached, then passes both to UpdateState and the state to the axis controls through
 * RefStateChanged. KinematicsManager events and the refresh call UpdateButtons, and both update
 * paths switch to the UI thread through the dispatcher before they touch controls.
 */
using log4net;
using Multimedia;
using static RobotControl.Hardware.LorviRel;
using RobotControl.Kinematic;
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for ReferencingControl.xaml
    /// </summary>
    public partial class ReferencingControl
        : UserControl
    {
        /// <summary>
        /// One logger shared by all instances, named after the declaring type through reflection.
        /// It records failed robot requests and started, declined or refused referencing program
        /// runs.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #region States

        /// <summary>
        /// Set while a running referencing program is seen on a visible page. When a later update
        /// finds the program stopped while this is still true, the completion info box is shown
        /// once and the flag is cleared. Any update without a connected robot clears it too.
        /// </summary>
        private bool m_isRefProgramStartedByRefControl = false;

        /// <summary>
        /// Configuration cached from the robot and fetched again only while null. It is reset to
        /// null when the page is hidden or the connection changes, so the next Refresh reads it
        /// from the robot again.
        /// </summary>
        private ReferencingConfiguration m_ReferencingConfig;

        /// <summary>
        /// Incremented whenever the cached configuration is reset, so a configuration requested
        /// before the reset is not stored afterwards.
        /// </summary>
        private int m_ReferencingConfigGeneration;

        #endregion // States

        #region Construction and Initialization

        /// <summary>
        /// Constructor of class ReferencingControl.
        /// </summary>
        public ReferencingControl()
        {
            // InitializeComponent must come first, because it creates the axis controls, buttons
            // and text blocks used below and in every handler. The nine axis controls, A1 to A6
            // and E1 to E3, then subscribe their UpdateState to RefStateChanged, so one raise in
            // Refresh hands the same state object to all of them.
            InitializeComponent();

            // Connect the referencing state changed event with the axis controls
            RefStateChanged += new UpdateRefStateInvoker(RefCtrlA1.UpdateState);
            RefStateChanged += new UpdateRefStateInvoker(RefCtrlA2.UpdateState);
            RefStateChanged += new UpdateRefStateInvoker(RefCtrlA3.UpdateState);
            RefStateChanged += new UpdateRefStateInvoker(RefCtrlA4.UpdateState);
            RefStateChanged += new UpdateRefStateInvoker(RefCtrlA5.UpdateState);
            RefStateChanged += new UpdateRefStateInvoker(RefCtrlA6.UpdateState);
            RefStateChanged += new UpdateRefStateInvoker(RefCtrlE1.UpdateState);
            RefStateChanged += new UpdateRefStateInvoker(RefCtrlE2.UpdateState);
            RefStateChanged += new UpdateRefStateInvoker(RefCtrlE3.UpdateState);

            // Timer to update referencing state
            RefreshTimer = new Timer();
            // In periodic mode the timer fires every Period milliseconds, here once per second
            // with 50 ms resolution, until it is stopped. In this class it is started and stopped
            // only by the visibility handler.
            RefreshTimer.Mode = TimerMode.Periodic;
            RefreshTimer.Period = 1000;
            RefreshTimer.Resolution = 50;
            // The tick only calls Refresh. UpdateState and UpdateButtons check
            // Dispatcher.CheckAccess, so a tick that arrives off the UI thread still reaches the
            // controls through the dispatcher.
            RefreshTimer.Tick += new EventHandler(RefreshTimer_Tick);
            // Polling is tied to visibility, so the timer requests nothing from the robot while
            // the page is hidden.
            IsVisibleChanged += new DependencyPropertyChangedEventHandler(ReferencingControl_IsVisibleChanged); 

            // connect kinematic manager events
            KinematicsManager.Instance.RobotListChanged += new RobotControl.DataTypes.ChangedHandler(OnRobotListChanged);
            // These events come from the KinematicsManager singleton and can fire whichever page
            // is shown. All four handlers end in UpdateButtons, which dispatches to the UI thread
            // when needed.
            KinematicsManager.Instance.ConnectionChanged += new ConnectionChangeHandler(OnConnectionChanged);
            KinematicsManager.Instance.MotionEnabledChanged += new RobotChangedHandler(OnMotionEnabledChanged);
            KinematicsManager.Instance.ErrorMessageChanged += new RobotChangedHandler(OnErrorMessageChanged);
        }

        #endregion // Construction and Initialization

        /// <summary>
        /// Runs on every change of IsVisible. The visible branch refreshes and updates the buttons
        /// at once, so the page does not wait a full timer period for its first data.
        /// </summary>
        private void ReferencingControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only read referencing status when page is visible
            if (IsVisible)
            {
                // Update state at least once
                Refresh();
                UpdateButtons();
                // Started after the immediate refresh, so the next timed refresh comes about one
                // second later.
                RefreshTimer.Start();
            }
            else
            {
                RefreshTimer.Stop();
                // Dropping the cache makes the next showing read the configuration from the robot
                // again instead of reusing the old one.
                System.Threading.Interlocked.Increment(ref m_ReferencingConfigGeneration);
                m_ReferencingConfig = null;
            }
        }

        #region Robot Changed Events

        /// <summary>
        /// Listener method for the robot list changed event.
        /// </summary>
        private void OnRobotListChanged()
        {
            // Update button state
            UpdateButtons();
        }

        /// <summary>
        /// Listener method for the motion enabled changed event.
        /// </summary>
        private void OnMotionEnabledChanged()
        {
            // Update button state
            UpdateButtons();
        }

        /// <summary>
        /// Listener method for the connection changed event.
        /// </summary>
        private void OnConnectionChanged(bool isConnected)
        {
            // Close the file menu
            MainWindow.Instance.MainCtrl.SetBackstageOpen(false, -1);

            // Update button state
            UpdateButtons();

            // Clear referencing state
            UpdateState(new ReferencingState(), new ReferencingConfiguration());
            // The cache is cleared after the empty display update, so the Refresh below fetches
            // the configuration of the newly connected robot. Without a connected robot, the
            // display keeps the empty state until a later refresh.
            System.Threading.Interlocked.Increment(ref m_ReferencingConfigGeneration);
            m_ReferencingConfig = null;

            // Update referencing state immediatly after connection change
            if (KinematicsManager.Instance.Robot?.IsConnected == true)
                Refresh();
        }

        /// <summary>
        /// Listener method for the error message changed event.
        /// </summary>
        private void OnErrorMessageChanged()
        {
            // Update button state
            UpdateButtons();
        }

        #endregion // Robot Changed Events

        #region Referencing State Refresh

        /// <summary>
        /// Delegate to update referencing state.
        /// </summary>
        /// <param name="refState">Current referencing state</param>
        private delegate void UpdateRefStateInvoker(ReferencingState refState);

        /// <summary>
        /// Delegate to update referencing state and configuration.
        /// </summary>
        /// <param name="refState">Current referencing state</param>
        /// <param name="refConfig">Current referencing configuration</param>
        private delegate void UpdateRefStateConfigInvoker(ReferencingState refState, ReferencingConfiguration refConfig);

        /// <summary>
        /// Event to update the referencing state asynchronously (for timer).
        /// </summary>
        private event UpdateRefStateInvoker RefStateChanged;

        /// <summary>
        /// Multimedia time to update referencing status.
        /// </summary>
        private readonly Timer RefreshTimer;

        /// <summary>
        /// Event handler for the refresh timer.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            // Refresh is async void, so the tick handler returns at its first await and the timer
            // does not wait for the robot's reply.
            Refresh();
        }

        /// <summary>
        /// Update the current state of referencing and configuration.
        /// </summary>
        private async void Refresh()
        {
            // Each request waits up to two seconds, and the method always ends with a display
            // update, even when no robot is connected or a request fails. A failed state request
            // is logged and replaced by an empty ReferencingState. A failed configuration request
            // is logged, leaves the cache null and is tried again on the next refresh.
            ReferencingState refState = null;

            // The robot is read once into a local, so the null check, the connection check and
            // both requests use the same instance even if the selection changes during an await.
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot?.IsConnected == true)
            {
                try
                {
                    refState = await robot.CYVIREL.GetReferencingInfoAsync(TimeSpan.FromSeconds(2));
                }
                catch (Exception ex)
                {
                    log.Error("Could not get referencing state: " + ex.Message);
                }

                // The state is requested every tick. The configuration is requested only while the
                // cache is null, which means once per showing or connection change as long as the
                // fetch succeeds.
                if (m_ReferencingConfig == null)
                {
                    try
                    {
                        int generation = m_ReferencingConfigGeneration;
                        ReferencingConfiguration config = await robot.CYVIREL.GetReferencingConfigAsync(TimeSpan.FromSeconds(2));
                        if (generation == m_ReferencingConfigGeneration && m_ReferencingConfig == null)
                            m_ReferencingConfig = config;
                        // The buttons are evaluated again as soon as the configuration arrives.
                        UpdateButtons();
                    }
                    catch (Exception ex)
                    {
                        log.Error("Could not get referencing configuration: " + ex.Message);
                    }
                }
            }

            // These fallbacks guarantee that InvokeUpdateState never gets null and that the axis
            // controls still get an update. For example, with the robot disconnected both objects
            // are empty ones.
            if (refState == null)
                refState = new ReferencingState();
            // The empty fallback goes only into this local and never into the cache, so a later
            // refresh still tries to fetch the real configuration.
            ReferencingConfiguration refConfig = m_ReferencingConfig;
            if (refConfig == null)
                refConfig = new ReferencingConfiguration();

            // Call the async update methods (if any)
            UpdateState(refState, refConfig);
            // Raised directly rather than through the dispatcher, after UpdateState has queued or
            // applied its update. The null-conditional skips the raise when nothing is subscribed.
            RefStateChanged?.Invoke(refState);
        }

        /// <summary>
        /// Method runs on UI thread.
        /// </summary>
        /// <param name="refState">Current referencing state</param>
        private void InvokeUpdateState(ReferencingState refState, ReferencingConfiguration refConfig)
        {
            // Determine state of referencing program (if any)
            bool isRefProgramRunning = false;
            // Runs on the UI thread, which UpdateState ensures. There are three display cases: no
            // robot selected, robot disconnected, or connected, where the overall text and colour
            // come from refState.AllAxes. The program name, the run-after flag and the running
            // flag keep the defaults null, false and false unless connected. In the other two
            // cases the lower text blocks therefore show not available, no and not running.
            string refProgram = null;
            bool isRefProgramAfterRefAll = false;

            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null)
            {
                if (robot.IsConnected)
                {
                    isRefProgramRunning = refState.IsReferencingProgramRunning;

                    // Set the state of the referencing control
                    if (refState.AllAxes == ReferencingState.State.Referenced)
                    {
                        State.Text = App.LoadString("ReferencingFullyReferenced");
                        // SetResourceReference links the brush to a resource key rather than a
                        // fixed brush, so the colour follows that resource if it changes.
                        State.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                    }
                    else if (refState.AllAxes == ReferencingState.State.Referencing)
                    {
                        State.Text = App.LoadString("ReferencingReferencing");
                        State.SetResourceReference(TextBlock.ForegroundProperty, "Fluent.Ribbon.Brushes.HighlightBrush");
                    }
                    else
                    {
                        State.Text = App.LoadString("ReferencingUnreferenced");
                        // Any AllAxes value other than Referenced or Referencing lands here and
                        // shows unreferenced in red. Assigning Foreground directly replaces a
                        // resource reference set by another branch.
                        State.Foreground = Brushes.Red;
                    }

                    // Check for referencing program
                    refProgram = refConfig.ReferencingProgram;
                    // The two values come from different sources: the program name from the
                    // configuration and the run-after flag from the live state.
                    isRefProgramAfterRefAll = refState.IsReferencingProgramRunAfterRefAll;

                    if (isRefProgramRunning)
                    {
                        // While the program runs, the flag follows visibility. Trace: tick 1,
                        // visible and running, sets it true. Tick 2, not running, finds it true,
                        // clears it and shows the completion box. Tick 3 finds it false and shows
                        // nothing.
                        m_isRefProgramStartedByRefControl = IsVisible;
                    }
                    else if (!isRefProgramRunning && m_isRefProgramStartedByRefControl)
                    {
                        // If the referencing program was started by this control and the page is still visible
                        // then the referencing program has now finished
                        m_isRefProgramStartedByRefControl = false;
                        ShowWarningRefProgramDone();
                    }
                }
                else
                {
                    State.Text = App.LoadString("ReferencingDisconnected");
                    State.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush4");
                    // Losing the connection forgets a program that was running, so no completion
                    // box appears after reconnecting.
                    m_isRefProgramStartedByRefControl = false;
                }
            }
            else
            {
                State.Text = App.LoadString("ReferencingNotAvailable");
                State.SetResourceReference(TextBlock.ForegroundProperty, "GrayBrush4");
                m_isRefProgramStartedByRefControl = false;
            }

            // Reference program name
            if (string.IsNullOrEmpty(refProgram))
            {
                // A null or empty program name shows the not-available text instead of a blank
                // field.
                tbRefProgram.Text = App.LoadString("ReferencingNotAvailable");
            }
            else
            {
                tbRefProgram.Text = refProgram;
            }
            // Each pair of text blocks is toggled together, so exactly one of no and yes, and one
            // of not running and running, is visible.
            tbRefProgramAfterRefAllNo.Visibility = isRefProgramAfterRefAll ? Visibility.Collapsed : Visibility.Visible;
            tbRefProgramAfterRefAllYes.Visibility = isRefProgramAfterRefAll ? Visibility.Visible : Visibility.Collapsed;
            tbRefProgramAfterRefNotRunning.Visibility = isRefProgramRunning ? Visibility.Collapsed : Visibility.Visible;
            tbRefProgramAfterRefRunning.Visibility = isRefProgramRunning ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Thread safe implementation to update referencing control.
        /// </summary>
        /// <param name="refState">Current referencing state</param>
        private void UpdateState(ReferencingState refState, ReferencingConfiguration refConfig)
        {
            // check if we are on the UI thread
            if (!this.Dispatcher.CheckAccess())
            {
                // use the UI thread to update the controls
                this.Dispatcher.BeginInvoke(new UpdateRefStateConfigInvoker(InvokeUpdateState), refState, refConfig);
                // BeginInvoke queues the call and returns without waiting. The update runs later
                // on the UI thread with the same objects, and updates queued by successive ticks
                // run in the order they were queued.
                return;
            }

            // can safely update the data on the UI thread
            InvokeUpdateState(refState, refConfig);
        }

        #endregion // Referencing State Refresh

        #region Buttons

        /// <summary>
        /// Updates the state of the buttons and the hardware status.
        /// </summary>
        private void InvokeUpdateButtons()
        {
            // determine if connected to a robot
            bool isTcpIpManual = false;
            // Three cases set the buttons. With no robot, all are disabled and the method returns
            // early. When connected, Enable, Reset and Stop are enabled, and Reference and
            // run-program are enabled only with the motors on. When disconnected, all are
            // disabled. For a selected robot, the LED, the status message and the lag note are
            // then refreshed only when the translated error text differs from the text shown.
            bool isSimulation = false;

            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot == null)
            {
                // disable all buttons
                ResetButton.IsEnabled = false;
                EnableButton.IsEnabled = false;
                StopButton.IsEnabled = false;
                ReferenceButton.IsEnabled = false;
                bRunRefProgram.IsEnabled = false;

                // Set status
                if (m_HardwareStatusMessage.Text != App.LoadString("ReferencingNoRobotSelected"))
                {
                    // Comparing the text first means the LED bitmap is created only on the first
                    // call without a robot, not on every repeated call.
                    m_HardwareStatusMessage.Text = App.LoadString("ReferencingNoRobotSelected");
                    BitmapImage iconBitmap = new BitmapImage(new Uri(@"pack://application:,,,/RobotControl_GUI;component/Images/RobotStatus/led_off_32.png", UriKind.Absolute));
                    m_HardwareStatusLed.Source = iconBitmap;
                }
                // The early return is needed because everything below reads members of robot.
                return;
            }
            else if (robot.IsConnected)
            {
                // determine if we are connecting via TCP/IP or serial
                isTcpIpManual = (!robot.CYVIREL.IsConnectionActive);

                // determine if connected to the simulation
                isSimulation = ConnectionSingleton.Instance.IsSimulation;

                // check state of motors
                if (robot.IsMotorsEnabled)
                {
                    // check if able to reference
                    ReferenceButton.IsEnabled = robot.IsRefAllPossible;

                    // check if referencing program is defined
                    bRunRefProgram.IsEnabled = !string.IsNullOrEmpty(robot.CYVIREL?.RefConfig?.ReferencingProgram);

                    // enable the disable button
                    EnableButtonLabel.Text = App.LoadString("DisableButtonHeader");
                }
                else
                {
                    // check if able to reference
                    ReferenceButton.IsEnabled = false;
                    // With the motors off, neither referencing action can start, so both buttons
                    // are disabled regardless of IsRefAllPossible or a configured program.
                    bRunRefProgram.IsEnabled = false;

                    // enable the disable button
                    EnableButtonLabel.Text = App.LoadString("EnableButtonHeader");
                }

                // enable all buttons
                EnableButton.IsEnabled = true;
                // These three stay enabled whenever a robot is connected, whatever the motor
                // state. EnableButtonLabel above switches between enable and disable text to match
                // what EnableButton_Click will do on the next click.
                ResetButton.IsEnabled = true;
                StopButton.IsEnabled = true;
            }
            else
            {
                // No communication via serial or TCP/IP
                ReferenceButton.IsEnabled = false;
                EnableButton.IsEnabled = false;
                // The label goes back to the enable text so it does not keep the disable text from
                // an earlier connection.
                EnableButtonLabel.Text = App.LoadString("EnableButtonHeader");
                ResetButton.IsEnabled = false;
                StopButton.IsEnabled = false;
                bRunRefProgram.IsEnabled = false;
            }

            // ErrorLong is translated for the current locale. The result is used both for the
            // comparison and for the displayed message.
            string errMessage = RobotMaster.TranslateErrorByLocale(robot.ErrorLong);

            // Example: after connecting with error text X, the shown text differs, so the LED and
            // message are set. Later calls with the same X skip this block. The LED colour is
            // therefore chosen again only when the error text changes.
            if (m_HardwareStatusMessage.Text != errMessage)
            {
                // Set hardware status
                if (!robot.IsConnected)
                {
                    // LED choice: off when disconnected, green with the motors enabled, red with
                    // the motors disabled.
                    BitmapImage iconBitmap = new BitmapImage(new Uri(@"pack://application:,,,/RobotControl_GUI;component/Images/RobotStatus/led_off_32.png", UriKind.Absolute));
                    m_HardwareStatusLed.Source = iconBitmap;
                }
                else if (robot.IsMotorsEnabled)
                {
                    BitmapImage iconBitmap = new BitmapImage(new Uri(@"pack://application:,,,/RobotControl_GUI;component/Images/RobotStatus/led_green_32.png", UriKind.Absolute));
                    m_HardwareStatusLed.Source = iconBitmap;
                }
                else
                {
                    BitmapImage iconBitmap = new BitmapImage(new Uri(@"pack://application:,,,/RobotControl_GUI;component/Images/RobotStatus/led_red_32.png", UriKind.Absolute));
                    m_HardwareStatusLed.Source = iconBitmap;
                }
                m_HardwareStatusMessage.Text = errMessage;
                // The check uses the raw ErrorLong in lower case, not the translated text.
                // Example: "Position Lag" becomes "position lag", which contains "lag", so the
                // note is shown. Any error text without it hides the note.
                tbPositionLagNote.Visibility = robot.ErrorLong.ToLower().Contains("lag")
                    ? Visibility.Visible : Visibility.Collapsed;
            }

            // Both notes are set only in the connected branch. Otherwise they keep their initial
            // false and stay collapsed. The passive note appears when CYVIREL.IsConnectionActive is
            // false.
            m_CYVIRELPassive.Visibility = isTcpIpManual ? Visibility.Visible : Visibility.Collapsed;
            m_SimulatedRobot.Visibility = isSimulation ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Threadsafe implementation to update buttons.
        /// </summary>
        private void UpdateButtons()
        {
            // check if we are on the UI thread
            if (!this.Dispatcher.CheckAccess())
            {
                // use the UI thread to update the controls
                this.Dispatcher.BeginInvoke(new Action(InvokeUpdateButtons));
                // The same dispatch pattern as UpdateState. Calls from robot events or from
                // Refresh are queued onto the UI thread and applied in order.
                return;
            }

            // can safely update the controls on the UI thread
            InvokeUpdateButtons();
        }

        /// <summary>
        /// Recover error button click handler.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            // No robot, or a disconnected robot, only produces a warning status. Otherwise
            // ResetError runs and success is reported as information. An exception is caught,
            // logged with the localized text and shown as an error status, so it never leaves the
            // click handler.
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null)
            {
                if (!robot.IsConnected)
                {
                    MainWindow.SetWarningStatus(App.LoadString("ResetNotConnectedMsg"));
                    return;
                }
                try
                {
                    robot.ResetError();

                    MainWindow.SetInformationStatus(App.LoadString("ResetMsg"));
                }
                catch (Exception ex)
                {
                    log.Error(App.LoadString("ResetErrorLog", ex.Message));
                    MainWindow.SetErrorStatus(App.LoadString("ResetFailedMsg"));
                }
            }
            else
            {
                MainWindow.SetWarningStatus(App.LoadString("ResetNoRobotMsg"));
            }
        }

        /// <summary>
        /// Enable motors button click handler.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EnableButton_Click(object sender, RoutedEventArgs e)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null)
            {
                if (!robot.IsConnected)
                {
                    MainWindow.SetWarningStatus(App.LoadString("EnableNotConnectedMsg"));
                    return;
                }
                // The choice uses IsMotorsEnabled as read at click time, matching the label
                // InvokeUpdateButtons shows: motors off are enabled, motors on are disabled.
                if (!robot.IsMotorsEnabled)
                {
                    try
                    {
                        robot.EnableMotor();

                        MainWindow.SetInformationStatus(App.LoadString("EnableMsg"));
                    }
                    catch (Exception ex)
                    {
                        log.Error(App.LoadString("EnableErrorLog", ex.Message));
                        MainWindow.SetErrorStatus(App.LoadString("EnableFailedMsg"));
                    }
                }
                else
                {
                    try
                    {
                        robot.DisableMotor();

                        MainWindow.SetInformationStatus(App.LoadString("DisableMsg"));
                    }
                    catch (Exception ex)
                    {
                        log.Error(App.LoadString("DisableErrorLog", ex.Message));
                        MainWindow.SetErrorStatus(App.LoadString("DisableFailedMsg"));
                    }
                }
            }
            else
            {
                MainWindow.SetWarningStatus(App.LoadString("EnableNoRobotMsg"));
            }
        }

        /// <summary>
        /// Reference all joints button click handler.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ReferenceButton_Click(object sender, RoutedEventArgs e)
        {
            // With no robot, nothing happens and no status is shown. The method does not check the
            // connection itself; InvokeUpdateButtons enables this button only when connected, with
            // motors on and IsRefAllPossible true.
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null)
            {
                // check if a referencing program is active
                if (robot.CYVIREL?.RefConfig is ReferencingConfiguration refConfig &&
                    refConfig.IsReferencingProgramRunAfterRefAll &&
                    !string.IsNullOrEmpty(refConfig?.ReferencingProgram))
                {
                    // show a warning that the robot needs to stop the current referencing program to be able to reference again

                    if (!ShowWarningRefProgramStart())
                    {
                        log.Info("Start of referencing all axes with program requested but user declined warning");
                        // Declining returns before ReferenceAllJoints, leaving the robot
                        // untouched.
                        return;
                    }
                }

                // start referencing all axes
                robot.ReferenceAllJoints();
            }
        }

        /// <summary>
        /// Stop error button click handler.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void StopButton_Click(object sender, RoutedEventArgs e)
        {
            // When disconnected, the warning reuses the reset text. When connected, the motors are
            // toggled exactly as in EnableButton_Click, and then ResetError is always attempted.
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null)
            {
                if (!robot.IsConnected)
                {
                    MainWindow.SetWarningStatus(App.LoadString("ResetNotConnectedMsg"));
                    return;
                }
                // Re-enable motors if required
                if (!robot.IsMotorsEnabled)
                {
                    try
                    {
                        robot.EnableMotor();

                        MainWindow.SetInformationStatus(App.LoadString("EnableMsg"));
                    }
                    catch (Exception ex)
                    {
                        log.Error(App.LoadString("EnableErrorLog", ex.Message));
                        MainWindow.SetErrorStatus(App.LoadString("EnableFailedMsg"));
                    }
                }
                else
                {
                    try
                    {
                        robot.DisableMotor();

                        MainWindow.SetInformationStatus(App.LoadString("DisableMsg"));
                    }
                    catch (Exception ex)
                    {
                        log.Error(App.LoadString("DisableErrorLog", ex.Message));
                        MainWindow.SetErrorStatus(App.LoadString("DisableFailedMsg"));
                    }
                }

                // The reset runs whatever the outcome of the motor step above, because that step's
                // exceptions are caught and reported there.
                try
                {
                    robot.ResetError();

                    MainWindow.SetInformationStatus(App.LoadString("ResetMsg"));
                }
                catch (Exception ex)
                {
                    log.Error(App.LoadString("ResetErrorLog", ex.Message));
                    MainWindow.SetErrorStatus(App.LoadString("ResetFailedMsg"));
                }
            }
            else
            {
                MainWindow.SetWarningStatus(App.LoadString("ResetNoRobotMsg"));
            }
        }

        /// <summary>
        /// Shows a warning that the robot needs to stop the current (or old)
        /// referencing program to be able to start the current one.
        /// </summary>
        private bool ShowWarningRefProgramStart()
        {
            // Returns true only for Yes; No or any other result counts as declining. Both
            // reference-all and run-program use this prompt.
            var result = MainWindow.ShowYesNoMessage(
                App.LoadString("ReferencingWarnRefProgStart"),
                App.LoadString("WarningMsgBoxTitle"));
            return result == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Shows an info that the referencing program is done and the robot can be Referenced again.
        /// </summary>
        private void ShowWarningRefProgramDone()
        {
            // Called from InvokeUpdateState, so it runs on the UI thread while the page shows a
            // program finishing.
            MainWindow.ShowInfoMessage(
                App.LoadString("ReferencingWarnRefProgDone"),
                App.LoadString("WarningMsgBoxTitle"));
        }

        /// <summary>
        /// Hyperlink for manual.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Hyperlink_Troubleshooting(object sender, RequestNavigateEventArgs e)
        {
            // The link's absolute URI is passed to Process.Start. On .NET Framework,
            // UseShellExecute defaults to true, so the system's default handler opens it. Handled
            // stops further routing of the event.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }

        /// <summary>
        /// Run referencing program button click handler.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bRunRefProgram_Click(object sender, RoutedEventArgs e)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            // This checks the CYVIREL connection rather than robot.IsConnected. With no robot or no
            // CYVIREL connection, the request is only logged and the user gets no status message.
            if (robot?.CYVIREL?.IsConnected == true)
            {
                if (ShowWarningRefProgramStart())
                {
                    log.Info("Start of referencing program requested");
                    // The program starts only after the user confirms with Yes.
                    robot.CYVIREL.RunReferencingProgram();
                }
                else
                {
                    log.Info("Start of referencing program requested but user declined warning");
                }
            }
            else
            {
                log.Error("Start of referencing program requested but not connected to a robot with embedded control");
            }
        }

        /// <summary>
        /// Open robot config and show referencing page.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void bShowRefConfig_Click(object sender, RoutedEventArgs e)
        {
            // The referencing tab is selected and the configuration view shown before the
            // backstage opens, so it opens already on the referencing tab.
            MainWindow.Instance.MainCtrl.ConfigProjectControl.ShowSection(Configuration.ConfigurationControl.Section.Referencing);
            MainWindow.Instance.MainCtrl.ShowProjecConfiguration();
            MainWindow.Instance.MainCtrl.SetBackstageOpen(true, -1);
        }
        #endregion // Buttons
    }
}
