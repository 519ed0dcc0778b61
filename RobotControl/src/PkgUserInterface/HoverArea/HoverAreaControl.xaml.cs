/*
 * The area that hovers over the robot scene at the bottom of the main screen (MainControl places
 * it on the side the start-up settings choose). Its header holds the page buttons, Jog and Move
 * to, and a button that closes the area down to the header or opens it again; IsClosedChanged
 * tells MainControl, which adjusts the margin. The Jog page shows the jog mode buttons above the
 * jog panels: a mode button asks the controller for that jog mode, and the buttons follow the mode
 * the controller reports (the panels do the same in JogControl). The platform mode is offered only
 * for a robot with a mobile platform, the Cartesian modes only for one that supports them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.Scene;

namespace RobotControl.PkgUserInterface.HoverArea
{
    /// <summary>
    /// Jog and move-to area of the main screen.
    /// </summary>
    public partial class HoverAreaControl : UserControl
    {
        private bool m_isClosed;

        /// <summary>
        /// Set while the jog mode buttons are updated from the robot, so their Checked handler
        /// sends nothing.
        /// </summary>
        private bool m_isUpdatingJogMode;

        /// <summary>
        /// Raised with the new value when IsClosed changes.
        /// </summary>
        public event BoolChangedHandler IsClosedChanged;

        public HoverAreaControl()
        {
            InitializeComponent();

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        /// <summary>
        /// True while only the header is shown. Setting it hides or shows the pages and raises
        /// IsClosedChanged if the value changes.
        /// </summary>
        public bool IsClosed
        {
            get => m_isClosed;
            set
            {
                if (m_isClosed == value)
                {
                    return;
                }
                m_isClosed = value;
                Pages.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
                ButtonClose.IsChecked = value;
                // Up opens the area, down closes it.
                ButtonClose.Content = value ? "\u25B2" : "\u25BC";
                IsClosedChanged?.Invoke(value);
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Refreshed before subscribing, so the buttons match a robot loaded earlier.
            UpdateJogMode();
            KinematicsManager.Instance.MotionTypeChanged += OnJogModeChanged;
            KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;
            ProjectManager.Instance.ProjectLoaded += OnJogModeChanged;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            KinematicsManager.Instance.MotionTypeChanged -= OnJogModeChanged;
            KinematicsManager.Instance.ConnectionChanged -= OnConnectionChanged;
            ProjectManager.Instance.ProjectLoaded -= OnJogModeChanged;
        }

        private void OnConnectionChanged(bool isConnected)
        {
            OnJogModeChanged();
        }

        /// <summary>
        /// The events come from other threads; the buttons are updated on the UI thread.
        /// </summary>
        private void OnJogModeChanged()
        {
            Dispatcher.BeginInvoke(new Action(UpdateJogMode));
        }

        /// <summary>
        /// Checks the button of the robot's jog mode (joint without a robot) and offers only the
        /// modes the robot has; the buttons work only while it is connected.
        /// </summary>
        private void UpdateJogMode()
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            MotionType mode = robot?.JogMode ?? MotionType.Joint;
            bool cartesian = robot?.KinematicInfo.IsCartesianMotionSupported ?? true;

            m_isUpdatingJogMode = true;
            try
            {
                spJogModes.IsEnabled = robot?.IsConnected == true;
                ModeCartBase.IsEnabled = cartesian;
                ModeCartTool.IsEnabled = cartesian;
                ModePlatform.Visibility = robot?.HasPlatform == true ? Visibility.Visible : Visibility.Collapsed;

                ModeJoint.IsChecked = mode == MotionType.Joint;
                ModeCartBase.IsChecked = mode == MotionType.CartBase;
                ModeCartTool.IsChecked = mode == MotionType.CartTool;
                ModePlatform.IsChecked = mode == MotionType.Platform;
            }
            finally
            {
                m_isUpdatingJogMode = false;
            }
        }

        private void JogMode_Checked(object sender, RoutedEventArgs e)
        {
            if (m_isUpdatingJogMode)
            {
                return;
            }

            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot?.IsConnected != true)
            {
                UpdateJogMode();
                return;
            }

            // The buttons and panels change when the controller reports the new mode.
            if (sender == ModeCartBase)
            {
                robot.JogMode = MotionType.CartBase;
            }
            else if (sender == ModeCartTool)
            {
                robot.JogMode = MotionType.CartTool;
            }
            else if (sender == ModePlatform)
            {
                robot.JogMode = MotionType.Platform;
            }
            else
            {
                robot.JogMode = MotionType.Joint;
            }
        }

        /// <summary>
        /// Shows the page of the clicked button; a click also opens a closed area.
        /// </summary>
        private void ButtonPage_Click(object sender, RoutedEventArgs e)
        {
            PageJog.Visibility = ButtonJog.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            PageMoveTo.Visibility = ButtonMoveTo.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            IsClosed = false;
        }

        private void ButtonClose_Click(object sender, RoutedEventArgs e)
        {
            IsClosed = ButtonClose.IsChecked == true;
        }
    }
}
