/*
 * Lets the user check whether the robot's controller board can be reached, and pick an address
 * from earlier connections to try. A button click stores the chosen address, and CheckNetworkStuff
 * then runs on a background task. It reuses the robot's existing remote services if their board
 * type is known, and otherwise rebuilds them through the RemoteServices property. The result goes
 * into three flags (Connecting, ConnectionAvailable, TriedConnecting), whose setters refresh the
 * panels and raise the events. Refreshes from other threads are posted to the dispatcher, and
 * every refresh that shows the address row reloads the combo box from the connection history.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration
{
    /// <summary>
    /// Interaction logic for SSHConnectionControl.xaml
    /// </summary>
    public partial class SSHConnectionControl : UserControl
    {
        /// <summary>
        /// Handler shape for both events; the argument is the new value of Connecting or
        /// ConnectionAvailable.
        /// </summary>
        public delegate void ConnectionChangedEvent(bool status);

        /// <summary>
        /// Cached result of the RemoteServices getter; setting it to null makes the next read build
        /// new services.
        /// </summary>
        private Hardware.RemoteServices rServices;


        public event ConnectionChangedEvent ConnectionChanged;
        public event ConnectionChangedEvent ConnectingChanged;

        // Address selected by the user
        private string m_selectedTargetAddress;
        /// <summary>
        /// Set by the first button click and never cleared here, so from then on RemoteServices is
        /// rebuilt for m_selectedTargetAddress instead of for a null address.
        /// </summary>
        private bool m_trySelectedAddress = false;

        private class AddressSorter : IComparer<KeyValuePair<string, string>>
        {
            public int Compare(KeyValuePair<string, string> x, KeyValuePair<string, string> y)
            {
                return x.Key.CompareTo(y.Key);
            }
        }

        public Hardware.RemoteServices RemoteServices
        {
            get
            {
                // Builds the services lazily: before any click the address is null, and after a
                // click it is the text taken from the combo box.
                if (rServices == null)
                {
                    // Reinit RemoteServices
                    string addr = null;
                    if (m_trySelectedAddress)
                    {
                        // If a Connection attempt was issued, take that address
                        addr = m_selectedTargetAddress;
                    }
                    rServices = Hardware.RemoteServices.GetRemoteServicesWithBoard(addr);
                }
                return rServices;
            }
        }

        private bool connecting = false;
        /// <summary>
        /// These setters act only on a real change, then refresh the panels and raise their event
        /// on the caller's thread. When called from CheckNetworkStuff that is the background task,
        /// so ConnectingChanged and ConnectionChanged handlers may run off the UI thread.
        /// </summary>
        public bool Connecting
        {
            get { return connecting; }
            private set
            {
                if (connecting != value)
                {
                    connecting = value;
                    UpdateUI();
                    if (ConnectingChanged != null)
                        ConnectingChanged(connecting);
                }
            }
        }

        private bool connectionAvailable = false;
        public bool ConnectionAvailable
        {
            get { return connectionAvailable; }
            private set
            {
                if (connectionAvailable != value)
                {
                    connectionAvailable = value;
                    UpdateUI();
                    if (ConnectionChanged != null)
                        ConnectionChanged(connectionAvailable);
                }
            }
        }

        /// <summary>
        /// Raises no event; it only gates the could-not-connect message.
        /// </summary>
        private bool triedConnecting = false;
        public bool TriedConnecting
        {
            get { return triedConnecting; }
            private set
            {
                if (triedConnecting != value)
                {
                    triedConnecting = value;
                    UpdateUI();
                }
            }
        }

        public bool AllowTryConnect { get; set; } = true;

        /// <summary>
        /// Initializes a new instance of the <see cref="SSHConnectionControl" /> class.
        /// </summary>
        public SSHConnectionControl()
        {
            InitializeComponent();
            InvokeUpdateUI();
        }

        /// <summary>
        /// Drops the cached services and clears the flags. The setters refresh only on change, so
        /// the final UpdateUI redraws the panels even when every flag was already false.
        /// m_trySelectedAddress is kept, so a rebuild still uses the chosen address.
        /// </summary>
        public void Reset()
        {
            rServices = null;
            Connecting = false;
            ConnectionAvailable = false;
            TriedConnecting = false;
            UpdateUI();
        }

        /// <summary>
        /// Touches controls directly, so it must run on the dispatcher thread; UpdateUI ensures
        /// that for calls from other threads.
        /// </summary>
        private void InvokeUpdateUI()
        {
            Kinematic.RobotMaster rm = Kinematic.KinematicsManager.Instance.Robot;

            bool isLocalHost = rm?.CYVIREL.IsLocalHost ?? false;

            pTryingConnect.Visibility = connecting ? Visibility.Visible : Visibility.Collapsed;
            // The failure message needs a finished attempt that found nothing, and is suppressed
            // when the robot's CYVIREL is localhost, where the two localhost labels report the state
            // instead.
            pCouldNotConnect.Visibility = (TriedConnecting && !ConnectionAvailable && !Connecting && !isLocalHost) ? Visibility.Visible : Visibility.Collapsed;

            bool enableTC = AllowTryConnect && !ConnectionAvailable && !Connecting;
            pTryConnect.Visibility = enableTC ? Visibility.Visible : Visibility.Collapsed;

            if (enableTC)
                this.UpdateTargetSelection();

            tbLocalhostConnected.Visibility = rm?.IsConnected == true && rm?.CYVIREL.IsLocalHost == true ? Visibility.Visible : Visibility.Collapsed;
            tbLocalhostDisconnected.Visibility = rm?.IsConnected != true && rm?.CYVIREL.IsLocalHost == true ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateUI()
        {
            // BeginInvoke queues the refresh and returns at once, so a background caller does not
            // wait for the UI thread.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(InvokeUpdateUI));
                return;
            }
            InvokeUpdateUI();
        }


        private void UpdateTargetSelection()
        {
            // Key is the bare address; Value is the "address - name" text shown in the combo box.
            var targets = new List<KeyValuePair<string, string>>();
            KeyValuePair<string, string>? preferred = null;
            foreach (ConnectionManager.RobotListEntry x in ConnectionSingleton.Instance.ConnectionManager.PreviousConnectionsByTime)
            {
                if (x.Address == "localhost" || x.Address == "127.0.0.1")
                    continue; // ignore localhost

                string s = string.Format("{0} - {1}", x.Address, x.Name);
                KeyValuePair<string, string> kvp = new KeyValuePair<string, string>(x.Address, s);
                targets.Add(kvp);

                // The first non-localhost entry of PreviousConnectionsByTime becomes the default
                // selection.
                if (preferred == null)
                    preferred = kvp;
            }


            targets.Sort(new AddressSorter());  // sort by address

            // Handlers are detached while the list is cleared and refilled, because Clear and the
            // SelectedIndex assignment raise SelectionChanged and would otherwise overwrite
            // m_selectedTargetAddress with empty or default text.
            cbTargetAddress.SelectionChanged -= CbTargetAddress_SelectionChanged;
            cbTargetAddress.LostFocus -= CbTargetAddress_LostFocus;
            cbTargetAddress.Items.Clear();     // remove all
            int index = -1;
            int ctr = 0;
            foreach (var x in targets)
            {
                if (preferred != null)
                {
                    // The preferred entry is found again by its display text because sorting moved
                    // it; with no history, index stays -1 and nothing is selected.
                    if (x.Value == preferred.Value.Value)
                    {
                        index = ctr;
                    }
                }
                cbTargetAddress.Items.Add(x.Value);
                ctr++;
            }
            if (index >= 0)
            {
                cbTargetAddress.SelectedIndex = index;  // select highest timestamp
            }
            cbTargetAddress.SelectionChanged += CbTargetAddress_SelectionChanged;
            cbTargetAddress.LostFocus += CbTargetAddress_LostFocus;
        }

        // Reaction on changed combo box
        private void CbTargetAddress_LostFocus(object sender, RoutedEventArgs e)
        {
            SetAddressFromComboBox();
        }

        private void CbTargetAddress_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SetAddressFromComboBox();
        }

        /// <summary>
        /// Reads the visible text, so both a picked entry and a typed address pass through here.
        /// </summary>
        private void SetAddressFromComboBox()
        {
            string address = cbTargetAddress.Text;

            // remove description after space
            int index = address.IndexOf(' ');
            if (index != -1)
                address = address.Substring(0, index);

            m_selectedTargetAddress = address;
        }

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Checks whether the Robot is reachable via its IP and port and wether the SSH/SCP connection is available
        /// </summary>
        private void CheckNetworkStuff()
        {
            try
            {
                Connecting = true;
                // Clearing the cache makes the RemoteServices read below build fresh services
                // instead of returning those from an earlier attempt.
                rServices = null;          // Reinit

                // Check if past check was already successful
                Hardware.RemoteServices myrServices = Kinematic.KinematicsManager.Instance.Robot?.CYVIREL?.rServices;
                // This local shadows the property of the same name and holds the result until it
                // is copied into the property at the end. Unknown and NotConnected board types both
                // count as not reachable.
                bool ConnectionAvailable = myrServices != null && myrServices.BoardType != Hardware.BoardType.Unknown && myrServices.BoardType != Hardware.BoardType.NotConnected;

                // If not, try to find the Robot on the network
                if (!ConnectionAvailable)
                {
                    // This call (re)initializes RemoteServices
                    ConnectionAvailable = RemoteServices.BoardType != Hardware.BoardType.Unknown && RemoteServices.BoardType != Hardware.BoardType.NotConnected;
                }

                // Connecting is cleared first, then the result is set, then TriedConnecting; each
                // setter refreshes the panels if its value changes.
                Connecting = false;
                this.ConnectionAvailable = ConnectionAvailable;
                TriedConnecting = true;                                // Has tried Connecting
            }
            catch (Exception e)
            {
                // Only the exception message is logged and nothing is rethrown, so the returned
                // Task still completes normally; the attempt counts as failed.
                log.ErrorFormat("Exception while checking SSH connection: {0}", e.Message);
                Connecting = false;
                TriedConnecting = true;
            }
        }

        public Task CheckNetworkStuffAsync()
        {
            // Runs the probe on a background task so it does not block the UI thread; the Task is
            // returned for callers that want to await it.
            return Task.Factory.StartNew(() => CheckNetworkStuff());
        }

        private void bTryConnect_Click(object sender, RoutedEventArgs e)
        {
            // The flag and address must be set before the check starts, because the RemoteServices
            // getter reads them on the background task.
            m_trySelectedAddress = true;
            SetAddressFromComboBox();
            CheckNetworkStuffAsync();
        }
    }
}
