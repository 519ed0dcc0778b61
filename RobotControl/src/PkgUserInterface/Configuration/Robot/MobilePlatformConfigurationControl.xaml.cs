/*
 * Shows the mobile platform's sensor settings only when the current robot has a platform, and
 * passes every configuration call through to the embedded SensorConfigurationControl.
 * AxisConfigChanged controls which panel is visible. InitAsync controls whether the control is
 * enabled, and it requires a connected robot with a platform.
 */
using RobotControl.Kinematic;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.Robot
{
  public partial class MobilePlatformConfigurationControl : UserControl, IConfigurationSection
  {
    private bool m_isConfigInitialized;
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

    #region Public methods

    public MobilePlatformConfigurationControl()
    {
      InitializeComponent();
      IsEnabled = false;
      KinematicsManager.Instance.AxisConfigChanged += OnPlatformChanged;
      // Runs once directly so the panels match the current robot before the first event arrives.
      OnPlatformChanged();
    }

    public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
    {
      SensorConfig.Apply(ref requiresRestartCore, ref requiresRestartGUI);
    }

    private void OnPlatformChanged()
    {
      // The event may fire on another thread. The method reruns itself synchronously on the UI
      // thread before it touches the panels.
      if(!Dispatcher.CheckAccess())
      {
        Dispatcher.Invoke(OnPlatformChanged);
        return;
      }

      // Having no robot counts as having no platform, so the placeholder panel is shown.
      bool hasPlatform = KinematicsManager.Instance.Robot?.HasPlatform ?? false;
      spNoConfig.Visibility   = hasPlatform ? Visibility.Collapsed : Visibility.Visible;
      ContentPanel.Visibility = hasPlatform ? Visibility.Visible : Visibility.Collapsed;
    }

    public Task InitAsync()
    {
      var rob = KinematicsManager.Instance.Robot;
      // The sensor control is initialised even when this control stays disabled, and its task is
      // the one callers await.
      IsConfigInitialized = rob?.IsConnected == true && rob?.HasPlatform == true;
      // start init of sub controls
      return SensorConfig.InitAsync();
    }

    public bool IsChanged()
    {
      return SensorConfig.IsChanged();
    }

    public void ResetInitialized()
    {
      IsConfigInitialized = false;
      SensorConfig.ResetInitialized();
    }

    #endregion
  }
}
