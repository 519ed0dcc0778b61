using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using log4net;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Message box with a button that opens a folder in the file explorer, e.g. the folder a file
    /// was written to.
    /// </summary>
    public partial class DirectoryMessageDialog : Window
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string m_directory;

        public DirectoryMessageDialog(string message, string title, string directory)
        {
            InitializeComponent();
            try
            {
                Owner = MainWindow.Instance;
            }
            catch (InvalidOperationException)
            { }

            Title = title;
            tbMessage.Text = message;
            m_directory = directory;
            bOpenDirectory.IsEnabled = Directory.Exists(directory);
        }

        /// <summary>
        /// Shows the dialog modally on the UI thread (from any thread) and returns when it is closed.
        /// </summary>
        public static void ShowDialog(string message, string title, string directory)
        {
            if (!MainWindow.Instance.Dispatcher.CheckAccess())
            {
                MainWindow.Instance.Dispatcher.Invoke(() => ShowDialog(message, title, directory));
                return;
            }
            new DirectoryMessageDialog(message, title, directory).ShowDialog();
        }

        private void bOpenDirectory_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                Process.Start("explorer.exe", m_directory);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not open folder \"{0}\": {1}", m_directory, ex.Message);
            }
        }

        private void bClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
