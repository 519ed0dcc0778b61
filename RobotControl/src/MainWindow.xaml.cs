/*
 * The main window: it hosts MainControl (tab bar, ribbon, scene, backstage, status bar) and a
 * status line, and gives the rest of the program a few window-wide services: the one instance
 * (owner of dialogs, dispatcher of the UI thread), a counted wait cursor that any thread may push
 * and pop, the status window, the user-frame wizard, message boxes over MessageDialog, status-line
 * texts and opening a website.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using log4net;
using RobotControl.PkgUserInterface;
using RobotControl.PkgUserInterface.Message;
using RobotControl.PkgUserInterface.RobotStatus;

namespace RobotControl
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The main window; set before its content is built, so MainCtrl is still null while the
        /// controls inside MainControl are constructed.
        /// </summary>
        public static MainWindow Instance { get; private set; }

        /// <summary>
        /// Number of PushCursorWait calls not yet matched by PopCursor; guarded by m_cursorLock.
        /// </summary>
        private int m_cursorWaitCount;
        private readonly object m_cursorLock = new object();

        /// <summary>
        /// The open status window, or null.
        /// </summary>
        private RobotStatusWindow m_statusWindow;

        public MainWindow()
        {
            Instance = this;
            InitializeComponent();
            Title = App.SWName;
        }

        /// <summary>
        /// Shows the wait cursor until the matching PopCursor; calls nest. May be called from any
        /// thread.
        /// </summary>
        public void PushCursorWait()
        {
            lock (m_cursorLock)
            {
                m_cursorWaitCount++;
            }
            UpdateCursor();
        }

        /// <summary>
        /// Ends one PushCursorWait; the normal cursor returns after the last one. May be called
        /// from any thread.
        /// </summary>
        public void PopCursor()
        {
            lock (m_cursorLock)
            {
                if (m_cursorWaitCount > 0)
                {
                    m_cursorWaitCount--;
                }
            }
            UpdateCursor();
        }

        /// <summary>
        /// Applies the current count on the UI thread; a queued update reads the count when it
        /// runs, so updates from several threads end in the right cursor whatever their order.
        /// </summary>
        private void UpdateCursor()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(UpdateCursor));
                return;
            }

            int count;
            lock (m_cursorLock)
            {
                count = m_cursorWaitCount;
            }
            Mouse.OverrideCursor = count > 0 ? Cursors.Wait : null;
        }

        /// <summary>
        /// Shows the robot status window (module status and controller log); an open one is
        /// brought to the front.
        /// </summary>
        public void ShowStatusInfoWindow()
        {
            if (m_statusWindow == null)
            {
                m_statusWindow = new RobotStatusWindow { Owner = this };
                m_statusWindow.Closed += (sender, e) => m_statusWindow = null;
                m_statusWindow.Show();
                return;
            }
            if (m_statusWindow.WindowState == WindowState.Minimized)
            {
                m_statusWindow.WindowState = WindowState.Normal;
            }
            m_statusWindow.Activate();
        }

        /// <summary>
        /// Starts the wizard that teaches a user frame; null creates a new frame, a name edits
        /// that frame. The wizard stays open beside the main window so the robot can be jogged.
        /// </summary>
        public void StartUserFrameWizard(string userFrameName)
        {
            new UserFrameWizard(userFrameName) { Owner = this }.Show();
        }

        /// <summary>
        /// Shows an error message (MessageDialog) from any thread and waits until it is closed.
        /// </summary>
        public static MessageBoxResult ShowErrorMessage(string message, string title)
        {
            return ToMessageBoxResult(MessageDialog.ShowError(message, title).Result);
        }

        public static MessageBoxResult ShowWarningMessage(string message, string title)
        {
            return ToMessageBoxResult(MessageDialog.ShowWarning(message, title).Result);
        }

        public static MessageBoxResult ShowInfoMessage(string message, string title)
        {
            return ToMessageBoxResult(MessageDialog.ShowInfo(message, title).Result);
        }

        /// <summary>
        /// Asks a yes/no question; closing the dialog gives MessageBoxResult.None.
        /// </summary>
        public static MessageBoxResult ShowYesNoMessage(string message, string title)
        {
            return ToMessageBoxResult(MessageDialog.ShowQuestion(message, title, true, MessageDialog.Buttons.YesNo).Result);
        }

        /// <summary>
        /// A message suppressed as a duplicate and a dialog closed without a button give None.
        /// </summary>
        private static MessageBoxResult ToMessageBoxResult(MessageDialog.ButtonResult result)
        {
            switch (result)
            {
                case MessageDialog.ButtonResult.OK:
                    return MessageBoxResult.OK;
                case MessageDialog.ButtonResult.Cancel:
                    return MessageBoxResult.Cancel;
                case MessageDialog.ButtonResult.Yes:
                    return MessageBoxResult.Yes;
                case MessageDialog.ButtonResult.No:
                    return MessageBoxResult.No;
                default:
                    return MessageBoxResult.None;
            }
        }

        public static void SetInformationStatus(string text)
        {
            log.Info(text);
            SetStatus(text, "IRC.Brushes.SignalInfo");
        }

        public static void SetWarningStatus(string text)
        {
            log.Warn(text);
            SetStatus(text, "IRC.Brushes.SignalWarning");
        }

        public static void SetErrorStatus(string text)
        {
            log.Error(text);
            SetStatus(text, "IRC.Brushes.SignalDanger");
        }

        /// <summary>
        /// Shows the text in the status line in the colour of the brush key; from another thread
        /// the update is queued on the UI thread.
        /// </summary>
        private static void SetStatus(string text, string brushKey)
        {
            MainWindow window = Instance;
            if (!window.Dispatcher.CheckAccess())
            {
                window.Dispatcher.BeginInvoke(new Action<string, string>(SetStatus), text, brushKey);
                return;
            }
            window.StatusText.Text = text;
            window.StatusText.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        }

        /// <summary>
        /// Opens the address in the default browser; a failure is only logged.
        /// </summary>
        public static void OpenWebsite(string url)
        {
            try
            {
                // On .NET Framework, Process.Start with a single string goes through the shell.
                Process.Start(url);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not open the website \"{0}\": {1}", url, ex.Message);
            }
        }
    }
}
