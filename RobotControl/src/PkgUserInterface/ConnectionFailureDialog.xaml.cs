/*
 * A WPF dialog that explains why connecting to an address failed, showing one of several
 * explanation panels. The constructor puts the address into the general error text, hides every
 * panel, and then shows only the panel that matches the given error kind. Its hyperlinks either
 * open a web page through the main window or open the Windows Network Connections control panel.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for ConnectionFailureDialog.xaml
    /// </summary>
    public partial class ConnectionFailureDialog : Window
    {
        public enum ErrorType
        {
            InvalidAddress,
            PingOkayNoSsh,
            SshOkay,
            NoPing,
            WrongSubnet
        }

        public ConnectionFailureDialog(string address, ErrorType errorType)
        {
            InitializeComponent();
            try
            {
                // If WPF refuses the main window as owner, it throws InvalidOperationException;
                // the dialog then opens without an owner.
                Owner = MainWindow.Instance;
            }
            catch (InvalidOperationException)
            { }

            // The XAML text is a format string, so its {0} placeholder is replaced by the address,
            // e.g. "Cannot reach {0}" with "robot1" becomes "Cannot reach robot1".
            string errorMesg = tbGeneralError.Text;
            tbGeneralError.Text = string.Format(errorMesg, address);

            // All panels are collapsed first so that at most one is visible; an errorType value
            // outside the five named members leaves every panel hidden.
            spInvalidAddress.Visibility = Visibility.Collapsed;
            spPingOkayNoSsh.Visibility = Visibility.Collapsed;
            spSshOkay.Visibility = Visibility.Collapsed;
            spNoPing.Visibility = Visibility.Collapsed;
            spWrongSubnet.Visibility = Visibility.Collapsed;

            switch(errorType)
            {
                case ErrorType.InvalidAddress:
                    spInvalidAddress.Visibility = Visibility.Visible;
                    break;
                case ErrorType.PingOkayNoSsh:
                    spPingOkayNoSsh.Visibility = Visibility.Visible;
                    break;
                case ErrorType.SshOkay:
                    spSshOkay.Visibility = Visibility.Visible;
                    break;
                case ErrorType.NoPing:
                    spNoPing.Visibility = Visibility.Visible;
                    break;
                case ErrorType.WrongSubnet:
                    spWrongSubnet.Visibility = Visibility.Visible;
                    break;
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {            
            MainWindow.OpenWebsite(e.Uri.AbsoluteUri);
            // Marking the event handled stops WPF from also running its own navigation for the
            // link.
            e.Handled = true;
        }

        private void bClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Hyperlink_RequestNetworkConfig(object sender, RequestNavigateEventArgs e)
        {
            // The using block only disposes the Process object after the launch; it does not wait
            // for the control panel to close.
            using (Process Daten = new Process())
            {
                Daten.StartInfo.FileName = "C:\\Windows\\System32\\control.exe";
                Daten.StartInfo.Arguments = "ncpa.cpl";
                Daten.Start();
            }
        }
    }
}
