/*
 * Help ribbon buttons that open support resources. Most of them pass a localized string from
 * App.LoadString to the Windows shell, which opens it with its default handler, and log the
 * exception message if that fails. Status information is handled by the main window, while saving
 * log files and contacting support both open the same log-files dialog in different modes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.MainView.Ribbon
{
    /// <summary>
    /// Interaction logic for HelpRibbon.xaml
    /// </summary>
    public partial class HelpRibbon : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Logger named after this class, found through reflection on the current method's
        /// declaring type.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Creates the Help Ribbon view.
        /// </summary>
        public HelpRibbon()
        {
            InitializeComponent();
        }

        private void ButtonStarterGuide_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The resource key is looked up at click time, and the returned string is what the
                // shell opens.
                System.Diagnostics.Process.Start(App.LoadString("SupportStarterGuideLink"));
            }
            catch (Exception ex)
            {
                // Only the message is logged; the user sees no dialog about the failure.
                log.Error("Could not open starter guide: " + ex.Message);
            }
        }

        private void ButtonDocumentation_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(App.LoadString("SupportDocumentationLink"));
            }
            catch (Exception ex)
            {
                log.Error("Could not open documentation: " + ex.Message);
            }
        }

        private void ButtonExamples_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(App.LoadString("SupportExamplesLink"));
            }
            catch (Exception ex)
            {
                log.Error("Could not open examples link: " + ex.Message);
            }
        }

        private void ButtonTroubleshooting_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(App.LoadString("SupportTroubleshootingLink"));
            }
            catch (Exception ex)
            {
                log.Error("Could not open troubleshooting link: " + ex.Message);
            }
        }

        private void ButtonUpdates_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start(App.LoadString("SupportUpdatesLink"));
            }
            catch (Exception ex)
            {
                log.Error("Could not open updates link: " + ex.Message);
            }
        }

        private void ButtonStatusInfo_Click(object sender, RoutedEventArgs e)
        {
            // Uses the main window's static instance to show the status window.
            MainWindow.Instance.ShowStatusInfoWindow();
        }

        private void ButtonLogFiles_Click(object sender, RoutedEventArgs e)
        {
            // Show, unlike ShowDialog, returns at once and leaves the main window usable while the
            // dialog is open.
            LogFilesDialog dialog = new LogFilesDialog(LogFilesDialog.Mode.SaveAs);
            dialog.Show();
        }

        private void ButtonContactSupport_Click(object sender, RoutedEventArgs e)
        {
            // Same dialog as the log-files button, opened in Email mode.
            LogFilesDialog dialog = new LogFilesDialog(LogFilesDialog.Mode.Email);
            dialog.Show();
        }

        private void ButtonRemoteSupport_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Same launch-and-log pattern as the other link buttons, using the remote-support
                // resource key.
                System.Diagnostics.Process.Start(App.LoadString("SupportRemoteSupportLink"));
            }
            catch (Exception ex)
            {
                log.Error("Could not open remote support link: " + ex.Message);
            }
        }

    }
}
