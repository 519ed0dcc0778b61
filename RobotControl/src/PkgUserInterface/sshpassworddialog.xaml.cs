/*
 * WPF dialog that asks for an SSH user name and password, prefilled from RemoteServices defaults;
 * each button records its choice in Result and closes the window, so callers read Result, User and
 * Password after it closes.
 */
using RobotControl.Hardware;
using System.Windows;

namespace RobotControl.PkgUserInterface
{
    public partial class SshPasswordDialog : Window
    {
        public enum DlgResult { None, Cancel, ConnectOnce, ConnectAndSave }
        /// <summary>
        /// Stays None if the window closes without a button press, such as from the title bar; User
        /// and Password then stay null.
        /// </summary>
        public DlgResult Result = DlgResult.None;    // result code of dialog
        public string User { get; private set; }
        public System.Security.SecureString Password { get; private set; }

        public SshPasswordDialog() {
            InitializeComponent();
            // default values
            tbUser.Text     = RemoteServices.UserDefault;
            tbPassword.Password = RemoteServices.PasswordDefault;
        }

        private void bConnectOnce_Click(object sender, RoutedEventArgs e) {
            User = tbUser.Text;
            // Takes the password as a SecureString rather than a plain string.
            Password = tbPassword.SecurePassword;
            Result = DlgResult.ConnectOnce;
            Close();
        }
        private void bConnectSave_Click(object sender, RoutedEventArgs e) {
            User = tbUser.Text;
            Password = tbPassword.SecurePassword;
            Result = DlgResult.ConnectAndSave;
            Close();
        }
        private void bCancel_Click(object sender, RoutedEventArgs e) {
            // User and Password are left unset here.
            Result = DlgResult.Cancel;
            Close();
        }
    }
}
