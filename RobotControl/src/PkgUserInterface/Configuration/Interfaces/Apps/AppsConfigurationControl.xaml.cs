/*
 * Lists the apps installed on the robot controller and manages them over the CYVIREL link
 * ("APP ..." commands). InitAsync reads the app list on a worker thread; the enabled flags are the
 * page's editable settings, which IsChanged compares with the loaded list and Apply sends.
 * Installing, updating and removing an app act at once on the controller; they set AppIsChanged,
 * so the configuration page does not report "no changes" after such an action, and reload the
 * list. AppIsChanged is cleared when the page is loaded again. Backup saves an app as a zip file.
 */
using log4net;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Message;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using static RobotControl.Hardware.LorviRel;

namespace RobotControl.PkgUserInterface.Configuration.Interfaces.Apps
{
    /// <summary>
    /// Interaction logic for AppsConfigurationControl.xaml
    /// </summary>
    public partial class AppsConfigurationControl : UserControl, IConfigurationSection
    {
        /// <summary>
        /// One row of the app list.
        /// </summary>
        public class AppEntry
        {
            public string Name { get; set; }
            public bool IsEnabled { get; set; }
            public bool IsRunning { get; set; }
            public string ApiVersion { get; set; }

            /// <summary>Enabled flag as loaded or last applied.</summary>
            public bool OriginalIsEnabled { get; set; }
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly TimeSpan ListTimeout = TimeSpan.FromSeconds(5);
        private static readonly TimeSpan InstallTimeout = TimeSpan.FromMinutes(3);
        private static readonly TimeSpan BackupTimeout = TimeSpan.FromMinutes(2);

        /// <summary>
        /// The rows shown; changed only on the UI thread.
        /// </summary>
        private readonly ObservableCollection<AppEntry> m_apps = new ObservableCollection<AppEntry>();

        private bool m_isConfigInitialized = false;

        /// <summary>
        /// Mirrored into IsEnabled, so the page can be used only after the list was loaded.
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

        /// <summary>
        /// True after an app was installed, updated or removed since the page was loaded; these
        /// actions take effect at once and are not part of IsChanged.
        /// </summary>
        public bool AppIsChanged { get; private set; }

        public AppsConfigurationControl()
        {
            InitializeComponent();
            IsEnabled = false;
            lvApps.ItemsSource = m_apps;
        }

        public void ResetInitialized()
        {
            IsConfigInitialized = false;
        }

        public Task InitAsync()
        {
            ResetInitialized();
            AppIsChanged = false;
            return LoadAppListAsync();
        }

        /// <summary>
        /// Reads the app list when a robot is connected and shows it; a failed request is logged
        /// and leaves the page disabled.
        /// </summary>
        private Task LoadAppListAsync()
        {
            return Task.Factory.StartNew(() =>
            {
                RobotMaster robot = KinematicsManager.Instance.Robot;
                if (robot?.IsConnected != true)
                {
                    return;
                }

                List<AppStatus> apps;
                try
                {
                    var task = robot.CYVIREL.GetAppListAsync(ListTimeout);
                    task.Wait();
                    apps = task.Result;
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Could not get the app list: {0}", ex.InnerException?.Message ?? ex.Message);
                    return;
                }

                Dispatcher.Invoke(() =>
                {
                    m_apps.Clear();
                    foreach (AppStatus app in apps)
                    {
                        m_apps.Add(new AppEntry
                        {
                            Name = app.m_appName,
                            IsEnabled = app.m_isEnabled,
                            OriginalIsEnabled = app.m_isEnabled,
                            IsRunning = app.m_isRunning,
                            ApiVersion = string.Format("{0}.{1}.{2}", app.m_apiVersionMajor, app.m_apiVersionMinor, app.m_apiVersionPatch),
                        });
                    }
                    IsConfigInitialized = true;
                });
            });
        }

        public bool IsChanged()
        {
            return IsConfigInitialized && m_apps.Any(a => a.IsEnabled != a.OriginalIsEnabled);
        }

        /// <summary>
        /// Enables or disables the apps whose flag was changed.
        /// </summary>
        public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (!IsConfigInitialized || robot?.IsConnected != true)
            {
                return;
            }

            foreach (AppEntry app in m_apps.Where(a => a.IsEnabled != a.OriginalIsEnabled))
            {
                robot.CYVIREL.SendAppEnable(app.Name, app.IsEnabled);
                app.OriginalIsEnabled = app.IsEnabled;
            }
        }

