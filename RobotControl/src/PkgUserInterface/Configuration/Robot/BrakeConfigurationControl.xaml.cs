/*
 * Reads the robot's brake output and emergency-stop monitoring input with their delays, shows
 * them, and writes them back. InitAsync fetches the configuration on a background task, fills the
 * fields on the UI thread and then enables the control. IsChanged compares the fields with the
 * values remembered at that point. Apply sends the fields to the robot and makes them the new
 * remembered values. The robot numbers channels from zero and uses -1 for off, while the fields
 * count from one and use a checkbox for off.
 */
using log4net;
using static RobotControl.Hardware.LorviRel;
using RobotControl.Kinematic;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace RobotControl.PkgUserInterface.Configuration.Robot
{
  public partial class BrakeConfigurationControl: UserControl, IConfigurationSection
  {
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private bool m_isConfigInitialized;
    /// <summary>
    /// The control is enabled only once values are loaded. The setter moves the IsEnabled change
    /// onto the UI thread when called from the background task, and does nothing if the value is
    /// unchanged.
    /// </summary>
    public bool IsConfigInitialized
    {
      get { return m_isConfigInitialized; }
      protected set
      {
        if (m_isConfigInitialized != value)
        {
          m_isConfigInitialized = value;

          if (!Dispatcher.CheckAccess())
            Dispatcher.BeginInvoke(new Action(() => { IsEnabled = m_isConfigInitialized; }));
          else
            IsEnabled = m_isConfigInitialized;
        }
      }
    }

    #region Public Methods
    
    public BrakeConfigurationControl()
    {
      InitializeComponent();
      IsEnabled = false;
    }

    public void ResetInitialized()
    {
      IsConfigInitialized = false;
    }

    /// <summary>
    /// Disables the control first so stale values cannot be applied while loading. Failures are
    /// logged but not rethrown, so the returned task completes normally and the control stays
    /// disabled. With no connected robot, nothing is loaded.
    /// </summary>
    public Task InitAsync()
    {
      // reset 
      ResetInitialized();

      return Task.Factory.StartNew(() => 
      { 
        try
        {
          var rob = KinematicsManager.Instance.Robot;

          if (rob?.IsConnected == true)
          {
            var linearTask = rob.CYVIREL.GetBrakeConfigAsync(TimeSpan.FromSeconds(2));
            linearTask.Wait();
            BrakeConfiguration brakeConfig = linearTask.Result;

            // Example: a BrakeDOut of 3 shows as checked with 4, and a BrakeDOut of -1 shows as
            // unchecked with a placeholder of 1. The monitoring input uses the same mapping.
            Dispatcher.Invoke(new Action(() =>
              {
                bool brakeEnabled = (brakeConfig.BrakeDOut > -1);
                cbBrakeEnabled.IsChecked = m_currentBrakeEnabled = brakeEnabled;
                tbBrakeDOut.Value = m_currentBrakeDOut = brakeEnabled ? brakeConfig.BrakeDOut+1 : 1;
                tbBrakeDelay.Value = m_currentBrakeDelay = brakeConfig.BrakeDelay;

                bool eMonitorEnabled = (brakeConfig.EStopMonitoringDIn > -1);
                cbEStopMonitoring.IsChecked = m_currentEMonEnabled = eMonitorEnabled;
                tbEStopMonitoringDIn.Value = m_currentEMonDIn = eMonitorEnabled ? brakeConfig.EStopMonitoringDIn+1 : 1;
                tbEstopMonitoringDelay.Value = m_currentEMonDelay = brakeConfig.EStopMonitoringDelayMS;

                IsConfigInitialized = true;
              }));
          }
        }
        catch(Exception ex)
        {
          string msg = App.LoadString("BrakeConfigCtrl_InitFailed", ex.Message);
          log.Error(msg);
        }
      });
    }

    public bool IsChanged()
    {
      if (!IsConfigInitialized)
        return false;

      // An empty nullable field never equals the stored int, so clearing a field counts as a
      // change.
      if (((m_currentBrakeEnabled == cbBrakeEnabled.IsChecked) && (m_currentBrakeDOut == tbBrakeDOut.Value) && (m_currentBrakeDelay == tbBrakeDelay.Value)) == false)
        return true; 
      
      if (((m_currentEMonEnabled == cbEStopMonitoring.IsChecked) && (m_currentEMonDIn == tbEStopMonitoringDIn.Value) && (m_currentEMonDelay == tbEstopMonitoringDelay.Value)) == false)
        return true;

      return false;
    }

    /// <summary>
    /// Does nothing until InitAsync has loaded values, so a configuration that was never read is
    /// not overwritten.
    /// </summary>
    public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
    {
      if (!IsConfigInitialized)
        return;

      try
      {
        var rob = KinematicsManager.Instance.Robot;

        if (rob?.CYVIREL?.IsConnected == true)
        {
          int brakeDO = -1;
          // Converts back to zero-based numbering: checked with 4 sends 3, and unchecked sends -1
          // whatever the field shows.
          if (cbBrakeEnabled.IsChecked == true)
            brakeDO = (tbBrakeDOut.Value ?? 0 ) - 1;

          // An empty delay field falls back to RobotMaster.BrakeDelayMSDefault.
          uint brakeDelay = (uint)(tbBrakeDelay.Value ?? RobotMaster.BrakeDelayMSDefault);

          int eMonitorDIn = -1;
          int eMonitorDelay = 0;
          // With monitoring off, the input is -1 and the delay is 0.
          if (cbEStopMonitoring.IsChecked == true)
          {
            eMonitorDIn = (tbEStopMonitoringDIn.Value ?? 0) - 1;
            eMonitorDelay = (int)(tbEstopMonitoringDelay.Value ?? 0);
          }

          rob.CYVIREL.SetBrakeConfig(brakeDO, brakeDelay, eMonitorDIn, eMonitorDelay);
        }

        // The remembered values are taken from the fields whether or not the write ran, so
        // IsChanged returns false afterwards.
        m_currentBrakeEnabled = cbBrakeEnabled.IsChecked == true;
        tbBrakeDOut.Value = m_currentBrakeDOut = tbBrakeDOut.Value ?? 0;
        tbBrakeDelay.Value = m_currentBrakeDelay = (uint)(tbBrakeDelay.Value ?? RobotMaster.BrakeDelayMSDefault);

        m_currentEMonEnabled = cbEStopMonitoring.IsChecked == true;
        tbEStopMonitoringDIn.Value = m_currentEMonDIn = tbEStopMonitoringDIn.Value ?? 0;
        tbEstopMonitoringDelay.Value = m_currentEMonDelay = tbEstopMonitoringDelay.Value ?? 0;
      }
      catch (Exception ex)
      {
        string msg = App.LoadString("BrakeConfigCtrl_ApplyFailed", ex.Message);
        log.Error(msg);
      }
    }

    #endregion

    /// <summary>
    /// Opens the link's absolute URI through MainWindow.OpenWebsite and marks the event handled so
    /// WPF does not also navigate.
    /// </summary>
    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
      MainWindow.OpenWebsite(e.Uri.AbsoluteUri);
      e.Handled = true;
    }

    /// <summary>
    /// Values from the last load or apply that IsChanged compares against. The channel numbers are
    /// kept one-based, as the fields show them.
    /// </summary>
    private bool m_currentBrakeEnabled;
    private uint m_currentBrakeDelay;
    private bool m_currentEMonEnabled;
    private int m_currentEMonDelay;

    private int m_currentBrakeDOut = -1;
    private int m_currentEMonDIn = -1;
  }
}
