/*
 * Groups the brake, gantry and path generation settings in tabs that reload when the panel is
 * shown or Reset is clicked, and that Apply saves together. Connection changes are posted to the
 * dispatcher. There the brake and gantry tabs are enabled only while a robot is connected, path
 * generation stays editable, and the backstage closes if this panel is showing.
 */
using log4net;
using RobotControl.Kinematic;
using System;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration
{
    /// <summary>
    /// Interaction logic for RobotConfigurationControl.xaml
    /// </summary>
    public partial class RobotConfigurationControl : UserControl
    {
        #region Constructor

        /// <summary>
        /// Control constructor
        /// </summary>
        public RobotConfigurationControl()
        {
            InitializeComponent();
            this.IsVisibleChanged += new DependencyPropertyChangedEventHandler(RobotConfigurationControl_IsVisibleChanged);

            KinematicsManager.Instance.ConnectionChanged += Instance_ConnectionChanged;
        }

        private void RobotConfigurationControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                Init();
            }
        }

        private void Instance_ConnectionChanged(bool isConnected)
        {
            // Posted asynchronously so IsEnabled is set only on the UI thread; a missing robot
            // counts as disconnected.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                bool connectionState = KinematicsManager.Instance.Robot?.IsConnected ?? false;
                brakeConfig.IsEnabled = connectionState;
                gantryConfig.IsEnabled = connectionState;

                if (this.IsVisible)
                {
                    MainWindow.Instance.MainCtrl.SetBackstageOpen(false);
                }

                return;
            }));
        }

        #endregion Constructor

        #region Functions

        private void Button_Reset_Click(object sender, RoutedEventArgs e)
        {
            Init();
        }

        /// <summary>
        /// Initialization
        /// </summary>
        public void Init()
        {
            brakeConfig.InitAsync();
            gantryConfig.InitAsync();
            pathGenConfig.InitAsync();
        }

        /// <summary>
        /// Apply requested settings
        /// </summary>
        public void Apply(object sender, RoutedEventArgs e)
        {
            Apply();
        }

        /// <summary>
        /// Tabs are applied in order with no try block, so an exception stops the later tabs, the
        /// backstage close and the status message. The status text reuses the project panel's
        /// string key.
        /// </summary>
        private void Apply()
        {
            bool restartCore = false;
            bool restartGUI = false;
            brakeConfig.Apply(ref restartCore, ref restartGUI);
            gantryConfig.Apply(ref restartCore, ref restartGUI);
            pathGenConfig.Apply(ref restartCore, ref restartGUI);

            MainWindow.Instance.MainCtrl.SetBackstageOpen(false);
            MainWindow.SetInformationStatus(App.LoadString("ProjectConfigurationControl_ConfigUpdated"));
        }

        #endregion Functions
    }
}
