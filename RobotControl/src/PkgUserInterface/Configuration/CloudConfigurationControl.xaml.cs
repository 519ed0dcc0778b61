/*
 * Loads, shows and sends the robot's cloud link settings. InitAsync disables the panel, fetches
 * the configuration from the connected robot on a worker thread, then fills the controls on the UI
 * thread and enables the panel again. m_currentConfiguration keeps the last loaded or applied
 * values as the baseline. IsChanged splits edits into connection data (enable flag, credentials)
 * and basic data (robot name, owner, shared cameras). Apply sends each changed group to the robot
 * in the background and updates the baseline. A small view model carries the client ID and user
 * and announces changes to them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

using RobotControl.Hardware.Camera;
using static RobotControl.Hardware.LorviRel;
using RobotControl.Kinematic;
using RobotControl.ProgramEditor.Validation;
using static RobotControl.PkgUserInterface.MainView.Backstage;

namespace RobotControl.PkgUserInterface.Configuration
{
    /// <summary>
    /// Raises PropertyChanged only when a value actually differs, so setting the same string twice
    /// sends no notification.
    /// </summary>
    public class CloudConfigurationControlViewModel : INotifyPropertyChanged
    {
        private string clientId;
        public string ClientId
        {
            get => clientId;
            set
            {
                if (clientId != value)
                {
                    clientId = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ClientId)));
                }
            }
        }

        private string user;
        public string User
        {
            get => user;
            set
            {
                if (user != value)
                {
                    user = value;
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(User)));
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Interaction logic for CloudConfigurationControl.xaml
    /// </summary>
    public partial class CloudConfigurationControl : UserControl, IConfigurationSection
    {
        /// <summary>
        /// Copies the flag into IsEnabled, so the panel accepts input only after a successful load;
        /// nothing happens when the value does not change.
        /// </summary>
        public bool IsConfigInitialized
        {
            get => m_isConfigInitialized;
            protected set
            {
                if (m_isConfigInitialized != value)
                {
                    m_isConfigInitialized = value;
                    // IsEnabled belongs to the UI thread, so a call from another thread is queued
                    // through the dispatcher and returns without waiting.
                    if (!this.Dispatcher.CheckAccess())
                    {
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            this.IsEnabled = m_isConfigInitialized;
                        }));
                        return;
                    }
                    this.IsEnabled = m_isConfigInitialized;
                }
            }
        }
        private bool m_isConfigInitialized = false;

        /// <summary>
        /// Baseline for change detection; it stays a blank instance until a load succeeds.
        /// </summary>
        private CloudConfiguration m_currentConfiguration = new CloudConfiguration();

        public CloudConfigurationControl()
        {
            InitializeComponent();
            // The panel stays disabled until InitAsync sets IsConfigInitialized.
            this.IsEnabled = false;
        }

        public void ResetInitialized()
        {
            this.IsConfigInitialized = false;
        }

        public Task InitAsync()
        {
            // Disables the panel first, so when the robot is not connected it stays disabled and
            // IsChanged reports nothing.
            this.ResetInitialized();

            return Task.Factory.StartNew(() =>
            {
                RobotMaster robot = KinematicsManager.Instance.Robot;
                if (robot?.IsConnected == true)
                {
                    // Blocks only the worker thread; the request is given a two-second limit.
                    Task<CloudConfiguration> getCloudConfigTask = robot.CYVIREL.GetCloudConfigAsync(TimeSpan.FromSeconds(2));
                    try
                    {
                        getCloudConfigTask.Wait();
                    }
                    catch (AggregateException)
                    {
                    }

                    // Control updates must run on the UI thread; Invoke holds the worker until
                    // they finish.
                    Dispatcher.Invoke(() =>
                    {
                        // The password and user are cleared on every load, so credentials that
                        // were entered earlier do not survive a reload.
                        tbCloudPassword.Password = "";
                        ((CloudConfigurationControlViewModel)this.DataContext).User = "";

                        // The none entry sits at index 0, which ApplyBasicData maps to an empty
                        // camera name; both combo boxes share this one list.
                        List<string> cameraNames = new List<string>() { App.LoadString("CloudCamNone") };
                        foreach (CameraInterface camera in CameraManager.Instance.CameraList)
                        {
                            cameraNames.Add(camera.Name);
                        }
                        this.cbRemoteCameraEnvironment.ItemsSource = cameraNames;
                        this.cbRemoteCameraWorkarea.ItemsSource = cameraNames;

                        if (getCloudConfigTask.Status == TaskStatus.RanToCompletion)
                        {
                            CloudConfiguration config = getCloudConfigTask.Result;
                            this.m_currentConfiguration = config;

                            this.cbCloudActive.IsChecked = config.IsEnabled;
                            ((CloudConfigurationControlViewModel)this.DataContext).ClientId = config.ClientID;
                            this.tbCloudRobotName.Text = config.RobotName;
                            this.tbCloudRobotOwner.Text = config.RobotOwner;
                            this.cbRemoteCameraEnvironment.Text = config.CameraEnvironmentName;
                            this.cbRemoteCameraWorkarea.Text = config.CameraWorkareaName;

                            this.UpdateConnectionStatus(config);

                            // The panel is enabled only here, once the baseline and the controls
                            // hold the same loaded values.
                            this.IsConfigInitialized = true;
                        }
                        else
                        {
                            // Shows the unknown state and leaves the panel disabled.
                            this.UpdateConnectionStatus(null);
                        }
                    });
                }
            });
        }

        /// <summary>
        /// Evaluates both groups; if either has changed, the whole section counts as changed.
        /// </summary>
        public bool IsChanged()
        {
            bool basicDataChanged = IsBasicDataChanged();
            bool connectionChanged = IsConnectionConfigChanged();
            if (basicDataChanged || connectionChanged)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns false before a load, so a panel that was never loaded reports no edits; a null
        /// combo text is compared as an empty string.
        /// </summary>
        private bool IsBasicDataChanged()
        {
            if (!this.IsConfigInitialized)
            {
                return false;
            }
            else if (this.m_currentConfiguration.RobotName != this.tbCloudRobotName.Text
                || this.m_currentConfiguration.RobotOwner != this.tbCloudRobotOwner.Text
                || this.m_currentConfiguration.CameraEnvironmentName != (this.cbRemoteCameraEnvironment.Text ?? "")
                || this.m_currentConfiguration.CameraWorkareaName != (this.cbRemoteCameraWorkarea.Text ?? ""))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts as changed when the enable box differs from the baseline, or when user and
        /// password are both filled, because entered credentials are not compared with any stored
        /// value.
        /// </summary>
        private bool IsConnectionConfigChanged()
        {
            if (!this.IsConfigInitialized)
            {
                return false;
            }
            else if (this.m_currentConfiguration.IsEnabled != this.cbCloudActive.IsChecked
                || (!String.IsNullOrEmpty(this.tbCloudUser.Text) && !String.IsNullOrEmpty(this.tbCloudPassword.Password)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Connection settings are sent before basic data, and each group is sent only if it
        /// changed.
        /// </summary>
        public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
        {
            if (IsConnectionConfigChanged())
            {
                this.ApplyConnectionConfig();
            }

            if (IsBasicDataChanged())
            {
                this.ApplyBasicData();
            }
        }

        private void ApplyBasicData()
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null)
            {
                string cloudRobotName = this.tbCloudRobotName.Text ?? "";
                string cloudRobotOwner = this.tbCloudRobotOwner.Text ?? "";
                string cameraEnvironmentName = this.cbRemoteCameraEnvironment.Text ?? "";
                string cameraWorkareaName = this.cbRemoteCameraWorkarea.Text ?? "";

                // Index 0 is the none entry added by InitAsync, so choosing it sends "" as that
                // camera's name.
                if (this.cbRemoteCameraEnvironment.SelectedIndex == 0)
                {
                    cameraEnvironmentName = "";
                }

                if (this.cbRemoteCameraWorkarea.SelectedIndex == 0)
                {
                    cameraWorkareaName = "";
                }

                // The send runs in the background and is not awaited; the values are copied to
                // locals first so the task does not read controls off the UI thread.
                Task.Factory.StartNew(() =>
                {
                    robot.CYVIREL.SendCloudInfo(
                        cloudRobotName,
                        cloudRobotOwner,
                        cameraEnvironmentName,
                        cameraWorkareaName);
                });

                // The baseline stores the combo text as shown, so an immediate IsChanged returns
                // false for these fields.
                this.m_currentConfiguration.RobotName = this.tbCloudRobotName.Text;
                this.m_currentConfiguration.RobotOwner = this.tbCloudRobotOwner.Text;
                this.m_currentConfiguration.CameraEnvironmentName = this.cbRemoteCameraEnvironment.Text ?? "";
                this.m_currentConfiguration.CameraWorkareaName = this.cbRemoteCameraWorkarea.Text ?? "";
            }
        }

        public void ApplyConnectionConfig()
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null)
            {
                // Credentials are sent only when user and password are both filled; otherwise only
                // the enable flag is sent.
                bool enteredCredentials = !String.IsNullOrEmpty(this.tbCloudUser.Text) && !String.IsNullOrEmpty(this.tbCloudPassword.Password);
                bool cloudActive = this.cbCloudActive.IsChecked ?? false;

                if (enteredCredentials)
                {
                    string cloudUser = this.tbCloudUser.Text;
                    string cloudPassword = this.tbCloudPassword.Password;

                    string cloudClientID = this.tbCloudClientId.Text;
                    // An entered client ID that fails MqttClientID validation or is empty is
                    // replaced by a generated one.
                    if (!new MqttClientID().Validate(cloudClientID, System.Globalization.CultureInfo.InvariantCulture).IsValid
                        || cloudClientID == null
                        || cloudClientID.Length == 0)
                    {
                        cloudClientID = GenerateClientID();
                    }

                    Task.Factory.StartNew(() =>
                    {
                        robot.CYVIREL.SendCloudConnection(
                            cloudActive,
                            cloudClientID,
                            cloudUser,
                            cloudPassword);
                    });
                }
                else
                {
                    Task.Factory.StartNew(() =>
                    {
                        robot.CYVIREL.SendCloudConnection(cloudActive);
                    });
                }

                // Updating the baseline and clearing the password makes IsConnectionConfigChanged
                // return false until the next edit.
                this.m_currentConfiguration.IsEnabled = this.cbCloudActive.IsChecked ?? false;
                this.tbCloudPassword.Password = "";
            }

            this.tbCloudPassword.Password = "";
        }

        /// <summary>
        /// The checks run in priority order, so a disabled link shows the not-enabled text even
        /// when credentials are missing; for example, enabled with credentials set but not
        /// connected shows the connecting text.
        /// </summary>
        private void UpdateConnectionStatus(CloudConfiguration state)
        {
            string connectionStateText;
            if (state == null)
            {
                connectionStateText = App.LoadString("CloudStateUnknown");
            }
            else if (!state.IsEnabled)
            {
                connectionStateText = App.LoadString("CloudStateNotEnabled");
            }
            else if (!state.IsCredentialsSet)
            {
                connectionStateText = App.LoadString("CloudStateCredentialsNotSet");
            }
            else if (state.IsConnected)
            {
                connectionStateText = App.LoadString("CloudStateConnected");
            }
            else
            {
                connectionStateText = App.LoadString("CloudStateConnecting");
            }

            this.tbConnectionState.Text = connectionStateText;
        }

        /// <summary>
        /// Takes the first 8 hex digits of a new GUID, for example "3f2a9c1e" from "3f2a9c1e-…";
        /// ApplyConnectionConfig also uses this as its fallback ID.
        /// </summary>
        private static string GenerateClientID()
        {
            return Guid.NewGuid().ToString().Substring(0, 8);
        }

        /// <summary>
        /// Sets the ID through the view model so that its PropertyChanged event announces the new
        /// value.
        /// </summary>
        private void BGenCID_Click(object sender, RoutedEventArgs e)
        {
            ((CloudConfigurationControlViewModel)this.DataContext).ClientId = GenerateClientID();
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            MainWindow.OpenWebsite(e.Uri.AbsoluteUri);
            // Marks the event handled so that it stops routing further.
            e.Handled = true;
        }
        private void OpenCameraConfig(object sender, RoutedEventArgs e)
        {
            // Selects the cameras section before switching the backstage to the configuration
            // view.
            MainWindow.Instance.MainCtrl.ContentBackstage.ContentConfiguration.ShowSection(ConfigurationControl.Section.Cameras);
            MainWindow.Instance.MainCtrl.ContentBackstage.ShowView(View.Configuration);
        }
    }
}