        private AppEntry SelectedApp => lvApps.SelectedItem as AppEntry;

        private void lvApps_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            bool selected = SelectedApp != null;
            bUpdateApp.IsEnabled = selected;
            bRemoveApp.IsEnabled = selected;
            bBackupApp.IsEnabled = selected;
        }

        private void bInstallApp_Click(object sender, RoutedEventArgs e)
        {
            InstallApp(false);
        }

        private void bUpdateApp_Click(object sender, RoutedEventArgs e)
        {
            InstallApp(true);
        }

        /// <summary>
        /// Sends an app package chosen by the user to the controller, which installs it (or updates
        /// the installed app), and reports the controller's answer.
        /// </summary>
        private void InstallApp(bool update)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot?.IsConnected != true)
            {
                return;
            }

            var dialog = new Microsoft.Win32.OpenFileDialog();
            dialog.Filter = App.LoadString("ZipFilesFilter");
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            string file = dialog.FileName;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    var task = update ? robot.CYVIREL.UpdateAppAsync(file, InstallTimeout) : robot.CYVIREL.InstallAppAsync(file, InstallTimeout);
                    task.Wait();
                    if (task.Result.m_success)
                    {
                        log.InfoFormat("App package '{0}' installed", file);
                        MessageDialog.ShowInfo(App.LoadString("AppsConfigCtrl_Installed"), App.LoadString("AppsConfigCtrl_Title"));
                    }
                    else
                    {
                        log.ErrorFormat("Could not install app package '{0}': {1}", file, task.Result.m_errorMessage);
                        MessageDialog.ShowError(App.LoadString("AppsConfigCtrl_InstallFailed", task.Result.m_errorMessage ?? ""), App.LoadString("AppsConfigCtrl_Title"));
                    }
                }
                catch (Exception ex)
                {
                    string message = ex.InnerException?.Message ?? ex.Message;
                    log.ErrorFormat("Could not install app package '{0}': {1}", file, message);
                    MessageDialog.ShowError(App.LoadString("AppsConfigCtrl_InstallFailed", message), App.LoadString("AppsConfigCtrl_Title"));
                }
                AppIsChanged = true;
                LoadAppListAsync();
            });
        }

        private void bRemoveApp_Click(object sender, RoutedEventArgs e)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            AppEntry app = SelectedApp;
            if (robot?.IsConnected != true || app == null)
            {
                return;
            }

            if (MessageDialog.ShowQuestion(App.LoadString("AppsConfigCtrl_AskRemove", app.Name), App.LoadString("AppsConfigCtrl_Title")).Result == MessageDialog.ButtonResult.Yes)
            {
                log.InfoFormat("Removing app '{0}'", app.Name);
                robot.CYVIREL.SendAppRemove(app.Name);
                AppIsChanged = true;
                LoadAppListAsync();
            }
        }

        /// <summary>
        /// Has the controller pack the selected app and its data into a zip archive and saves it
        /// where the user chooses.
        /// </summary>
        private void bBackupApp_Click(object sender, RoutedEventArgs e)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            AppEntry app = SelectedApp;
            if (robot?.IsConnected != true || app == null)
            {
                return;
            }

            var dialog = new Microsoft.Win32.SaveFileDialog();
            dialog.Filter = App.LoadString("ZipFilesFilter");
            dialog.FileName = app.Name + ".zip";
            if (dialog.ShowDialog() != true)
            {
                return;
            }

            string appName = app.Name;
            string file = dialog.FileName;
            Task.Factory.StartNew(() =>
            {
                try
                {
                    robot.CYVIREL.GetAppBackupAsync(appName, file, BackupTimeout).Wait();
                    log.InfoFormat("Backup of app '{0}' saved to '{1}'", appName, file);
                    MessageDialog.ShowInfo(App.LoadString("AppsConfigCtrl_BackupSaved", Path.GetFileName(file)), App.LoadString("AppsConfigCtrl_Title"));
                }
                catch (Exception ex)
                {
                    string message = ex.InnerException?.Message ?? ex.Message;
                    log.ErrorFormat("Could not back up app '{0}': {1}", appName, message);
                    MessageDialog.ShowError(App.LoadString("AppsConfigCtrl_BackupFailed", message), App.LoadString("AppsConfigCtrl_Title"));
                }
            });
        }
    }
}
