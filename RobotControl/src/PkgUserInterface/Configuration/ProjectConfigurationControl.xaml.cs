/*
 * Groups the project settings in tabs that reload whenever the panel is shown or Reset is clicked,
 * and that save on Apply before the backstage closes and success is reported. Connection changes
 * are posted to the dispatcher. There every tab except Referencing is enabled only while a robot
 * is connected, and the backstage closes if this panel is showing.
 */
using RobotControl.Kinematic;
using System;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration
{
    /// <summary>
    /// Interaction logic for ProjectConfigurationControl.xaml
    /// </summary>
    public partial class ProjectConfigurationControl : UserControl
    {
        public ProjectConfigurationControl()
        {
            InitializeComponent();

            this.IsVisibleChanged += ProjectConfigurationControl_IsVisibleChanged;

            KinematicsManager.Instance.ConnectionChanged += Instance_ConnectionChanged;
        }

        private void ProjectConfigurationControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                Init();
            }
        }

        private void Instance_ConnectionChanged(bool isConnected)
        {
            // Posted asynchronously so control properties are set only on the UI thread, whatever
            // thread raised the event.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // A missing robot counts as disconnected, so the tabs are locked.
                bool connectionState = KinematicsManager.Instance.Robot?.IsConnected ?? false;
                programConfigControl.IsEnabled = connectionState;
                toolConfigControl.IsEnabled = connectionState;
                ioConfigControl.IsEnabled = connectionState;
                virtualBoxConfigControl.IsEnabled = connectionState;
                ExtAxesControl.IsEnabled = connectionState;
                generalConfigControl.IsEnabled = connectionState;

                if (this.IsVisible)
                {
                    MainWindow.Instance.MainCtrl.SetBackstageOpen(false);
                }

                return;
            }));
        }

        public void Init(object sender, RoutedEventArgs e)
        {
            Init();
        }

        public void Init()
        {
            ExtAxesControl.InitAsync();
            ioConfigControl.InitAsync();
            programConfigControl.InitAsync();
            ReferencingCfgControl.InitAsync();
            toolConfigControl.InitAsync();
            virtualBoxConfigControl.InitAsync();
            generalConfigControl.InitAsync();
        }

        public void Apply(object sender, RoutedEventArgs e)
        {
            Apply();
        }

        public void Apply()
        {

            // There is no try block here: an exception from one tab skips the later tabs, the
            // backstage close and the status message, and passes to the caller.
            bool restartCore = false;
            bool restartGUI = false;
            ExtAxesControl.Apply(ref restartCore, ref restartGUI);
            ioConfigControl.Apply(ref restartCore, ref restartGUI);
            programConfigControl.Apply(ref restartCore, ref restartGUI);
            ReferencingCfgControl.Apply(ref restartCore, ref restartGUI);
            toolConfigControl.Apply(ref restartCore, ref restartGUI);
            virtualBoxConfigControl.Apply(ref restartCore, ref restartGUI);
            generalConfigControl.Apply(ref restartCore, ref restartGUI);

            MainWindow.Instance.MainCtrl.SetBackstageOpen(false);
            MainWindow.SetInformationStatus(App.LoadString("ProjectConfigurationControl_ConfigUpdated"));
        }

        /// <summary>
        /// Lets other code open this panel directly on the Referencing tab.
        /// </summary>
        public void ShowReferencingTab()
        {
            CfgTabControl.SelectedItem = tReferencing;
        }
    }
}
