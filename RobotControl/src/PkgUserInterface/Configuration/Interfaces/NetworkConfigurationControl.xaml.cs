/*
 * Combines the wired and wireless sub-controls into one settings section and passes reset,
 * initialization, change checks and apply on to both. The section stays disabled until InitAsync
 * finds a connected robot that is not on the local host, because IsConfigInitialized drives
 * IsEnabled. The wired panel is shown only in expert mode. Each Apply call applies one
 * sub-control's changes; if both changed, the user is asked whether to apply only the wireless
 * ones.
 */
namespace RobotControl.PkgUserInterface.Configuration.Interfaces
{
    using RobotControl.DataTypes;
    using RobotControl.Kinematic;
    using RobotControl.PkgUserInterface.Message;
    using System;
    using System.Threading.Tasks;
    using System.Windows.Controls;

    public partial class NetworkConfigurationControl : UserControl, IConfigurationSection
    {
        /// <summary>
        /// Starts false. InitAsync sets it true for a connected remote robot, and ResetInitialized
        /// clears it again.
        /// </summary>
        private bool m_isConfigInitialized;

        public bool IsConfigInitialized
        {
            get
            {
                return m_isConfigInitialized;
            }
            protected set
            {
                if (m_isConfigInitialized != value)
                {
                    m_isConfigInitialized = value;
                    // The setter can run on a worker thread from InitAsync, so IsEnabled is set
                    // through the dispatcher when the caller is not on the UI thread.
                    if (!Dispatcher.CheckAccess())
                        Dispatcher.BeginInvoke((Action)(() => IsEnabled = m_isConfigInitialized));
                    else
                        IsEnabled = m_isConfigInitialized;
                }
            }
        }

        public NetworkConfigurationControl()
        {
            InitializeComponent();

            // Starts disabled so nothing can be edited before InitAsync has checked the robot.
            IsEnabled = false;
            Loaded += (s, e) =>
            {
                Blackboard.Instance.ExpertModeChanged -= OnExpertModeChanged;
                Blackboard.Instance.ExpertModeChanged += OnExpertModeChanged;
                OnExpertModeChanged();
            };
            Unloaded += (s, e) => Blackboard.Instance.ExpertModeChanged -= OnExpertModeChanged;
            // Applies the current expert mode once, because the event only reports later changes.
            OnExpertModeChanged();
        }

        public void ResetInitialized()
        {
            IsConfigInitialized = false;
            EthernetConfig.ResetInitialized();
            WiFiConfig.ResetInitialized();
        }

        public Task InitAsync()
        {
            return Task.Factory.StartNew(() =>
                                           {
                                             Task.WhenAll(
                                               EthernetConfig.InitAsync(),
                                               WiFiConfig.InitAsync()
                                               ).GetAwaiter().GetResult();
                                             var kinematic = KinematicsManager.Instance.Robot;
                                             // Both comparisons treat null as false. With no
                                             // robot, or with a robot connected through the local
                                             // host, the result is false and the section stays
                                             // disabled.
                                             IsConfigInitialized = kinematic?.IsConnected == true && kinematic?.CYVIREL.IsLocalHost == false;
                                           });
        }

        private void OnExpertModeChanged()
        {
            // Collapsed, not Hidden, so the wired panel takes no space in the stack panel when
            // expert mode is off.
            EthernetConfig.Visibility = Blackboard.Instance.ExpertMode ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }

        public bool IsChanged()
        {
            // An uninitialized section reports no changes, which also makes Apply do nothing.
            if (!IsConfigInitialized)
                return false;
            return EthernetConfig.IsChanged() || WiFiConfig.IsChanged();
        }

        public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
        {
            if (IsConfigInitialized)
            {
                var isEthernetChanged = EthernetConfig.IsChanged();
                var isWiFiChanged = WiFiConfig.IsChanged();
                // When both changed, only the wireless changes can be applied. Answering No
                // applies nothing, and the wired edits are never applied in this branch.
                if (isWiFiChanged && isEthernetChanged)
                {
                    if (MessageDialog.ShowQuestion(App.LoadString("NetConfigCtrl_CannotChangeBoth"),
                                                   App.LoadString("NetConfigCtrl_MessageTitle"),
                                                   true,
                                                   MessageDialog.Buttons.YesNo,
                                                   false
                                                   ).Result == MessageDialog.ButtonResult.Yes)
                    {
                        WiFiConfig.Apply(ref requiresRestartCore, ref requiresRestartGUI);
                    }
                    return;
                }

                // Here at most one of the two sub-controls has changes.
                if (isEthernetChanged)
                {
                    EthernetConfig.Apply(ref requiresRestartCore, ref requiresRestartGUI);
                }
                else if (isWiFiChanged)
                {
                    WiFiConfig.Apply(ref requiresRestartCore, ref requiresRestartGUI);
                }
            }
        }
    }
}
