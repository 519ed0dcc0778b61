/*
 * Turns each help button click into either opening a support page or showing a log-file dialog,
 * then closes the help window. The static Open methods look up a link by resource key, pass it to
 * Process.Start and log any failure instead of throwing, so they can also be called without a
 * window. Click handlers call one of these or construct a LogFilesDialog in Email or SaveAs mode,
 * then close this window.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using Renci.SshNet;
using log4net;

namespace RobotControl.PkgUserInterface
{
	/// <summary>
	/// Interaction logic for HelpWindow.xaml
	/// </summary>
	public partial class HelpWindow : Fluent.RibbonWindow
	{
		/// <summary>
		/// One logger named after HelpWindow, shared by every static and instance member here.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public HelpWindow()
		{
			InitializeComponent();
		}

		public static void OpenDocumentation()
		{
			try
			{
				// On .NET Framework, Process.Start with a single string goes through the shell, so
				// a link opens in its default handler; any exception is logged and swallowed, so
				// callers always continue.
				Process.Start(App.LoadString("SupportDocumentationLink"));
			}
			catch (Exception ex)
			{
				log.Error("Could not open documentation: " + ex.Message);
			}
		}

		public static void OpenUpdates()
		{
			try
			{
				Process.Start(App.LoadString("SupportUpdatesLink"));
			}
			catch (Exception ex)
			{
				log.Error("Could not open updates link: " + ex.Message);
			}
		}

		public static void OpenExamples()
		{
			try
			{
				Process.Start(App.LoadString("SupportExamplesLink"));
			}
			catch (Exception ex)
			{
				log.Error("Could not open examples link: " + ex.Message);
			}
		}

		public static void OpenTroubleshooting()
		{
			try
			{
				Process.Start(App.LoadString("SupportTroubleshootingLink"));
			}
			catch (Exception ex)
			{
				log.Error("Could not open troubleshooting link: " + ex.Message);
			}
		}

		public static void OpenRemoteSupport()
		{
			try
			{
				Process.Start(App.LoadString("SupportRemoteSupportLink"));
			}
			catch (Exception ex)
			{
				log.Error("Could not open remote support link: " + ex.Message);
			}
		}

		private void DocumentationButton_Click(object sender, RoutedEventArgs e)
		{
            OpenDocumentation();
            // Runs even when opening failed, because OpenDocumentation never rethrows.
            this.Close();
        }

        private void UpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            OpenUpdates();
            this.Close();
        }

        private void ExamplesButton_Click(object sender, RoutedEventArgs e)
        {
            OpenExamples();
            this.Close();
        }

        private void TroubleShootingButton_Click(object sender, RoutedEventArgs e)
        {
            OpenTroubleshooting();
            this.Close();
        }

		private void ContactButton_Click(object sender, RoutedEventArgs e)
		{
			LogFilesDialog logFilesDialog = new LogFilesDialog(LogFilesDialog.Mode.Email);
			// Show returns at once, so the dialog stays open after this window closes.
			logFilesDialog.Show();

			this.Close();
		}

		private void CollectLogFilesButton_Click(object sender, RoutedEventArgs e)
		{
			LogFilesDialog logFilesDialog = new LogFilesDialog(LogFilesDialog.Mode.SaveAs);
			// Same flow as Contact, but in SaveAs mode.
			logFilesDialog.Show();

			this.Close();
		}

		private void RemoteSupportButton_Click(object sender, RoutedEventArgs e)
		{
            OpenRemoteSupport();
            this.Close();
        }
    }
}
