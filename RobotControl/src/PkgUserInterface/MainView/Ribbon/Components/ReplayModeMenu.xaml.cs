/*
 * Ribbon menu for the replay mode of the robot program (single run, repeat, step). A click sends
 * the mode to the controller; the check mark follows the mode the controller reports, so it
 * moves once the controller has taken the change over. Subscriptions are made on Loaded and
 * removed on Unloaded, like the ribbon that hosts the menu.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RobotControl.Kinematic;
using RobotControl.Programs;

namespace RobotControl.PkgUserInterface.MainView.Ribbon.Components
{
    /// <summary>
    /// Interaction logic for ReplayModeMenu.xaml
    /// </summary>
    public partial class ReplayModeMenu : UserControl
    {
        public ReplayModeMenu()
        {
            InitializeComponent();

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            KinematicsManager.Instance.RobotListChanged += UpdateReplayMode;
            KinematicsManager.Instance.MotionProgramReplayModeChanged += UpdateReplayMode;
            UpdateReplayMode();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            KinematicsManager.Instance.RobotListChanged -= UpdateReplayMode;
            KinematicsManager.Instance.MotionProgramReplayModeChanged -= UpdateReplayMode;
        }

        /// <summary>
        /// Checks the item of the reported mode; without a robot no item is checked.
        /// </summary>
        private void UpdateReplayMode()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(UpdateReplayMode));
                return;
            }

            ReplayMode? mode = KinematicsManager.Instance.Robot?.CYVIREL.MotionProgramReplayMode;
            MenuItemSingle.IsChecked = mode == ReplayMode.Single;
            MenuItemRepeat.IsChecked = mode == ReplayMode.Repeat;
            MenuItemStep.IsChecked = mode == ReplayMode.Step;
        }

        private void SetReplayMode(ReplayMode mode)
        {
            KinematicsManager.Instance.Robot?.CYVIREL.SetProgramReplayMode(mode);
        }

        private void MenuItemSingle_Click(object sender, RoutedEventArgs e)
        {
            SetReplayMode(ReplayMode.Single);
        }

        private void MenuItemRepeat_Click(object sender, RoutedEventArgs e)
        {
            SetReplayMode(ReplayMode.Repeat);
        }

        private void MenuItemStep_Click(object sender, RoutedEventArgs e)
        {
            SetReplayMode(ReplayMode.Step);
        }
    }
}
