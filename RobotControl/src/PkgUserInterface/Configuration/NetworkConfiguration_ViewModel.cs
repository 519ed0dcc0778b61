/*
 * Stores five network strings (two network names, two IP addresses and a router address) and
 * raises PropertyChanged when a setter receives a different value, so bound WPF controls refresh.
 * The name setters notify directly. The three address setters notify through public Update
 * methods, which can also be called alone to re-raise a change without assigning anything.
 */
namespace RobotControl.PkgUserInterface.Configuration
{
    using System.ComponentModel;

    /// <summary>
    /// Implements INotifyPropertyChanged so that WPF bindings subscribe to PropertyChanged.
    /// </summary>
    public class NetworkConfiguration_ViewModel : INotifyPropertyChanged
    {
        private string _ssidAP;
        public string SSIDAP
        {
            get => _ssidAP;
            set
            {
                // String inequality compares contents, so assigning an equal string, or null over
                // null, raises no event.
                if (_ssidAP != value)
                {
                    _ssidAP = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SSIDAP)));
                }
            }
        }
        private string _ssidInfra;
        public string SSIDInfra
        {
            get => _ssidInfra;
            set
            {
                if (_ssidInfra != value)
                {
                    _ssidInfra = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SSIDInfra)));
                }

            }
        }


        private string _ipAddressAP;
        public string IPAddressAP
        {
            get => _ipAddressAP;
            set
            {
                if (_ipAddressAP != value)
                {
                    _ipAddressAP = value;
                    // The field is assigned before notifying, so handlers that read IPAddressAP
                    // see the new value.
                    UpdateIPAddressAP();
                }
            }
        }

        private string _ipAddressInfra;
        public string IPAddressInfra
        {
            get => _ipAddressInfra;
            set
            {
                if (_ipAddressInfra != value)
                {
                    _ipAddressInfra = value;
                    UpdateIPAddressInfra();
                }

            }
        }

        private string _routerIpAddressInfra;

        public string RouterIPAddressInfra
        {
            get => _routerIpAddressInfra;
            set
            {
                if (_routerIpAddressInfra != value)
                {
                    _routerIpAddressInfra = value;
                    UpdateRouterIPAddressInfra();
                }
            }
        }

        /// <summary>
        /// Raises the change for IPAddressAP without touching the field, so bound controls re-read
        /// the current value.
        /// </summary>
        public void UpdateIPAddressAP()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IPAddressAP)));
        }
        public void UpdateIPAddressInfra()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IPAddressInfra)));
        }

        public void UpdateRouterIPAddressInfra()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RouterIPAddressInfra)));
        }

        /// <summary>
        /// Stays null until something subscribes; the ?.Invoke calls skip raising when nothing
        /// listens.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

    }
}
