/*
 * Shows exactly one of the four hand-movement panels declared in the XAML, chosen from the robot's
 * current jog mode. Loaded refreshes the panels once and then subscribes to the motion-type and
 * project-loaded events, and Unloaded removes both handlers again. Every refresh goes through
 * UpdateMotionType, which moves the work onto the UI thread when needed, and
 * InvokeUpdateMotionType then makes one panel Visible and collapses the others.
 */
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.Scene;
using System;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.HoverArea.Jog
{
    /// <summary>
    /// The Jog-UI for jogging the robot directly
    /// </summary>
    public partial class JogControl : UserControl
    {
        public JogControl()
        {
            InitializeComponent();

            Loaded += JogControl_Loaded;
            Unloaded += JogControl_Unloaded;
        }

        private void JogControl_Loaded(object sender, RoutedEventArgs e)
        {
            // This runs before subscribing, so the panel matches the current mode even if neither
            // event is ever raised.
            UpdateMotionType();

            KinematicsManager.Instance.MotionTypeChanged += OnMotionTypeChanged;
            ProjectManager.Instance.ProjectLoaded += OnProjectLoaded;
        }

        void OnProjectLoaded() { UpdateMotionType(); }

        private void JogControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // The handlers are removed here because the singletons would otherwise keep
            // referencing this control and keep updating it after it leaves the tree.
            KinematicsManager.Instance.MotionTypeChanged -= OnMotionTypeChanged;
            ProjectManager.Instance.ProjectLoaded -= OnProjectLoaded;
        }

        private void InvokeUpdateMotionType()
        {
            // With no robot loaded, the mode falls back to Joint, so the single-axis panel shows;
            // a mode that matches no case leaves all visibilities as they were.
            var motionType = RobotControl.Kinematic.KinematicsManager.Instance.Robot?.JogMode ?? MotionType.Joint;
            switch (motionType)
            {
                case MotionType.Joint:
                    Joints.Visibility = Visibility.Visible;
                    Tool.Visibility = Visibility.Collapsed;
                    Cartesian.Visibility = Visibility.Collapsed;
                    MobilePlatform.Visibility = Visibility.Collapsed;
                    break;
                case MotionType.CartTool:
                    Joints.Visibility = Visibility.Collapsed;
                    Tool.Visibility = Visibility.Visible;
                    Cartesian.Visibility = Visibility.Collapsed;
                    MobilePlatform.Visibility = Visibility.Collapsed;
                    break;
                case MotionType.CartBase:
                    Joints.Visibility = Visibility.Collapsed;
                    Tool.Visibility = Visibility.Collapsed;
                    Cartesian.Visibility = Visibility.Visible;
                    MobilePlatform.Visibility = Visibility.Collapsed;
                    break;
                case MotionType.Platform:
                    Joints.Visibility = Visibility.Collapsed;
                    Tool.Visibility = Visibility.Collapsed;
                    Cartesian.Visibility = Visibility.Collapsed;
                    MobilePlatform.Visibility = Visibility.Visible;
                    break;
            }
        }

        private void UpdateMotionType()
        {
            // The events may be raised on another thread, where setting Visibility is not allowed,
            // so such calls are queued to the UI thread without waiting; calls on the UI thread
            // update at once.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => InvokeUpdateMotionType()));
            }
            else
            {
                InvokeUpdateMotionType();
            }
        }

        private void OnMotionTypeChanged()
        {
            UpdateMotionType();
        }
    }
}
