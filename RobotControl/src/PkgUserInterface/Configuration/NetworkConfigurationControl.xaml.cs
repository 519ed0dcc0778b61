/*
 * Drives the wireless settings panel for a robot controller board reached over a remote shell.
 * Once the embedded connection control reports a live link to a Raspberry board, a background task
 * reads the board's stored wireless configuration and its live interface state, then queues both
 * onto the UI thread. Three mode fields (configured, operator target, live) are cross-checked to
 * flag a configuration that is stored but not yet active. Init must run first to blank the fields
 * and flags. Apply later validates the input and sends the target mode to the board on a worker
 * thread.
 */
using log4net;
using Renci.SshNet;
using static RobotControl.Hardware.RemoteServices;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Configuration;
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace RobotControl.PkgUserInterface.Configuration {
    /// <summary>
    /// Interaction logic for NetworkConfigurationControl.xaml
    /// </summary>
    public partial class NetworkConfigurationControl : UserControl {
        /// <summary>
        /// Per-class logger; only the apply paths write to it, when an SSID, password or router
        /// address is rejected.
        /// </summary>
        private static readonly log4net.ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Mode read from the board's configuration. It starts as Unknown and is only ever
        /// reassigned by ReloadWifiConfigTask, which stores Disabled, AccessPoint or
        /// Infrastructure.
        /// </summary>
        private WiFiMode ConfiguredWiFiMode = WiFiMode.Unknown;
        /// <summary>
        /// Mode the operator wants. Apply switches on it, so while it is still Unknown, Apply sends
        /// nothing.
        /// </summary>
        private WiFiMode TargetWiFiMode = WiFiMode.Unknown;
        /// <summary>
        /// Live mode reported by the iwconfig call; it is compared against ConfiguredWiFiMode to
        /// detect a pending change.
        /// </summary>
        private WiFiModeIwconfig ActiveWiFiMode;
        /// <summary>
        /// The configuration half and the status half of a reload arrive as separate dispatcher
        /// calls, and each sets its own flag. Whichever half lands second is the one that can show
        /// the not-applied notice.
        /// </summary>
        private bool ConfigurationLoaded = false;
        private bool StatusLoaded = false;
        private bool ConfiguredButNotApplied = false;

        public NetworkConfigurationControl() {
            InitializeComponent();

            // Both events may be raised off the UI thread, so the handlers go through UpdateUI,
            // which marshals to the dispatcher.
            sshConnectionControl.ConnectionChanged += OnConnectionChanged;
            sshConnectionControl.ConnectingChanged += OnConnectingChanged;
        }

        private void OnConnectingChanged(bool status) {
            UpdateUI();
        }

        /// <summary>
        /// A wireless reload starts only for Raspberry boards. For other boards ConfigurationLoaded
        /// stays false, so the status and config panels stay hidden.
        /// </summary>
        private void OnConnectionChanged(bool status) {
            UpdateUI();

            if (status && sshConnectionControl.RemoteServices.BoardType == Hardware.BoardType.Raspberry) {
                ReloadWifiConfig();
            }
        }

        /// <summary>
        /// Must run on the UI thread. It only hides elements; making the panels visible is left to
        /// InvokeUpdateWiFiConfigUI once data has arrived.
        /// </summary>
        private void InvokeUpdateUI() {
            bool connected = !sshConnectionControl.Connecting && sshConnectionControl.ConnectionAvailable;
            sshConnectionControl.Visibility = connected ? Visibility.Collapsed : Visibility.Visible;

            // Example: ConnectionAvailable true, Connecting false, ConfigurationLoaded false shows
            // the loading text. With no connection available, the text is always collapsed.
            tbLoadingConfig.Visibility = ((ConfigurationLoaded && !sshConnectionControl.Connecting) || !sshConnectionControl.ConnectionAvailable) ? Visibility.Collapsed : Visibility.Visible;
            // Until a configuration load completes, every notice and panel is hidden so results
            // from a previous connection never linger.
            if (!ConfigurationLoaded) {
                tbWiFiNotAvailable.Visibility = Visibility.Collapsed;

                gbWiFiStatus.Visibility = Visibility.Collapsed;
                gbWiFiConfig.Visibility = Visibility.Collapsed;

                tbWiFiBlocked.Visibility = Visibility.Collapsed;
                spWiFiUnblock.Visibility = Visibility.Collapsed;
                tbWiFiNotLoaded.Visibility = Visibility.Collapsed;
                tbWiFiConfiguredButNotApplied.Visibility = Visibility.Collapsed;
                spWiFiError.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Callable from any thread. Off the UI thread, BeginInvoke only queues the work, so this
        /// returns before the UI has changed.
        /// </summary>
        private void UpdateUI() {
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(new Action(InvokeUpdateUI));
            } else {
                InvokeUpdateUI();
            }
        }

        /// <summary>
        /// Typed delegate so BeginInvoke can carry the seven loaded values to the UI thread.
        /// </summary>
        private delegate void WiFiConfigUpdateInvoker(WiFiMode mode, string ssid, string staticIPAddress, string staticRouterIP, bool blocked, bool moduleNotLoaded, string errorMsg);
        /// <summary>
        /// The radio selection follows the ConfiguredWiFiMode field, which maps NotAvailable and
        /// unrecognised modes to Disabled. The branches below use the raw mode argument instead.
        /// TargetWiFiMode is assigned explicitly because a radio button that is already checked
        /// raises no Checked event to update it.
        /// </summary>
        private void InvokeUpdateWiFiConfigUI(WiFiMode mode, string ssid, string staticIPAddress, string staticRouterIP, bool blocked, bool moduleNotLoaded, string errorMsg) {
            SetWiFiModeUI(ConfiguredWiFiMode);
            TargetWiFiMode = ConfiguredWiFiMode;
            ConfigurationLoaded = true;

            // With no wireless hardware, only the not-available notice and any error text from the
            // board are shown.
            if (mode == WiFiMode.NotAvailable) {
                tbWiFiNotAvailable.Visibility = Visibility.Visible;

               gbWiFiStatus.Visibility = Visibility.Collapsed;
               gbWiFiConfig.Visibility = Visibility.Collapsed;

               tbWiFiBlocked.Visibility = Visibility.Collapsed;
               spWiFiUnblock.Visibility = Visibility.Collapsed;
               tbWiFiNotLoaded.Visibility = Visibility.Collapsed;

                spWiFiError.Visibility = errorMsg.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                tbWiFiError.Text = errorMsg;
            } else {
                // Without a finished connection the panels stay hidden. On a connected board that
                // is not a Raspberry, the not-available notice is shown instead.
                bool connected = !sshConnectionControl.Connecting && sshConnectionControl.ConnectionAvailable;
                bool localHost = !connected;
                bool usingRaspberry = sshConnectionControl.RemoteServices.BoardType == Hardware.BoardType.Raspberry;
                tbWiFiNotAvailable.Visibility = !localHost && !usingRaspberry ? Visibility.Visible : Visibility.Collapsed;

                gbWiFiStatus.Visibility = localHost ? Visibility.Collapsed : Visibility.Visible;
                gbWiFiConfig.Visibility = localHost ? Visibility.Collapsed : Visibility.Visible;

                tbWiFiBlocked.Visibility = blocked ? Visibility.Visible : Visibility.Collapsed;
                spWiFiUnblock.Visibility = blocked ? Visibility.Visible : Visibility.Collapsed;
                tbWiFiNotLoaded.Visibility = moduleNotLoaded ? Visibility.Visible : Visibility.Collapsed;
                // Shown here only if the status half has already arrived; otherwise
                // InvokeUpdateWiFiStatusUI shows it when it lands.
                tbWiFiConfiguredButNotApplied.Visibility = StatusLoaded && ConfiguredButNotApplied ? Visibility.Visible : Visibility.Collapsed;

                spWiFiError.Visibility = errorMsg.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
                tbWiFiError.Text = errorMsg;

                // All fields are blanked first, so the fields of the unused mode stay empty. These
                // texts are two-way bound with PropertyChanged triggers, so the writes below also
                // reach the view model and run its validation rules.
                tbSSIDAP.Text = "";
                tbSSIDInfra.Text = "";
                tbIPAddressAP.Text = "";
                tbIPAddressInfra.Text = "";
                tbRouterIPAddressInfra.Text = "";

                if (mode == WiFiMode.AccessPoint) {
                    tbSSIDAP.Text = ssid;
                    tbIPAddressAP.Text = staticIPAddress;
                } else if (mode == WiFiMode.Infrastructure) {
                    tbSSIDInfra.Text = ssid;
                    tbIPAddressInfra.Text = staticIPAddress;
                    tbRouterIPAddressInfra.Text = staticRouterIP;
                }
            }

            // Re-evaluates the loading text now that ConfigurationLoaded is true.
            UpdateUI();
        }

        private void UpdateWiFiConfigUI(WiFiMode mode, string ssid, string staticIPAddress, string staticRouterIP, bool blocked, bool moduleNotLoaded, string errorMsg) {
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(new WiFiConfigUpdateInvoker(InvokeUpdateWiFiConfigUI), mode, ssid, staticIPAddress, staticRouterIP, blocked, moduleNotLoaded, errorMsg);
            } else {
                InvokeUpdateWiFiConfigUI(mode, ssid, staticIPAddress, staticRouterIP, blocked, moduleNotLoaded, errorMsg);
            }
        }

        private delegate void WiFiStatusUpdateInvoker(WiFiMode coniguredMode, WiFiModeIwconfig detectedMode, bool connected, double linkQuality, double bitrate);
        /// <summary>
        /// Compares the live mode with the ConfiguredWiFiMode field. The configuredMode argument is
        /// not read here.
        /// </summary>
        private void InvokeUpdateWiFiStatusUI(WiFiMode configuredMode, WiFiModeIwconfig detectedMode, bool enabled, double linkQuality, double bitrate) {
            ActiveWiFiMode = detectedMode;
            StatusLoaded = true;

            // Master counts as applied for both AccessPoint and Infrastructure, while Managed
            // counts only for Infrastructure. Example: configured AccessPoint with live Managed
            // sets the flag. An unknown live mode shows the disabled text and sets the flag
            // whenever a reload has already stored a configured mode.
            switch (ActiveWiFiMode) {
                case WiFiModeIwconfig.Disabled:
                    tbStatusMode.Text = App.LoadString("NetConfigModeDisabled");
                    ConfiguredButNotApplied = ConfiguredWiFiMode != WiFiMode.Disabled;
                    break;
                default:
                case WiFiModeIwconfig.Unknown:
                    tbStatusMode.Text = App.LoadString("NetConfigModeDisabled");
                    ConfiguredButNotApplied = ConfiguredWiFiMode != WiFiMode.Unknown;
                    break;
                case WiFiModeIwconfig.Master:
                    tbStatusMode.Text = App.LoadString("NetConfigModeMaster");
                    ConfiguredButNotApplied = ConfiguredWiFiMode != WiFiMode.AccessPoint && ConfiguredWiFiMode != WiFiMode.Infrastructure;
                    break;
                case WiFiModeIwconfig.Managed:
                    tbStatusMode.Text = App.LoadString("NetConfigModeInfra");
                    ConfiguredButNotApplied = ConfiguredWiFiMode != WiFiMode.Infrastructure;
                    break;
            }

            tbStatusConnected.Text = enabled ? App.LoadString("NetConfigConnd") : App.LoadString("NetConfigNotConnd");
            // The connection row is shown only in Managed mode; in the other modes the connected
            // value is set but hidden.
            tbStatusConnected.Visibility = lStatusConnected.Visibility = (ActiveWiFiMode == WiFiModeIwconfig.Managed) ? Visibility.Visible : Visibility.Collapsed;
            // Counterpart of the check in InvokeUpdateWiFiConfigUI: the notice appears once both
            // halves are in.
            tbWiFiConfiguredButNotApplied.Visibility = (ConfigurationLoaded && ConfiguredButNotApplied) ? Visibility.Visible : Visibility.Collapsed;

            if (detectedMode == WiFiModeIwconfig.Managed) {
                // P0 turns a 0..1 fraction into a whole percent, e.g. 0.73 becomes about 73 % in
                // the current culture's format.
                tbStatusQuality.Text = linkQuality.ToString("P0");

                // The thresholds are strict. 54e6 shows "54.0 Mb/s", while exactly 1e6 falls
                // through to "1000.0 kb/s".
                if (bitrate > 1e9) {
                    tbStatusBitrate.Text = $"{bitrate / 1e9:F1} Gb/s";
                } else if (bitrate > 1e6) {
                    tbStatusBitrate.Text = $"{bitrate / 1e6:F1} Mb/s";
                } else if (bitrate > 1e3) {
                    tbStatusBitrate.Text = $"{bitrate / 1e3:F1} kb/s";
                } else {
                    tbStatusBitrate.Text = $"{bitrate:F1} b/s";
                }

                lStatusBitrate.Visibility = Visibility.Visible;
                lStatusQuality.Visibility = Visibility.Visible;
                tbStatusBitrate.Visibility = Visibility.Visible;
                tbStatusQuality.Visibility = Visibility.Visible;
            } else {
                // Outside Managed mode the values are replaced with the NA placeholder and hidden
                // with their labels.
                tbStatusQuality.Text = UnitsProvider.Instance.NA;
                tbStatusBitrate.Text = UnitsProvider.Instance.NA;

                lStatusBitrate.Visibility = Visibility.Collapsed;
                lStatusQuality.Visibility = Visibility.Collapsed;
                tbStatusBitrate.Visibility = Visibility.Collapsed;
                tbStatusQuality.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Thread wrapper, like UpdateWiFiConfigUI; the status values are applied asynchronously
        /// when called off the UI thread.
        /// </summary>
        private void UpdateWiFiStatusUI(WiFiMode configuredMode, WiFiModeIwconfig detectedMode, bool enabled, double linkQuality, double bitrate) {
            if (!Dispatcher.CheckAccess()) {
                Dispatcher.BeginInvoke(new WiFiStatusUpdateInvoker(InvokeUpdateWiFiStatusUI), configuredMode, detectedMode, enabled, linkQuality, bitrate);
            } else {
                InvokeUpdateWiFiStatusUI(configuredMode, detectedMode, enabled, linkQuality, bitrate);
            }
        }

        /// <summary>
        /// Puts the panel back into a read-only state with blank inputs and resets the connection
        /// control. When there is no robot, the network checks are skipped and the validation rules
        /// keep their previous NetworkAddress.
        /// </summary>
        public void Init() {
            cbChangeWiFiConfig.IsChecked = false;
            spWiFiConfig.IsEnabled = false;

            tbSSIDAP.Text = "";
            tbSSIDInfra.Text = "";
            tbPasswordAP.Password = "";
            tbPasswordInfra.Password = "";
            tbIPAddressAP.Text = "";
            tbIPAddressInfra.Text = "";
            tbRouterIPAddressInfra.Text = "";
            tbWiFiError.Text = "";

            RobotMaster robot = KinematicsManager.Instance.Robot;
            sshConnectionControl.Reset();

            if (robot != null) {
                // Started without waiting for its result.
                if (robot?.IsConnected == true) {
                    // check local IPs on ConnectControl
                    sshConnectionControl.CheckNetworkStuffAsync();
                }

                // check local IPs on RobotMaster
                string lanIP = "";
                // lanIP stays empty for a local controller. Otherwise it holds the board's
                // ethernet adapter info, which each IPNetworkEqual rule receives as the
                // NetworkAddress it checks wireless addresses against.
                if (robot?.CYVIREL.IsLocalHost == false) {
                    lanIP = sshConnectionControl.RemoteServices.GetEthernetAdapterInfo();
                }

                validationRuleNetAddressAP.NetworkAddress = lanIP;
                validationRuleNetAddressInfra.NetworkAddress = lanIP;
                validationRuleRouterNetAddressInfra.NetworkAddress = lanIP;
            }

            // The flags are cleared last so the following UpdateUI shows the loading state.
            ConfigurationLoaded = false;
            StatusLoaded = false;
            ConfiguredButNotApplied = false;
            UpdateUI();
        }

        /// <summary>
        /// Runs on a worker thread because the remote calls block. The order is: clear the flags,
        /// read the configuration, read the live status, then queue the status update before the
        /// configuration update. Both use BeginInvoke at the same priority, so they are applied in
        /// that order.
        /// </summary>
        private void ReloadWifiConfigTask() {
            ConfigurationLoaded = false;
            StatusLoaded = false;
            ConfiguredButNotApplied = false;
            UpdateUI();

            string ssid;
            string staticIPAddress;
            string staticRouterIP;
            bool blocked;
            bool moduleNotLoaded;
            string errorMsg;

            WiFiMode mode = sshConnectionControl.RemoteServices.DetectWiFiMode(out ssid, out staticIPAddress, out staticRouterIP, out blocked, out moduleNotLoaded, out errorMsg);
            // NotAvailable and any unlisted mode are stored as Disabled; only the raw mode decides
            // the NotAvailable handling below.
            switch (mode) {
                default:
                case WiFiMode.Disabled: ConfiguredWiFiMode = WiFiMode.Disabled; break;
                case WiFiMode.AccessPoint: ConfiguredWiFiMode = WiFiMode.AccessPoint; break;
                case WiFiMode.Infrastructure: ConfiguredWiFiMode = WiFiMode.Infrastructure; break;
            }

            // The live interface is queried only when the board reported wireless hardware.
            // Otherwise a zeroed Unknown status is queued.
            if (mode != WiFiMode.NotAvailable) {
                WiFiModeIwconfig mode_iwconfig;
                bool enabled;
                double linkQuality;
                double bitrate;
                sshConnectionControl.RemoteServices.iwconfig(out mode_iwconfig, out enabled, out linkQuality, out bitrate);
                UpdateWiFiStatusUI(mode, mode_iwconfig, enabled, linkQuality, bitrate);
            } else {
                UpdateWiFiStatusUI(WiFiMode.NotAvailable, WiFiModeIwconfig.Unknown, false, 0, 0);
            }

            UpdateWiFiConfigUI(mode, ssid, staticIPAddress, staticRouterIP, blocked, moduleNotLoaded, errorMsg);
        }
        private void ReloadWifiConfig() {
            // Not awaited; callers return at once while the reload continues in the background.
            Task.Factory.StartNew(() => ReloadWifiConfigTask());
        }

        /// <summary>
        /// Checking a radio button raises its Checked handler, which calls back into this method
        /// once with the same mode. The second call raises no further event because the button is
        /// already checked. Afterwards the view model is asked to refresh its three address
        /// properties.
        /// </summary>
        private void SetWiFiModeUI(WiFiMode mode) {
            switch (mode) {
                default:
                case WiFiMode.Disabled:
                    rbWiFiDisabled.IsChecked = true;
                    gWiFiConfigAP.Visibility = Visibility.Collapsed;
                    gWiFiConfigInfra.Visibility = Visibility.Collapsed;
                    break;
                case WiFiMode.AccessPoint:
                    rbWiFiAccessPoint.IsChecked = true;
                    gWiFiConfigAP.Visibility = Visibility.Visible;
                    gWiFiConfigInfra.Visibility = Visibility.Collapsed;
                    break;
                case WiFiMode.Infrastructure:
                    rbWiFiInfrastructure.IsChecked = true;
                    gWiFiConfigAP.Visibility = Visibility.Collapsed;
                    gWiFiConfigInfra.Visibility = Visibility.Visible;
                    break;
            }

            (DataContext as NetworkConfiguration_ViewModel).UpdateIPAddressAP();
            (DataContext as NetworkConfiguration_ViewModel).UpdateIPAddressInfra();
            (DataContext as NetworkConfiguration_ViewModel).UpdateRouterIPAddressInfra();
        }

        /// <summary>
        /// Each helper runs one of the binding's rules (the IP format or the IPNetworkEqual rule) on
        /// a given string outside the binding and returns IsValid.
        /// </summary>
        private bool ValidateIPAddressAP(string ipAddress) {
            return ruleIPAddressAP.Validate(ipAddress, CultureInfo.InvariantCulture).IsValid;
        }
        private bool ValidateIPAddressInfra(string ipAddress) {
            return ruleIPAddressInfra.Validate(ipAddress, CultureInfo.InvariantCulture).IsValid;
        }
        private bool ValidateIPNetworkAP(string ipAddress) {
            return validationRuleNetAddressAP.Validate(ipAddress, CultureInfo.InvariantCulture).IsValid;
        }
        private bool ValidateIPNetworkInfra(string ipAddress) {
            return validationRuleNetAddressInfra.Validate(ipAddress, CultureInfo.InvariantCulture).IsValid;
        }

        /// <summary>
        /// Sent on a worker thread with no input checks and no reload afterwards.
        /// </summary>
        private void ApplyWiFiConfigDisable() {
            Task.Factory.StartNew(() => {
                sshConnectionControl.RemoteServices.ConfigureWiFiDisable();
            });
        }

        /// <summary>
        /// The cheap checks run on the calling thread in order; the first failure shows an error
        /// and returns. Passwords need at least 8 characters, so seven characters are rejected and
        /// eight pass.
        /// </summary>
        private void ApplyWiFiConfigAccessPoint(string ssid, string password, string ipAddress, string ethernetIpAddress) {
            if (string.IsNullOrEmpty(ssid)) {
                log.Error($"Could not change WiFi access point on robot control, empty SSID!");
                MainWindow.ShowErrorMessage(App.LoadString("NetConfig_ApplyAP_SSID"), App.LoadString("NetConfig_Apply_Title"));
                return;
            }

            if (string.IsNullOrEmpty(password) || password.Length < 8) {
                log.Error($"Could not change WiFi access point on robot control, password too short!");
                MainWindow.ShowErrorMessage(App.LoadString("NetConfig_ApplyAP_PW"), App.LoadString("NetConfig_Apply_Title"));
                return;
            }

            if (string.IsNullOrEmpty(ipAddress)) {
                log.Error($"Could not change WiFi access point on robot control, empty or invalid IP address '{ipAddress}'!");
                MainWindow.ShowErrorMessage(App.LoadString("NetConfig_ApplyAP_IP"), App.LoadString("NetConfig_Apply_Title"));
                return;
            }

            // When a binding rule rejects the typed text, WPF keeps the previous value in the view
            // model. A mismatch between the box text and the view-model address therefore means
            // the last edit did not validate.
            if (tbIPAddressAP.Text != ipAddress) {
                MainWindow.ShowErrorMessage(App.LoadString("NetConfigInvalidIP"), App.LoadString("NetConfig_Apply_Title"));
                return;
            }

            // The rule checks and the remote call run on a worker thread, so Apply returns before
            // the board is changed.
            Task.Factory.StartNew(() => {
                if (!ValidateIPAddressAP(ipAddress)) {
                    MainWindow.ShowErrorMessage(App.LoadString("NetConfigInvalidIP"), App.LoadString("NetConfig_Apply_Title"));
                    return;
                }

                if (!ValidateIPNetworkAP(ipAddress)) {
                    MainWindow.ShowErrorMessage(App.LoadString("NetConfigNetworkMustBeDifferent", ipAddress), App.LoadString("NetConfig_Apply_Title"));
                    return;
                }

                sshConnectionControl.RemoteServices.ConfigureWiFiAccessPoint(ssid, password, ipAddress);
            });
        }

        /// <summary>
        /// Same SSID and password checks as the access point path. Here the address and router
        /// address are optional.
        /// </summary>
        private void ApplyWiFiConfigInfrastructure(string ssid, string password, string ipAddress, string routerIpAddress, string ethernetIpAddress) {
            if (string.IsNullOrEmpty(ssid)) {
                log.Error($"Could not change WiFi infrastructure mode on robot control, empty SSID!");
                MainWindow.ShowErrorMessage(App.LoadString("NetConfig_ApplyInfra_SSID"), App.LoadString("NetConfig_Apply_Title"));
                return;
            }

            if (string.IsNullOrEmpty(password) || password.Length < 8) {
                log.Error($"Could not change WiFi infrastructure mode on robot control, password too short!");
                MainWindow.ShowErrorMessage(App.LoadString("NetConfig_ApplyInfra_PW"), App.LoadString("NetConfig_Apply_Title"));
                return;
            }

            Task.Factory.StartNew(() => {
                // A null address becomes an empty string. An empty address skips the format check
                // but still goes through the network rule.
                if (ipAddress != null) {
                    if (ipAddress.Length > 0 && !ValidateIPAddressInfra(ipAddress)) {
                        MainWindow.ShowErrorMessage(App.LoadString("NetConfigInvalidIP"), App.LoadString("NetConfig_Apply_Title"));
                        return;
                    }

                    if (!ValidateIPNetworkInfra(ipAddress)) {
                        MainWindow.ShowErrorMessage(App.LoadString("NetConfigNetworkMustBeDifferent", ipAddress), App.LoadString("NetConfig_Apply_Title"));
                        return;
                    }
                } else {
                    ipAddress = "";
                }

                // An empty router address skips the format check. It is also rejected when it
                // equals the board's ethernet address.
                if (routerIpAddress != null) {
                    if (routerIpAddress.Length > 0 && !ValidateIPAddressInfra(routerIpAddress)) {
                        // note that validation was ok when changing router IP address so no need to check network
                        string msg = App.LoadString("NetConfigInvalidRouterIP");
                        log.Error(msg);
                        MainWindow.ShowErrorMessage(msg, App.LoadString("NetConfig_Apply_Title"));
                        return;
                    }

                    // note that validation was ok when changing IP address or the router IP address so no need to check network

                    if (routerIpAddress == ethernetIpAddress) {
                        MainWindow.ShowErrorMessage(App.LoadString("NetConfigRouterIpNotEqualEth", ethernetIpAddress), App.LoadString("NetConfig_Apply_Title"));
                        return;
                    }
                } else {
                    routerIpAddress = "";
                }

                sshConnectionControl.RemoteServices.ConfigureWiFiInfrastructure(ssid, password, ipAddress, routerIpAddress);
            });
        }

        /// <summary>
        /// Does nothing unless the change checkbox is ticked. Passwords are read straight from the
        /// PasswordBoxes because they have no binding. An Unknown target mode falls into the
        /// default branch and sends nothing.
        /// </summary>
        public void Apply() {
            if (cbChangeWiFiConfig.IsChecked == true) {
                NetworkConfiguration_ViewModel vm = DataContext as NetworkConfiguration_ViewModel;
                // The ethernet address of the current connection; the infrastructure path compares
                // the router address against it.
                string ethernetIpAddress = sshConnectionControl.RemoteServices.IpAddress;
                string passwordAP = tbPasswordAP.Password;
                string passwordInfra = tbPasswordInfra.Password;

                switch (TargetWiFiMode) {
                    default:
                        break;
                    case WiFiMode.Disabled:
                        ApplyWiFiConfigDisable();
                        break;
                    case WiFiMode.AccessPoint:
                        ApplyWiFiConfigAccessPoint(vm.SSIDAP, passwordAP, vm.IPAddressAP, ethernetIpAddress);
                        break;
                    case WiFiMode.Infrastructure:
                        ApplyWiFiConfigInfrastructure(vm.SSIDInfra, passwordInfra, vm.IPAddressInfra, vm.RouterIPAddressInfra, ethernetIpAddress);
                        break;
                }
            }
        }

        /// <summary>
        /// The three radio handlers record the operator's choice, which Apply later reads, and
        /// switch the visible input grid.
        /// </summary>
        private void rbWiFiDisabled_Checked(object sender, RoutedEventArgs e) {
            TargetWiFiMode = WiFiMode.Disabled;
            SetWiFiModeUI(TargetWiFiMode);
        }

        private void rbWiFiAccessPoint_Checked(object sender, RoutedEventArgs e) {
            TargetWiFiMode = WiFiMode.AccessPoint;
            SetWiFiModeUI(TargetWiFiMode);
        }

        private void rbWiFiInfrastructure_Checked(object sender, RoutedEventArgs e) {
            TargetWiFiMode = WiFiMode.Infrastructure;
            SetWiFiModeUI(TargetWiFiMode);
        }

        /// <summary>
        /// The unblock call runs on the UI thread before a background reload refreshes the blocked
        /// notice.
        /// </summary>
        private void bWiFiUnblock_Click(object sender, RoutedEventArgs e) {
            sshConnectionControl.RemoteServices.UnblockWiFi();
            ReloadWifiConfig();
        }

        /// <summary>
        /// The checkbox gates editing: the mode buttons and both input grids are enabled only while
        /// it is ticked.
        /// </summary>
        private void cbChangeWiFiConfig_Click(object sender, RoutedEventArgs e) {
            bool enabled = (cbChangeWiFiConfig.IsChecked == true);

            spWiFiConfig.IsEnabled = enabled;
            gWiFiConfigAP.IsEnabled = enabled;
            gWiFiConfigInfra.IsEnabled = enabled;
        }

        /// <summary>
        /// Opens the link with the shell's default handler. Setting Handled stops the hosting frame
        /// from navigating itself.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e) {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri));
            e.Handled = true;
        }
    }
}
