/*
 * What the four jog panels share. While a panel's - or + button is held, one slot of the CYVIREL
 * client's jog vector (sent to the controller with every heartbeat) is -1 or 1 and all other slots
 * are 0; the controller reads the slots in the current jog mode (joints A1-A6, Cartesian X, Y, Z,
 * A, B, C in the base or tool frame, or platform X, Y, rotation). Letting go of the button, losing
 * the mouse or hiding the panel sets the vector back to 0. UpdateCartesian fills the view model of
 * the two Cartesian panels from the robot's state; the tool panel hides the values, as a pose in
 * the tool frame is always zero.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using RobotControl.DataTypes;
using RobotControl.Kinematic;

namespace RobotControl.PkgUserInterface.HoverArea.Jog
{
    /// <summary>
    /// Jog button handling and the Cartesian panel refresh of the jog panels.
    /// </summary>
    internal static class Jogging
    {
        /// <summary>
        /// Length of the client's jog vector.
        /// </summary>
        private const int SlotCount = 9;

        /// <summary>
        /// True while a jog panel button has set a jog value, so Release leaves jog values set by
        /// others (the scene, a gamepad) alone.
        /// </summary>
        private static bool s_isJogging;

        /// <summary>
        /// Calls update when the panel is shown and every 100 ms while it is visible; hiding the
        /// panel stops a running jog.
        /// </summary>
        public static void RefreshWhileVisible(UIElement panel, Action update)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
            timer.Tick += (sender, e) => update();
            panel.IsVisibleChanged += (sender, e) =>
            {
                if (panel.IsVisible)
                {
                    update();
                    timer.Start();
                }
                else
                {
                    timer.Stop();
                    Release();
                }
            };
        }

        /// <summary>
        /// Starts jogging for the button sender; its Tag names the slot (1-based) and the
        /// direction, e.g. "3-" or "1+". Only with a connected robot.
        /// </summary>
        public static void Press(object sender)
        {
            if (!(sender is FrameworkElement element) || !(element.Tag is string tag) || tag.Length < 2 ||
                !int.TryParse(tag.Substring(0, tag.Length - 1), out int slot) || slot < 1 || slot > SlotCount)
            {
                return;
            }

            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot?.IsConnected != true)
            {
                return;
            }

            double[] jog = new double[SlotCount];
            jog[slot - 1] = tag[tag.Length - 1] == '-' ? -1.0 : 1.0;
            robot.CYVIREL.SetJogValues(jog);
            s_isJogging = true;
        }

        /// <summary>
        /// Stops a jog started by Press (all slots 0); does nothing if none is running.
        /// </summary>
        public static void Release()
        {
            if (!s_isJogging)
            {
                return;
            }
            s_isJogging = false;
            KinematicsManager.Instance.Robot?.CYVIREL.SetJogValues(new double[SlotCount]);
        }

        /// <summary>
        /// Sets the TCP pose in the base frame; the axes can be jogged while the robot is
        /// connected and supports Cartesian motion, and the values are shown only if showValues
        /// and the robot is connected.
        /// </summary>
        public static void UpdateCartesian(JogCartBaseControl_ViewModel vm, bool showValues)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            bool connected = robot?.IsConnected == true;
            bool enabled = connected && robot.KinematicInfo.IsCartesianMotionSupported;

            vm.IsXEnabled = enabled;
            vm.IsYEnabled = enabled;
            vm.IsZEnabled = enabled;
            vm.IsAEnabled = enabled;
            vm.IsBEnabled = enabled;
            vm.IsCEnabled = enabled;
            vm.VisibilityValues = connected && showValues ? Visibility.Visible : Visibility.Collapsed;

            if (connected)
            {
                RobotState state = robot.RobotState;
                vm.ValueX = state.mat[0, 3];
                vm.ValueY = state.mat[1, 3];
                vm.ValueZ = state.mat[2, 3];
                vm.ValueA = state.A;
                vm.ValueB = state.B;
                vm.ValueC = state.C;
            }
        }
    }
}
