/*
 * Drives the wired network settings of the robot control's board, which are reached over SSH
 * (RemoteServices), the same route as the WiFi page. A static address is kept in a NetworkManager
 * profile of its own on the board; without that profile the interface takes its address by DHCP.
 * InitAsync reads the profile and the live address of the interface on a worker thread and shows
 * them. Editing needs the change checkbox, which IsChanged reports, and Apply replaces or removes
 * the profile in the background. The board takes the new address when the robot control restarts,
 * so Apply asks for a restart.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using log4net;
using RobotControl.Hardware;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Message;
using RobotControl.ProgramEditor.Validation;
using IPAddressRule = RobotControl.ProgramEditor.Validation.IPAddress;

namespace RobotControl.PkgUserInterface.Configuration.Interfaces
{
    /// <summary>
    /// Interaction logic for EthernetConfigurationControl.xaml
    /// </summary>
    public partial class EthernetConfigurationControl : UserControl, IConfigurationSection
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// NetworkManager profile on the board that holds the static configuration made here, and
        /// the interface it belongs to.
        /// </summary>
        private const string EthernetConnection = "RobotControl-Ethernet";
        private const string EthernetInterface = "eth0";

        private bool m_isConfigInitialized = false;

        /// <summary>
        /// True once Init has read the configuration from a supported board; the flag is mirrored
        /// into IsEnabled, so the page can only be edited after a load.
        /// </summary>
        public bool IsConfigInitialized
        {
            get => m_isConfigInitialized;
            protected set
            {
                if (m_isConfigInitialized != value)
                {
                    m_isConfigInitialized = value;
                    if (Dispatcher.CheckAccess())
                    {
                        IsEnabled = m_isConfigInitialized;
                    }
                    else
                    {
                        Dispatcher.BeginInvoke(new Action(() => IsEnabled = m_isConfigInitialized));
                    }
                }
            }
        }

        public EthernetConfigurationControl()
        {
            InitializeComponent();
            IsEnabled = false;
            ShowConfiguration(false, false, "", "", "", "", "");
        }

        /// <summary>
        /// Null when no robot is loaded.
        /// </summary>
        private RemoteServices GetRemoteServices()
        {
            return KinematicsManager.Instance.Robot?.CYVIREL.rServices;
        }

        public void ResetInitialized()
        {
            IsConfigInitialized = false;
        }

        public Task InitAsync()
        {
            return Task.Factory.StartNew(Init);
        }

        /// <summary>
        /// Reads the configuration and the live address from the board; only a Raspberry board
        /// offers the configuration. Exceptions are logged and leave the page disabled.
        /// </summary>
        private void Init()
        {
            try
            {
                ResetInitialized();

                RemoteServices remoteServices = GetRemoteServices();
                bool supported = remoteServices?.GetBoardType() == BoardType.Raspberry;
                bool loaded = false;
                bool isStatic = false;
                string ipAddress = "";
                string routerIPAddress = "";
                string errorMsg = "";
                string liveIPAddress = "";
                string macAddress = "";
                if (supported)
                {
                    loaded = ReadConfiguration(remoteServices, out isStatic, out ipAddress, out routerIPAddress, out errorMsg);
                    remoteServices.GetEthernetAdapterInfo(out liveIPAddress, out macAddress);
                }

                Dispatcher.Invoke(() => ShowConfiguration(supported, isStatic, ipAddress, routerIPAddress, liveIPAddress, macAddress, errorMsg));
                IsConfigInitialized = loaded;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Exception while loading Ethernet configuration: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Reads the profile made here: isStatic with its address (with prefix length) and router,
        /// or DHCP when there is no such profile. False with errorMsg when the board cannot be
        /// asked or has no NetworkManager.
        /// </summary>
        private static bool ReadConfiguration(RemoteServices remoteServices, out bool isStatic, out string ipAddress, out string routerIPAddress, out string errorMsg)
        {
            isStatic = false;
            ipAddress = "";
            routerIPAddress = "";
            errorMsg = "";

            string output;
            if (!remoteServices.ExecuteCommand("command -v nmcli", true, false, out output, TimeSpan.FromSeconds(5)))
            {
                errorMsg = "Could not connect to the robot control via SSH";
                return false;
            }
            if (!output.Contains("nmcli"))
            {
                errorMsg = "NetworkManager (nmcli) is not installed on the robot control";
                return false;
            }

            remoteServices.ExecuteCommand("nmcli -t -m multiline -f ipv4.method,ipv4.addresses,ipv4.gateway connection show " + EthernetConnection,
                true, true, out output, TimeSpan.FromSeconds(5), 320);
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (string line in output.Split('\n'))
            {
                int idx = line.IndexOf(':');
                if (idx > 0)
                {
                    values[line.Substring(0, idx).Trim()] = line.Substring(idx + 1).Trim();
                }
            }

            if (values.TryGetValue("ipv4.method", out string method) && method == "manual")
            {
                isStatic = true;
                if (values.TryGetValue("ipv4.addresses", out string addresses))
                {
                    ipAddress = addresses.Split(',')[0].Trim();
                }
                if (values.TryGetValue("ipv4.gateway", out string gateway) && gateway != "--")
                {
                    routerIPAddress = gateway;
                }
            }
            return true;
        }

        /// <summary>
        /// Shows a loaded configuration on the UI thread and clears the change checkbox, which
        /// discards a pending edit.
        /// </summary>
        private void ShowConfiguration(bool supported, bool isStatic, string ipAddress, string routerIPAddress, string liveIPAddress, string macAddress, string errorMsg)
        {
            tbEthernetNotSupported.Visibility = supported ? Visibility.Collapsed : Visibility.Visible;
            gStatus.Visibility = supported ? Visibility.Visible : Visibility.Collapsed;
            spEthernetConfig.Visibility = (supported && errorMsg.Length == 0) ? Visibility.Visible : Visibility.Collapsed;
            spEthernetError.Visibility = errorMsg.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            tbEthernetError.Text = errorMsg;

            tbStatusIPAddress.Text = liveIPAddress;
            tbStatusMacAddress.Text = macAddress;

            cbChangeEthernetConfig.IsChecked = false;
            rbStatic.IsChecked = isStatic;
            rbDhcp.IsChecked = !isStatic;
            tbIPAddress.Text = ipAddress;
            tbRouterIPAddress.Text = routerIPAddress;
            gStatic.Visibility = isStatic ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// A pending change needs a loaded page and the ticked change checkbox.
        /// </summary>
        public bool IsChanged()
        {
            return IsConfigInitialized && cbChangeEthernetConfig.IsChecked == true;
        }

        /// <summary>
        /// Checks a static address (with optional prefix length, /24 when none) and the optional
        /// router, which must lie in that network, then sends the configuration in the background.
        /// An invalid entry shows an error and sends nothing.
        /// </summary>
        public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
        {
            if (!IsChanged())
            {
                return;
            }

            RemoteServices remoteServices = GetRemoteServices();
            if (remoteServices?.GetBoardType() != BoardType.Raspberry)
            {
                log.Error("Could not apply Ethernet configuration, not connected to a supported robot control");
                return;
            }

            string command;
            if (rbStatic.IsChecked == true)
            {
                string ipAddress = tbIPAddress.Text.Trim();
                string routerIPAddress = tbRouterIPAddress.Text.Trim();
                if (!IsPlainAddress(ipAddress) || !new IPAddressRule { AllowEmpty = false, AllowNetmask = true }.Validate(ipAddress, CultureInfo.InvariantCulture).IsValid)
                {
                    MessageDialog.ShowError(App.LoadString("NetConfigInvalidIP"), App.LoadString("NetConfig_Apply_Title"), true, MessageDialog.Buttons.OK, true);
                    return;
                }
                if (routerIPAddress.Length > 0
                    && (!IsPlainAddress(routerIPAddress) || !new IPAddressRule().Validate(routerIPAddress, CultureInfo.InvariantCulture).IsValid
                        || !new IPNetworkEqual { NetworkAddress = ipAddress }.Validate(routerIPAddress, CultureInfo.InvariantCulture).IsValid))
                {
                    MessageDialog.ShowError(App.LoadString("NetConfigInvalidRouterIP"), App.LoadString("NetConfig_Apply_Title"), true, MessageDialog.Buttons.OK, true);
                    return;
                }

                // The values hold only digits, dots and a slash, so they need no quoting for the
                // shell.
                command = string.Format("nmcli connection delete {0} >/dev/null 2>&1; nmcli connection add type ethernet ifname {1} con-name {0} autoconnect yes connection.autoconnect-priority 100 ipv4.method manual ipv4.addresses {2}{3}",
                    EthernetConnection, EthernetInterface, ipAddress.Contains("/") ? ipAddress : ipAddress + "/24",
                    routerIPAddress.Length > 0 ? " ipv4.gateway " + routerIPAddress : "");
                log.InfoFormat("Configuring static Ethernet address '{0}' with router '{1}' on the robot control", ipAddress, routerIPAddress);
            }
            else
            {
                command = "nmcli connection delete " + EthernetConnection + " >/dev/null 2>&1";
                log.Info("Configuring Ethernet by DHCP on the robot control");
            }

            Task.Factory.StartNew(() =>
            {
                if (!remoteServices.ExecuteCommand(command, true, true, out string output, TimeSpan.FromSeconds(15), 1024) || output.Contains("Error:"))
                {
                    log.ErrorFormat("Could not configure Ethernet on the robot control: {0}", output);
                }
            });

            requiresRestartCore = true;
            cbChangeEthernetConfig.IsChecked = false;
        }

        /// <summary>
        /// True when the text holds only digits, dots and slashes (the address rules also accept
        /// blanks and signs around the numbers).
        /// </summary>
        private static bool IsPlainAddress(string text)
        {
            return text.All(c => (c >= '0' && c <= '9') || c == '.' || c == '/');
        }

        private void rbMode_Checked(object sender, RoutedEventArgs e)
        {
            if (gStatic != null)
            {
                gStatic.Visibility = rbStatic.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
