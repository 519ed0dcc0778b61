/*
 * Groups the interface settings in tabs that reload whenever the panel becomes visible or Reset is
 * clicked, and write their values back when Apply is clicked. Init and Apply call each tab in a
 * fixed order inside one try block, so the first tab that throws stops the rest, and the user sees
 * a localized error message. A change of robot connection closes the backstage while this panel is
 * on screen.
 */
using log4net;
using RobotControl.Kinematic;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration
{
    /// <summary>
    /// Interaction logic for InterfaceConfigurationControl.xaml
    /// </summary>
    public partial class InterfaceConfigurationControl : UserControl
    {
        public InterfaceConfigurationControl()
        {
            InitializeComponent();

            // IsVisibleChanged fires on both show and hide; the handler reloads only on show.
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(IsVisibleChangedHandler);

            KinematicsManager.Instance.ConnectionChanged += Instance_ConnectionChanged;
        }

        public void IsVisibleChangedHandler(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                Init();
            }
        }

        private void Instance_ConnectionChanged(bool isConnected)
        {
            if (this.IsVisible)
            {
                MainWindow.Instance.MainCtrl.SetBackstageOpen(false);
            }
        }

        public void Init(object sender, RoutedEventArgs e)
        {
            Init();
        }

        public void Init()
        {
            try
            {
                // When the cloud tab is hidden while it is selected, the selection moves to the
                // first tab (Apps) so a collapsed tab is not left on display.
                if (DataTypes.Blackboard.Instance.InteractionElementCloudConfig)
                {
                    tabCloud.Visibility = Visibility.Visible;
                }
                else
                {
                    tabCloud.Visibility = Visibility.Collapsed;
                    if (tabCtrl.SelectedItem == tabCloud)
                    {
                        tabCtrl.SelectedIndex = 0;
                    }
                }

                TabApps.InitAsync();
                TabCameras.InitAsync();
                TabCloud.InitAsync();
                TabGamepad.InitAsync();
                TabModbus.InitAsync();
                TabNetwork.InitAsync();
                TabPLC.InitAsync();
                TabSensor.InitAsync();
            }
            catch (Exception e)
            {
                // e.Message is passed as a format argument to the localized text, and the error is
                // both logged and shown to the user.
                string errorMessage = App.LoadString("InterfaceConfigCtrl_InitFailed", e.Message);
                log.Error(errorMessage);
                MainWindow.ShowErrorMessage(errorMessage, "Error"); // Lets assume we can just forward the message to the user.
            }
        }

        public void Apply()
        {
            try
            {
                bool restartCore = false;
                bool restartGUI = false;
                TabCameras.Apply(ref restartCore, ref restartGUI);
                TabCloud.Apply(ref restartCore, ref restartGUI);
                TabGamepad.Apply(ref restartCore, ref restartGUI);
                TabModbus.Apply(ref restartCore, ref restartGUI);
                TabNetwork.Apply(ref restartCore, ref restartGUI);
                TabPLC.Apply(ref restartCore, ref restartGUI);
                TabSensor.Apply(ref restartCore, ref restartGUI);

                // The backstage closes and the status message appears only after every tab has
                // applied without throwing.
                MainWindow.Instance.MainCtrl.SetBackstageOpen(false);
                MainWindow.SetInformationStatus(App.LoadString("InterfaceConfigurationControl_DirectIFUpdated"));
            }
            catch (Exception e)
            {
                string errorMessage = App.LoadString("InterfaceConfigCtrl_ApplyFailed", e.Message);
                log.Error(errorMessage);
                MainWindow.ShowErrorMessage(errorMessage, "Error"); // Lets assume we can just forward the message to the user.
            }
        }

        public void Apply(object sender, RoutedEventArgs e)
        {
            Apply();
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
