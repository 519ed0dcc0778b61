/*
 * Shows a robot's joint and Cartesian pose, per-module fault states, and per-axis temperatures and
 * motor currents. It reads from the KinematicsManager and Blackboard singletons and writes into
 * named text blocks and into a PositionAndStatusControl_ViewModel held in DataContext. Change
 * events subscribed in OnLoaded and removed in OnUnloaded drive the pose, module-state and
 * section-visibility refreshes. A periodic timer, running only while the control is visible, polls
 * temperatures and currents. Each of the five Update methods first moves itself onto the UI thread
 * through the Dispatcher, so events and timer ticks from other threads may call them. The poll
 * feeds back into visibility: the two temperature Has properties record whether any reading passed
 * its minimum, and a change in either triggers UpdateVisibleSections.
 */
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Kinematic;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for PositionAndStatusControl.xaml
    /// </summary>
    public partial class PositionAndStatusControl : UserControl
    {
        /// <summary>
        /// Periodic timer whose Tick runs UpdateTemperaturesAndCurrents. It is started and stopped
        /// by visibility changes and also stopped on unload, so hardware readings are polled only
        /// while the control is shown. Its Tick handler is not assumed to run on the UI thread,
        /// which is why the called method marshals itself through the Dispatcher.
        /// </summary>
        private readonly Multimedia.Timer RefreshTimer;

        /// <summary>
        /// Backing flag for HasControllerTemperatures. It starts true, so the controller
        /// temperature section is shown for a present, non-simulated robot until a poll finds no
        /// board reading above the minimum.
        /// </summary>
        private bool m_hasControllerTemperatures = true;

        /// <summary>
        /// Backing flag for HasMotorTemperatures, starting true for the same reason as the
        /// controller flag above.
        /// </summary>
        private bool m_hasMotorTemperatures = true;

        /// <summary>
        /// Backing flag for HasMotorCurrents. It starts true, so the motor currents section is
        /// shown whenever a non-simulated robot is present.
        /// </summary>
        private bool m_hasMotorCurrents = true;

        /// <summary>
        /// True when at least one board temperature in the last poll was above the minimum. The
        /// setter calls UpdateVisibleSections only when the value actually changes, so the write
        /// that comes once per tick from UpdateTemperaturesAndCurrents does not recompute every
        /// visibility each second.
        /// </summary>
        private bool HasControllerTemperatures
        {
            get => m_hasControllerTemperatures;
            set
            {
                if (m_hasControllerTemperatures != value)
                {
                    m_hasControllerTemperatures = value;

                    // Show/hide controller temperature section
                    UpdateVisibleSections();
                }
            }
        }

        /// <summary>
        /// Same pattern as HasControllerTemperatures, for motor temperatures: it is written on
        /// every poll but acts only on a change.
        /// </summary>
        private bool HasMotorTemperatures
        {
            get => m_hasMotorTemperatures;
            set
            {
                if (m_hasMotorTemperatures != value)
                {
                    m_hasMotorTemperatures = value;

                    // Show/hide motor temperature section
                    UpdateVisibleSections();
                }
            }
        }

        /// <summary>
        /// Gate for the motor currents section, combined with the simulation flag in
        /// UpdateVisibleSections. Like the other two, its setter refreshes visibilities only on a
        /// real change.
        /// </summary>
        private bool HasMotorCurrents
        {
            get => m_hasMotorCurrents;
            set
            {
                if (m_hasMotorCurrents != value)
                {
                    m_hasMotorCurrents = value;

                    // Show/hide motor currents section
                    UpdateVisibleSections();
                }
            }
        }

        /// <summary>
        /// Constructor
        /// </summary>
        public PositionAndStatusControl()
        {
            // InitializeComponent must run first. The named text blocks and icons used by the
            // update methods exist only afterwards. The update calls at the end of this
            // constructor cast DataContext to PositionAndStatusControl_ViewModel, so a view model
            // must already be set by then; otherwise the cast fails or the property writes hit a
            // null reference.
            InitializeComponent();

            // Hooks to the singletons are made in OnLoaded rather than here, so they can be
            // removed in OnUnloaded and added again if the control is loaded again.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            IsVisibleChanged += OnIsVisibleChanged;

            // The timer is configured but not started; OnIsVisibleChanged starts it once the
            // control becomes visible.
            RefreshTimer = new Multimedia.Timer();

            RefreshTimer.Mode = Multimedia.TimerMode.Periodic;
            // Each tick triggers a full read of temperatures and currents for up to thirteen axis
            // modules (A1–A6, E1–E3, P1–P4).
            RefreshTimer.Period = 1000;
            RefreshTimer.Resolution = 50;
            RefreshTimer.Tick += RefreshTimer_Tick;

            // Initial fill so the view is consistent before Loaded fires. It sets axis counts and
            // pose from the current robot, or zeros and NA when there is none, and then section
            // visibilities and module states.
            UpdateAxisConfig();

            UpdateVisibleSections();
            UpdateModuleStates();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // These four subscriptions are removed one for one in OnUnloaded, so keep the two
            // lists in step. Otherwise a handler could stay attached to a singleton after unload,
            // keeping this control alive and updating it, or be attached twice after a reload and
            // run twice per event.
            Blackboard.Instance.PoseChanged += OnPoseChanged;
            KinematicsManager.Instance.JointErrorsChanged += OnErrorsChanged;
            KinematicsManager.Instance.RobotListChanged += OnRobotListChanged;
            KinematicsManager.Instance.AxisConfigChanged += OnAxisConfigChanged;
            // a robot connected or changed while unloaded: bring the view up to date
            UpdateAxisConfig();
            // Called directly so that section visibilities and module states are also recomputed;
            // list changes that happened while unloaded raised no event here.
            OnRobotListChanged();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Mirror of OnLoaded. Stopping the timer here, as well as on visibility loss, keeps
            // ticks from reaching an unloaded control.
            Blackboard.Instance.PoseChanged -= OnPoseChanged;
            KinematicsManager.Instance.JointErrorsChanged -= OnErrorsChanged;
            KinematicsManager.Instance.RobotListChanged -= OnRobotListChanged;
            KinematicsManager.Instance.AxisConfigChanged -= OnAxisConfigChanged;
            RefreshTimer.Stop();
        }

        /// <summary>
        /// Drives the refresh timer from IsVisible, so no polling happens while the control is
        /// hidden or collapsed. The temperature and current texts shown right after it reappears
        /// are those of the last poll until the next tick arrives.
        /// </summary>
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Reading of temperatures and currents?
            if (IsVisible)
            {
                RefreshTimer.Start();
            }
            else
            {
                RefreshTimer.Stop();
            }
        }

        /// <summary>
        /// Tick handler; the work and the switch to the UI thread both happen in
        /// UpdateTemperaturesAndCurrents.
        /// </summary>
        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            UpdateTemperaturesAndCurrents();
        }

        /// <summary>
        /// Reads KinematicsManager.Instance.Robot afresh to recompute the visible sections and the
        /// per-module state texts. Axis counts and pose are refreshed only through
        /// UpdateAxisConfig.
        /// </summary>
        private void OnRobotListChanged()
        {
            UpdateVisibleSections();
            UpdateModuleStates();
        }

        /// <summary>
        /// Only the state texts, tooltips and icons depend on the modules' error codes, so only
        /// UpdateModuleStates runs here.
        /// </summary>
        private void OnErrorsChanged()
        {
            UpdateModuleStates();
        }

        /// <summary>
        /// Each pose change rewrites all fifteen value texts: nine joint values and six Cartesian
        /// ones.
        /// </summary>
        private void OnPoseChanged()
        {
            UpdatePose();
        }

        /// <summary>
        /// A change in axis configuration updates the view model's module counts and then the pose
        /// texts.
        /// </summary>
        private void OnAxisConfigChanged()
        {
            UpdateAxisConfig();
        }

        /// <summary>
        /// Copies the module counts from the current robot's KinematicInfo and CYVIREL into the
        /// view model, or sets all four to zero when there is no robot, and then refreshes the
        /// pose. It is also called from the constructor and OnLoaded, so it must handle the case
        /// where no robot exists yet.
        /// </summary>
        private void UpdateAxisConfig()
        {
            // Exec this function inside the main thread
            if (!Dispatcher.CheckAccess())
            {
                // Off the UI thread the call is queued with BeginInvoke and returns at once. The
                // queued call re-enters this method on the UI thread, where CheckAccess succeeds.
                // The return is required; without it the body would also run on the calling
                // thread.
                Dispatcher.BeginInvoke(new Action(UpdateAxisConfig));
                return;
            }

            var vm = (PositionAndStatusControl_ViewModel)DataContext;
            var mr = RobotControl.Kinematic.KinematicsManager.Instance.Robot;
            if (mr != null)
            {
                // Counts come from the kinematic description, not from the hardware lists, so they
                // are set even when the robot is not connected.
                vm.RobotAxisCount = mr.KinematicInfo.RobotAxes.Count;
                vm.ExternalAxisCount = mr.KinematicInfo.ExternalAxes.Count;
                vm.PlatformAxisCount = mr.KinematicInfo.PlatformAxes.Count;
                vm.DigitalIOModuleCount = mr.CYVIREL.DigitalIOModules.Count;
            }
            else
            {
                vm.RobotAxisCount = 0;
                vm.ExternalAxisCount = 0;
                vm.PlatformAxisCount = 0;
                vm.DigitalIOModuleCount = 0;
            }

            // Pose runs last so the texts match the counts just written. With no robot, or one
            // that is not connected, it writes NA into every value.
            UpdatePose();
        }

        /// <summary>
        /// Sets the computed visibility of each section in the view model. With a robot, the
        /// Cartesian section follows IsCartesianMotionSupported. In simulation the states,
        /// temperatures and currents sections are collapsed whatever the Has flags say. Example: a
        /// real robot whose last poll found no board temperature above the minimum, with
        /// HasMotorCurrents still true, gets states and motor currents visible but controller
        /// temperatures collapsed.
        /// </summary>
        private void UpdateVisibleSections()
        {
            // Exec this function inside the main thread
            if (!Dispatcher.CheckAccess())
            {
                // Same queued hand-off to the UI thread as in UpdateAxisConfig.
                Dispatcher.BeginInvoke(new Action(UpdateVisibleSections));
                return;
            }

            var vm = (PositionAndStatusControl_ViewModel)DataContext;
            var mr = Kinematic.KinematicsManager.Instance.Robot;

            // Set visibilities
            if (mr != null)
            {
                vm.IsCartesianVisible = mr.KinematicInfo.IsCartesianMotionSupported ? Visibility.Visible : Visibility.Collapsed;

                var isSimulation = mr?.IsSimulation ?? false;
                vm.IsStatesVisible = isSimulation ? Visibility.Collapsed : Visibility.Visible;
                vm.IsControllerTemperaturesVisible = (isSimulation || !HasControllerTemperatures) ? Visibility.Collapsed : Visibility.Visible;
                vm.IsMotorTemperaturesVisible = (isSimulation || !HasMotorTemperatures) ? Visibility.Collapsed : Visibility.Visible;
                vm.IsMotorCurrentsVisible = (isSimulation || !HasMotorCurrents) ? Visibility.Collapsed : Visibility.Visible;
            }
            else
            {
                // Without a robot the Cartesian section stays visible, its values showing NA from
                // UpdatePose, while the states, temperature and current sections are collapsed.
                vm.IsCartesianVisible = Visibility.Visible;
                vm.IsStatesVisible = Visibility.Collapsed;
                vm.IsControllerTemperaturesVisible = Visibility.Collapsed;
                vm.IsMotorTemperaturesVisible = Visibility.Collapsed;
                vm.IsMotorCurrentsVisible = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// The error icon is shown when any bit outside the mask 0x1004 is set. Example: 0x0001 or
        /// 0x1005 give Visible, while 0x1000, 0x0004, 0x1004 and 0 give Collapsed. A negative code
        /// has the sign bit set and so always counts here.
        /// </summary>
        private static Visibility StateErrorVisibility(int errorCode)
        {
            return (errorCode & ~0x1004) != 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// The warning icon is shown only when at least one of the 0x1004 bits is set and no other
        /// bit is, so it never appears together with the error icon. Example: 0x1000, 0x0004 and
        /// 0x1004 give Visible. 0x1005 gives Collapsed because StateErrorVisibility shows it
        /// instead, and 0 shows neither icon.
        /// </summary>
        private static Visibility StateWarnVisibility(int errorCode)
        {
            return (errorCode & 0x1004) != 0 && (errorCode & ~0x1004) == 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Refreshes the state column for the fixed slots A1–A6, E1–E3, P1–P4 and DIO1–DIO5. Each
        /// slot gets the short error text, a tooltip with the translated text prefixed by the slot
        /// name, and the error or warning icon. Modules beyond a slot count are not shown. A slot
        /// without a module gets NA, no tooltip and both icons collapsed.
        /// </summary>
        private void UpdateModuleStates()
        {
            // Exec this function inside the main thread
            if (!Dispatcher.CheckAccess())
            {
                // Same queued hand-off to the UI thread as in UpdateAxisConfig.
                Dispatcher.BeginInvoke(new Action(UpdateModuleStates));
                return;
            }

            List<AxisModule> robotAxes, externalAxes, platformAxes;
            List<DigitalIOModule> digitalIOModules;

            var mr = Kinematic.KinematicsManager.Instance.Robot;
            // A robot that exists but is not connected is treated like no robot, so the hardware
            // lists are read only while connected. The empty lists make every slot fall through to
            // NA.
            if (mr?.IsConnected == true)
            {
                // These lists are indexed as they are, unlike in UpdateTemperaturesAndCurrents,
                // which works on copies; each slot below checks Count immediately before its
                // index.
                robotAxes = mr.HardwareInterface.RobotAxes;
                externalAxes = mr.HardwareInterface.ExternalAxes;
                platformAxes = mr.HardwareInterface.PlatformAxes;
                digitalIOModules = mr.HardwareInterface.DigitalIOModules;
            }
            else
            {
                robotAxes = new List<AxisModule> { };
                externalAxes = new List<AxisModule> { };
                platformAxes = new List<AxisModule> { };
                digitalIOModules = new List<DigitalIOModule> { };
            }

            // Each line guards its own index with Count. Example: a robot with two external axes
            // fills E1 and E2 and shows NA in E3.
            StateA1.Text = robotAxes.Count >= 1 ? robotAxes[0].ErrorCodeStringShort : UnitsProvider.Instance.NA;
            StateA2.Text = robotAxes.Count >= 2 ? robotAxes[1].ErrorCodeStringShort : UnitsProvider.Instance.NA;
            StateA3.Text = robotAxes.Count >= 3 ? robotAxes[2].ErrorCodeStringShort : UnitsProvider.Instance.NA;
            StateA4.Text = robotAxes.Count >= 4 ? robotAxes[3].ErrorCodeStringShort : UnitsProvider.Instance.NA;
            StateA5.Text = robotAxes.Count >= 5 ? robotAxes[4].ErrorCodeStringShort : UnitsProvider.Instance.NA;
            StateA6.Text = robotAxes.Count >= 6 ? robotAxes[5].ErrorCodeStringShort : UnitsProvider.Instance.NA;
            StateE1.Text = externalAxes.Count >= 1 ? externalAxes[0].ErrorCodeStringShort : UnitsProvider.Instance.NA;
            StateE2.Text = externalAxes.Count >= 2 ? externalAxes[1].ErrorCodeStringShort : UnitsProvider.Instance.NA;
            StateE3.Text = externalAxes.Count >= 3 ? externalAxes[2].ErrorCodeStringShort : UnitsProvider.Instance.NA;
            StateP1.Text = platformAxes.Count >= 1 ? platformAxes[0].ErrorCodeStringShort : UnitsProvider.Instance.NA;
            StateP2.Text = platformAxes.Count >= 2 ? platformAxes[1].ErrorCodeStringShort : UnitsProvider.Instance.NA;
            StateP3.Text = platformAxes.Count >= 3 ? platformAxes[2].ErrorCodeStringShort : UnitsProvider.Instance.NA;
            StateP4.Text = platformAxes.Count >= 4 ? platformAxes[3].ErrorCodeStringShort : UnitsProvider.Instance.NA;
            StateDIO1.Text = digitalIOModules.Count >= 1 ? digitalIOModules[0].ErrorCodeStringShort : UnitsProvider.Instance.NA;
            StateDIO2.Text = digitalIOModules.Count >= 2 ? digitalIOModules[1].ErrorCodeStringShort : UnitsProvider.Instance.NA;
            StateDIO3.Text = digitalIOModules.Count >= 3 ? digitalIOModules[2].ErrorCodeStringShort : UnitsProvider.Instance.NA;
            StateDIO4.Text = digitalIOModules.Count >= 4 ? digitalIOModules[3].ErrorCodeStringShort : UnitsProvider.Instance.NA;
            StateDIO5.Text = digitalIOModules.Count >= 5 ? digitalIOModules[4].ErrorCodeStringShort : UnitsProvider.Instance.NA;

            // The tooltip passes the short code string through RobotMaster.TranslateErrorByLocale.
            // A null tooltip leaves empty slots with no tooltip at all.
            StateA1.ToolTip = robotAxes.Count >= 1 ? $"A1: {RobotMaster.TranslateErrorByLocale(robotAxes[0].ErrorCodeStringShort)}" : null;
            StateA2.ToolTip = robotAxes.Count >= 2 ? $"A2: {RobotMaster.TranslateErrorByLocale(robotAxes[1].ErrorCodeStringShort)}" : null;
            StateA3.ToolTip = robotAxes.Count >= 3 ? $"A3: {RobotMaster.TranslateErrorByLocale(robotAxes[2].ErrorCodeStringShort)}" : null;
            StateA4.ToolTip = robotAxes.Count >= 4 ? $"A4: {RobotMaster.TranslateErrorByLocale(robotAxes[3].ErrorCodeStringShort)}" : null;
            StateA5.ToolTip = robotAxes.Count >= 5 ? $"A5: {RobotMaster.TranslateErrorByLocale(robotAxes[4].ErrorCodeStringShort)}" : null;
            StateA6.ToolTip = robotAxes.Count >= 6 ? $"A6: {RobotMaster.TranslateErrorByLocale(robotAxes[5].ErrorCodeStringShort)}" : null;
            StateE1.ToolTip = externalAxes.Count >= 1 ? $"E1: {RobotMaster.TranslateErrorByLocale(externalAxes[0].ErrorCodeStringShort)}" : null;
            StateE2.ToolTip = externalAxes.Count >= 2 ? $"E2: {RobotMaster.TranslateErrorByLocale(externalAxes[1].ErrorCodeStringShort)}" : null;
            StateE3.ToolTip = externalAxes.Count >= 3 ? $"E3: {RobotMaster.TranslateErrorByLocale(externalAxes[2].ErrorCodeStringShort)}" : null;
            StateP1.ToolTip = platformAxes.Count >= 1 ? $"P1: {RobotMaster.TranslateErrorByLocale(platformAxes[0].ErrorCodeStringShort)}" : null;
            StateP2.ToolTip = platformAxes.Count >= 2 ? $"P2: {RobotMaster.TranslateErrorByLocale(platformAxes[1].ErrorCodeStringShort)}" : null;
            StateP3.ToolTip = platformAxes.Count >= 3 ? $"P3: {RobotMaster.TranslateErrorByLocale(platformAxes[2].ErrorCodeStringShort)}" : null;
            StateP4.ToolTip = platformAxes.Count >= 4 ? $"P4: {RobotMaster.TranslateErrorByLocale(platformAxes[3].ErrorCodeStringShort)}" : null;
            StateDIO1.ToolTip = digitalIOModules.Count >= 1 ? $"DIO1: {RobotMaster.TranslateErrorByLocale(digitalIOModules[0].ErrorCodeStringShort)}" : null;
            StateDIO2.ToolTip = digitalIOModules.Count >= 2 ? $"DIO2: {RobotMaster.TranslateErrorByLocale(digitalIOModules[1].ErrorCodeStringShort)}" : null;
            StateDIO3.ToolTip = digitalIOModules.Count >= 3 ? $"DIO3: {RobotMaster.TranslateErrorByLocale(digitalIOModules[2].ErrorCodeStringShort)}" : null;
            StateDIO4.ToolTip = digitalIOModules.Count >= 4 ? $"DIO4: {RobotMaster.TranslateErrorByLocale(digitalIOModules[3].ErrorCodeStringShort)}" : null;
            StateDIO5.ToolTip = digitalIOModules.Count >= 5 ? $"DIO5: {RobotMaster.TranslateErrorByLocale(digitalIOModules[4].ErrorCodeStringShort)}" : null;

            // Icons use the numeric ErrorCode through the two mask helpers above, while the text
            // uses ErrorCodeStringShort.
            IconA1Error.Visibility = robotAxes.Count >= 1 ? StateErrorVisibility(robotAxes[0].ErrorCode) : Visibility.Collapsed;
            IconA2Error.Visibility = robotAxes.Count >= 2 ? StateErrorVisibility(robotAxes[1].ErrorCode) : Visibility.Collapsed;
            IconA3Error.Visibility = robotAxes.Count >= 3 ? StateErrorVisibility(robotAxes[2].ErrorCode) : Visibility.Collapsed;
            IconA4Error.Visibility = robotAxes.Count >= 4 ? StateErrorVisibility(robotAxes[3].ErrorCode) : Visibility.Collapsed;
            IconA5Error.Visibility = robotAxes.Count >= 5 ? StateErrorVisibility(robotAxes[4].ErrorCode) : Visibility.Collapsed;
            IconA6Error.Visibility = robotAxes.Count >= 6 ? StateErrorVisibility(robotAxes[5].ErrorCode) : Visibility.Collapsed;
            IconE1Error.Visibility = externalAxes.Count >= 1 ? StateErrorVisibility(externalAxes[0].ErrorCode) : Visibility.Collapsed;
            IconE2Error.Visibility = externalAxes.Count >= 2 ? StateErrorVisibility(externalAxes[1].ErrorCode) : Visibility.Collapsed;
            IconE3Error.Visibility = externalAxes.Count >= 3 ? StateErrorVisibility(externalAxes[2].ErrorCode) : Visibility.Collapsed;
            IconP1Error.Visibility = platformAxes.Count >= 1 ? StateErrorVisibility(platformAxes[0].ErrorCode) : Visibility.Collapsed;
            IconP2Error.Visibility = platformAxes.Count >= 2 ? StateErrorVisibility(platformAxes[1].ErrorCode) : Visibility.Collapsed;
            IconP3Error.Visibility = platformAxes.Count >= 3 ? StateErrorVisibility(platformAxes[2].ErrorCode) : Visibility.Collapsed;
            IconP4Error.Visibility = platformAxes.Count >= 4 ? StateErrorVisibility(platformAxes[3].ErrorCode) : Visibility.Collapsed;
            IconDIO1Error.Visibility = digitalIOModules.Count >= 1 ? StateErrorVisibility(digitalIOModules[0].ErrorCode) : Visibility.Collapsed;
            IconDIO2Error.Visibility = digitalIOModules.Count >= 2 ? StateErrorVisibility(digitalIOModules[1].ErrorCode) : Visibility.Collapsed;
            IconDIO3Error.Visibility = digitalIOModules.Count >= 3 ? StateErrorVisibility(digitalIOModules[2].ErrorCode) : Visibility.Collapsed;
            IconDIO4Error.Visibility = digitalIOModules.Count >= 4 ? StateErrorVisibility(digitalIOModules[3].ErrorCode) : Visibility.Collapsed;
            IconDIO5Error.Visibility = digitalIOModules.Count >= 5 ? StateErrorVisibility(digitalIOModules[4].ErrorCode) : Visibility.Collapsed;

            IconA1Warn.Visibility = robotAxes.Count >= 1 ? StateWarnVisibility(robotAxes[0].ErrorCode) : Visibility.Collapsed;
            IconA2Warn.Visibility = robotAxes.Count >= 2 ? StateWarnVisibility(robotAxes[1].ErrorCode) : Visibility.Collapsed;
            IconA3Warn.Visibility = robotAxes.Count >= 3 ? StateWarnVisibility(robotAxes[2].ErrorCode) : Visibility.Collapsed;
            IconA4Warn.Visibility = robotAxes.Count >= 4 ? StateWarnVisibility(robotAxes[3].ErrorCode) : Visibility.Collapsed;
            IconA5Warn.Visibility = robotAxes.Count >= 5 ? StateWarnVisibility(robotAxes[4].ErrorCode) : Visibility.Collapsed;
            IconA6Warn.Visibility = robotAxes.Count >= 6 ? StateWarnVisibility(robotAxes[5].ErrorCode) : Visibility.Collapsed;
            IconE1Warn.Visibility = externalAxes.Count >= 1 ? StateWarnVisibility(externalAxes[0].ErrorCode) : Visibility.Collapsed;
            IconE2Warn.Visibility = externalAxes.Count >= 2 ? StateWarnVisibility(externalAxes[1].ErrorCode) : Visibility.Collapsed;
            IconE3Warn.Visibility = externalAxes.Count >= 3 ? StateWarnVisibility(externalAxes[2].ErrorCode) : Visibility.Collapsed;
            IconP1Warn.Visibility = platformAxes.Count >= 1 ? StateWarnVisibility(platformAxes[0].ErrorCode) : Visibility.Collapsed;
            IconP2Warn.Visibility = platformAxes.Count >= 2 ? StateWarnVisibility(platformAxes[1].ErrorCode) : Visibility.Collapsed;
            IconP3Warn.Visibility = platformAxes.Count >= 3 ? StateWarnVisibility(platformAxes[2].ErrorCode) : Visibility.Collapsed;
            IconP4Warn.Visibility = platformAxes.Count >= 4 ? StateWarnVisibility(platformAxes[3].ErrorCode) : Visibility.Collapsed;
            IconDIO1Warn.Visibility = digitalIOModules.Count >= 1 ? StateWarnVisibility(digitalIOModules[0].ErrorCode) : Visibility.Collapsed;
            IconDIO2Warn.Visibility = digitalIOModules.Count >= 2 ? StateWarnVisibility(digitalIOModules[1].ErrorCode) : Visibility.Collapsed;
            IconDIO3Warn.Visibility = digitalIOModules.Count >= 3 ? StateWarnVisibility(digitalIOModules[2].ErrorCode) : Visibility.Collapsed;
            IconDIO4Warn.Visibility = digitalIOModules.Count >= 4 ? StateWarnVisibility(digitalIOModules[3].ErrorCode) : Visibility.Collapsed;
            IconDIO5Warn.Visibility = digitalIOModules.Count >= 5 ? StateWarnVisibility(digitalIOModules[4].ErrorCode) : Visibility.Collapsed;

        }

        /// <summary>
        /// Writes the joint and Cartesian values from the robot's current RobotState when it is
        /// connected, and NA otherwise. It is reached from pose events, from UpdateAxisConfig and,
        /// through that, from the constructor and OnLoaded.
        /// </summary>
        private void UpdatePose()
        {
            // Exec this function inside the main thread
            if (!Dispatcher.CheckAccess())
            {
                // Dispatcher.Invoke, unlike the BeginInvoke used in the other update methods,
                // blocks the calling thread until the UI thread has run this method. The caller
                // therefore continues only after the texts are written.
                Dispatcher.Invoke(new Action(UpdatePose));
                return;
            }

            var mr = Kinematic.KinematicsManager.Instance.Robot;
            if (mr?.IsConnected == true)
            {
                // RobotState is read once into st. axis[0..5] fill A1–A6 and axis[6..8] fill
                // E1–E3, each formatted with JointFormat of the same index, so the array needs at
                // least nine entries. X, Y and Z come from st.mat, and A, B and C from st itself.
                var st = mr.RobotState;
                // Update Axis Values
                ValueA1.Text = string.Format(UnitsProvider.Instance.JointFormat(0), st.axis[0]);
                ValueA2.Text = string.Format(UnitsProvider.Instance.JointFormat(1), st.axis[1]);
                ValueA3.Text = string.Format(UnitsProvider.Instance.JointFormat(2), st.axis[2]);
                ValueA4.Text = string.Format(UnitsProvider.Instance.JointFormat(3), st.axis[3]);
                ValueA5.Text = string.Format(UnitsProvider.Instance.JointFormat(4), st.axis[4]);
                ValueA6.Text = string.Format(UnitsProvider.Instance.JointFormat(5), st.axis[5]);
                ValueE1.Text = string.Format(UnitsProvider.Instance.JointFormat(6), st.axis[6]);
                ValueE2.Text = string.Format(UnitsProvider.Instance.JointFormat(7), st.axis[7]);
                ValueE3.Text = string.Format(UnitsProvider.Instance.JointFormat(8), st.axis[8]);

                // Update Cartesian Values
                ValueX.Text = string.Format(UnitsProvider.Instance.FormatMM, st.mat.X);
                ValueY.Text = string.Format(UnitsProvider.Instance.FormatMM, st.mat.Y);
                ValueZ.Text = string.Format(UnitsProvider.Instance.FormatMM, st.mat.Z);
                ValueA.Text = string.Format(UnitsProvider.Instance.FormatMM, st.A);
                ValueB.Text = string.Format(UnitsProvider.Instance.FormatMM, st.B);
                ValueC.Text = string.Format(UnitsProvider.Instance.FormatMM, st.C);
            }
            else
            {
                // For a missing or disconnected robot, every one of the fifteen values shows the
                // NA text instead of a last known pose.
                var na = UnitsProvider.Instance.NA;
                ValueA1.Text = na;
                ValueA2.Text = na;
                ValueA3.Text = na;
                ValueA4.Text = na;
                ValueA5.Text = na;
                ValueA6.Text = na;
                ValueE1.Text = na;
                ValueE2.Text = na;
                ValueE3.Text = na;
                ValueX.Text = na;
                ValueY.Text = na;
                ValueZ.Text = na;
                ValueA.Text = na;
                ValueB.Text = na;
                ValueC.Text = na;
            }
        }

        /// <summary>
        /// Returns the Celsius text only for readings strictly above min, otherwise NA. The ref
        /// flag is only ever set to true, never back to false, so across many calls it ends true
        /// when at least one reading passed. Example with min 5: 4.0 and 5.0 give NA and leave the
        /// flag unchanged, while 25.0 gives the formatted text and sets the flag.
        /// </summary>
        private static string FormatTemperature(double temperature, double min, ref bool isOverMin)
        {
            if (temperature > min)
            {
                isOverMin = true;
                return string.Format(UnitsProvider.Instance.FormatCelsius, temperature);
            }
            else
            {
                return UnitsProvider.Instance.NA;
            }
        }

        /// <summary>
        /// Polled by the refresh timer. For each slot A1–A6, E1–E3 and P1–P4 it writes the
        /// controller temperature, motor temperature and current, and sets the view model's two
        /// overtemperature markers. At the end it stores whether any board or motor reading
        /// exceeded its minimum. Slots without a module show NA and clear their markers.
        /// </summary>
        private void UpdateTemperaturesAndCurrents()
        {
            // Exec this function inside the main thread
            if (!Dispatcher.CheckAccess())
            {
                // Invoke rather than BeginInvoke, so the calling thread waits for each poll to
                // finish on the UI thread.
                Dispatcher.Invoke(new Action(UpdateTemperaturesAndCurrents));
                return;
            }

            var formatMiliAmps = UnitsProvider.Instance.FormatMilliAmps;
            var na = UnitsProvider.Instance.NA;

            List<AxisModule> robotAxes, externalAxes, platformAxes; 

            var mr = Kinematic.KinematicsManager.Instance.Robot;
            if (mr?.IsConnected == true)
            {
                // The hardware lists are copied. The counts checked below and the indexes used
                // afterwards then refer to the same snapshot, even if the source lists change
                // during the poll.
                robotAxes = new List<AxisModule>(mr.HardwareInterface.RobotAxes);
                externalAxes = new List<AxisModule>(mr.HardwareInterface.ExternalAxes);
                platformAxes = new List<AxisModule>(mr.HardwareInterface.PlatformAxes);
            }
            else
            {
                robotAxes = new List<AxisModule> { };
                externalAxes = new List<AxisModule> { };
                platformAxes = new List<AxisModule> { };
            }

            // Readings at or below 5 are treated as absent and shown as NA; readings above 70
            // raise an overtemperature marker. Both comparisons are strict, so exactly 5 shows NA
            // and exactly 70 raises no marker.
            double minCtrlTmp = 5;
            double minMotorTmp = 5;
            double maxAxisCtrlTmp = 70;
            double maxAxisMotorTmp = 70;

            // Both start false and are OR-ed by FormatTemperature over every populated slot; their
            // final values feed the Has properties at the end.
            bool showControllerTemps = false;
            bool showMotorTemps = false;

            // Variables' ViewModel
            var vm = (PositionAndStatusControl_ViewModel)DataContext;

            // Get the temperatures and currents - A1
            if (robotAxes.Count >= 1)
            {
                // Worked case for A1 with board 72, motor 3 and current 1500. The board text is
                // shown with the controller marker visible. The motor text is NA with no marker.
                // The current is formatted with FormatMilliAmps. showControllerTemps becomes true
                // and showMotorTemps is left unchanged.
                CtrlTempA1.Text = FormatTemperature(robotAxes[0].TemperatureBoard, minCtrlTmp, ref showControllerTemps);
                MotorTempA1.Text = FormatTemperature(robotAxes[0].TemperatureMotor, minMotorTmp, ref showMotorTemps);

                // Currents have no minimum: they are formatted whenever the module exists and do
                // not feed any Has flag.
                CurrentA1.Text = string.Format(formatMiliAmps, robotAxes[0].Current);
                // The overtemperature check uses the raw reading, independent of the minimum that
                // decides whether the text shows NA.
                vm.IsA1CtrlOvertemp = robotAxes[0].TemperatureBoard > maxAxisCtrlTmp ? Visibility.Visible : Visibility.Collapsed;
                vm.IsA1MotorOvertemp = robotAxes[0].TemperatureMotor > maxAxisMotorTmp ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                CtrlTempA1.Text = na;
                MotorTempA1.Text = na;
                CurrentA1.Text = na;
                vm.IsA1CtrlOvertemp = Visibility.Collapsed;
                vm.IsA1MotorOvertemp = Visibility.Collapsed;
            }


            // A2
            if (robotAxes.Count >= 2)
            {
                CtrlTempA2.Text = FormatTemperature(robotAxes[1].TemperatureBoard, minCtrlTmp, ref showControllerTemps);
                MotorTempA2.Text = FormatTemperature(robotAxes[1].TemperatureMotor, minMotorTmp, ref showMotorTemps);
                CurrentA2.Text = string.Format(formatMiliAmps, robotAxes[1].Current);
                vm.IsA2CtrlOvertemp = robotAxes[1].TemperatureBoard > maxAxisCtrlTmp ? Visibility.Visible : Visibility.Collapsed;
                vm.IsA2MotorOvertemp = robotAxes[1].TemperatureMotor > maxAxisMotorTmp ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                CtrlTempA2.Text = na;
                MotorTempA2.Text = na;
                CurrentA2.Text = na;
                vm.IsA2CtrlOvertemp = Visibility.Collapsed;
                vm.IsA2MotorOvertemp = Visibility.Collapsed;
            }


            // A3
            if (robotAxes.Count >= 3)
            {
                CtrlTempA3.Text = FormatTemperature(robotAxes[2].TemperatureBoard, minCtrlTmp, ref showControllerTemps);
                MotorTempA3.Text = FormatTemperature(robotAxes[2].TemperatureMotor, minMotorTmp, ref showMotorTemps);
                CurrentA3.Text = string.Format(formatMiliAmps, robotAxes[2].Current);
                vm.IsA3CtrlOvertemp = robotAxes[2].TemperatureBoard > maxAxisCtrlTmp ? Visibility.Visible : Visibility.Collapsed;
                vm.IsA3MotorOvertemp = robotAxes[2].TemperatureMotor > maxAxisMotorTmp ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                CtrlTempA3.Text = na;
                MotorTempA3.Text = na;
                CurrentA3.Text = na;
                vm.IsA3CtrlOvertemp = Visibility.Collapsed;
                vm.IsA3MotorOvertemp = Visibility.Collapsed;
            }


            // A4
            if (robotAxes.Count >= 4)
            {
                
                CtrlTempA4.Text = FormatTemperature(robotAxes[3].TemperatureBoard, minCtrlTmp, ref showControllerTemps);
                MotorTempA4.Text = FormatTemperature(robotAxes[3].TemperatureMotor, minMotorTmp, ref showMotorTemps);
                CurrentA4.Text = string.Format(formatMiliAmps, robotAxes[3].Current);
                vm.IsA4CtrlOvertemp = robotAxes[3].TemperatureBoard > maxAxisCtrlTmp ? Visibility.Visible : Visibility.Collapsed;
                vm.IsA4MotorOvertemp = robotAxes[3].TemperatureMotor > maxAxisMotorTmp ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                CtrlTempA4.Text = na;
                MotorTempA4.Text = na;
                CurrentA4.Text = na;
                vm.IsA4CtrlOvertemp = Visibility.Collapsed;
                vm.IsA4MotorOvertemp = Visibility.Collapsed;
            }


            // A5
            if (robotAxes.Count >= 5)
            {
                CtrlTempA5.Text = FormatTemperature(robotAxes[4].TemperatureBoard, minCtrlTmp, ref showControllerTemps);
                MotorTempA5.Text = FormatTemperature(robotAxes[4].TemperatureMotor, minMotorTmp, ref showMotorTemps);
                CurrentA5.Text = string.Format(formatMiliAmps, robotAxes[4].Current);
                vm.IsA5CtrlOvertemp = robotAxes[4].TemperatureBoard > maxAxisCtrlTmp ? Visibility.Visible : Visibility.Collapsed;
                vm.IsA5MotorOvertemp = robotAxes[4].TemperatureMotor > maxAxisMotorTmp ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                CtrlTempA5.Text = na;
                MotorTempA5.Text = na;
                CurrentA5.Text = na;
                vm.IsA5CtrlOvertemp = Visibility.Collapsed;
                vm.IsA5MotorOvertemp = Visibility.Collapsed;
            }


            // A6
            if (robotAxes.Count >= 6)
            {
                CtrlTempA6.Text = FormatTemperature(robotAxes[5].TemperatureBoard, minCtrlTmp, ref showControllerTemps);
                MotorTempA6.Text = FormatTemperature(robotAxes[5].TemperatureMotor, minMotorTmp, ref showMotorTemps);
                CurrentA6.Text = string.Format(formatMiliAmps, robotAxes[5].Current);
                vm.IsA6CtrlOvertemp = robotAxes[5].TemperatureBoard > maxAxisCtrlTmp ? Visibility.Visible : Visibility.Collapsed;
                vm.IsA6MotorOvertemp = robotAxes[5].TemperatureMotor > maxAxisMotorTmp ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                CtrlTempA6.Text = na;
                MotorTempA6.Text = na;
                CurrentA6.Text = na;
                vm.IsA6CtrlOvertemp = Visibility.Collapsed;
                vm.IsA6MotorOvertemp = Visibility.Collapsed;
            }


            // E1
            if (externalAxes.Count >= 1)
            {
                // External axes follow the same rules and share the same two flags as the robot
                // axes.
                CtrlTempE1.Text = FormatTemperature(externalAxes[0].TemperatureBoard, minCtrlTmp, ref showControllerTemps);
                MotorTempE1.Text = FormatTemperature(externalAxes[0].TemperatureMotor, minMotorTmp, ref showMotorTemps);
                CurrentE1.Text = string.Format(formatMiliAmps, externalAxes[0].Current);
                vm.IsE1CtrlOvertemp = externalAxes[0].TemperatureBoard > maxAxisCtrlTmp ? Visibility.Visible : Visibility.Collapsed;
                vm.IsE1MotorOvertemp = externalAxes[0].TemperatureMotor > maxAxisMotorTmp ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                CtrlTempE1.Text = na;
                MotorTempE1.Text = na;
                CurrentE1.Text = na;
                vm.IsE1CtrlOvertemp = Visibility.Collapsed;
                vm.IsE1MotorOvertemp = Visibility.Collapsed;
            }


            // E2
            if (externalAxes.Count >= 2)
            {
                CtrlTempE2.Text = FormatTemperature(externalAxes[1].TemperatureBoard, minCtrlTmp, ref showControllerTemps);
                MotorTempE2.Text = FormatTemperature(externalAxes[1].TemperatureMotor, minMotorTmp, ref showMotorTemps);
                CurrentE2.Text = string.Format(formatMiliAmps, externalAxes[1].Current);
                vm.IsE2CtrlOvertemp = externalAxes[1].TemperatureBoard > maxAxisCtrlTmp ? Visibility.Visible : Visibility.Collapsed;
                vm.IsE2MotorOvertemp = externalAxes[1].TemperatureMotor > maxAxisMotorTmp ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                CtrlTempE2.Text = na;
                MotorTempE2.Text = na;
                CurrentE2.Text = na;
                vm.IsE2CtrlOvertemp = Visibility.Collapsed;
                vm.IsE2MotorOvertemp = Visibility.Collapsed;
            }


            // E3
            if (externalAxes.Count >= 3)
            {
                CtrlTempE3.Text = FormatTemperature(externalAxes[2].TemperatureBoard, minCtrlTmp, ref showControllerTemps);
                MotorTempE3.Text = FormatTemperature(externalAxes[2].TemperatureMotor, minMotorTmp, ref showMotorTemps);
                CurrentE3.Text = string.Format(formatMiliAmps, externalAxes[2].Current);
                vm.IsE3CtrlOvertemp = externalAxes[2].TemperatureBoard > maxAxisCtrlTmp ? Visibility.Visible : Visibility.Collapsed;
                vm.IsE3MotorOvertemp = externalAxes[2].TemperatureMotor > maxAxisMotorTmp ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                CtrlTempE3.Text = na;
                MotorTempE3.Text = na;
                CurrentE3.Text = na;
                vm.IsE3CtrlOvertemp = Visibility.Collapsed;
                vm.IsE3MotorOvertemp = Visibility.Collapsed;
            }




            // P1
            if (platformAxes.Count >= 1)
            {
                
                // Platform axes likewise; P1–P4 are the last slots, so entries in platformAxes
                // past index 3 are not read.
                CtrlTempP1.Text = FormatTemperature(platformAxes[0].TemperatureBoard, minCtrlTmp, ref showControllerTemps);
                MotorTempP1.Text = FormatTemperature(platformAxes[0].TemperatureMotor, minMotorTmp, ref showMotorTemps);
                CurrentP1.Text = string.Format(formatMiliAmps, platformAxes[0].Current);
                vm.IsP1CtrlOvertemp = platformAxes[0].TemperatureBoard > maxAxisCtrlTmp ? Visibility.Visible : Visibility.Collapsed;
                vm.IsP1MotorOvertemp = platformAxes[0].TemperatureMotor > maxAxisMotorTmp ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                CtrlTempP1.Text = na;
                MotorTempP1.Text = na;
                CurrentP1.Text = na;
                vm.IsP1CtrlOvertemp = Visibility.Collapsed;
                vm.IsP1MotorOvertemp = Visibility.Collapsed;
            }


            // P2
            if (platformAxes.Count >= 2)
            {
                CtrlTempP2.Text = FormatTemperature(platformAxes[1].TemperatureBoard, minCtrlTmp, ref showControllerTemps);
                MotorTempP2.Text = FormatTemperature(platformAxes[1].TemperatureMotor, minMotorTmp, ref showMotorTemps);
                CurrentP2.Text = string.Format(formatMiliAmps, platformAxes[1].Current);
                vm.IsP2CtrlOvertemp = platformAxes[1].TemperatureBoard > maxAxisCtrlTmp ? Visibility.Visible : Visibility.Collapsed;
                vm.IsP2MotorOvertemp = platformAxes[1].TemperatureMotor > maxAxisMotorTmp ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                CtrlTempP2.Text = na;
                MotorTempP2.Text = na;
                CurrentP2.Text = na;
                vm.IsP2CtrlOvertemp = Visibility.Collapsed;
                vm.IsP2MotorOvertemp = Visibility.Collapsed;
            }


            // P3
            if (platformAxes.Count >= 3)
            {
                CtrlTempP3.Text = FormatTemperature(platformAxes[2].TemperatureBoard, minCtrlTmp, ref showControllerTemps);
                MotorTempP3.Text = FormatTemperature(platformAxes[2].TemperatureMotor, minMotorTmp, ref showMotorTemps);
                CurrentP3.Text = string.Format(formatMiliAmps, platformAxes[2].Current);
                vm.IsP3CtrlOvertemp = platformAxes[2].TemperatureBoard > maxAxisCtrlTmp ? Visibility.Visible : Visibility.Collapsed;
                vm.IsP3MotorOvertemp = platformAxes[2].TemperatureMotor > maxAxisMotorTmp ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                CtrlTempP3.Text = na;
                MotorTempP3.Text = na;
                CurrentP3.Text = na;
                vm.IsP3CtrlOvertemp = Visibility.Collapsed;
                vm.IsP3MotorOvertemp = Visibility.Collapsed;
            }


            // P4
            if (platformAxes.Count >= 4)
            {
                CtrlTempP4.Text = FormatTemperature(platformAxes[3].TemperatureBoard, minCtrlTmp, ref showControllerTemps);
                MotorTempP4.Text = FormatTemperature(platformAxes[3].TemperatureMotor, minMotorTmp, ref showMotorTemps);
                CurrentP4.Text = string.Format(formatMiliAmps, platformAxes[3].Current);
                vm.IsP4CtrlOvertemp = platformAxes[3].TemperatureBoard > maxAxisCtrlTmp ? Visibility.Visible : Visibility.Collapsed;
                vm.IsP4MotorOvertemp = platformAxes[3].TemperatureMotor > maxAxisMotorTmp ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                CtrlTempP4.Text = na;
                MotorTempP4.Text = na;
                CurrentP4.Text = na;
                vm.IsP4CtrlOvertemp = Visibility.Collapsed;
                vm.IsP4MotorOvertemp = Visibility.Collapsed;
            }


            // Update HasTemperatures
            this.HasControllerTemperatures = showControllerTemps;
            // Assigned only after all thirteen slots, so the flags reflect the whole poll. Because
            // the setters act only on a change, a connected robot with no reading above the
            // minimum collapses the temperature sections on the first tick. They stay collapsed
            // until a reading passes again. A disconnected robot also yields false, since no slot
            // is read.
            this.HasMotorTemperatures = showMotorTemps;
        }

        #region Button Click Events

        /// <summary>
        /// Each Show or Hide handler writes only the matching VisibleByUser property of the view
        /// model. The computed Visible values from UpdateVisibleSections are left alone, so the
        /// user's choice and the hardware-driven visibility are stored separately.
        /// </summary>
        private void HideAxes_Click(object sender, RoutedEventArgs e)
        {
            var vm = (PositionAndStatusControl_ViewModel)DataContext;
            vm.IsAxesVisibleByUser = Visibility.Collapsed;
        }

        private void ShowAxes_Click(object sender, RoutedEventArgs e)
        {
            var vm = (PositionAndStatusControl_ViewModel)DataContext;
            vm.IsAxesVisibleByUser = Visibility.Visible;
        }

        private void HideCartPosition_Click(object sender, RoutedEventArgs e)
        {
            var vm = (PositionAndStatusControl_ViewModel)DataContext;
            vm.IsCartesianVisibleByUser = Visibility.Collapsed;
        }

        private void ShowCartPosition_Click(object sender, RoutedEventArgs e)
        {
            var vm = (PositionAndStatusControl_ViewModel)DataContext;
            vm.IsCartesianVisibleByUser = Visibility.Visible;
        }

        private void HideStates_Click(object sender, RoutedEventArgs e)
        {
            var vm = (PositionAndStatusControl_ViewModel)DataContext;
            vm.IsStatesVisibleByUser = Visibility.Collapsed;
        }

        private void ShowStates_Click(object sender, RoutedEventArgs e)
        {
            var vm = (PositionAndStatusControl_ViewModel)DataContext;
            vm.IsStatesVisibleByUser = Visibility.Visible;
        }

        /// <summary>
        /// This user flag is separate from HasControllerTemperatures, so a later poll that changes
        /// that flag does not overwrite the user's choice.
        /// </summary>
        private void HideControllerTemperatures_Click(object sender, RoutedEventArgs e)
        {
            var vm = (PositionAndStatusControl_ViewModel)DataContext;
            vm.IsControllerTemperaturesVisibleByUser = Visibility.Collapsed;
        }

        private void ShowControllerTemperatures_Click(object sender, RoutedEventArgs e)
        {
            var vm = (PositionAndStatusControl_ViewModel)DataContext;
            vm.IsControllerTemperaturesVisibleByUser = Visibility.Visible;
        }

        private void HideMotorTemperatures_Click(object sender, RoutedEventArgs e)
        {
            var vm = (PositionAndStatusControl_ViewModel)DataContext;
            vm.IsMotorTemperaturesVisibleByUser = Visibility.Collapsed;
        }

        private void ShowMotorTemperatures_Click(object sender, RoutedEventArgs e)
        {
            var vm = (PositionAndStatusControl_ViewModel)DataContext;
            vm.IsMotorTemperaturesVisibleByUser = Visibility.Visible;
        }

        private void HideMotorCurrents_Click(object sender, RoutedEventArgs e)
        {
            var vm = (PositionAndStatusControl_ViewModel)DataContext;
            vm.IsMotorCurrentsVisibleByUser = Visibility.Collapsed;
        }

        private void ShowMotorCurrents_Click(object sender, RoutedEventArgs e)
        {
            var vm = (PositionAndStatusControl_ViewModel)DataContext;
            vm.IsMotorCurrentsVisibleByUser = Visibility.Visible;
        }

        /// <summary>
        /// Opens the status info window through the MainWindow singleton; nothing on this control
        /// changes.
        /// </summary>
        private void bShowHardwareTroubleshooting_Click(object sender, RoutedEventArgs e)
        {
            MainWindow.Instance.ShowStatusInfoWindow();
        }

        #endregion Button Click Events
    }
}
