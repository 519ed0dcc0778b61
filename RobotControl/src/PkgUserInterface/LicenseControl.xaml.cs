/*
 * Shows the local program license and the connected controller's license side by side and lets the
 * user install a license file on either end. The local fields come from the LicenseManager
 * singleton; the remote fields come from an asynchronous query to the robot's CYVIREL client, whose
 * evaluation end time is kept in a field for later countdowns. Each time the control becomes
 * visible, all three refresh methods run. A one-shot 500 ms timer exists only between Loaded and
 * Unloaded; each tick recomputes both evaluation countdowns on the UI thread and re-arms itself
 * only while the control is visible.
 */
using log4net;
using Microsoft.Win32;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Message;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;


namespace RobotControl.PkgUserInterface
{
    public partial class LicenseControl{
        /// <summary>
        /// Logger named after the declaring type, used for failed remote queries and failed
        /// installs.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Parameterless delegate matching UpdateEvalTime, so the timer thread can queue that
        /// method on the dispatcher.
        /// </summary>
        private delegate void EvalTimeInvoker();

        /// <summary>Timer to keep the UI update on the evaluation.</summary>
        private Timer m_evalTimer;

        /// <summary>The evaluation period end on the remote end.</summary>
        private DateTime? m_remoteEvaluationPeriodEnd;

        /// <summary>
        /// Hooks Loaded and Unloaded so the timer lives only while the control is in the visual
        /// tree.
        /// </summary>
        public LicenseControl()
        {
            InitializeComponent();

            Unloaded += OnUnload;
            Loaded += OnLoad;
            // If the control is already loaded when constructed, Loaded will not fire for this
            // load, so the timer is started directly; OnLoad ignores its null arguments.
            if (IsLoaded)
            {
                OnLoad(null, null);
            }

            // Visibility changes drive both the data refresh and the pausing of the timer.
            this.IsVisibleChanged += IsVisibleChangedHandlerAsync;
        }

        /// <summary>
        /// Called when the UI is loaded to start the evaluation timer.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void OnLoad(object sender, RoutedEventArgs e)
        {
            // The null check keeps a repeated Loaded event from creating a second timer and
            // doubling the ticks.
            if (m_evalTimer == null)
            {
                m_evalTimer = new Timer(500);
                m_evalTimer.Elapsed += EvalTimerEvent;
                // With AutoReset off, the timer fires once; UpdateEvalTime re-enables it at the
                // end of each update, which turns it into a 500 ms loop that runs only while the
                // control is visible.
                m_evalTimer.AutoReset = false;
                m_evalTimer.Start();
            }
        }

        /// <summary>
        /// Called when the UI is unloaded to stop the evaluation timer.
        /// </summary>
        /// <param name="sender">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void OnUnload(object sender, RoutedEventArgs e)
        {
            // Stopping, disposing and clearing the field lets the next Loaded build a fresh timer
            // through OnLoad's null check.
            if (m_evalTimer != null)
            {
                m_evalTimer.Stop();
                m_evalTimer.Dispose();
                m_evalTimer = null;
            }
        }



        public void IsVisibleChangedHandlerAsync(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Refreshes only when becoming visible; hiding leaves the displayed values as they
            // were.
            if ((bool)e.NewValue == true)
            {
                UpdateEvalTime();
                UpdateLocalLicenseInfo();
                // The task is discarded so the handler returns at once; the remote fields fill in
                // after the controller answers or the two-second limit passed to GetLicenseAsync
                // runs out.
                _ = UpdateRemoteLicenseInfoAsync();
            }

            // Hiding the control disables the timer; showing it enables it again, so no ticks run
            // while the page is hidden.
            if(m_evalTimer != null)
                m_evalTimer.Enabled = IsVisible;
        }

