/*
 * A WPF user control whose entry boxes for six robot joints (A1–A6) and three external axes
 * (E1–E3) are backed by a JointsList_ViewModel taken from DataContext. While the control is in use
 * it follows KinematicsManager's AxisConfigChanged event, and on each change it rebuilds the unit
 * labels, enabled state, visibility and optional min/max bounds from the current robot's kinematic
 * description. Callers fill the values with SetToZero or SetToCurrent and read them back as arrays
 * through RobotJoints and ExternalJoints. Every member casts DataContext directly to
 * JointsList_ViewModel, so the DataContext must be of that type before any of them runs.
 */
using RobotControl.Kinematic;
using Xceed.Wpf.Toolkit;
using System;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.MoveTo
{
    /// <summary>
    /// Interaction logic for JointsList.xaml
    /// </summary>
    public partial class JointsList : UserControl
    {
        public JointsList()
        {
            InitializeComponent();
            // Subscribing here, before the control loads, means an axis change raised before
            // Loaded is still seen.
            KinematicsManager.Instance.AxisConfigChanged += UpdateAxisConfig;
            Loaded += (s, e) =>
            {
                // Removing before adding keeps exactly one subscription. The constructor has
                // already subscribed, and Loaded can fire again after an Unloaded. Without the
                // removal the handler could be attached twice and would then run twice per event.
                KinematicsManager.Instance.AxisConfigChanged -= UpdateAxisConfig;
                KinematicsManager.Instance.AxisConfigChanged += UpdateAxisConfig;
                // Refreshes on every load, because configuration changes that happened while the
                // control was unloaded were not received.
                UpdateAxisConfig();
            };
            // Detaching on unload stops the singleton manager from calling into a control that is
            // off screen, and from keeping a reference to it.
            Unloaded += (s, e) => KinematicsManager.Instance.AxisConfigChanged -= UpdateAxisConfig;
        }

        /// <summary>
        /// When true, each present axis gets the PositionMin/PositionMax bounds from its kinematic
        /// description; when false, the bounds stay infinite. It is read only when UpdateAxisConfig
        /// runs, so changing it takes effect at the next load or config change.
        /// </summary>
        public bool LimitRange { set; get; }

        /// <summary>
        /// Rebuilds the whole control state from KinematicsManager.Instance.Robot. It is called by
        /// the event and on every load.
        /// </summary>
        void UpdateAxisConfig()
        {
            // BeginInvoke queues the work on the control's dispatcher thread, so an event raised
            // on another thread can still touch UI elements. The work runs asynchronously, and the
            // robot is read when the queued work executes, not when the event fired.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                    var robot = KinematicsManager.Instance.Robot;
                    if (robot != null)
                    {
                        // A described but disconnected robot still gets its rows laid out, but the
                        // whole control is disabled.
                        this.IsEnabled = robot.IsConnected;

                        // Unit indices 0–5 map to A1–A6 and 6–8 to E1–E3, the same slot order
                        // SetToCurrent uses for RobotState.axis.
                        tbUnitA1.Text = UnitsProvider.Instance.JointUnits(0);
                        tbUnitA2.Text = UnitsProvider.Instance.JointUnits(1);
                        tbUnitA3.Text = UnitsProvider.Instance.JointUnits(2);
                        tbUnitA4.Text = UnitsProvider.Instance.JointUnits(3);
                        tbUnitA5.Text = UnitsProvider.Instance.JointUnits(4);
                        tbUnitA6.Text = UnitsProvider.Instance.JointUnits(5);

                        tbUnitE1.Text = UnitsProvider.Instance.JointUnits(6);
                        tbUnitE2.Text = UnitsProvider.Instance.JointUnits(7);
                        tbUnitE3.Text = UnitsProvider.Instance.JointUnits(8);

                        var vm = (JointsList_ViewModel)this.DataContext;

                        // Every bound is first reset to unbounded, so limits left by a previous
                        // robot or by an earlier LimitRange pass do not linger. The per-axis
                        // branches below then narrow or zero them.
                        vm.A1Max = Double.PositiveInfinity;
                        vm.A1Min = Double.NegativeInfinity;
                        vm.A2Max = Double.PositiveInfinity;
                        vm.A2Min = Double.NegativeInfinity;
                        vm.A3Max = Double.PositiveInfinity;
                        vm.A3Min = Double.NegativeInfinity;
                        vm.A4Max = Double.PositiveInfinity;
                        vm.A4Min = Double.NegativeInfinity;
                        vm.A5Max = Double.PositiveInfinity;
                        vm.A5Min = Double.NegativeInfinity;
                        vm.A6Max = Double.PositiveInfinity;
                        vm.A6Min = Double.NegativeInfinity;

                        vm.E1Max = Double.PositiveInfinity;
                        vm.E1Min = Double.NegativeInfinity;
                        vm.E2Max = Double.PositiveInfinity;
                        vm.E2Min = Double.NegativeInfinity;
                        vm.E3Max = Double.PositiveInfinity;
                        vm.E3Min = Double.NegativeInfinity;


                        // Only these two counts decide which rows exist; counts above 6 and 3 are
                        // ignored because there are no boxes for them.
                        var nbRobotAxes = robot.KinematicInfo.RobotAxes.Count;
                        var nbExternalAxes = robot.KinematicInfo.ExternalAxes.Count;

                        //
                        // For each axis, enable/disable the input box and reset unused values +
                        // Set the range if an instance of JointsList is used for entering move-to values
                        //
                        var a1Info = nbRobotAxes >= 1 ? robot.KinematicInfo.RobotAxes[0] : null;
                        // Example: a robot with 4 robot axes and 1 external axis gets A1–A4 and E1
                        // enabled and visible. A5, A6, E2 and E3 are disabled, collapsed, and
                        // pinned to min = max = value = 0.
                        if (nbRobotAxes >= 1)
                        {
                            // Described robot
                            nbA1.IsEnabled = true;
                            // Without LimitRange the bounds keep the infinite values set above.
                            if (LimitRange)
                            {
                                var rangeMin = a1Info.PositionMin;
                                var rangeMax = a1Info.PositionMax;
                                vm.A1Min = rangeMin;
                                vm.A1Max = rangeMax;
                            }
                        }
                        else
                        {
                            // Described robot with less number of axes
                            nbA1.IsEnabled = false;
                            // A zero range and a zero value keep an absent axis from carrying a
                            // stale number into RobotJoints.
                            vm.A1Min = 0;
                            vm.A1Max = 0;
                            vm.A1 = 0;
                        }

                        // a2Info is null only when the else branch runs, and that branch never
                        // dereferences it.
                        var a2Info = nbRobotAxes >= 2 ? robot.KinematicInfo.RobotAxes[1] : null;
                        if (nbRobotAxes >= 2)
                        {
                            // Described robot
                            nbA2.IsEnabled = true;
                            if (LimitRange)
                            {
                                var rangeMin = a2Info.PositionMin;
                                var rangeMax = a2Info.PositionMax;
                                vm.A2Min = rangeMin;
                                vm.A2Max = rangeMax;
                            }
                        }
                        else
                        {
                            // Described robot with less number of axes
                            nbA2.IsEnabled = false;
                            vm.A2Min = 0;
                            vm.A2Max = 0;
                            vm.A2 = 0;
                        }

                        var a3Info = nbRobotAxes >= 3 ? robot.KinematicInfo.RobotAxes[2] : null;
                        if (nbRobotAxes >= 3)
                        {
                            // Described robot
                            nbA3.IsEnabled = true;
                            if (LimitRange)
                            {
                                var rangeMin = a3Info.PositionMin;
                                var rangeMax = a3Info.PositionMax;
                                vm.A3Min = rangeMin;
                                vm.A3Max = rangeMax;
                            }
                        }
                        else
                        {
                            // Described robot with less number of axes
                            nbA3.IsEnabled = false;
                            vm.A3Min = 0;
                            vm.A3Max = 0;
                            vm.A3 = 0;
                        }

                        var a4Info = nbRobotAxes >= 4 ? robot.KinematicInfo.RobotAxes[3] : null;
                        if (nbRobotAxes >= 4)
                        {
                            // Described robot
                            nbA4.IsEnabled = true;
                            if (LimitRange)
                            {
                                var rangeMin = a4Info.PositionMin;
                                var rangeMax = a4Info.PositionMax;
                                vm.A4Min = rangeMin;
                                vm.A4Max = rangeMax;
                            }
                        }
                        else
                        {
                            // Described robot with less number of axes
                            nbA4.IsEnabled = false;
                            vm.A4Min = 0;
                            vm.A4Max = 0;
                            vm.A4 = 0;
                        }
                        // From A5 on, the axis description is fetched inside the LimitRange
                        // branch; the effect is the same as for A1–A4.
                        if (nbRobotAxes >= 5)
                        {
                            // Described robot
                            nbA5.IsEnabled = true;
                            if (LimitRange)
                            {
                                var a5Info = robot.KinematicInfo.RobotAxes[4];
                                var rangeMin = a5Info.PositionMin;
                                var rangeMax = a5Info.PositionMax;
                                vm.A5Min = rangeMin;
                                vm.A5Max = rangeMax;
                            }
                        }
                        else
                        {
                            // Described robot with less number of axes
                            nbA5.IsEnabled = false;
                            vm.A5Min = 0;
                            vm.A5Max = 0;
                            vm.A5 = 0;
                        }
                        if (nbRobotAxes >= 6)
                        {
                            // Described robot
                            nbA6.IsEnabled = true;
                            if (LimitRange)
                            {
                                var a6Info = robot.KinematicInfo.RobotAxes[5];
                                var rangeMin = a6Info.PositionMin;
                                var rangeMax = a6Info.PositionMax;
                                vm.A6Min = rangeMin;
                                vm.A6Max = rangeMax;
                            }
                        }
                        else
                        {
                            // Described robot with less number of axes
                            nbA6.IsEnabled = false;
                            vm.A6Min = 0;
                            vm.A6Max = 0;
                            vm.A6 = 0;
                        }

                        // External axes are indexed separately from robot axes: E1 is
                        // ExternalAxes[0], not RobotAxes[6].
                        if (nbExternalAxes >= 1)
                        {
                            // Described robot
                            nbE1.IsEnabled = true;
                            if (LimitRange)
                            {
                                var e1Info = robot.KinematicInfo.ExternalAxes[0];
                                var rangeMin = e1Info.PositionMin;
                                var rangeMax = e1Info.PositionMax;
                                vm.E1Min = rangeMin;
                                vm.E1Max = rangeMax;
                            }
                        }
                        else
                        {
                            // Described robot with less number of axes
                            nbE1.IsEnabled = false;
                            vm.E1Min = 0;
                            vm.E1Max = 0;
                            vm.E1 = 0;
                        }

                        if (nbExternalAxes >= 2)
                        {
                            // Described robot
                            nbE2.IsEnabled = true;
                            if (LimitRange)
                            {
                                var e2Info = robot.KinematicInfo.ExternalAxes[1];
                                var rangeMin = e2Info.PositionMin;
                                var rangeMax = e2Info.PositionMax;
                                vm.E2Min = rangeMin;
                                vm.E2Max = rangeMax;
                            }
                        }
                        else
                        {
                            // Described robot with less number of axes
                            nbE2.IsEnabled = false;
                            vm.E2Min = 0;
                            vm.E2Max = 0;
                            vm.E2 = 0;
                        }
                        if (nbExternalAxes >= 3)
                        {
                            // Described robot
                            nbE3.IsEnabled = true;
                            if (LimitRange)
                            {
                                var e3Info = robot.KinematicInfo.ExternalAxes[2];
                                var rangeMin = e3Info.PositionMin;
                                var rangeMax = e3Info.PositionMax;
                                vm.E3Min = rangeMin;
                                vm.E3Max = rangeMax;
                            }
                        }
                        else
                        {
                            // Described robot with less number of axes
                            nbE3.IsEnabled = false;
                            vm.E3Min = 0;
                            vm.E3Max = 0;
                            vm.E3 = 0;
                        }


                        // Visibility
                        vm.VisibilityA1 = (nbRobotAxes >= 1 ? Visibility.Visible : Visibility.Collapsed);
                        // Visibility uses the same thresholds as enabling, so every disabled,
                        // zeroed axis row is also collapsed.
                        vm.VisibilityA2 = (nbRobotAxes >= 2 ? Visibility.Visible : Visibility.Collapsed);
                        vm.VisibilityA3 = (nbRobotAxes >= 3 ? Visibility.Visible : Visibility.Collapsed);
                        vm.VisibilityA4 = (nbRobotAxes >= 4 ? Visibility.Visible : Visibility.Collapsed);
                        vm.VisibilityA5 = (nbRobotAxes >= 5 ? Visibility.Visible : Visibility.Collapsed);
                        vm.VisibilityA6 = (nbRobotAxes >= 6 ? Visibility.Visible : Visibility.Collapsed);

                        vm.VisibilityE1 = (nbExternalAxes >= 1 ? Visibility.Visible : Visibility.Collapsed);
                        vm.VisibilityE2 = (nbExternalAxes >= 2 ? Visibility.Visible : Visibility.Collapsed);
                        vm.VisibilityE3 = (nbExternalAxes >= 3 ? Visibility.Visible : Visibility.Collapsed);
                        // Leaves the lambda after the robot path; the else branch handles the only
                        // other case.
                        return;
                    }
                    else
                    {
                        // With no robot, the control is disabled, all nine values are zeroed and
                        // every row is collapsed. Unit labels and bounds keep whatever the last
                        // update set.
                        this.IsEnabled = false;
                        SetToZero();
                        var vm = (JointsList_ViewModel)this.DataContext;
                        vm.VisibilityA1 = Visibility.Collapsed;
                        vm.VisibilityA2 = Visibility.Collapsed;
                        vm.VisibilityA3 = Visibility.Collapsed;
                        vm.VisibilityA4 = Visibility.Collapsed;
                        vm.VisibilityA5 = Visibility.Collapsed;
                        vm.VisibilityA6 = Visibility.Collapsed;
                        vm.VisibilityE1 = Visibility.Collapsed;
                        vm.VisibilityE2 = Visibility.Collapsed;
                        vm.VisibilityE3 = Visibility.Collapsed;
                    }
            }));
        }

        /// <summary>
        /// Sets all nine values to zero and leaves bounds, visibility and enabled state unchanged.
        /// It reads DataContext directly rather than through the dispatcher, so it must be called
        /// on the control's thread.
        /// </summary>
        public void SetToZero()
        {
            var vm = (JointsList_ViewModel)this.DataContext;
            vm.A1 = 0;
            vm.A2 = 0;
            vm.A3 = 0;
            vm.A4 = 0;
            vm.A5 = 0;
            vm.A6 = 0;
            vm.E1 = 0;
            vm.E2 = 0;
            vm.E3 = 0;
        }

        /// <summary>
        /// Copies the robot's current joint positions into the nine values: axis[0..5] go to A1–A6
        /// and axis[6..8] to E1–E3. The state's axis array must therefore hold at least nine
        /// entries. With no robot, all values are zeroed instead.
        /// </summary>
        public void SetToCurrent()
        {
            var robot = KinematicsManager.Instance.Robot;
            if(robot != null)
            {
                // The state is read once, so all nine values come from the same RobotState object.
                var rs = robot.RobotState;
                // This method does not apply the LimitRange bounds itself; any clamping is left to
                // the view model.
                var vm = (JointsList_ViewModel)this.DataContext;
                vm.A1 = rs.axis[0];
                vm.A2 = rs.axis[1];
                vm.A3 = rs.axis[2];
                vm.A4 = rs.axis[3];
                vm.A5 = rs.axis[4];
                vm.A6 = rs.axis[5];
                vm.E1 = rs.axis[6];
                vm.E2 = rs.axis[7];
                vm.E3 = rs.axis[8];
            }
            else
            {
                // Without a robot there is no position to copy, so all values are zeroed rather
                // than left stale.
                SetToZero();
            }
        }

        /// <summary>
        /// Returns a new six-element array on each call, in A1–A6 order. Axes the robot lacks are
        /// included, and after UpdateAxisConfig they read 0.
        /// </summary>
        public double[] RobotJoints
        {
            get
            {
                var vm = (JointsList_ViewModel)this.DataContext;
                // A fresh array is built on every read, so changing the returned array does not
                // affect the view model.
                return new double[] { vm.A1,vm.A2,vm.A3,vm.A4,vm.A5,vm.A6 };
            }
        }
        /// <summary>
        /// Returns a new three-element array of E1–E3 on each call. As with RobotJoints, external
        /// axes the robot lacks read 0 after an update.
        /// </summary>
        public double[] ExternalJoints
        {
            get
            {
                var vm = (JointsList_ViewModel)this.DataContext;
                return new double[] { vm.E1, vm.E2, vm.E3 };
            }
        }
    }
}
