/*
 * The backstage page that connects to a robot controller over the network. The address and port
 * are typed in or taken from the connection history (ConnectionManager.PreviousConnectionsByTime,
 * most recent first), which is re-read whenever the page is shown. Connect runs the blocking
 * ConnectionManager.Connect on a worker task while the page is disabled; on success the
 * backstage closes and shows the robot, on failure an error names the address.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using log4net;
using RobotControl.PkgUserInterface.Message;

namespace RobotControl.PkgUserInterface.Backstage
{
    /// <summary>
    /// Interaction logic for RemoteConnectionControl.xaml
    /// </summary>
    public partial class RemoteConnectionControl : UserControl
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Port of the controller's CYVIREL server, used until the user or the history gives another.
        /// </summary>
        private const int DefaultPort = 3920;

        public RemoteConnectionControl()
        {
            InitializeComponent();
            nbPort.Value = DefaultPort;

            IsVisibleChanged += OnIsVisibleChanged;
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                RefreshPreviousConnections();
            }
        }

        /// <summary>
        /// Refills the history list; an empty address box gets the most recent entry.
        /// </summary>
        private void RefreshPreviousConnections()
        {
            var previousConnections = ConnectionSingleton.Instance.ConnectionManager.PreviousConnectionsByTime;
            ListPreviousConnections.ItemsSource = previousConnections;

            if (string.IsNullOrWhiteSpace(tbAddress.Text) && previousConnections.Count > 0)
            {
                tbAddress.Text = previousConnections[0].Address;
                nbPort.Value = previousConnections[0].Port;
            }
        }

        private void ListPreviousConnections_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ListPreviousConnections.SelectedItem is ConnectionManager.RobotListEntry entry)
            {
                tbAddress.Text = entry.Address;
                nbPort.Value = entry.Port;
            }
        }

        private void ListPreviousConnections_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (ListPreviousConnections.SelectedItem is ConnectionManager.RobotListEntry entry)
            {
                Connect(entry.Address, entry.Port);
            }
        }

        private void tbAddress_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                Connect(tbAddress.Text, nbPort.Value ?? DefaultPort);
            }
        }

        private void ButtonConnect_Click(object sender, RoutedEventArgs e)
        {
            Connect(tbAddress.Text, nbPort.Value ?? DefaultPort);
        }

        /// <summary>
        /// Connects to address:port with the velocity setting the controller reports. The page
        /// stays disabled until the attempt has ended.
        /// </summary>
        private async void Connect(string address, int port)
        {
            address = address?.Trim();
            if (string.IsNullOrEmpty(address))
            {
                return;
            }

            log.InfoFormat("User connects to the robot controller at {0}:{1}", address, port);
            IsEnabled = false;
            bool connected;
            try
            {
                connected = await Task.Run(() => ConnectionSingleton.Instance.ConnectionManager.Connect(address, true, true, null, port));
            }
            finally
            {
                IsEnabled = true;
            }

            if (connected)
            {
                RefreshPreviousConnections();
                MainWindow.Instance.MainCtrl.CloseBackstage();
            }
            else
            {
                MessageDialog.ShowError(App.LoadString("ConnMan_ConnErr_ExceptionPrefixAddress", address, App.LoadString("ConnMan_ConnErr_AttemptFailed")), App.LoadString("ConnMan_DialogTitle"));
            }
        }
    }
}