        /// <summary>
        /// Updates the UI with the local license info.
        /// </summary>
        private void UpdateLocalLicenseInfo()
        {
            // The validity check uses the local copy, while the branch below reads the other
            // values through the singleton again.
            LicenseManager.LicenseData license = LicenseManager.Instance.License;
            if (license.Valid)
            {
                LicensedTo.Text = LicenseManager.Instance.License.Company;
                IconErrorLocalLicensedTo.Visibility = Visibility.Hidden;

                // Any type other than demo or standard is displayed with the same text as when no
                // license exists.
                switch (LicenseManager.Instance.License.Type)
                {
                    case LicenseManager.LicenseData.LicenseType.DemoLicense:
                        LicenseType.Text = App.LoadString("LicenseTypeDemo");
                        break;
                    
                    case LicenseManager.LicenseData.LicenseType.StandardLicense:
                        LicenseType.Text = App.LoadString("LicenseTypeStandard");
                        break;


                    default:
                        LicenseType.Text = App.LoadString("LicenseTypeNone");
                        break;
                }

                string featuresList = license.GetFeaturesUI();
                // The standard features label always comes first; extra features are appended
                // after a comma only when GetFeaturesUI returns a non-empty string.
                if (featuresList.Length == 0)
                {
                    Features.Text = App.LoadString ("LicenseStandardFeatures");
                }
                else
                {
                    Features.Text = App.LoadString("LicenseStandardFeatures") + ", " + featuresList;
                }

                SoftwareVersion.Text = license.ProgramVersion;
                Date.Text = license.Date.ToString();
            }
            else
            {
                LicensedTo.Text = App.LoadString("LicenseNoValidFound");
                IconErrorLocalLicensedTo.Visibility = Visibility.Visible;
                LicenseType.Text = App.LoadString("LicenseTypeNone");
                Features.Text = "Standard features";
                SoftwareVersion.Text = App.LoadString("LicenseInfoNotAvailable");
                Date.Text = App.LoadString("LicenseInfoNotAvailable");
            }

            // Device ID availability is checked separately from validity, so an invalid license
            // can still show the ID, and a valid one can show the error icon.
            if (LicenseManager.Instance.IsDeviceIDAvailable)
            {
                // The ID is prefixed with the short program name and a colon; an empty ID gives
                // empty text while the box stays visible.
                DeviceID.Text = LicenseManager.Instance.DeviceID.Length > 0 ? App.LoadString("SWNameShort") + ":" + LicenseManager.Instance.DeviceID : "";
                DeviceID.Visibility = System.Windows.Visibility.Visible;
                DeviceIDUnavailable.Visibility = System.Windows.Visibility.Collapsed;
                IconErrorLocalDeviceID.Visibility = Visibility.Hidden;
            }
            else
            {
                DeviceID.Visibility = System.Windows.Visibility.Collapsed;
                DeviceIDUnavailable.Visibility = System.Windows.Visibility.Visible;
                IconErrorLocalDeviceID.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Updates the UI with the remote license info, ensuring that UI is updated on the correct thread.
        /// </summary>
        private async Task UpdateRemoteLicenseInfoAsync()
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            // A null robot and a disconnected robot both take the else branch that shows the
            // not-available panel.
            if (robot?.IsConnected == true)
            {
                RemoteStackPanel.Visibility = System.Windows.Visibility.Visible;
                RemoteNotAvailable.Visibility = System.Windows.Visibility.Collapsed;

                // The upload button is shown only when the controller reports a device ID, so a
                // license cannot be uploaded to a controller without one.
                if (robot.CYVIREL.DeviceID.Length > 0)
                {
                    RemoteDeviceID.Text = "TC:" + robot.CYVIREL.DeviceID;
                    RemoteDeviceID.Visibility = System.Windows.Visibility.Visible;
                    RemoteDeviceIDNotAvailable.Visibility = System.Windows.Visibility.Collapsed;
                    IconErrorRemoteDeviceID.Visibility = Visibility.Collapsed;
                    ButtonInstallLicenseEmbCtrl.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    RemoteDeviceID.Visibility = System.Windows.Visibility.Collapsed;
                    RemoteDeviceIDNotAvailable.Visibility = System.Windows.Visibility.Visible;
                    IconErrorRemoteDeviceID.Visibility = Visibility.Visible;
                    ButtonInstallLicenseEmbCtrl.Visibility = System.Windows.Visibility.Collapsed;
                }

                LorviRel.LicenseData license = null;
                try
                {
                    license = await robot.CYVIREL.GetLicenseAsync(TimeSpan.FromSeconds(2));
                    // The remote evaluation end is stored as lastUpdated plus
                    // remainingTestDuration in seconds, for example 10:00:00 plus 3600 gives
                    // 11:00:00; UpdateEvalTime then counts down to this fixed time on each tick
                    // without querying again.
                    m_remoteEvaluationPeriodEnd = license ==null?default(DateTime?): license.lastUpdated.AddSeconds(license.remainingTestDuration);
                }
                catch(Exception ex)
                {
                    MessageDialog.ShowError(App.LoadString("LicenseCouldNotLoadInfo", ex.Message));
                    log.ErrorFormat("Could not load license info from robot control: {0}", ex.Message);
                    license = null;
                }

                if (license != null && license.valid)
                {
                    RemoteIsValid.Text = App.LoadString("LicenseValid");
                    IconErrorRemoteValidity.Visibility = Visibility.Hidden;

                    RemoteLicensedTo.Text = license.owner;
                    IconErrorRemoteLicensedTo.Visibility = Visibility.Hidden;

                    RemoteDate.Text = license.date.ToString();
                    string features = "";
                    // Features are joined with single spaces, so the list A, B, C becomes "A B C";
                    // an empty list leaves the field blank.
                    foreach (string feature in license.features)
                    {
                        if (features.Length > 0)
                        {
                            features = features + " " + feature;
                        }
                        else
                        {
                            features = feature;
                        }
                    }
                    RemoteFeatures.Text = features;
                }
                else
                {
                    // A missing, failed or invalid remote license shows the same not-available
                    // label in every detail field; the device ID fields set above are left as they
                    // are.
                    string label = App.LoadString("LicenseInfoNotAvailable");
                    RemoteIsValid.Text = App.LoadString("LicenseRemoteNoValidFound");
                    IconErrorRemoteValidity.Visibility = Visibility.Visible;
                    RemoteLicensedTo.Text = label;
                    IconErrorRemoteLicensedTo.Visibility = Visibility.Visible;
                    RemoteDate.Text = label;
                    RemoteFeatures.Text = label;
                }
            }
            else
            {
                RemoteStackPanel.Visibility = Visibility.Collapsed;
                RemoteNotAvailable.Visibility = Visibility.Visible;
            }

            // The title and simulation warning follow the simulation flag whatever the connection
            // state, so they update even when no robot is connected.
            TitleLicenseRobotControl.Visibility = ConnectionSingleton.Instance.IsSimulation ? Visibility.Collapsed : Visibility.Visible;
            TitleLicenseSimulation.Visibility = ConnectionSingleton.Instance.IsSimulation ? Visibility.Visible : Visibility.Collapsed;
            tWarningSimulation.Visibility= ConnectionSingleton.Instance.IsSimulation ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Handler for the evaluation timer event, ensuring UI updates on the correct thread.
        /// </summary>
        /// <param name="source">Event sender.</param>
        /// <param name="e">Event arguments.</param>
        private void EvalTimerEvent(Object source, ElapsedEventArgs e)
        {
            // Elapsed is raised on a thread-pool thread, and WPF controls may only be touched on
            // their dispatcher thread, so the update is queued there asynchronously.
            if (!Dispatcher.CheckAccess())
            {
                _ = Dispatcher.BeginInvoke(new EvalTimeInvoker(UpdateEvalTime));
                return;
            }
            UpdateEvalTime();
        }

        /// <summary>
        /// Updates the UI with the current evaluation time.
        /// </summary>
        private void UpdateEvalTime()
        {
            TimeSpan remaining = LicenseManager.Instance.GetRemainingTestDuration();
            // Anything at or below 0.9 seconds counts as expired, so 0.5 seconds left already
            // shows the exceeded text and the error icon.
            if (remaining.TotalSeconds > 0.9)
            {
                // Only the hours, minutes and seconds parts are kept, which drops days and
                // fractions: 1.02:03:04.7 remaining is shown as 02:03:04.
                TimeSpan timeplaceholder = new TimeSpan(remaining.Hours, remaining.Minutes, remaining.Seconds);
                EvaluationPeriod.Text = string.Format(App.LoadString("LicenseEval"), timeplaceholder);
                IconErrorLocalEvaluationPeriod.Visibility = Visibility.Hidden;
            }
            else
            {
                EvaluationPeriod.Text = App.LoadString("LicenseEvalExceeded");
                IconErrorLocalEvaluationPeriod.Visibility = Visibility.Visible;
            }

            // The remote countdown needs both a connected robot and a stored end time; without
            // either, the not-available text and the error icon are shown.
            if ((KinematicsManager.Instance.Robot?.IsConnected ?? false) && m_remoteEvaluationPeriodEnd.HasValue)
            {
                DateTime now = DateTime.Now;
                if (m_remoteEvaluationPeriodEnd.HasValue && m_remoteEvaluationPeriodEnd > now)
                {
                    // Same trimming as the local countdown: with an end of 11:00:00 and now
                    // 10:15:30, the field shows 00:44:30.
                    TimeSpan olddateplaceholder = m_remoteEvaluationPeriodEnd.GetValueOrDefault() - now ;
                    TimeSpan timeplaceholder = new TimeSpan(olddateplaceholder.Hours, olddateplaceholder.Minutes, olddateplaceholder.Seconds);
                    RemoteEvaluationPeriod.Text = string.Format(App.LoadString("LicenseEval"), timeplaceholder);
                    IconErrorRemoteEvaluationPeriod.Visibility = Visibility.Hidden;
                }
                else
                {
                    RemoteEvaluationPeriod.Text = App.LoadString("LicenseEvalExceeded");
                    IconErrorRemoteEvaluationPeriod.Visibility = Visibility.Visible;
                }
            }
            else
            {
                RemoteEvaluationPeriod.Text = App.LoadString("LicenseInfoNotAvailable");
                IconErrorRemoteEvaluationPeriod.Visibility = Visibility.Visible;
            }

            // Re-arms the one-shot timer for the next 500 ms only while visible; after Unloaded
            // the field is null and no further tick is scheduled.
            if (m_evalTimer != null)
                m_evalTimer.Enabled = IsVisible;
        }
  
        /// <summary>
        /// Copies the chosen file into the program's data directory as License/License, reloads the
        /// license, refreshes the local fields and then reports one of three outcomes.
        /// </summary>
        private void ButtonInstallLicenseGUI_Click(object sender, RoutedEventArgs e)
        {
            Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
            fileDialog.FileName = "License";
            if (fileDialog.ShowDialog() == true)
            {
                try
                {
                    string sourceFileName = fileDialog.FileName;
                    string extDataDirectory = Path.Combine(PathSingleton.Instance.DataDirectory, "License");
                    // File.Copy does not create missing folders, so the License folder is created
                    // first on a fresh installation.
                    if (!Directory.Exists(extDataDirectory))
                    {
                        Directory.CreateDirectory(extDataDirectory);
                    }
                    string destinationFileName = Path.Combine(extDataDirectory,"License");
                    // The overwrite flag replaces an existing license file instead of throwing
                    // because the target exists.
                    File.Copy(sourceFileName, destinationFileName, true);

                    // The manager has to re-read the license before the fields are refreshed,
                    // otherwise the page would still show the old license.
                    LicenseManager.Instance.UpdateLicense();
                    UpdateLocalLicenseInfo();
                    // A valid license whose ValidNotExceeded feature is off is reported as
                    // installed but exceeded; an invalid one gets its own message.
                    if (LicenseManager.Instance.License.Valid)
                    {
                        if (LicenseManager.Instance.License.IsFeatureEnabled(LicenseManager.LicenseData.Feature.ValidNotExceeded))
                        {
                            MessageDialog.ShowInfo( App.LoadString("LicenseInstallSuccess"), App.LoadString("LicenseInstallTitle"));
                        }
                        else
                        {
                            MessageDialog.ShowInfo(App.LoadString("LicenseInstallExceeded"), App.LoadString("LicenseInstallTitle"));
                        }
                    }
                    else
                    {
                        MessageDialog.ShowInfo(App.LoadString("LicenseInstallInvalid"), App.LoadString("LicenseInstallTitle"));
                    }
                }
                catch(Exception ex)
                {
                    log.ErrorFormat("Failed to install license for UI: {0}", ex.Message);
                    MessageDialog.ShowError(App.LoadString("LicenseInstallFailure", ex.Message), App.LoadString("LicenseInstallTitle"));
                }
            }
        }

        /// <summary>
        /// Does nothing when no robot object exists; the upload itself is not checked against the
        /// connection state here.
        /// </summary>
        private void ButtonInstallLicenseEmbCtrl_Click(object sender, RoutedEventArgs e)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null)
            {
                Microsoft.Win32.OpenFileDialog fileDialog = new Microsoft.Win32.OpenFileDialog();
                fileDialog.FileName = "License";
                if (fileDialog.ShowDialog() == true)
                {
                    string sourceFileName = fileDialog.FileName;
                    LorviRel lorviRel = robot.CYVIREL;
                    // UploadFileFast reports success as a boolean and the file is stored on the
                    // controller under Licenses/License.
                    if (lorviRel.UploadFileFast(sourceFileName, "Licenses/License"))
                    {
                        // The controller filesystem is synced only after a successful upload; the
                        // remote fields on this page refresh the next time the control becomes
                        // visible.
                        lorviRel.rServices.SyncFilesystem();
                        MessageDialog.ShowInfo(App.LoadString("LicenseUploadSuccess"), App.LoadString("LicenseInstallTitle"));
                    }
                    else
                    {
                        log.ErrorFormat("Failed to install license to robot control");
                        MessageDialog.ShowError(App.LoadString("LicenseUploadFailure"), App.LoadString("LicenseInstallTitle"));
                    }
                }
            }
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            // Opening the link through the main window and marking the event handled stops it from
            // bubbling further up the element tree.
            MainWindow.OpenWebsite(e.Uri.AbsoluteUri);
            e.Handled = true;
        }
    }
}
