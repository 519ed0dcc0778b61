/*
 * Drives a settings panel for a controller's wireless link. When the kinematics connection comes
 * up, Init runs on a background task. It asks the controller's remote services for the board type
 * and the configured mode, then pushes the result to the UI through update methods that marshal to
 * the dispatcher. While the panel is visible, a one-shot timer re-queries live link status and
 * re-arms itself. The radio buttons record the wanted mode in m_targetWiFiMode, and Apply checks
 * the matching inputs before sending the change on a background task; IsConfigInitialized gates
 * both editing and Apply, and a disconnect or reset clears it.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using log4net;
using RobotControl.Hardware;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Message;

namespace RobotControl.PkgUserInterface.Configuration.Interfaces
{
    /// <summary>
    /// Interaction logic for WiFiConfigurationControl.xaml
    /// </summary>
    public partial class WiFiConfigurationControl : UserControl, IConfigurationSection
    {
        /// <summary>
        /// Backing flag for IsConfigInitialized; it starts false so the control stays disabled
        /// until Init has read a configuration.
        /// </summary>
        private bool m_isConfigInitialized = false;
        /// <summary>
        /// True only after Init has read a mode from a supported board; IsChanged and Apply do
        /// nothing while it is false.
        /// </summary>
        public bool IsConfigInitialized
        {
            get => m_isConfigInitialized;

            // Mirrors the flag into IsEnabled so the whole panel is greyed out until initialized.
            // The setter is reached from Init on a pool thread, so IsEnabled is set directly only
            // on the UI thread and is otherwise posted with BeginInvoke. The posted delegate reads
            // the field when it runs, not the value at the time of the call.
            protected set
            {
                // Skips the UI work when the value is unchanged, so repeated resets do not queue
                // redundant dispatcher calls.
                if (m_isConfigInitialized != value)
                {
                    m_isConfigInitialized = value;

                    if (Dispatcher.CheckAccess() == true)
                    {
                        IsEnabled = m_isConfigInitialized;
                    }
                    else
                    {
                        Dispatcher.BeginInvoke(new Action(delegate
                        {
                            IsEnabled = m_isConfigInitialized;
                        }));
                    }                        
                }                                        
            }
        }


        /// <summary>
        /// One logger per declaring type, shared by all instances.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// Mode the controller reported at the last Init, folded to Disabled, AccessPoint or
        /// Infrastructure. The form is reset to it, and the restart-required check compares the
        /// detected mode against it.
        /// </summary>
        private RobotControl.Hardware.RemoteServices.WiFiMode m_configuredWiFiMode = RemoteServices.WiFiMode.Unknown;
        /// <summary>
        /// Mode the user picked with the radio buttons, which Apply switches on. It is set back to
        /// m_configuredWiFiMode whenever the configuration view is refreshed.
        /// </summary>
        private RobotControl.Hardware.RemoteServices.WiFiMode m_targetWiFiMode = RemoteServices.WiFiMode.Unknown;
        /// <summary>
        /// Raw result of DetectWiFiMode, or NotAvailable when the board is not supported; status
        /// polling stops while it is NotAvailable.
        /// </summary>
        private RobotControl.Hardware.RemoteServices.WiFiMode m_currentWifiMode = RemoteServices.WiFiMode.Unknown;
        /// <summary>
        /// Last mode reported by iwconfigCYVIREL, used for the status display.
        /// </summary>
        private RemoteServices.WiFiModeIwconfig m_activeWiFiMode;
        /// <summary>
        /// One-shot status poll timer. AutoReset is false, so each tick must restart it, and a slow
        /// query can never overlap the next poll.
        /// </summary>
        private readonly System.Timers.Timer m_statusUpdateTimer = new System.Timers.Timer();
        /// <summary>
        /// Whether polling should run. It follows visibility and is cleared when the timer stops
        /// itself.
        /// </summary>
        private bool m_updateStatus = false;

        /// <summary>
        /// These delegate types let the update methods be posted to the Dispatcher together with
        /// their arguments when called from a pool thread.
        /// </summary>
        private delegate void WiFiConfigUpdateInvoker(RobotControl.Hardware.RemoteServices.WiFiMode mode, string ssid, string staticIPAddress, string staticRouterIP, bool blocked,
            bool moduleNotLoaded, string errorMsg);
        private delegate void WiFiStatusUpdateInvoker(RemoteServices.WiFiMode coniguredMode, RemoteServices.WiFiModeIwconfig detectedMode, bool connected, double linkQuality, double bitrate);

        /// <summary>
        /// The timer is configured before any visibility change can enable it. The DataContext cast
        /// relies on the view model declared in the XAML, which InitializeComponent creates.
        /// InvokeReset leaves the UI empty and disabled until a connection triggers Init.
        /// </summary>
        public WiFiConfigurationControl()
        {
            InitializeComponent();
            IsEnabled = false;
            m_statusUpdateTimer.Elapsed += OnUpdateStatusTimerElapsed;
            m_statusUpdateTimer.Interval = 5000;      // check status every 5 seconds
            m_statusUpdateTimer.AutoReset = false;
            this.IsVisibleChanged += OnIsVisibleChanged;
            KinematicsManager.Instance.ConnectionChanged += OnCYVIRELConnectionChanged;
            ((NetworkConfiguration_ViewModel)this.DataContext).PropertyChanged += OnModelPropertyChanged;
            InvokeReset();
        }

        /// <summary>
        /// When the infrastructure IP address changes, the router field's network rule is first
        /// pointed at that address. The view model is then asked to update the router address, so
        /// that update sees the new reference network.
        /// </summary>
        private void OnModelPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if(e.PropertyName == "IPAddressInfra")
            {
                var model = (NetworkConfiguration_ViewModel)this.DataContext;
                this.validationRuleRouterNetAddressInfra.NetworkAddress = model.IPAddressInfra;
                model.UpdateRouterIPAddressInfra();
            }
        }

        /// <summary>
        /// The controller connection drives the lifecycle: connecting starts a fresh background
        /// Init and disconnecting clears the panel. The Task from InitAsync is not awaited, and
        /// Init logs its own exceptions.
        /// </summary>
        private void OnCYVIRELConnectionChanged(bool isConnected)
        {
            if (isConnected == true)
            {
                InitAsync();
            }
            else
            {
                ResetInitialized();
            }
        }

        /// <summary>
        /// Runs on a pool thread. Each poll queries iwconfigCYVIREL, posts the result to the UI and
        /// restarts the one-shot timer. If remote services are gone, the board is unsupported, or
        /// WiFi was found NotAvailable, it stops and clears m_updateStatus instead, so polling ends
        /// until visibility toggles or Init re-enables it.
        /// </summary>
        private void OnUpdateStatusTimerElapsed(object sender, ElapsedEventArgs e)
        {
            var remoteServices = GetRemoteServices();
            // The null-conditional makes a missing remote services object compare unequal to
            // Raspberry, so a disconnected robot also takes the stop branch.
            if ((remoteServices?.GetBoardType() == BoardType.Raspberry) && (m_currentWifiMode != RemoteServices.WiFiMode.NotAvailable))
            {
                remoteServices.iwconfigCYVIREL(out RemoteServices.WiFiModeIwconfig detectedMode, out bool connected, out double linkQuality, out double bitrate, out string _);
                UpdateWiFiStatusUI(m_currentWifiMode, detectedMode, connected, linkQuality, bitrate);
                if (m_updateStatus)
                    m_statusUpdateTimer.Start();
            }
            else
            {
                m_statusUpdateTimer.Stop();
                this.m_updateStatus = false;
            }
        }

        /// <summary>
        /// Polling runs only while the panel is shown. Becoming visible starts the timer, with the
        /// first poll after 5 s, and hiding stops it.
        /// </summary>
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            m_statusUpdateTimer.Enabled = m_updateStatus = IsVisible;
        }

        /// <summary>
        /// Returns null when no robot is connected, so every caller checks the result before use.
        /// </summary>
        private RemoteServices GetRemoteServices()
        {
            return KinematicsManager.Instance.Robot?.CYVIREL.rServices;
        }


        /// <summary>
        /// Refreshes the configuration view on the UI thread. It first resets the radio buttons and
        /// m_targetWiFiMode to the last configured mode and unticks the change checkbox, which
        /// discards any pending edit. NotAvailable shows only the not-supported note and an
        /// optional error. Otherwise visibility follows board support and the blocked and module
        /// flags, the fields are cleared, and only the fields of the reported mode are filled.
        /// </summary>
        private void InvokeUpdateWiFiConfigUI(RemoteServices.WiFiMode mode, string ssid, string staticIPAddress, string staticRouterIP, bool blocked,
            bool moduleNotLoaded, string errorMsg)
        {
            SetWiFiModeUI(m_configuredWiFiMode);
            // Setting a radio button fires its Checked handler, which also sets m_targetWiFiMode.
            // This assignment keeps the two consistent when the button was already checked and no
            // event fires.
            m_targetWiFiMode = m_configuredWiFiMode;
            cbChangeWiFiConfig.IsChecked = false;

            if (mode == RemoteServices.WiFiMode.NotAvailable)
            {
                tbWiFiNotSupported.Visibility = Visibility.Visible;
                spWiFiConfig.Visibility = Visibility.Collapsed;
                // The status grid always shares the configuration panel's visibility.
                gStatus.Visibility = spWiFiConfig.Visibility;
                tbWiFiBlocked.Visibility = Visibility.Collapsed;
                spWiFiUnblock.Visibility = Visibility.Collapsed;
                tbWiFiNotLoaded.Visibility = Visibility.Collapsed;
                // errorMsg must be non-null here; an empty string hides the error area.
                spWiFiError.Visibility = (errorMsg.Length > 0) ? Visibility.Visible : Visibility.Collapsed;
                tbWiFiError.Text = errorMsg;
            }
            else
            {
                // Support is read again from the board type. With no remote services, as during a
                // reset, the config panel and status grid are hidden and the not-supported note is
                // shown.
                bool supported = GetRemoteServices()?.GetBoardType() == BoardType.Raspberry;
                tbWiFiNotSupported.Visibility = supported == false ? Visibility.Visible : Visibility.Collapsed;
                spWiFiConfig.Visibility = supported == true ? Visibility.Visible : Visibility.Collapsed;
                gStatus.Visibility = spWiFiConfig.Visibility;
                tbWiFiBlocked.Visibility = blocked == true ? Visibility.Visible : Visibility.Collapsed;
                spWiFiUnblock.Visibility = blocked == true ? Visibility.Visible : Visibility.Collapsed;
                tbWiFiNotLoaded.Visibility = moduleNotLoaded == true ? Visibility.Visible : Visibility.Collapsed;
                spWiFiError.Visibility = (errorMsg.Length > 0) ? Visibility.Visible : Visibility.Collapsed;
                tbWiFiError.Text = errorMsg;
                // All fields are blanked first, so values from a previous mode never remain in the
                // other mode's fields.
                tbSSIDAP.Text = "";
                tbSSIDInfra.Text = "";
                tbIPAddressAP.Text = "";
                tbIPAddressInfra.Text = "";
                tbRouterIPAddressInfra.Text = "";

                switch (mode)
                {
                    
                    // Disabled, Unknown and any other mode leave every field empty.
                    case RemoteServices.WiFiMode.Disabled:
                        break;
                    case RemoteServices.WiFiMode.AccessPoint:
                        tbSSIDAP.Text = ssid;
                        tbIPAddressAP.Text = staticIPAddress;                        
                        break;

                    case RemoteServices.WiFiMode.Infrastructure:
                        tbSSIDInfra.Text = ssid;
                        tbIPAddressInfra.Text = staticIPAddress;
                        tbRouterIPAddressInfra.Text = staticRouterIP;                        
                        break;
                }
            }
        }


        /// <summary>
        /// Marshals to the UI thread. From a worker it posts asynchronously and returns at once, so
        /// the UI changes later; on the UI thread it runs inline.
        /// </summary>
        private void UpdateWiFiConfigUI(RemoteServices.WiFiMode mode, string ssid, string staticIPAddress, string staticRouterIP, bool blocked,
            bool moduleNotLoaded, string errorMsg)
        {
            if (Dispatcher.CheckAccess() == false)
            {
                Dispatcher.BeginInvoke(new WiFiConfigUpdateInvoker(InvokeUpdateWiFiConfigUI), mode, ssid, staticIPAddress, staticRouterIP, 
                    blocked, moduleNotLoaded, errorMsg);
            }
            else
            {
                InvokeUpdateWiFiConfigUI(mode, ssid, staticIPAddress, staticRouterIP, blocked, moduleNotLoaded, errorMsg);
            }
        }


        /// <summary>
        /// Shows the detected mode and decides whether a restart is pending by comparing it with
        /// m_configuredWiFiMode. Example: if the configured mode is Infrastructure but the detected
        /// mode is Disabled, restartRequired becomes true and the restart note appears.
        /// </summary>
        private void InvokeUpdateWiFiStatusUI(RemoteServices.WiFiMode configuredMode, RemoteServices.WiFiModeIwconfig detectedMode, bool enabled, double linkQuality, double bitrate)
        {
            m_activeWiFiMode = detectedMode;

            bool restartRequired;

            switch (m_activeWiFiMode)
            {
                case RemoteServices.WiFiModeIwconfig.Disabled:
                    tbStatusMode.Text = App.LoadString("NetConfigModeDisabled");
                    restartRequired = (m_configuredWiFiMode != RemoteServices.WiFiMode.Disabled);                    
                    break;

                case RemoteServices.WiFiModeIwconfig.Master:
                    tbStatusMode.Text = App.LoadString("NetConfigModeMaster");
                    // Master counts as matching either configured AccessPoint or Infrastructure,
                    // so only a configured Disabled flags a restart here.
                    restartRequired = ((m_configuredWiFiMode != RemoteServices.WiFiMode.AccessPoint) && (m_configuredWiFiMode != RemoteServices.WiFiMode.Infrastructure));
                    break;                

                case RemoteServices.WiFiModeIwconfig.Managed:
                    tbStatusMode.Text = App.LoadString("NetConfigModeInfra");
                    restartRequired = (m_configuredWiFiMode != RemoteServices.WiFiMode.Infrastructure);
                    break;

                // default is stacked with Unknown, so any other value reads as disabled and never
                // asks for a restart.
                default:
                case RemoteServices.WiFiModeIwconfig.Unknown:
                    tbStatusMode.Text = App.LoadString("NetConfigModeDisabled");
                    restartRequired = false;
                    break;
            }

            tbStatusConnected.Text = (enabled == true) ? App.LoadString("NetConfigConnd") : App.LoadString("NetConfigNotConnd");
            // The connection row appears only in Managed mode.
            tbStatusConnected.Visibility = lStatusConnected.Visibility = (m_activeWiFiMode == RemoteServices.WiFiModeIwconfig.Managed) ? Visibility.Visible : Visibility.Collapsed;
            tbRestartRequired.Visibility = (restartRequired == true) ? Visibility.Visible : Visibility.Collapsed;

            // Quality and bitrate are shown only in Managed mode. Quality is formatted as a whole
            // percent, so 0.73 shows as 73 %.
            if (detectedMode == RemoteServices.WiFiModeIwconfig.Managed)
            {
                tbStatusQuality.Text = linkQuality.ToString("P0");
                // Bitrate is in bits per second and is scaled to the largest unit it exceeds, with
                // one decimal. For example, 54000000 gives 54.0 Mb/s. Because the comparisons are
                // strict, exactly 1000000 gives 1000.0 kb/s.
                if (bitrate > 1000000000.0)
                    tbStatusBitrate.Text = $"{bitrate / 1000000000.0:F1} Gb/s";
                else if (bitrate > 1000000.0)
                    tbStatusBitrate.Text = $"{bitrate / 1000000.0:F1} Mb/s";
                else if (bitrate > 1000)
                    tbStatusBitrate.Text = $"{bitrate / 1000.0:F1} kb/s";
                else
                    tbStatusBitrate.Text = $"{bitrate:F1} b/s";

                lStatusBitrate.Visibility = Visibility.Visible;
                lStatusQuality.Visibility = Visibility.Visible;
                tbStatusBitrate.Visibility = Visibility.Visible;
                tbStatusQuality.Visibility = Visibility.Visible;
            }
            else
            {
                // Outside Managed mode both texts get the not-available placeholder and both rows
                // collapse.
                tbStatusQuality.Text = UnitsProvider.Instance.NA;
                tbStatusBitrate.Text = UnitsProvider.Instance.NA;
                lStatusBitrate.Visibility = Visibility.Collapsed;
                lStatusQuality.Visibility = Visibility.Collapsed;
                tbStatusBitrate.Visibility = Visibility.Collapsed;
                tbStatusQuality.Visibility = Visibility.Collapsed;
            }            
        }


        /// <summary>
        /// Same marshalling as UpdateWiFiConfigUI: posted asynchronously from a worker and run
        /// inline on the UI thread.
        /// </summary>
        private void UpdateWiFiStatusUI(RemoteServices.WiFiMode configuredMode, RemoteServices.WiFiModeIwconfig detectedMode, bool enabled, double linkQuality, double bitrate)
        {
            if (Dispatcher.CheckAccess() == false)
            {
                Dispatcher.BeginInvoke(new WiFiStatusUpdateInvoker(InvokeUpdateWiFiStatusUI), configuredMode, detectedMode, enabled, linkQuality, bitrate);
            }
            else
            {
                InvokeUpdateWiFiStatusUI(configuredMode, detectedMode, enabled, linkQuality, bitrate);
            }
        }


        /// <summary>
        /// Puts the panel into its empty state. It disables editing, then feeds an Unknown
        /// configuration with empty strings, which the update needs to be non-null, and an Unknown
        /// status. Together these hide the configuration panel and the detail status rows.
        /// </summary>
        private void InvokeReset()
        {
            IsConfigInitialized = false;
            UpdateWiFiConfigUI(RemoteServices.WiFiMode.Unknown, "", "","", false, false, "");
            UpdateWiFiStatusUI(RemoteServices.WiFiMode.NotAvailable, RemoteServices.WiFiModeIwconfig.Unknown, false, 0.0, 0.0);
        }


        /// <summary>
        /// Public entry used on disconnect and at the start of Init. It clears the flag on the
        /// calling thread, then runs the UI reset. From a worker it blocks in Dispatcher.Invoke
        /// until the reset is done, so the UI posts that Init makes afterwards run after it.
        /// </summary>
        public void ResetInitialized()
        {
            IsConfigInitialized = false;

            if (Dispatcher.CheckAccess() == true)
            {
                InvokeReset();
            }
            else
            {
                Dispatcher.Invoke(new Action(InvokeReset));
            }
        }


        /// <summary>
        /// Starts Init on a thread-pool task and returns that task; the callers here do not wait
        /// for it.
        /// </summary>
        public System.Threading.Tasks.Task InitAsync()
        {
            return System.Threading.Tasks.Task.Factory.StartNew(Init);
        }

        /// <summary>
        /// Reload sequence: reset, detect the board and configured mode, show it, point the network
        /// validation rules at the controller's wired address, fold the mode into
        /// m_configuredWiFiMode, then read live status and enable editing and polling. Exceptions
        /// are logged, and editing stays disabled if one occurs before the final step.
        /// </summary>
        private void Init()
        {
            try
            {
                ResetInitialized();

                RemoteServices remoteServices = GetRemoteServices();
                // WiFi is assumed unavailable until a supported board reports a mode.
                m_currentWifiMode = RemoteServices.WiFiMode.NotAvailable;
                if (remoteServices?.GetBoardType() == BoardType.Raspberry)
                {
                    m_currentWifiMode = remoteServices.DetectWiFiMode(out string ssid, out string staticIPAddress, out string staticRouterIP, out bool blocked, out bool moduleNotLoaded,
                        out string errorMsg);
                    m_configuredWiFiMode = ((m_currentWifiMode == RemoteServices.WiFiMode.AccessPoint) || (m_currentWifiMode == RemoteServices.WiFiMode.Infrastructure))
                        ? m_currentWifiMode : RemoteServices.WiFiMode.Disabled;
                    UpdateWiFiConfigUI(m_currentWifiMode, ssid, staticIPAddress, staticRouterIP, blocked, moduleNotLoaded, errorMsg);

                    try
                    {
                        // The wired interface address becomes the reference network address for
                        // all three IPNetworkEqual rules. A failure here is logged but does not
                        // stop initialization.
                        remoteServices.GetEthernetAdapterInfo(out string ethernetIpAdress, out string _);
                        validationRuleNetAddressAP.NetworkAddress = ethernetIpAdress;
                        validationRuleNetAddressInfra.NetworkAddress = ethernetIpAdress;
                        validationRuleRouterNetAddressInfra.NetworkAddress = ethernetIpAdress;
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("Exception while setting up validation rules for network configuration: {0}", ex.Message);
                    }
                }
                else
                {
                    UpdateWiFiConfigUI(m_currentWifiMode, "", "", "", false, false, "");
                }


                // Only AccessPoint and Infrastructure are kept as configured modes; NotAvailable,
                // Unknown and anything else count as Disabled for the form reset and the restart
                // check.
                switch (m_currentWifiMode)
                {                    
                    case RobotControl.Hardware.RemoteServices.WiFiMode.AccessPoint:
                        m_configuredWiFiMode = RemoteServices.WiFiMode.AccessPoint;
                        break;
                    case RobotControl.Hardware.RemoteServices.WiFiMode.Infrastructure:
                        m_configuredWiFiMode = RemoteServices.WiFiMode.Infrastructure;
                        break;
                    default:
                        m_configuredWiFiMode = RemoteServices.WiFiMode.Disabled;
                        break;
                }

                // remoteServices is non-null here, because m_currentWifiMode leaves NotAvailable
                // only inside the Raspberry branch.
                if (m_currentWifiMode != RemoteServices.WiFiMode.NotAvailable)
                {
                    remoteServices.iwconfigCYVIREL(out RemoteServices.WiFiModeIwconfig detectedMode, out bool connected, out double linkQuality, out double bitrate, out string _);
                    UpdateWiFiStatusUI(m_currentWifiMode, detectedMode, connected, linkQuality, bitrate);
                    // Polling starts at once only if the panel is currently visible; otherwise a
                    // later visibility change starts it.
                    m_statusUpdateTimer.Enabled = IsVisible;
                    // Set last, so IsChanged and Apply stay inert until the configuration and
                    // status have been requested.
                    IsConfigInitialized = true;
                }
                else
                {
                    UpdateWiFiStatusUI(RemoteServices.WiFiMode.NotAvailable, RemoteServices.WiFiModeIwconfig.Unknown, false, 0.0, 0.0);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Exception while loading WiFi configuration: {0}", ex.Message);
            }
        }


        /// <summary>
        /// Syncs the radio buttons and the mode-specific field groups to a mode; anything other
        /// than AccessPoint or Infrastructure shows Disabled. Checking a button raises its Checked
        /// handler, which calls back here with the same mode. The second pass finds the button
        /// already checked, so no further event fires. Afterwards the view model is asked to update
        /// its three address properties.
        /// </summary>
        private void SetWiFiModeUI(RemoteServices.WiFiMode mode)
        {
            switch (mode)
            {                
                default:
                case RemoteServices.WiFiMode.Disabled:
                    rbWiFiDisabled.IsChecked = true;
                    gWiFiConfigAP.Visibility = Visibility.Collapsed;
                    gWiFiConfigInfra.Visibility = Visibility.Collapsed;
                    break;

                case RemoteServices.WiFiMode.AccessPoint:
                    rbWiFiAccessPoint.IsChecked = true;
                    gWiFiConfigAP.Visibility = Visibility.Visible;
                    gWiFiConfigInfra.Visibility = Visibility.Collapsed;
                    break;

                case RemoteServices.WiFiMode.Infrastructure:
                    rbWiFiInfrastructure.IsChecked = true;
                    gWiFiConfigAP.Visibility = Visibility.Collapsed;
                    gWiFiConfigInfra.Visibility = Visibility.Visible;
                    break;
            }

            var model = (NetworkConfiguration_ViewModel)this.DataContext;
            model.UpdateIPAddressAP();
            model.UpdateIPAddressInfra();
            model.UpdateRouterIPAddressInfra();
        }

        /// <summary>
        /// These helpers run a rule from the XAML directly, outside binding and with invariant
        /// culture, and reduce its result to pass or fail. This lets Apply check addresses again on
        /// the worker task.
        /// </summary>
        private bool ValidateIPAddressAP(string ipAddress)
        {
            var res = ruleIPAddressAP.Validate(ipAddress, CultureInfo.InvariantCulture);
            return res.IsValid;
        }

        private bool ValidateIPAddressInfra(string ipAddress)
        {
            var res = ruleIPAddressInfra.Validate(ipAddress, CultureInfo.InvariantCulture);
            return res.IsValid;
        }

        private bool ValidateIPNetworkAP(string ipAddress)
        {
            var res = validationRuleNetAddressAP.Validate(ipAddress, CultureInfo.InvariantCulture);
            return res.IsValid;
        }

        private bool ValidateIPNetworkInfra(string ipAddress)
        {
            var res = validationRuleNetAddressInfra.Validate(ipAddress, CultureInfo.InvariantCulture);
            return res.IsValid;
        }

        /// <summary>
        /// The disable request runs on a pool task, so Apply returns before the controller has
        /// handled it.
        /// </summary>
        private void ApplyWiFiConfigDisable(RemoteServices rServices)
        {
            Task.Factory.StartNew(delegate ()
            {
                rServices.ConfigureWiFiDisable(false);
            });
        }

        /// <summary>
        /// Checks run in two stages. The quick checks run on the calling thread and return at once
        /// with an error dialog: a non-empty SSID, a password of at least 8 characters, and a
        /// non-empty IP that still matches the text box. The rule-based address checks and the
        /// controller call then run on a pool task.
        /// </summary>
        private void ApplyWiFiConfigAccessPoint(RemoteServices rServices, string ssid, string password, string ipAddress, string ethernetIpAddress)
        {
            if (string.IsNullOrEmpty(ssid))
            {
                log.Error("Could not change WiFi access point on robot control, empty SSID!");
                MessageDialog.ShowError(App.LoadString("NetConfig_ApplyAP_SSID"), App.LoadString("NetConfig_Apply_Title_WiFi"), true, MessageDialog.Buttons.OK, true);
                return;
            }

            if (string.IsNullOrEmpty(password) || (password.Length < 8))
            {
                log.Error("Could not change WiFi access point on robot control, password too short!");
                MessageDialog.ShowError(App.LoadString("NetConfig_ApplyAP_PW"), App.LoadString("NetConfig_Apply_Title_WiFi"), true, MessageDialog.Buttons.OK, true);
                return;
            }

            if (string.IsNullOrEmpty(ipAddress))
            {
                log.ErrorFormat("Could not change WiFi access point on robot control, empty or invalid IP address '{0}'!", ipAddress);
                MessageDialog.ShowError(App.LoadString("NetConfig_ApplyAP_IP"), App.LoadString("NetConfig_Apply_Title_WiFi"), true, MessageDialog.Buttons.OK, true);
                return;
            }

            // The bound view-model value can differ from the text box when a validation rule
            // rejected the last edit and WPF did not write it back. Refusing in that case keeps a
            // stale address from being applied.
            if(this.tbIPAddressAP.Text != ipAddress)
            {
                MessageDialog.ShowError(App.LoadString("NetConfigInvalidIP"), App.LoadString("NetConfig_Apply_Title_WiFi"), true, MessageDialog.Buttons.OK, true);
                return;
            }

            // A failed check inside the task shows its error and returns without calling the
            // controller.
            Task.Factory.StartNew(delegate ()
            {                
                if(ValidateIPAddressAP(ipAddress) == false)
                {
                    MessageDialog.ShowError(App.LoadString("NetConfigInvalidIP"), App.LoadString("NetConfig_Apply_Title_WiFi"), true, MessageDialog.Buttons.OK, true);
                    return;
                }

                if(ValidateIPNetworkAP(ipAddress) == false)
                {
                    MessageDialog.ShowError(App.LoadString("NetConfigNetworkMustBeDifferent", ipAddress), App.LoadString("NetConfig_Apply_Title_WiFi"), true, MessageDialog.Buttons.OK, true);
                    return;
                }
                
                rServices.ConfigureWiFiAccessPoint(ssid, password, ipAddress, false);                
            });
        }

        /// <summary>
        /// Infrastructure apply requires an SSID and a password of at least 8 characters, but the
        /// IP and router addresses are optional. A null address becomes empty, and a non-empty one
        /// must pass its rule before the request is sent on a pool task.
        /// </summary>
        private void ApplyWiFiConfigInfrastructure(RemoteServices rServices, string ssid, string password, string ipAddress, string routerIpAddress, string ethernetIpAddress)
        {
            if (string.IsNullOrEmpty(ssid))
            {
                log.Error("Could not change WiFi infrastructure mode on robot control, empty SSID!");
                MessageDialog.ShowError(App.LoadString("NetConfig_ApplyInfra_SSID"), App.LoadString("NetConfig_Apply_Title_WiFi"), true, MessageDialog.Buttons.OK, true);
                return;
            }

            if (string.IsNullOrEmpty(password) || (password.Length < 8))
            {
                log.Error("Could not change WiFi infrastructure mode on robot control, password too short!");
                MessageDialog.ShowError(App.LoadString("NetConfig_ApplyInfra_PW"), App.LoadString("NetConfig_Apply_Title_WiFi"), true, MessageDialog.Buttons.OK, true);
                return;
            }

            Task.Factory.StartNew(delegate ()
            {
                if (ipAddress == null)
                {
                    ipAddress = "";
                }
                else
                {                    
                    // An empty address skips the address-format check.
                    if ((ipAddress.Length > 0) && (ValidateIPAddressInfra(ipAddress) == false))
                    {
                        MessageDialog.ShowError(App.LoadString("NetConfigInvalidIP"), App.LoadString("NetConfig_Apply_Title_WiFi"), true, MessageDialog.Buttons.OK, true);
                        return;
                    }


                    if (ValidateIPNetworkInfra(ipAddress) == false)
                    {
                        MessageDialog.ShowError(App.LoadString("NetConfigNetworkMustBeDifferent", ipAddress), App.LoadString("NetConfig_Apply_Title_WiFi"), true, MessageDialog.Buttons.OK, true);
                        return;
                    }
                }

                if (routerIpAddress == null)
                {
                    routerIpAddress = "";
                }
                else
                {                    
                    if ((routerIpAddress.Length > 0) && (ValidateIPAddressInfra(routerIpAddress) == false))
                    {
                        string msgtext = App.LoadString("NetConfigInvalidRouterIP");
                        log.Error(msgtext);
                        MessageDialog.ShowError(msgtext, App.LoadString("NetConfig_Apply_Title_WiFi"), true, MessageDialog.Buttons.OK, true);
                        return;
                    }

                    // The router may not equal the controller's wired address, which Apply takes
                    // from remoteServices.IpAddress.
                    if (routerIpAddress == ethernetIpAddress)
                    {
                        MessageDialog.ShowError(App.LoadString("NetConfigRouterIpNotEqualEth", ethernetIpAddress), App.LoadString("NetConfig_Apply_Title_WiFi"), true, MessageDialog.Buttons.OK, true);
                        return;
                    }                        
                }

                rServices.ConfigureWiFiInfrastructure(ssid, password, ipAddress, routerIpAddress, false);              
            });
        }

        /// <summary>
        /// Reports a pending change only when initialized and the change checkbox is ticked;
        /// picking a different radio button alone does not count.
        /// </summary>
        public bool IsChanged()
        {
            if (IsConfigInitialized == false)
                return false;

            return cbChangeWiFiConfig.IsChecked.GetValueOrDefault();
        }

        /// <summary>
        /// Sends the selected mode to the controller when initialized and the change box is ticked.
        /// The Apply helpers return before their tasks finish, so requiresRestartCore is set
        /// without waiting for the outcome. requiresRestartGUI is left as passed in.
        /// </summary>
        public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
        {
            if (IsConfigInitialized == true)
            {
                if (cbChangeWiFiConfig.IsChecked.GetValueOrDefault() == true)
                {
                    RemoteServices remoteServices = GetRemoteServices();
                    if (remoteServices == null)
                    {
                        log.Error("Could not apply WiFi configuration, remote services not available");
                        return;
                    }

                    if (remoteServices.GetBoardType() != BoardType.Raspberry)
                    {
                        log.Error("Could not apply WiFi configuration, not connected to a supported robot control");
                        return;
                    }

                    var model = (NetworkConfiguration_ViewModel)this.DataContext;                                        
                    // The controller's connection address serves as the wired address for the
                    // router check.
                    string ethernetIpAddress = remoteServices.IpAddress;
                    // Passwords come straight from the PasswordBoxes, which have no binding. The
                    // other inputs come from bound view-model properties.
                    string passwordAP = tbPasswordAP.Password;
                    string passwordInfra = tbPasswordInfra.Password;

                    // Unknown or NotAvailable targets match no case and nothing is sent, but the
                    // checkbox is still cleared below.
                    switch (m_targetWiFiMode)
                    {
                        case RemoteServices.WiFiMode.Disabled:                            
                            ApplyWiFiConfigDisable(remoteServices);
                            requiresRestartCore = true;
                            break;
                        case RemoteServices.WiFiMode.AccessPoint:                            
                            ApplyWiFiConfigAccessPoint(remoteServices, model.SSIDAP, passwordAP, model.IPAddressAP, ethernetIpAddress);
                            requiresRestartCore = true;
                            break;
                        case RemoteServices.WiFiMode.Infrastructure:                            
                            ApplyWiFiConfigInfrastructure(remoteServices, model.SSIDInfra, passwordInfra, model.IPAddressInfra, model.RouterIPAddressInfra, ethernetIpAddress);
                            requiresRestartCore = true;
                            break;
                    }

                    // Clear checkbox after apply
                    cbChangeWiFiConfig.IsChecked = false;
                }
            }
        }

        /// <summary>
        /// Each radio handler records the user's target mode and syncs the visible field group.
        /// They also fire when code sets IsChecked.
        /// </summary>
        private void rbWiFiDisabled_Checked(object sender, RoutedEventArgs e)
        {
            m_targetWiFiMode = RemoteServices.WiFiMode.Disabled;         
            SetWiFiModeUI(m_targetWiFiMode);
        }

        private void rbWiFiAccessPoint_Checked(object sender, RoutedEventArgs e)
        {
            m_targetWiFiMode = RemoteServices.WiFiMode.AccessPoint;         
            SetWiFiModeUI(m_targetWiFiMode);
        }

        private void rbWiFiInfrastructure_Checked(object sender, RoutedEventArgs e)
        {
            m_targetWiFiMode = RemoteServices.WiFiMode.Infrastructure;
            SetWiFiModeUI(m_targetWiFiMode);
        }

        /// <summary>
        /// Asks the controller to lift the WiFi block, then reloads everything in the background so
        /// the blocked note and status match the new state.
        /// </summary>
        private void bWiFiUnblock_Click(object sender, RoutedEventArgs e)
        {
            RemoteServices remoteServices = GetRemoteServices();
            if (remoteServices == null)
            {
                log.Error("Could unblock WiFi, remote services not available");
                return;
            }

            if (remoteServices?.GetBoardType() != BoardType.Raspberry)
            {
                log.Error("Could unblock WiFi, not connected to a supported robot control");
                return;
            }

            remoteServices.UnblockWiFi(false);
            InitAsync();
        }

        /// <summary>
        /// Opens the link through the main window's website helper. Marking the event handled stops
        /// WPF's default navigation from also running.
        /// </summary>
        void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            MainWindow.OpenWebsite(e.Uri.AbsoluteUri);
            e.Handled = true;
        }
    }
}
