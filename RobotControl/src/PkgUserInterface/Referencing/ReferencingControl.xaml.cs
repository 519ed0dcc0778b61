/*
 * Shows whether the robot's axes are referenced and lets the operator start referencing commands.
 * While the control is visible, a one-second timer polls the robot's referencing configuration and
 * state through CYVIREL. The values are cached in lock-guarded properties whose setters act only on
 * real changes. A setter calls UpdateState, which moves to the UI thread to redraw the texts,
 * icons and run button, and a state change is also raised to the nine per-axis child controls. The
 * button handlers send commands to the robot, and starting the referencing program first needs a
 * modal Yes/No confirmation.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

using log4net;
using Multimedia;

using static RobotControl.Hardware.LorviRel;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Configuration;
using RobotControl.PkgUserInterface.Message;

namespace RobotControl.PkgUserInterface.Referencing
{
  /// <summary>
  /// Interaction logic for ReferencingControl.xaml
  /// </summary>
  public partial class ReferencingControl : UserControl
  {
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Subscribed in the constructor by the axis controls. It is raised from the ReferencingState
    /// setter on whichever thread assigned the value, so it is not always the UI thread.
    /// </summary>
    private delegate void ReferencingStateChange(ReferencingState refState);
    private event ReferencingStateChange RefStateChanged;

    /// <summary>
    /// Guards both cached fields. The setters hold the upgradeable lock so that comparing and
    /// replacing a value happen as one step that other setters cannot interleave with.
    /// </summary>
    private readonly ReaderWriterLockSlim m_referencingInfoLock = new ReaderWriterLockSlim();
    /// <summary>
    /// Becomes true when the program is seen running while the control is visible. The first later
    /// state showing it stopped clears the flag and shows the "done" warning once.
    /// </summary>
    private bool m_isRefProgramStartedByRefControl;
    /// <summary>
    /// Null means the configuration has not been fetched yet or was dropped on hide or disconnect,
    /// and it makes Refresh fetch it again.
    /// </summary>
    private ReferencingConfiguration m_referencingConfig;
    private readonly object m_configStoreLock = new object();
    private int m_hideCount;
    private ReferencingState m_referencingState;
    /// <summary>
    /// Periodic with a 1000 ms period and 50 ms resolution. It runs only between show and hide.
    /// </summary>
    private readonly Multimedia.Timer RefreshTimer;


    /// <summary>
    /// A change is detected when exactly one side is null or when Equals reports a difference. Null
    /// to null does nothing because `?.` yields null, which is not equal to false.
    /// </summary>
    private ReferencingConfiguration ReferencingConfig
    {
      get
      {
        m_referencingInfoLock.EnterReadLock();
        try { return m_referencingConfig; }
        finally { m_referencingInfoLock.ExitReadLock(); }
      }
      set
      {
        m_referencingInfoLock.EnterUpgradeableReadLock();
        try
        {
          if ((m_referencingConfig == null && value != null)
              || (m_referencingConfig != null && value == null)
              || m_referencingConfig?.Equals(value) == false)
          {
            m_referencingInfoLock.EnterWriteLock();
            try { m_referencingConfig = value; }
            finally { m_referencingInfoLock.ExitWriteLock(); }

            // Passes empty instances in place of nulls, so UpdateState never receives null. When
            // called off the UI thread, UpdateState only queues itself and returns.
            UpdateState(m_referencingState ?? new ReferencingState(), m_referencingConfig ?? new ReferencingConfiguration());
          }
        }
        finally
        {
          m_referencingInfoLock?.ExitUpgradeableReadLock();
        }
      }
    }

    /// <summary>
    /// Works like ReferencingConfig, and in addition raises RefStateChanged after a change.
    /// </summary>
    private ReferencingState ReferencingState
    {
      get
      {
        m_referencingInfoLock.EnterReadLock();
        try { return m_referencingState; }
        finally { m_referencingInfoLock.ExitReadLock(); }
      }
      set
      {
        m_referencingInfoLock.EnterUpgradeableReadLock();
        try
        {
          if ((m_referencingState == null && value != null)
              || (m_referencingState != null && value == null)
              || m_referencingState?.Equals(value) == false)
          {
            m_referencingInfoLock.EnterWriteLock();
            try { m_referencingState = value; }
            finally { m_referencingInfoLock.ExitWriteLock(); }

            UpdateState(m_referencingState ?? new ReferencingState(), m_referencingConfig ?? new ReferencingConfiguration());

            // Passes the stored value, which is null when Refresh clears it on disconnect, so the
            // axis controls must accept null.
            RefStateChanged?.Invoke(m_referencingState);
          }
        }
        finally
        {
          m_referencingInfoLock?.ExitUpgradeableReadLock();
        }
      }
    }


    /// <summary>
    /// Wires the nine axis controls to state changes, creates the timer without starting it, and
    /// draws default texts before any data arrives.
    /// </summary>
    public ReferencingControl()
    {
      this.InitializeComponent();
      this.RefStateChanged += RefCtrlA1.UpdateState;
      this.RefStateChanged += RefCtrlA2.UpdateState;
      this.RefStateChanged += RefCtrlA3.UpdateState;
      this.RefStateChanged += RefCtrlA4.UpdateState;
      this.RefStateChanged += RefCtrlA5.UpdateState;
      this.RefStateChanged += RefCtrlA6.UpdateState;
      this.RefStateChanged += RefCtrlE1.UpdateState;
      this.RefStateChanged += RefCtrlE2.UpdateState;
      this.RefStateChanged += RefCtrlE3.UpdateState;

      RefreshTimer = new Multimedia.Timer
      {
        Mode = TimerMode.Periodic,
        Period = 1000,
        Resolution = 50
      };
      RefreshTimer.Tick += RefreshTimer_Tick;

      UpdateState(new ReferencingState(), new ReferencingConfiguration());

      this.IsVisibleChanged += OnIsVisibleChanged;
    }

    /// <summary>
    /// Showing the control subscribes to robot events and refreshes at once, so the display does
    /// not wait a second for the first tick. Hiding it unsubscribes, stops polling and drops the
    /// cached configuration so that it is read again on the next show; the cached state is kept.
    /// </summary>
    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      if (this.IsVisible)
      {
        KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;
        KinematicsManager.Instance.MotorsEnabledChanged += OnMotorsEnabledChanged;
        Refresh();
        UpdateButtons();
        RefreshTimer.Start();
      }
      else
      {
        KinematicsManager.Instance.ConnectionChanged -= OnConnectionChanged;
        KinematicsManager.Instance.MotorsEnabledChanged -= OnMotorsEnabledChanged;
        RefreshTimer.Stop();
        lock (m_configStoreLock)
        {
          m_hideCount++;
          ReferencingConfig = null;
        }
      }
    }

    private void OnMotorsEnabledChanged()
    {
      UpdateButtons();
    }

    /// <summary>
    /// Only a disconnect is handled here. After a reconnect, the next tick fetches the
    /// configuration again because it was set to null.
    /// </summary>
    private void OnConnectionChanged(bool isConnected)
    {
      if (!isConnected)
      {
        MainWindow.Instance.MainCtrl.CloseBackstage();
        ReferencingConfig = null;
        UpdateButtons();
      }
    }

    private void RefreshTimer_Tick(object sender, EventArgs e)
    {
      Refresh();
    }


    /// <summary>
    /// Each request blocks the calling thread for up to five seconds, and this also happens on the
    /// UI thread when called from OnIsVisibleChanged. The configuration is fetched only while its
    /// cache is null, and the state is fetched on every call. A failed request is logged and leaves
    /// the previous value in place.
    /// </summary>
    private void Refresh()
    {
      RobotMaster robot = KinematicsManager.Instance.Robot;
      if (robot?.IsConnected == true)
      {
        // get referencing info
        if (this.ReferencingConfig == null)
        {
          int hideCount = Volatile.Read(ref m_hideCount);
          try
          {
            var task = robot.CYVIREL.GetReferencingConfigAsync(TimeSpan.FromSeconds(5));
            task.Wait();
            if (task.IsCompleted)
              lock (m_configStoreLock)
              {
                if (hideCount == m_hideCount)
                  this.ReferencingConfig = task.Result;
              }
          }
          catch (Exception ex)
          {
            log.Error("Could not get referencing configuration: " + ex.Message);
          }
        }
        try
        {
          var task = robot.CYVIREL.GetReferencingInfoAsync(TimeSpan.FromSeconds(5));
          task.Wait();
          if (task.IsCompleted)
            this.ReferencingState = task.Result;
        }
        catch (Exception ex)
        {
          log.Error("Could not get referencing state: " + ex.Message);
        }
      }
      else
      {
        // Clearing both values lets the setters redraw the control as disconnected and notify the
        // axis controls.
        this.ReferencingState = null;
        this.ReferencingConfig = null;
      }
    }

    /// <summary>
    /// Re-posts itself to the dispatcher, so callers on the timer thread never touch controls
    /// directly. Whether the robot is missing, disconnected or connected picks the status text.
    /// When connected, Referenced shows no icon, Referencing shows the warning icon, and any other
    /// value shows the error icon.
    /// </summary>
    private void UpdateState(ReferencingState refState, ReferencingConfiguration refConfig)
    {
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.BeginInvoke(new Action(() => UpdateState(refState, refConfig)));
        return;
      }

      bool isRefProgramRunning = false;
      string refProgramName = null;
      bool autoRunAfterRefAll = false;
      bool isErrorState = false;
      bool isRefOngoingState = false;

      var robot = KinematicsManager.Instance.Robot;
      if (robot != null)
      {
        if (robot.IsConnected)
        {
          isRefProgramRunning = refState.IsReferencingProgramRunning;
          if (refState.AllAxes == ReferencingState.State.Referenced)
          {
            StateAllAxes.Text = App.LoadString("ReferencingFullyReferenced");
          }
          else if (refState.AllAxes == ReferencingState.State.Referencing)
          {
            StateAllAxes.Text = App.LoadString("ReferencingReferencing");
            isRefOngoingState = true;
          }
          else
          {
            StateAllAxes.Text = App.LoadString("ReferencingUnreferenced");
            isErrorState = true;
          }

          refProgramName = refConfig.ReferencingProgram;
          autoRunAfterRefAll = refState.IsReferencingProgramRunAfterRefAll;

          // Example: one tick reports the program running while the control is visible, so the
          // flag becomes true. A later tick reports it stopped, so the flag is cleared and the
          // warning appears. The setter only redraws on a change, so the warning cannot repeat for
          // the same stop.
          if (isRefProgramRunning)
          {
            m_isRefProgramStartedByRefControl = this.IsVisible;
          }
          else if (!isRefProgramRunning && m_isRefProgramStartedByRefControl)
          {
            m_isRefProgramStartedByRefControl = false;
            ShowWarningRefProgramDone();
          }
        }
        else
        {
          StateAllAxes.Text = App.LoadString("ReferencingDisconnected");
          m_isRefProgramStartedByRefControl = false;
          isErrorState = true;
        }
      }
      else
      {
        StateAllAxes.Text = App.LoadString("ReferencingNotAvailable");
        m_isRefProgramStartedByRefControl = false;
      }

      // Referencing program
      if (string.IsNullOrEmpty(refProgramName))
        tbRefProgram.Text = App.LoadString("ReferencingNotAvailable");
      else
        tbRefProgram.Text = refProgramName;

      // Run program text blocks
      tbRefProgramAfterRefAllNo.Visibility  = !autoRunAfterRefAll ? Visibility.Visible : Visibility.Collapsed;
      tbRefProgramAfterRefAllYes.Visibility = autoRunAfterRefAll  ? Visibility.Visible : Visibility.Collapsed;
      tbRefProgramAfterRefNotRunning.Visibility = isRefProgramRunning ? Visibility.Collapsed : Visibility.Visible;
      tbRefProgramAfterRefRunning.Visibility = !isRefProgramRunning ? Visibility.Collapsed : Visibility.Visible;

      // Icons to visualize general reference state
      IconError.Visibility = isErrorState ? Visibility.Visible : Visibility.Collapsed;
      IconWarn.Visibility = isRefOngoingState ? Visibility.Visible : Visibility.Collapsed;

      bool connectedAndMotorsEnabled = (robot?.IsConnected == true && robot?.IsMotorsEnabled == true);
      // Enabling this button needs both a connected robot with motors on and a cached program
      // name, so it stays disabled until the configuration has been fetched.
      ButtonRunRefProgram.IsEnabled = connectedAndMotorsEnabled && !string.IsNullOrEmpty(this.ReferencingConfig?.ReferencingProgram);
    }

    /// <summary>
    /// Called on show, on motor-enable changes and on disconnect. The reference and zero buttons
    /// are only enabled here, never in UpdateState.
    /// </summary>
    private void UpdateButtons()
    {
      if (!Dispatcher.CheckAccess())
      {
        Dispatcher.BeginInvoke(new Action(UpdateButtons));
        return;
      }

      var robot = KinematicsManager.Instance.Robot;
      bool connectedAndMotorsEnabled = (robot?.IsConnected == true && robot?.IsMotorsEnabled == true);

      ButtonRefAll.IsEnabled = connectedAndMotorsEnabled;
      ButtonSetToZero.IsEnabled = connectedAndMotorsEnabled;
      ButtonRunRefProgram.IsEnabled = connectedAndMotorsEnabled && !string.IsNullOrEmpty(this.ReferencingConfig?.ReferencingProgram);
    }

    /// <summary>
    /// Asks for confirmation only when the robot's own CYVIREL configuration runs a named program after
    /// referencing. Declining cancels the whole reference, not just the program run.
    /// </summary>
    private void ButtonRefAll_Click(object sender, RoutedEventArgs e)
    {
      var robot = KinematicsManager.Instance.Robot;
      if (robot != null)
      {
        var refConfig = robot?.CYVIREL?.RefConfig;
        if (refConfig?.IsReferencingProgramRunAfterRefAll == true)
        {
          if (!string.IsNullOrEmpty(refConfig?.ReferencingProgram) && !ShowWarningRefProgramStart())
          {
            log.Info("Start of referencing all axes with program requested but user declined warning");
            return;
          }
        }
        robot.ReferenceAllJoints();
      }
    }

    /// <summary>
    /// Sends the command only when connected and asks for no confirmation.
    /// </summary>
    private void ButtonSetToZero_Click(object sender, RoutedEventArgs e)
    {
      var robot = KinematicsManager.Instance.Robot;
      if (robot?.IsConnected == true)
        robot.CYVIREL.SendCmdSetJointsToZero();
    }

    /// <summary>
    /// Blocks until the modal dialog closes and returns true only for Yes.
    /// </summary>
    private bool ShowWarningRefProgramStart()
    {
      var res = MessageDialog.ShowQuestion(App.LoadString("ReferencingWarnRefProgStart"),
                                           App.LoadString("WarningMsgBoxTitle"),
                                           isModal: true,
                                           buttons: MessageDialog.Buttons.YesNo);
      return res.Result == MessageDialog.ButtonResult.Yes;
    }

    /// <summary>
    /// Reached only from UpdateState, so it always opens on the UI thread.
    /// </summary>
    private void ShowWarningRefProgramDone()
    {
      MessageDialog.ShowWarning(App.LoadString("ReferencingWarnRefProgDone"),
                                isModal: true,
                                buttons: MessageDialog.Buttons.OK);
    }

    /// <summary>
    /// Always asks for confirmation first, then logs either the start or the refusal. If there is
    /// no CYVIREL connection, it only logs an error.
    /// </summary>
    private void ButtonRunRefProgram_Click(object sender, RoutedEventArgs e)
    {
      var robot = KinematicsManager.Instance.Robot;
      if (robot?.CYVIREL?.IsConnected == true)
      {
        if (ShowWarningRefProgramStart())
        {
          log.Info("Start of referencing program requested");
          robot.CYVIREL.RunReferencingProgram();
        }
        else
          log.Info("Start of referencing program requested but user declined warning");
      }
      else
        log.Error("Start of referencing program requested but not connected to a robot with embedded control");
    }

    private void ButtonShowRefConfig_Click(object sender, RoutedEventArgs e)
    {
      // Opens the configuration view directly at its Referencing section.
      MainWindow.Instance.MainCtrl.ShowConfiguration(ConfigurationControl.Section.Referencing);
    }
  }
}
