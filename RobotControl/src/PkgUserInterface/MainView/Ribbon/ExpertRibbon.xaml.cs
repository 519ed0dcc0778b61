/*
 * Expert ribbon buttons that pass the data directory, the last project file or the robot's
 * configuration file to the Windows shell, which opens each in Explorer or in the application
 * associated with it. The configuration button stays enabled only while the kinematics manager
 * reports a robot with a non-empty configuration file name, and this is rechecked on every
 * robot-list change. If a launch fails, the error is logged and nothing is shown to the user.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using RobotControl.DataTypes;
using RobotControl.Kinematic;

namespace RobotControl.PkgUserInterface.MainView.Ribbon
{
    /// <summary>
    /// Interaction logic for ExpertRibbon.xaml
    /// </summary>
    public partial class ExpertRibbon : System.Windows.Controls.UserControl
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Creates the Expert Ribbon view.
        /// </summary>
        public ExpertRibbon()
        {
            InitializeComponent();

            // Subscribing and then calling the handler once sets the button correctly before the
            // first robot-list event arrives.
            KinematicsManager.Instance.RobotListChanged += this.OnRobotListChanged;
            this.OnRobotListChanged();
        }


        private void OnRobotListChanged()
        {
            // Invoke blocks the raising thread until the UI thread has run this method again,
            // because control properties may only be set on the UI thread.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(this.OnRobotListChanged);
                return;
            }

            this.ButtonOpenRobotConfig.IsEnabled = !string.IsNullOrEmpty(KinematicsManager.Instance.Robot?.RobotConfigFileName);
        }


        private void ButtonOpenFolderData_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("explorer.exe", PathSingleton.Instance.DataDirectory);
            }
            catch (Exception ex)
            {
                log.Error("Could not open Windows Explorer: " + ex.Message);
            }
        }

        private void ButtonOpenProjectFile_Click(object sender, RoutedEventArgs e)
        {
            var file = Blackboard.Instance.StartUpConfiguration.LatestProjectFile;
            // A missing or null path does nothing on click, since File.Exists returns false for
            // both.
            if (File.Exists(file))
            {
                this.OpenFile(file);
            }
        }

        private void ButtonOpenRobotConfig_Click(object sender, RoutedEventArgs e)
        {
            var robotMaster = KinematicsManager.Instance.Robot;
            if (robotMaster != null)
            {
                this.OpenFile(robotMaster.RobotConfigFileName);
            }
        }

        private void OpenFile(string file)
        {
            try
            {
                System.Diagnostics.Process.Start(file);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not open file \"{0}\": {1}", file, ex.Message);
            }
        }

    }
}
