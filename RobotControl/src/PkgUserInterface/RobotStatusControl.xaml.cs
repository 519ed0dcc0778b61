/*
 * Shows the state of the current robot from Kinematic.KinematicsManager.Instance.Robot: name,
 * type, velocity setting, a hardware LED with error text, operation mode, referencing, cycle
 * frequency and time, supply voltage, cart speed, kinematic and virtual box messages, and the
 * CYVIREL connection and server version. Each UpdateX method runs its InvokeUpdateX counterpart
 * directly on the UI thread, or queues it through the Dispatcher when called from another thread,
 * so hardware events and the timer can call it freely. Change events from the blackboard, the
 * kinematics manager, ComCentral and the project manager trigger the matching updates. A periodic
 * timer polls the values that have no change event. Subscriptions and the timer are dropped on
 * Unloaded and restored on Loaded.
 */
using System;
using System.Linq;

using System.Windows;
using System.Windows.Controls;

using Multimedia;
using log4net;
using RobotControl.DataTypes;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Interaktionslogik für RobotStatusControl.xaml
    /// </summary>
    public partial class RobotStatusControl : UserControl
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Throttles UpdateCYVIRELStatus in RefreshTimer_Tick. The last-update time starts at
        /// construction, so the first timer-driven refresh comes on a tick more than one second
        /// after that.
        /// </summary>
        private static readonly TimeSpan m_CYVIRELStatusUpdateInterval = TimeSpan.FromSeconds(1);
        private DateTime m_CYVIRELStatusLastUpdated = DateTime.Now;

        /// <summary>
        /// Bit mask tested against each module's ErrorCode in GetMissingModulesString. A module is
        /// listed when any bit of the mask is set.
        /// </summary>
        private const int ERROR_MISSING_MODULE = 0x300;

        private const string LED_OFF_64_URL = "pack://application:,,,/RobotControl_GUI;component/Images/RobotStatus/led_off_64.png";
        private const string LED_GREEN_64_URL = "pack://application:,,,/RobotControl_GUI;component/Images/RobotStatus/led_green_64.png";
        private const string LED_RED_64_URL = "pack://application:,,,/RobotControl_GUI;component/Images/RobotStatus/led_red_64.png";

        /// <summary>
        /// These are the defaults until the constructor replaces them with localized formats. Each
        /// format takes one argument: the computed frequency or the average cycle time.
        /// </summary>
        private readonly string CycleFreqFormat = "{0:N1} Hz";
        private readonly string CycleTimeFormat = "max. {0:N1} ms";

        /// <summary>
        /// Periodic timer that drives RefreshTimer_Tick. It is started on Loaded and stopped on
        /// Unloaded, not in the constructor.
        /// </summary>
        readonly Timer RefreshTimer;

        public RobotStatusControl()
        {
            InitializeComponent();

            // init
            UpdateRobot();

            // Fills the display before any event fires. UpdateFrequency runs here with the default
            // formats, because the localized ones are loaded only at the end of the constructor.
            UpdateKinematicState();
            UpdateVirtualBoxState();
            UpdateHardwareStatus();
            UpdateFrequency();
            UpdateSupplyVoltage();
            UpdateReferencing();
            UpdateExpertStuff();

            // register events
            Blackboard.Instance.ExpertModeChanged += Instance_ExpertModeChanged;

            // The first Loaded removes these subscriptions and adds them again through
            // RegisterEvents, so each handler stays attached once.
            Kinematic.KinematicsManager.Instance.RobotListChanged += Instance_RobotListChanged;
            Kinematic.KinematicsManager.Instance.ErrorMessageChanged += Instance_ErrorMessageChanged;
            Kinematic.KinematicsManager.Instance.MotionEnabledChanged += Instance_MotionEnabledChanged;
            Kinematic.KinematicsManager.Instance.ConnectionChanged += Instance_ConnectionChanged;

            Hardware.ComCentral.Instance.KinErrorHandler.KinematicStatusChanged += Instance_KinematicStatusChanged;
            Hardware.ComCentral.Instance.KinErrorHandler.VirtualBoxStatusChanged += Instance_VirtualBoxStatusChanged;

            Hardware.ComCentral.Instance.KinematicCartSpeedChanged += KinematicCartSpeedChanged;
            Scene.ProjectManager.Instance.ProjectLoaded += Instance_ProjectLoaded;
            this.Loaded += new RoutedEventHandler(RobotStatusControl_Loaded);
            this.Unloaded += new RoutedEventHandler(RobotStatusControl_Unloaded);
            // timer for periodical updates
            RefreshTimer = new Timer();
            // Ticks every 1000 ms with a 50 ms resolution.
            RefreshTimer.Mode = TimerMode.Periodic;
            RefreshTimer.Period = 1000; // ms
            RefreshTimer.Resolution = 50; // ms
            RefreshTimer.Tick += new EventHandler(RefreshTimer_Tick);
            // Readonly fields may still be assigned in the constructor. From here on
            // InvokeUpdateFrequency uses the localized formats.
            CycleFreqFormat = App.LoadString("RobotStatusCtrlCycleFreqFormat");
            CycleTimeFormat = App.LoadString("RobotStatusCtrlCycleTimeFormat");
        }

        private void Instance_ExpertModeChanged()
        {
            UpdateExpertStuff();
        }

        private void InvokeUpdateExpertStuff()
        {
            // The supply voltage row is visible only in expert mode.
            PowerSupply.Visibility = Blackboard.Instance.ExpertMode ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateExpertStuff()
        {
            // BeginInvoke queues the update for the UI thread without blocking a caller on another
            // thread. The other Update methods follow the same pattern.
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(InvokeUpdateExpertStuff));
            }
            else
            {
                InvokeUpdateExpertStuff();
            }
        }

        private void Instance_ProjectLoaded()
        {
            UpdateRobot();
        }

        /// <summary>
        /// A connection change affects every value that is shown only while connected, so all four
        /// are refreshed.
        /// </summary>
        private void Instance_ConnectionChanged(bool isConnected)
        {
            UpdateHardwareStatus();
            UpdateSupplyVoltage();
            UpdateReferencing();
            UpdateCYVIRELStatus();
        }

        private void Instance_MotionEnabledChanged()
        {
            UpdateHardwareStatus();
        }

        private void Instance_ErrorMessageChanged()
        {
            UpdateHardwareStatus();
        }

        private void InvokeUpdateFrequency()
        {
            var r = Kinematic.KinematicsManager.Instance.Robot;
            if (r != null)
            {
                // CycleTimeAverage is taken as milliseconds, so frequency = 1000 / average. With
                // the default formats, an average of 4 ms shows "250.0 Hz" and "max. 4.0 ms".
                var readFreq = string.Format(CycleFreqFormat, 1000.0 / (r.CycleTimeAverage));
                var readTime = string.Format(CycleTimeFormat, r.CycleTimeAverage);
                // Text is written only when it differs, so the once-per-second refresh does not
                // reassign unchanged text.
                if (m_CycleFrequency.Text != readFreq)
                {
                    m_CycleFrequency.Text = readFreq;
                }
                if (m_CycleTime.Text != readTime)
                {
                    m_CycleTime.Text = readTime;
                }
            }
            else
            {
                if (m_CycleFrequency.Text != UnitsProvider.Instance.NA)
                {
                    m_CycleFrequency.Text = UnitsProvider.Instance.NA;
                }

                if (m_CycleTime.Text != UnitsProvider.Instance.NA)
                {
                    m_CycleTime.Text = UnitsProvider.Instance.NA;
                }
            }
        }

        /// <summary>
        /// UpdateReferencing always starts this on the UI thread, so the code after the await
        /// resumes there and may touch m_Referencing. A failed query is caught and logged inside,
        /// so the async void method does not throw from the await.
        /// </summary>
        private async void InvokeUpdateReferencing()
        {
            var r = Kinematic.KinematicsManager.Instance.Robot;
            if (r != null)
            {
                if (r.IsConnected)
                {
                    Hardware.LorviRel.ReferencingState refState = null;
                    try
                    {
                        // Waits up to two seconds for the answer. Because the timer calls this
                        // every second, a new query can start while an earlier one is still
                        // pending.
                        refState = await r.CYVIREL.GetReferencingInfoAsync(TimeSpan.FromSeconds(2));
                    }
                    catch (Exception ex)
                    {
                        log.Error("Could not get referencing state: " + ex.Message);
                    }

                    // A failed or null result is replaced by a newly constructed ReferencingState,
                    // so the branches below never see null. What it reports then comes from that
                    // type's defaults.
                    if (refState == null)
                    {
                        refState = new Hardware.LorviRel.ReferencingState();
                    }

                    // The text is red only when referencing is mandatory and not all axes are
                    // referenced. Every other case sets a resource reference to the theme's
                    // BlackBrush, which replaces a red brush set directly earlier.
                    if (r.HardwareInterface.ReferencingIsMandatory)
                    {
                        if (refState.AllAxes == Hardware.LorviRel.ReferencingState.State.Referenced)
                        {
                            m_Referencing.SetResourceReference(TextBlock.ForegroundProperty, "BlackBrush");
                            m_Referencing.Text = App.LoadString("RobotStatusCtrlReferencingStateReferenced");
                        }
                        else
                        {
                            m_Referencing.Foreground = System.Windows.Media.Brushes.Red;
                            m_Referencing.Text = App.LoadString("RobotStatusCtrlReferencingStateUnreferenced");
                        }
                    }
                    else
                    {
                        m_Referencing.Text = App.LoadString("RobotStatusCtrlReferencingStateNotRequired");
                        m_Referencing.SetResourceReference(TextBlock.ForegroundProperty, "BlackBrush");
                    }
                }
                else
                {
                    m_Referencing.Text = App.LoadString("RobotStatusCtrlReferencingStateNotAvailable");
                    m_Referencing.SetResourceReference(TextBlock.ForegroundProperty, "BlackBrush");
                }
            }
            else
            {
                m_Referencing.Text = App.LoadString("RobotStatusCtrlReferencingStateNotAvailable");
                m_Referencing.SetResourceReference(TextBlock.ForegroundProperty, "BlackBrush");
            }
        }

        private void UpdateReferencing()
        {
            // This uses m_KinematicState's dispatcher, which is the UI thread that also owns
            // m_Referencing.
            if (!m_KinematicState.Dispatcher.CheckAccess())
            {
                m_KinematicState.Dispatcher.BeginInvoke(new Action(InvokeUpdateReferencing));
            }
            else
            {
                InvokeUpdateReferencing();
            }
        }

        /// <summary>
        /// Returns true with a comma-separated list when modules report the missing-module bits.
        /// Returns false with an empty string when there is no robot or it is not connected. Labels
        /// are a group letter plus a 1-based index: robot axes A, external E, tool G, platform P,
        /// digital IO DIO. For example, robot axes 1 and 3 and the first digital IO module give
        /// "A1, A3, DIO1".
        /// </summary>
        private bool GetMissingModulesString(out string missingModules)
        {
            missingModules = "";

            var rm = Kinematic.KinematicsManager.Instance.Robot;
            // With ?., a null robot compares as not true, so a null robot and a disconnected robot
            // both return false here.
            if (rm?.IsConnected != true)
            {
                return false;
            }

            var robotAxes = rm.HardwareInterface.RobotAxes;
            var externalAxes = rm.HardwareInterface.ExternalAxes;
            var toolAxes = rm.HardwareInterface.ToolAxes;
            var platformAxes = rm.HardwareInterface.PlatformAxes;
            var digIO = rm.HardwareInterface.DigitalIOModules;

            for (int i = 0; i < robotAxes.Count; i++)
            {
                if ((robotAxes[i].ErrorCode & ERROR_MISSING_MODULE) != 0)
                {
                    // A separator goes only between entries, never before the first.
                    if (missingModules.Length > 0)
                    {
                        missingModules += ", ";
                    }

                    missingModules += $"A{i + 1}";
                }
            }
            for (int i = 0; i < externalAxes.Count; i++)
            {
                if ((externalAxes[i].ErrorCode & ERROR_MISSING_MODULE) != 0)
                {
                    if (missingModules.Length > 0)
                    {
                        missingModules += ", ";
                    }

                    missingModules += $"E{i + 1}";
                }
            }
            for (int i = 0; i < toolAxes.Count; i++)
            {
                if ((toolAxes[i].ErrorCode & ERROR_MISSING_MODULE) != 0)
                {
                    if (missingModules.Length > 0)
                    {
                        missingModules += ", ";
                    }

                    missingModules += $"G{i + 1}";
                }
            }
            for (int i = 0; i < platformAxes.Count; i++)
            {
                if ((platformAxes[i].ErrorCode & ERROR_MISSING_MODULE) != 0)
                {
                    if (missingModules.Length > 0)
                    {
                        missingModules += ", ";
                    }

                    missingModules += $"P{i + 1}";
                }
            }
            for (int i = 0; i < digIO.Count; i++)
            {
                if ((digIO[i].ErrorCode & ERROR_MISSING_MODULE) != 0)
                {
                    if (missingModules.Length > 0)
                    {
                        missingModules += ", ";
                    }

                    missingModules += $"DIO{i + 1}";
                }
            }

            return !string.IsNullOrEmpty(missingModules);
        }

        private void UpdateOperationMode(Kinematic.RobotMaster.OpMode opMode)
        {
            // Values outside these four cases leave m_OpMode unchanged.
            switch (opMode)
            {
                case Kinematic.RobotMaster.OpMode.NotUsed:
                    m_OpMode.Visibility = Visibility.Collapsed;
                    break;
                case Kinematic.RobotMaster.OpMode.NoLimit:
                    m_OpMode.Visibility = Visibility.Visible;
                    m_OpMode.Text = App.LoadString("RobotStatusCtrlOpModeNoLimit");
                    m_OpMode.SetResourceReference(TextBlock.ForegroundProperty, "BlackBrush");
                    break;
                case Kinematic.RobotMaster.OpMode.VelocityLimited:
                    m_OpMode.Visibility = Visibility.Visible;
                    m_OpMode.Text = App.LoadString("RobotStatusCtrlOpModeVelLimit");
                    m_OpMode.SetResourceReference(TextBlock.ForegroundProperty, "BlackBrush");
                    break;
                case Kinematic.RobotMaster.OpMode.NoMotion:
                    m_OpMode.Visibility = Visibility.Visible;
                    m_OpMode.Text = App.LoadString("RobotStatusCtrlOpModeNoMotion");
                    // NoMotion is the only mode shown in red.
                    m_OpMode.Foreground = System.Windows.Media.Brushes.Red;
                    break;
            }
        }

        private void InvokeUpdateHardwareStatus()
        {
            var r = Kinematic.KinematicsManager.Instance.Robot;
            if (r != null)
            {
                m_HardwareStatusMessage.Visibility = Visibility.Visible;

                // The message starts with the translated long error, and the missing-modules text
                // is appended after a comma.
                string msg = Kinematic.RobotMaster.TranslateErrorByLocale(r.ErrorLong);

                if (GetMissingModulesString(out string missingModules))
                {
                    msg += $", {App.LoadString("RobotStatusCtrlMissingModules", missingModules)}";
                }

                // The LED is green when connected with motors enabled on real hardware, and off in
                // simulation even when enabled. It is red whenever the robot is disconnected or
                // its motors are disabled. The simulation marker follows ConnectionSingleton in
                // both branches.
                if (r.IsConnected && r.IsMotorsEnabled)
                {
                    if (ConnectionSingleton.Instance.IsSimulation)
                    {
                        m_SimulatedRobot.Visibility = Visibility.Visible;
                        m_HardwareStatusLed.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(LED_OFF_64_URL, UriKind.Absolute));
                    }
                    else
                    {
                        m_SimulatedRobot.Visibility = Visibility.Collapsed;
                        m_HardwareStatusLed.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(LED_GREEN_64_URL, UriKind.Absolute));
                    }
                }
                else
                {
                    m_SimulatedRobot.Visibility = ConnectionSingleton.Instance.IsSimulation ? Visibility.Visible : Visibility.Collapsed;
                    m_HardwareStatusLed.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(LED_RED_64_URL, UriKind.Absolute));
                }

                m_HardwareStatusMessage.Text = msg;
                UpdateOperationMode(r.OperationMode);
            }
            else
            {
                // Comparing with the no-robot text means the reset runs only on the first call
                // after the robot is gone. m_OpMode is collapsed on every such call.
                if (m_HardwareStatusMessage.Text != App.LoadString("HardwareStatusNoRobot"))
                {
                    m_HardwareStatusMessage.Text = App.LoadString("HardwareStatusNoRobot");
                    m_HardwareStatusLed.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(LED_OFF_64_URL, UriKind.Absolute));
                    m_SimulatedRobot.Visibility = Visibility.Collapsed;
                    m_HardwareStatusMessage.Visibility = Visibility.Collapsed;
                }
                m_OpMode.Visibility = Visibility.Collapsed;
            }
        }

        private void UpdateHardwareStatus()
        {
            if (!m_KinematicState.Dispatcher.CheckAccess())
            {
                // UI thread updates traffic light
                m_KinematicState.Dispatcher.BeginInvoke(new Action(InvokeUpdateHardwareStatus));
            }
            else
            {
                InvokeUpdateHardwareStatus();
            }
        }

        private void UpdateFrequency()
        {
            if (!m_KinematicState.Dispatcher.CheckAccess())
            {
                m_KinematicState.Dispatcher.BeginInvoke(new Action(InvokeUpdateFrequency));
            }
            else
            {
                InvokeUpdateFrequency();
            }
        }

        /// <summary>
        /// Frequency, voltage and referencing have no change events, so they are polled on every
        /// tick. The CYVIREL status is also polled but throttled.
        /// </summary>
        private void RefreshTimer_Tick(object sender, EventArgs e)
        {
            UpdateFrequency();
            UpdateSupplyVoltage();
            UpdateReferencing();

            /*
             * Update the current state of the CYVIREL interface every second,
             * since there's no callback when the state changes.
             */
            var now = DateTime.Now;
            // The comparison is a strict > against one second while ticks come about every 1000
            // ms. A tick exactly 1.000 s after the last update is skipped and the next one, about
            // 2 s after it, updates. So the refresh comes every tick or every other tick,
            // depending on timer timing.
            if (now - m_CYVIRELStatusLastUpdated > m_CYVIRELStatusUpdateInterval)
            {
                m_CYVIRELStatusLastUpdated = now;
                UpdateCYVIRELStatus();
            }
        }

        private void RobotStatusControl_Loaded(object sender, RoutedEventArgs e)
        {
            // KinErrorHandler errors are reset each time the control is loaded.
            Hardware.ComCentral.Instance.KinErrorHandler.ResetErrors();
            // Unregistering first keeps the constructor's subscriptions, or those from an earlier
            // Loaded, from being doubled.
            UnregisterEvents();
            RegisterEvents();
            RefreshTimer.Start();
        }

        /// <summary>
        /// After this, no event or tick updates reach the control until it is loaded again.
        /// </summary>
        private void RobotStatusControl_Unloaded(object sender, RoutedEventArgs e)
        {
            RefreshTimer.Stop();
            UnregisterEvents();
        }

        /// <summary>
        /// This list must match UnregisterEvents. A handler added here but not removed there would
        /// stay attached after unload.
        /// </summary>
        private void RegisterEvents()
        {
            Blackboard.Instance.ExpertModeChanged += Instance_ExpertModeChanged;
            Kinematic.KinematicsManager.Instance.RobotListChanged += Instance_RobotListChanged;
            Kinematic.KinematicsManager.Instance.ErrorMessageChanged += Instance_ErrorMessageChanged;
            Kinematic.KinematicsManager.Instance.MotionEnabledChanged += Instance_MotionEnabledChanged;
            Kinematic.KinematicsManager.Instance.ConnectionChanged += Instance_ConnectionChanged;
            Hardware.ComCentral.Instance.KinErrorHandler.KinematicStatusChanged += Instance_KinematicStatusChanged;
            Hardware.ComCentral.Instance.KinErrorHandler.VirtualBoxStatusChanged += Instance_VirtualBoxStatusChanged;
            Hardware.ComCentral.Instance.KinematicCartSpeedChanged += KinematicCartSpeedChanged;
            Scene.ProjectManager.Instance.ProjectLoaded += Instance_ProjectLoaded;
        }

        private void UnregisterEvents()
        {
            Blackboard.Instance.ExpertModeChanged -= Instance_ExpertModeChanged;
            Kinematic.KinematicsManager.Instance.RobotListChanged -= Instance_RobotListChanged;
            Kinematic.KinematicsManager.Instance.ErrorMessageChanged -= Instance_ErrorMessageChanged;
            Kinematic.KinematicsManager.Instance.MotionEnabledChanged -= Instance_MotionEnabledChanged;
            Kinematic.KinematicsManager.Instance.ConnectionChanged -= Instance_ConnectionChanged;
            Hardware.ComCentral.Instance.KinErrorHandler.KinematicStatusChanged -= Instance_KinematicStatusChanged;
            Hardware.ComCentral.Instance.KinErrorHandler.VirtualBoxStatusChanged -= Instance_VirtualBoxStatusChanged;
            Hardware.ComCentral.Instance.KinematicCartSpeedChanged -= KinematicCartSpeedChanged;
            Scene.ProjectManager.Instance.ProjectLoaded -= Instance_ProjectLoaded;
        }

        /// <summary>
        /// The event's state argument is ignored. InvokeUpdateKinematicState reads the current
        /// message and error flag from KinErrorHandler.
        /// </summary>
        private void Instance_KinematicStatusChanged(Kinematic.KinematicState state)
        {
            UpdateKinematicState();
        }

        private void Instance_VirtualBoxStatusChanged(Kinematic.KinematicState state)
        {
            UpdateVirtualBoxState();
        }

        private void InvokeUpdateSupplyVoltage()
        {
            var r = Kinematic.KinematicsManager.Instance.Robot;
            if (r != null)
            {
                if (r.IsConnected)
                {
                    // Shown with two decimals, so 23.956 becomes "23.96 V".
                    m_SupplyVoltage.Text = string.Format("{0:F2} V", r.SupplyVoltage);
                }
                else
                {
                    m_SupplyVoltage.Text = App.LoadString("PowerSupplyNotAvailable");
                }
            }
            else
            {
                m_SupplyVoltage.Text = App.LoadString("PowerSupplyNotAvailable");
            }
        }

        private void InvokeUpdateKinematicState()
        {
            m_KinematicState.Text = Hardware.ComCentral.Instance.KinErrorHandler.KinematicErrorMessage;
            if (Hardware.ComCentral.Instance.KinErrorHandler.HasKinematicError)
            {
                m_KinematicState.Foreground = System.Windows.Media.Brushes.Red;
            }
            else
            {
                m_KinematicState.SetResourceReference(TextBlock.ForegroundProperty, "BlackBrush");
            }
        }

        private void InvokeUpdateVirtualBoxState()
        {
            m_VirtualBoxState.Text = Hardware.ComCentral.Instance.KinErrorHandler.VirtualBoxStatus;
            if (Hardware.ComCentral.Instance.KinErrorHandler.HasVirtualBoxError)
            {
                m_VirtualBoxState.Foreground = System.Windows.Media.Brushes.Red;
            }
            else
            {
                m_VirtualBoxState.SetResourceReference(TextBlock.ForegroundProperty, "BlackBrush");
            }
        }

        private void UpdateKinematicState()
        {
            if (!m_KinematicState.Dispatcher.CheckAccess())
            {
                // UI thread updates kinematic state
                m_KinematicState.Dispatcher.BeginInvoke(new Action(InvokeUpdateKinematicState));
            }
            else
            {
                InvokeUpdateKinematicState();
            }
        }

        private void InvokeKinematicCartSpeedChanged(double vel)
        {
            // The speed is shown in mm/s with one decimal.
            m_KinematicCartSpeed.Text = $"{vel:F1} mm/s";
        }

        private void KinematicCartSpeedChanged(double vel)
        {
            if (!m_KinematicState.Dispatcher.CheckAccess())
            {
                // The speed is passed as the BeginInvoke argument, so the queued call shows the
                // value from this event.
                m_KinematicState.Dispatcher.BeginInvoke(new Hardware.ComCentral.VelocityChangedHandler(InvokeKinematicCartSpeedChanged), vel);
            }
            else
            {
                InvokeKinematicCartSpeedChanged(vel);
            }
        }

        private void UpdateSupplyVoltage()
        {
            if (!m_KinematicState.Dispatcher.CheckAccess())
            {
                m_KinematicState.Dispatcher.BeginInvoke(new Action(InvokeUpdateSupplyVoltage));
            }
            else
            {
                InvokeUpdateSupplyVoltage();
            }
        }

        private void UpdateVirtualBoxState()
        {
            if (!m_VirtualBoxState.Dispatcher.CheckAccess())
            {
                m_VirtualBoxState.Dispatcher.BeginInvoke(new Action(InvokeUpdateVirtualBoxState));
            }
            else
            {
                InvokeUpdateVirtualBoxState();
            }
        }

        private void InvokeUpdateRobot()
        {
            // from event handler
            var r = Kinematic.KinematicsManager.Instance.Robot;
            if (r != null)
            {
                m_RobotName.Text = r.RobotName;
                m_RobotType.Text = r.RobotType;
                string vel;
                // Automatic and any unlisted value both display the Unknown text.
                switch (r.VelocitySetting)
                {
                    case VelocitySetting.Voltage24V:
                        vel = App.LoadString("RobotStatusCtrl24V");
                        break;
                    case VelocitySetting.Voltage48V:
                        vel = App.LoadString("RobotStatusCtrl48V");
                        break;
                    case VelocitySetting.Automatic:
                    default:
                        vel = App.LoadString("RobotStatusCtrlUnknown");
                        break;
                }
                m_VelocitySetting.Text = App.LoadString("RobotStatusCtrlVelSetting", vel);
                m_VelocitySetting.Visibility = Visibility.Visible;
            }
            else
            {
                // Without a robot, the velocity line is hidden rather than set to not-available.
                m_RobotName.Text = UnitsProvider.Instance.NA;
                m_RobotType.Text = UnitsProvider.Instance.NA;
                m_VelocitySetting.Visibility = Visibility.Collapsed;
            }
        }

        private void UpdateRobot()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                // UI thread updates robot props              
                this.Dispatcher.BeginInvoke(new Action(InvokeUpdateRobot));
            }
            else
            {
                InvokeUpdateRobot();
            }
        }

        /// <summary>
        /// A change of robot can alter every displayed value, so all sections are refreshed.
        /// </summary>
        private void Instance_RobotListChanged()
        {
            UpdateRobot();
            UpdateReferencing();
            UpdateKinematicState();
            UpdateVirtualBoxState();
            UpdateHardwareStatus();
            UpdateFrequency();
            UpdateSupplyVoltage();
            UpdateCYVIRELStatus();
        }

        private void UpdateCYVIRELStatus()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.BeginInvoke(new Action(InvokeUpdateCYVIRELStatus));
            }
            else
            {
                InvokeUpdateCYVIRELStatus();
            }
        }

        private void InvokeUpdateCYVIRELStatus()
        {
            var r = Kinematic.KinematicsManager.Instance.Robot;

            // The passive marker appears only when the robot is connected but its CYVIREL
            // connection is not active. A null robot hides both indicators and sets the version
            // text to null.
            m_CYVIRELPassive.Visibility = (r?.IsConnected == true && r?.CYVIREL.IsConnectionActive == false) ? Visibility.Visible : Visibility.Collapsed;

            m_CoreVersion.Visibility = (r?.IsConnected == true) ? Visibility.Visible : Visibility.Collapsed;
            m_CoreVersion.Text = r?.CYVIREL.ServerVersion;
        }

        private void bHardwareStatus_Click(object sender, RoutedEventArgs e)
        {
            // Opens an external help page through the shell. Marking the event handled stops the
            // click from bubbling further.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://wiki.vendor.example/index.php/Error_Codes"));

            e.Handled = true;
        }

        private void bKinematicState_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://wiki.vendor.example/index.php/Singularities_and_Kinematic_Limits"));

            e.Handled = true;
        }
    }
}
