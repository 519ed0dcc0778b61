/*
 * Input fields for a Cartesian move-to target: X, Y, Z (mm), A, B, C (degrees) and the external
 * axes E1-E3, of which only those the robot has are shown. The move-to panel reads the values and
 * fills them with zeros or the robot's current pose, in the base frame or in the active user
 * frame. While loaded it follows the robot's axis configuration (units and external axes).
 */
using System;
using System.Windows;
using System.Windows.Controls;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using Xceed.Wpf.Toolkit;

namespace RobotControl.PkgUserInterface.MoveTo
{
    /// <summary>
    /// Interaction logic for CartesianList.xaml
    /// </summary>
    public partial class CartesianList : UserControl
    {
        public CartesianList()
        {
            InitializeComponent();

            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
        }

        public double X => nbX.Value ?? 0;
        public double Y => nbY.Value ?? 0;
        public double Z => nbZ.Value ?? 0;
        public double A => nbA.Value ?? 0;
        public double B => nbB.Value ?? 0;
        public double C => nbC.Value ?? 0;

        /// <summary>
        /// E1, E2, E3; an axis the robot does not have is 0.
        /// </summary>
        public double[] ExternalJoints => new double[] { nbE1.Value ?? 0, nbE2.Value ?? 0, nbE3.Value ?? 0 };

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            KinematicsManager.Instance.AxisConfigChanged += OnAxisConfigChanged;
            UpdateAxisConfig();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            KinematicsManager.Instance.AxisConfigChanged -= OnAxisConfigChanged;
        }

        private void OnAxisConfigChanged()
        {
            Dispatcher.BeginInvoke(new Action(UpdateAxisConfig));
        }

        /// <summary>
        /// Sets the units and shows the rows of the external axes the robot has; the value of a
        /// hidden axis is set to 0.
        /// </summary>
        private void UpdateAxisConfig()
        {
            tbUnitX.Text = tbUnitY.Text = tbUnitZ.Text = UnitsProvider.Instance.UnitMM;
            tbUnitA.Text = tbUnitB.Text = tbUnitC.Text = UnitsProvider.Instance.UnitDegree;
            tbUnitE1.Text = UnitsProvider.Instance.JointUnits(6);
            tbUnitE2.Text = UnitsProvider.Instance.JointUnits(7);
            tbUnitE3.Text = UnitsProvider.Instance.JointUnits(8);

            int externalAxes = KinematicsManager.Instance.Robot?.KinematicInfo.ExternalAxes.Count ?? 0;
            ShowExternalAxis(tbLabelE1, nbE1, tbUnitE1, externalAxes >= 1);
            ShowExternalAxis(tbLabelE2, nbE2, tbUnitE2, externalAxes >= 2);
            ShowExternalAxis(tbLabelE3, nbE3, tbUnitE3, externalAxes >= 3);
        }

        private static void ShowExternalAxis(UIElement label, DoubleUpDown value, UIElement unit, bool show)
        {
            Visibility visibility = show ? Visibility.Visible : Visibility.Collapsed;
            label.Visibility = visibility;
            value.Visibility = visibility;
            unit.Visibility = visibility;
            if (!show)
            {
                value.Value = 0;
            }
        }

        public void SetToZero()
        {
            SetValues(0, 0, 0, 0, 0, 0, null);
        }

        /// <summary>
        /// The robot's current TCP pose in the base frame and its external axes; zeros without a
        /// robot.
        /// </summary>
        public void SetToCurrent()
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot == null)
            {
                SetToZero();
                return;
            }

            RobotState state = robot.RobotState;
            SetValues(state.mat[0, 3], state.mat[1, 3], state.mat[2, 3], state.A, state.B, state.C, state.axis);
        }

        /// <summary>
        /// The robot's current TCP pose in the active user frame and its external axes; zeros
        /// without a robot.
        /// </summary>
        public void SetToCurrentUserFrame()
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot == null)
            {
                SetToZero();
                return;
            }

            RobotState state = robot.RobotState;
            SetValues(state.matUser[0, 3], state.matUser[1, 3], state.matUser[2, 3], state.A_User, state.B_User, state.C_User, state.axis);
        }

        /// <summary>
        /// axis is a RobotState's axis array (E1-E3 at index 6-8), or null for zeros; an external
        /// axis the robot does not have stays 0.
        /// </summary>
        private void SetValues(double x, double y, double z, double a, double b, double c, double[] axis)
        {
            nbX.Value = x;
            nbY.Value = y;
            nbZ.Value = z;
            nbA.Value = a;
            nbB.Value = b;
            nbC.Value = c;
            nbE1.Value = axis != null && nbE1.Visibility == Visibility.Visible ? axis[6] : 0;
            nbE2.Value = axis != null && nbE2.Visibility == Visibility.Visible ? axis[7] : 0;
            nbE3.Value = axis != null && nbE3.Visibility == Visibility.Visible ? axis[8] : 0;
        }
    }
}
