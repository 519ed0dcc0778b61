/*
 * Shows a robot's live joint and Cartesian position, per-axis error state, board and motor
 * temperatures and motor currents in fixed grids of text cells. Every screen update is split into
 * a "config" pass and a plain pass. The config pass runs when the robot, its connection or its
 * axis setup changes, and it also sets N/A text, grey or accent colour and which cells and groups
 * are visible. The plain pass runs on pose or error events, or every second from a timer, and only
 * rewrites the values of axes that exist. Each pair is reached through a wrapper that moves the
 * work onto the control's dispatcher thread. The event subscriptions and the timer run only
 * between Loaded and Unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Multimedia;
using RobotControl.DataTypes;
using RobotControl.Kinematic;



namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for InfoCenterControl.xaml
    /// </summary>
    public partial class InfoCenterControl 
    {
        /// <summary>
        /// A board temperature at or above this value is drawn in red by UpdateTemperature. It is
        /// the highTemp argument for every CtrlTemp cell.
        /// </summary>
        private static readonly double TemperatureControlMax = 70.0;
        /// <summary>
        /// The same red threshold as above, applied to the MotorTemp cells. It is kept separate so
        /// motor and board limits can differ.
        /// </summary>
        private static readonly double TemperatureMotorMax = 70.0;
        /// <summary>
        /// Readings below this are treated as "no sensor value": the cell shows N/A in grey, and
        /// the reading does not count towards making its temperature group visible. A reading of
        /// exactly 1.0 is shown.
        /// </summary>
        private static readonly double TemperatureMin = 1.0;

        /// <summary>
        /// Drives the once-a-second refresh of temperatures and currents. It is created once in the
        /// constructor and started and stopped with Loaded and Unloaded, so a control that is
        /// loaded again reuses the same timer.
        /// </summary>
        private readonly Timer RefreshTimer;

        #region C'tor
        /// <summary>
        /// Builds the named cells from the XAML and prepares the timer, but starts nothing.
        /// Subscriptions and the timer begin only in OnLoaded, so a control that is constructed but
        /// never shown causes no updates.
        /// </summary>
        public InfoCenterControl()
        {
            InitializeComponent();
            // Hooking Loaded and Unloaded rather than subscribing here lets the control detach
            // from the singletons whenever it leaves the visual tree. A static event source would
            // otherwise keep it alive and keep calling into it.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            // The Multimedia timer is set to fire repeatedly rather than once, so a single Start
            // gives a steady stream of ticks until Stop.
            RefreshTimer = new Timer();
            RefreshTimer.Mode = TimerMode.Periodic;
            // One tick per 1000 ms, with 50 ms as the timer resolution. Each tick reads
            // temperatures and currents once.
            RefreshTimer.Period = 1000;
            RefreshTimer.Resolution = 50;
            // Tick is routed through the Update wrappers, which check the dispatcher. This keeps
            // it correct whichever thread the timer raises it on.
            RefreshTimer.Tick += RefreshTimer_Tick;
        }
        #endregion

        #region event handler
        /// <summary>
        /// Undoes exactly the six subscriptions made in OnLoaded and stops the timer. After this,
        /// no handler or tick touches the cells until the control is loaded again.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Blackboard.Instance.PoseChanged -= OnPoseChanged;
            Blackboard.Instance.SceneChanged -= OnSceneChanged;
            KinematicsManager.Instance.ConnectionChanged -= OnConnectionChanged;
            KinematicsManager.Instance.JointErrorsChanged -= OnErrorsChanged;
            KinematicsManager.Instance.RobotListChanged -= OnRobotListChanged;
            KinematicsManager.Instance.AxisConfigChanged -= OnExternalAxisConfigChanged;

            // Stopping here keeps ticks from queueing dispatcher work for a control that is no
            // longer in the tree.
            RefreshTimer.Stop();
        }

        /// <summary>
        /// Fills every cell once with UpdateConfig before subscribing, so the panel shows a
        /// complete state even if no event arrives. It then attaches the handlers and starts the
        /// refresh timer.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Initial Update
            UpdateConfig();
            // Callback
            Blackboard.Instance.PoseChanged += OnPoseChanged;
            // Scene changes rebuild only the pose cells. Connection, robot-list and axis-config
            // changes rebuild everything, and pose and error events update values in place.
            Blackboard.Instance.SceneChanged += OnSceneChanged;
            KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;
            KinematicsManager.Instance.JointErrorsChanged += OnErrorsChanged;
            KinematicsManager.Instance.RobotListChanged += OnRobotListChanged;
            KinematicsManager.Instance.AxisConfigChanged += OnExternalAxisConfigChanged;

            // Started last, so the first tick already finds the subscriptions and the initial
            // config in place.
            RefreshTimer.Start();
        }

        /// <summary>
        /// Only temperatures and currents are polled. Pose and error state are pushed by events, so
        /// they are not refreshed here.
        /// </summary>
        private void RefreshTimer_Tick(object sender, System.EventArgs e)
        {
            UpdateTemperatures();
            UpdateMotorCurrents();
        }

        /// <summary>
        /// Runs the pose config pass rather than the plain one, so a scene change can also switch
        /// pose cells between values and N/A.
        /// </summary>
        private void OnSceneChanged()
        {
            UpdatePoseConfig();
        }

        /// <summary>
        /// A different robot can have a different number of robot, external and platform axes, so
        /// every group's layout is rebuilt.
        /// </summary>
        private void OnRobotListChanged()
        {
            UpdateConfig();
        }

        /// <summary>
        /// Uses the plain pass, which only rewrites error text and colour for axes that exist.
        /// Visibility and N/A cells stay as the last config pass left them.
        /// </summary>
        private void OnErrorsChanged()
        {
            UpdateJointStates();
        }

        /// <summary>
        /// Connecting, disconnecting or switching simulation changes which groups apply and whether
        /// values are grey, so all config passes are rerun.
        /// </summary>
        private void OnConnectionChanged(bool isConnected)
        {
            // Simulation, Connection
            UpdateConfig();
        }

        /// <summary>
        /// Uses the plain pass, which does nothing when there is no robot. The N/A state for that
        /// case comes from the config pass.
        /// </summary>
        private void OnPoseChanged()
        {
            UpdatePose();
        }

        /// <summary>
        /// Called for axis-config changes. It reruns the full config, because the number of
        /// external axes decides which E cells and separators are shown.
        /// </summary>
        private void OnExternalAxisConfigChanged()
        {
            UpdateConfig();
        }
        #endregion

        #region local functions
        
        /// <summary>
        /// Runs every config pass in a fixed order. When the call is off the UI thread, each
        /// wrapper queues its work with BeginInvoke at the same priority, so they still run in this
        /// order. This matters because UpdatePlatformConfig sets the P cell colours after the
        /// state, temperature and current passes have written them, so its choice is the one that
        /// stays.
        /// </summary>
        private void UpdateConfig()
        {
            // need to update all
            UpdatePoseConfig();
            UpdateTemperaturesConfig();
            UpdateMotorCurrentsConfig();
            UpdateJointStatesConfig();
            // Must stay after the temperature, current and state passes. Those passes colour
            // connected P cells with UpdateTextBlock, and this pass then applies its own connected
            // or grey colour over them.
            UpdatePlatformConfig();
            // Runs last, so the E labels, values and separators are shown or hidden after their
            // text has been written.
            SetExtAxesVisibility();
        }

        /// <summary>
        /// Writes a value and its colour together. The normal colour is set as a resource
        /// reference, so it follows theme changes. Red is a fixed brush and stays red until a later
        /// call without red replaces it. Control.ForegroundProperty is the same inherited
        /// foreground property that TextBlock uses, so it applies to these cells.
        /// </summary>
        private void UpdateTextBlock(TextBlock textBlock, string text, bool red = false)
        {
            textBlock.Text = text;
            // red is true for a nonzero error code or a temperature at or above its limit. Every
            // other value gets the theme accent brush.
            if (red)
                textBlock.Foreground = Brushes.Red; //error codes
            else
                textBlock.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
        }

        /// <summary>
        /// The single way a cell is marked unavailable: the text comes from
        /// UnitsProvider.Instance.NA and the foreground from the GrayBrush2 resource.
        /// </summary>
        private void UpdateTextBlockNotAvailable(TextBlock textBlock)
        {
            textBlock.Text = UnitsProvider.Instance.NA;
            textBlock.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
        }

        /// <summary>
        /// Config pass for the Position group. With no robot, all joint, external and Cartesian
        /// cells become N/A. Otherwise, joint and external cells beyond the hardware's axis counts
        /// become N/A and the rest show formatted values. This is the only pose method that resets
        /// colours on the X to C cells.
        /// </summary>
        private void InvokeUpdatePoseConfig()
        {
            TextBlock[] ValueJoints = new TextBlock[] { ValueA1, ValueA2, ValueA3, ValueA4, ValueA5, ValueA6 };
            TextBlock[] ValueExternals = new TextBlock[] { ValueE1, ValueE2, ValueE3 };
            TextBlock[] ValuePoseValues = new TextBlock[] { ValueX, ValueY, ValueZ, ValueA, ValueB, ValueC };
            // The robot is read once into a local, so all cells in this pass come from the same
            // RobotMaster even if the manager swaps robots meanwhile.
            RobotMaster RobotMaster = KinematicsManager.Instance.Robot;

            // update robot info etc.
            if (RobotMaster == null)
            {
                // All three groups are greyed, because without a robot there is no state to read.
                foreach (TextBlock text in ValueJoints)
                {
                    UpdateTextBlockNotAvailable(text);
                }
                foreach (TextBlock text in ValueExternals)
                {
                    UpdateTextBlockNotAvailable(text);
                }
                foreach (TextBlock text in ValuePoseValues)
                {
                    UpdateTextBlockNotAvailable(text);
                }
            }
            else
            {
                var Pose = RobotMaster.RobotState;
                // The counts come from the hardware interface. The six A cells and three E cells
                // are fixed, so the counts only decide how many of them get real values.
                int numRobotAxes = RobotMaster.HardwareInterface.RobotAxes.Count;
                int numExternalAxes = RobotMaster.HardwareInterface.ExternalAxes.Count;

                // For example, with numRobotAxes = 4, A1 to A4 show Pose.axis[0..3] and A5 and A6
                // show N/A. A count above 6 is harmless here, because the loop stops at the array
                // length.
                for (int i = 0; i < ValueJoints.Length; i++)
                {
                    if (i < numRobotAxes)
                    {
                        UpdateTextBlock(ValueJoints[i], string.Format(UnitsProvider.Instance.JointFormat(i), Pose.axis[i]));
                    }
                    else
                    {
                        UpdateTextBlockNotAvailable(ValueJoints[i]);
                    }
                }

                for (int i = 0; i < ValueExternals.Length; i++)
                {
                    if (i < numExternalAxes)
                    {
                        // External axis values start at index 6 of Pose.axis, whatever the robot
                        // axis count. E1 reads axis[6] and format JointFormat(6), E2 reads
                        // axis[7], and so on.
                        UpdateTextBlock(ValueExternals[i], string.Format(UnitsProvider.Instance.JointFormat(6 + i), Pose.axis[6 + i]));
                    }
                    else
                    {
                        UpdateTextBlockNotAvailable(ValueExternals[i]);
                    }
                }

                // X, Y and Z are rows 0 to 2 of the fourth column of the pose matrix, which is the
                // translation part of the transform.
                UpdateTextBlock(ValueX, string.Format(UnitsProvider.Instance.FormatMM, Pose.mat[0, 3]));
                UpdateTextBlock(ValueY, string.Format(UnitsProvider.Instance.FormatMM, Pose.mat[1, 3]));
                UpdateTextBlock(ValueZ, string.Format(UnitsProvider.Instance.FormatMM, Pose.mat[2, 3]));
                // The three orientation angles come straight from the pose's A, B and C properties
                // and use the degree format.
                UpdateTextBlock(ValueA, string.Format(UnitsProvider.Instance.FormatDegree, Pose.A));
                UpdateTextBlock(ValueB, string.Format(UnitsProvider.Instance.FormatDegree, Pose.B));
                UpdateTextBlock(ValueC, string.Format(UnitsProvider.Instance.FormatDegree, Pose.C));
            }  
        }

        /// <summary>
        /// Plain pose pass that runs on every pose change. It rewrites only cells whose axis
        /// exists, leaving N/A cells and visibility untouched, and does nothing at all when there
        /// is no robot.
        /// </summary>
        private void InvokeUpdatePose()
        {
            RobotMaster RobotMaster = KinematicsManager.Instance.Robot;

            // With no robot the cells keep whatever the last config pass wrote, which is N/A.
            if (RobotMaster != null)
            {
                TextBlock[] ValueJoints = new TextBlock[] { ValueA1, ValueA2, ValueA3, ValueA4, ValueA5, ValueA6 };
                TextBlock[] ValueExternals = new TextBlock[] { ValueE1, ValueE2, ValueE3 };
                var Pose = RobotMaster.RobotState;
                int numRobotAxes = RobotMaster.HardwareInterface.RobotAxes.Count;
                int numExternalAxes = RobotMaster.HardwareInterface.ExternalAxes.Count;

                // There is no else branch, so cells beyond the axis count keep the N/A state from
                // InvokeUpdatePoseConfig.
                for (int i = 0; i < ValueJoints.Length; i++)
                {
                    if (i < numRobotAxes)
                    {
                        UpdateTextBlock(ValueJoints[i], string.Format(UnitsProvider.Instance.JointFormat(i), Pose.axis[i]));
                    }
                }

                for (int i = 0; i < ValueExternals.Length; i++)
                {
                    if (i < numExternalAxes)
                    {
                        UpdateTextBlock(ValueExternals[i], string.Format(UnitsProvider.Instance.JointFormat(6 + i), Pose.axis[6 + i]));
                    }
                }

                // Only Text is set here, so the Cartesian cells keep the foreground the last
                // config pass gave them.
                ValueX.Text = string.Format(UnitsProvider.Instance.FormatMM, Pose.mat[0, 3]);
                ValueY.Text = string.Format(UnitsProvider.Instance.FormatMM, Pose.mat[1, 3]);
                ValueZ.Text = string.Format(UnitsProvider.Instance.FormatMM, Pose.mat[2, 3]);
                ValueA.Text = string.Format(UnitsProvider.Instance.FormatDegree, Pose.A);
                ValueB.Text = string.Format(UnitsProvider.Instance.FormatDegree, Pose.B);
                ValueC.Text = string.Format(UnitsProvider.Instance.FormatDegree, Pose.C);
            }
        }

        /// <summary>
        /// Every Update wrapper follows the same pattern. On the UI thread it runs the Invoke
        /// method directly. From any other thread it queues the method with BeginInvoke and returns
        /// at once, so the caller never waits for the screen update.
        /// </summary>
        private void UpdatePlatformConfig()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Action(InvokeUpdatePlatformConfig));
                return;
            }
            InvokeUpdatePlatformConfig();
        }

        /// <summary>
        /// Decides which platform (P) cells and their separators are shown, and colours the P
        /// state, temperature and current cells by connection state. P1 to P3 share one grid per
        /// group and P4 has its own, so the grids and separators are switched at thresholds 1 and
        /// 4. The label and value pairs are switched for P1 to P3.
        /// </summary>
        private void InvokeUpdatePlatformConfig()
        {
            RobotMaster RobotMaster = KinematicsManager.Instance.Robot;
            bool IsConnected;

            if (RobotMaster != null)
            {
                // This reads Robot from the manager again rather than using the local, so
                // IsConnected can come from a newer robot than numPlatformAxes.
                IsConnected = KinematicsManager.Instance.Robot.IsConnected;
                int numPlatformAxes = RobotMaster.HardwareInterface.PlatformAxes.Count;

                // The checks are independent thresholds. For example, with numPlatformAxes = 2, P1
                // and P2 are shown and coloured, P3 is collapsed, and the P4 grid and separators
                // are collapsed.
                if (numPlatformAxes >= 1)
                {
                    // Connected platform cells get the accent brush and disconnected ones the grey
                    // brush. Only the foreground changes here; the text is left as the other
                    // passes wrote it.
                    if (IsConnected)
                    {
                        StateP1.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                        CtrlTempP1.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                        MotorTempP1.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                        CurrentP1.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                    }
                    else
                    {
                        StateP1.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                        CtrlTempP1.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                        MotorTempP1.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                        CurrentP1.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                    }

                    // One chained assignment sets the same visibility on every element in the
                    // chain. The P1 to P3 grids and separators of all four groups are driven by
                    // whether at least one platform axis exists.
                    LabelStateP1.Visibility = StateP1.Visibility = GridPlatform3.Visibility = SeparatorPlatform3.Visibility = 
                        GridPlatformCtrlTemp5.Visibility = SeparatorPlatformCtrlTemp5.Visibility =
                        GridPlatformMotorTemp5.Visibility = SeparatorPlatformMotorTemp5.Visibility =
                        GridPlatform7.Visibility = SeparatorPlatform7.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    LabelStateP1.Visibility = StateP1.Visibility = GridPlatform3.Visibility = SeparatorPlatform3.Visibility =
                        GridPlatformCtrlTemp5.Visibility = SeparatorPlatformCtrlTemp5.Visibility =
                        GridPlatformMotorTemp5.Visibility = SeparatorPlatformMotorTemp5.Visibility =
                        GridPlatform7.Visibility = SeparatorPlatform7.Visibility = System.Windows.Visibility.Collapsed;
                }

                if (numPlatformAxes >= 2)
                {
                    if (IsConnected)
                    {
                        StateP2.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                        CtrlTempP2.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                        MotorTempP2.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                        CurrentP2.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                    }
                    else
                    {
                        StateP2.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                        CtrlTempP2.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                        MotorTempP2.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                        CurrentP2.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                    }

                    // For P2 and P3 only the State label and value are switched. Their temperature
                    // and current cells sit inside grids that the P1 check already shows or hides.
                    LabelStateP2.Visibility = StateP2.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    LabelStateP2.Visibility = StateP2.Visibility = System.Windows.Visibility.Collapsed;
                }

                if (numPlatformAxes >= 3)
                {
                    if (IsConnected)
                    {
                        StateP3.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                        CtrlTempP3.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                        MotorTempP3.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                        CurrentP3.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                    }
                    else
                    {
                        StateP3.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                        CtrlTempP3.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                        MotorTempP3.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                        CurrentP3.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                    }

                    LabelStateP3.Visibility = StateP3.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    LabelStateP3.Visibility = StateP3.Visibility = System.Windows.Visibility.Collapsed;
                }

                // P4 has its own grid in each group, so crossing four axes shows those grids and
                // the separators before them.
                if (numPlatformAxes >= 4)
                {
                    if (IsConnected)
                    {
                        StateP4.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                        CtrlTempP4.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                        MotorTempP4.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                        CurrentP4.SetResourceReference(Control.ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                    }
                    else
                    {
                        StateP4.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                        CtrlTempP4.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                        MotorTempP4.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                        CurrentP4.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                    }

                    // Every P4 grid and separator across the four groups is shown, each preceded
                    // by its separator.
                    GridPlatform4.Visibility = SeparatorPlatform4.Visibility = GridPlatformCtrlTemp6.Visibility = SeparatorPlatformCtrlTemp6.Visibility =
                        GridPlatformMotorTemp6.Visibility = SeparatorPlatformMotorTemp6.Visibility = GridPlatform8.Visibility = SeparatorPlatform8.Visibility = System.Windows.Visibility.Visible;
                }
                else
                {
                    GridPlatform4.Visibility = SeparatorPlatform4.Visibility = GridPlatformCtrlTemp6.Visibility = SeparatorPlatformCtrlTemp6.Visibility =
                        GridPlatformMotorTemp6.Visibility = SeparatorPlatformMotorTemp6.Visibility = GridPlatform8.Visibility = SeparatorPlatform8.Visibility = System.Windows.Visibility.Collapsed;
                }
            } // no Robot
            else
            {
                // Without a robot, every platform cell is greyed and all platform grids and
                // separators are collapsed. The labels and text are left as they were.
                StateP1.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                StateP2.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                StateP3.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                StateP4.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                CtrlTempP1.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                CtrlTempP2.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                CtrlTempP3.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                CtrlTempP4.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                MotorTempP1.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                MotorTempP2.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                MotorTempP3.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                MotorTempP4.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                CurrentP1.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                CurrentP2.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                CurrentP3.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");
                CurrentP4.SetResourceReference(Control.ForegroundProperty, "GrayBrush2");

                // Collapsing the grids hides their cells, so the separate label collapses used in
                // the robot branch are not needed here.
                GridPlatform3.Visibility = SeparatorPlatform3.Visibility = GridPlatform4.Visibility = SeparatorPlatform4.Visibility =
                    GridPlatformCtrlTemp5.Visibility = SeparatorPlatformCtrlTemp5.Visibility = 
                    GridPlatformCtrlTemp6.Visibility = SeparatorPlatformCtrlTemp6.Visibility = 
                    GridPlatformMotorTemp5.Visibility = SeparatorPlatformMotorTemp5.Visibility =
                    GridPlatformMotorTemp6.Visibility = SeparatorPlatformMotorTemp6.Visibility =
                    GridPlatform7.Visibility = SeparatorPlatform7.Visibility =
                    GridPlatform8.Visibility = SeparatorPlatform8.Visibility = System.Windows.Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Config pass for both temperature groups. When disconnected or without a robot, every
        /// cell becomes N/A and both groups are collapsed. Otherwise, cells of existing axes show
        /// readings, missing axes show N/A, and each group stays visible only if at least one axis
        /// gave a reading at or above TemperatureMin.
        /// </summary>
        private void InvokeUpdateTemperaturesConfig()
        {
            TextBlock[] ValueControlJoints = new TextBlock[] { CtrlTempA1, CtrlTempA2, CtrlTempA3, CtrlTempA4, CtrlTempA5, CtrlTempA6 };
            TextBlock[] ValueMotorJoints = new TextBlock[] { MotorTempA1, MotorTempA2, MotorTempA3, MotorTempA4, MotorTempA5, MotorTempA6 };
            TextBlock[] ValueControlExternals = new TextBlock[] { CtrlTempE1, CtrlTempE2, CtrlTempE3 };
            TextBlock[] ValueMotorExternals = new TextBlock[] { MotorTempE1, MotorTempE2, MotorTempE3 };
            TextBlock[] ValueControlPlatforms = new TextBlock[] { CtrlTempP1, CtrlTempP2, CtrlTempP3, CtrlTempP4 };
            TextBlock[] ValueMotorPlatforms = new TextBlock[] { MotorTempP1, MotorTempP2, MotorTempP3, MotorTempP4 };
            RobotMaster RobotMaster = KinematicsManager.Instance.Robot;

            // update robot info etc.
            if (RobotMaster == null || !RobotMaster.IsConnected)
            {
                // All six cell sets are cleared even though the groups are collapsed below, so no
                // old readings remain when a group becomes visible again.
                foreach (TextBlock text in ValueControlJoints)
                {
                    UpdateTextBlockNotAvailable(text);
                }
                foreach (TextBlock text in ValueMotorJoints)
                {
                    UpdateTextBlockNotAvailable(text);
                }
                foreach (TextBlock text in ValueControlExternals)
                {
                    UpdateTextBlockNotAvailable(text);
                }
                foreach (TextBlock text in ValueMotorExternals)
                {
                    UpdateTextBlockNotAvailable(text);
                }
                foreach (TextBlock text in ValueControlPlatforms)
                {
                    UpdateTextBlockNotAvailable(text);
                }
                foreach (TextBlock text in ValueMotorPlatforms)
                {
                    UpdateTextBlockNotAvailable(text);
                }
                // Both groups are hidden whenever there is no connected robot, because there is
                // nothing to read.
                gbControlTemps.Visibility = Visibility.Collapsed;
                gbMotorTemps.Visibility = Visibility.Collapsed;
            }
            else
            {
                // These flags start false and turn true when any UpdateTemperature call shows a
                // real reading. A group with no sensor above the minimum is hidden instead of
                // showing a column of N/A cells.
                bool controlTempVisible = false;
                bool motorTempVisible = false;

                var axes = RobotMaster.HardwareInterface.RobotAxes;
                var eaxes = RobotMaster.HardwareInterface.ExternalAxes;
                var paxes = RobotMaster.HardwareInterface.PlatformAxes;
                for (int i = 0; i < ValueControlJoints.Length; i++)
                {
                    if (i < axes.Count)
                    {
                        // Each axis feeds both groups: TemperatureBoard goes to the control cell
                        // and TemperatureMotor to the motor cell, each with its own limit.
                        if (UpdateTemperature(ValueControlJoints[i], axes[i].TemperatureBoard, TemperatureControlMax, TemperatureMin))
                            controlTempVisible = true;
                        if (UpdateTemperature(ValueMotorJoints[i], axes[i].TemperatureMotor, TemperatureMotorMax, TemperatureMin))
                            motorTempVisible = true;
                    }
                    else
                    {
                        UpdateTextBlockNotAvailable(ValueControlJoints[i]);
                        UpdateTextBlockNotAvailable(ValueMotorJoints[i]);
                    }
                }

                for (int i = 0; i < ValueControlExternals.Length; i++)
                {
                    if (i < eaxes.Count)
                    {
                        if (UpdateTemperature(ValueControlExternals[i], eaxes[i].TemperatureBoard, TemperatureControlMax, TemperatureMin))
                            controlTempVisible = true;
                        if (UpdateTemperature(ValueMotorExternals[i], eaxes[i].TemperatureMotor, TemperatureMotorMax, TemperatureMin))
                            motorTempVisible = true;
                    }
                    else
                    {
                        UpdateTextBlockNotAvailable(ValueControlExternals[i]);
                        UpdateTextBlockNotAvailable(ValueMotorExternals[i]);
                    }
                }

                for (int i = 0; i < ValueControlPlatforms.Length; i++)
                {
                    if (i < paxes.Count)
                    {
                        // Platform axes use the same rules. Up to four are read, and any extra
                        // entries in paxes are ignored because the loop stops at the array length.
                        if (UpdateTemperature(ValueControlPlatforms[i], paxes[i].TemperatureBoard, TemperatureControlMax, TemperatureMin))
                            controlTempVisible = true;
                        if (UpdateTemperature(ValueMotorPlatforms[i], paxes[i].TemperatureMotor, TemperatureMotorMax, TemperatureMin))
                            motorTempVisible = true;
                    }
                    else
                    {
                        UpdateTextBlockNotAvailable(ValueControlPlatforms[i]);
                        UpdateTextBlockNotAvailable(ValueMotorPlatforms[i]);
                    }
                }
                // Visibility is set from the flags after all three loops, so a single reading from
                // any robot, external or platform axis keeps the group shown.
                gbControlTemps.Visibility = controlTempVisible ? Visibility.Visible : Visibility.Collapsed;
                gbMotorTemps.Visibility = motorTempVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }
        /// <summary>
        /// Formats one temperature and reports whether it counted as a reading. For example, with
        /// value = 72.5 and highTemp = 70.0, the cell shows 72.5 through FormatCelsius in red and
        /// returns true. With 45.0 it shows in the accent colour and returns true. With 0.0 it
        /// shows N/A and returns false.
        /// </summary>
        private bool UpdateTemperature(TextBlock textBlock, double value, double highTemp, double minTemp)
        {
            if (value >= minTemp)
            {
                // The upper limit is inclusive: a value of exactly 70.0 is drawn red.
                UpdateTextBlock(textBlock, string.Format(UnitsProvider.Instance.FormatCelsius, value), value >= highTemp);
                return true;
            }
            else
            {
                UpdateTextBlockNotAvailable(textBlock);
                return false;
            }

        }
        /// <summary>
        /// Plain temperature pass run on every timer tick while connected. It updates only cells of
        /// existing axes and recomputes group visibility. Cells of missing axes keep their N/A
        /// state from the config pass, and nothing changes while disconnected.
        /// </summary>
        private void InvokeUpdateTemperatures()
        {
            RobotMaster RobotMaster = KinematicsManager.Instance.Robot;

            // When disconnected, this tick leaves everything alone. The N/A state and collapsed
            // groups come from the config pass triggered by the connection change.
            if (RobotMaster != null && RobotMaster.IsConnected)
            {
                TextBlock[] ValueControlJoints = new TextBlock[] { CtrlTempA1, CtrlTempA2, CtrlTempA3, CtrlTempA4, CtrlTempA5, CtrlTempA6 };
                TextBlock[] ValueMotorJoints = new TextBlock[] { MotorTempA1, MotorTempA2, MotorTempA3, MotorTempA4, MotorTempA5, MotorTempA6 };
                TextBlock[] ValueControlExternals = new TextBlock[] { CtrlTempE1, CtrlTempE2, CtrlTempE3 };
                TextBlock[] ValueMotorExternals = new TextBlock[] { MotorTempE1, MotorTempE2, MotorTempE3 };
                TextBlock[] ValueControlPlatforms = new TextBlock[] { CtrlTempP1, CtrlTempP2, CtrlTempP3, CtrlTempP4 };
                TextBlock[] ValueMotorPlatforms = new TextBlock[] { MotorTempP1, MotorTempP2, MotorTempP3, MotorTempP4 };
                bool controlTempVisible = false; 
                bool motorTempVisible = false;

                var axes = RobotMaster.HardwareInterface.RobotAxes;
                var eaxes = RobotMaster.HardwareInterface.ExternalAxes;
                var paxes = RobotMaster.HardwareInterface.PlatformAxes;
                // As in the config pass, each robot axis updates its control cell and its motor
                // cell. The flags record whether any reading reached the minimum.
                for (int i = 0; i < ValueControlJoints.Length; i++)
                {
                    if (i < axes.Count)
                    {
                        if (UpdateTemperature(ValueControlJoints[i], axes[i].TemperatureBoard, TemperatureControlMax, TemperatureMin))
                            controlTempVisible = true;
                        if (UpdateTemperature(ValueMotorJoints[i], axes[i].TemperatureMotor, TemperatureMotorMax, TemperatureMin))
                            motorTempVisible = true;
                    }
                }

                for (int i = 0; i < ValueControlExternals.Length; i++)
                {
                    if (i < eaxes.Count)
                    {
                        if (UpdateTemperature(ValueControlExternals[i], eaxes[i].TemperatureBoard, TemperatureControlMax, TemperatureMin))
                            controlTempVisible = true;
                        if (UpdateTemperature(ValueMotorExternals[i], eaxes[i].TemperatureMotor, TemperatureMotorMax, TemperatureMin))
                            motorTempVisible = true;
                    }
                }

                for (int i = 0; i < ValueControlPlatforms.Length; i++)
                {
                    if (i < paxes.Count)
                    {
                        if (UpdateTemperature(ValueControlPlatforms[i], paxes[i].TemperatureBoard, TemperatureControlMax, TemperatureMin))
                            controlTempVisible = true;
                        if (UpdateTemperature(ValueMotorPlatforms[i], paxes[i].TemperatureMotor, TemperatureMotorMax, TemperatureMin))
                            motorTempVisible = true;
                    }
                }
                // Recomputed every tick, so a group appears as soon as a sensor starts reporting
                // at least TemperatureMin and disappears when every reading drops below it.
                gbControlTemps.Visibility = controlTempVisible ? Visibility.Visible : Visibility.Collapsed;
                gbMotorTemps.Visibility = motorTempVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Config pass for the Motor Current group. When disconnected or without a robot, every
        /// cell becomes N/A and the group is collapsed. Otherwise, cells of existing axes get
        /// formatted Current values, the rest get N/A, and the group is hidden in simulation.
        /// </summary>
        private void InvokeUpdateMotorCurrentsConfig()
        {
            TextBlock[] ValueJoints = new TextBlock[] { CurrentA1, CurrentA2, CurrentA3, CurrentA4, CurrentA5, CurrentA6 };
            TextBlock[] ValueExternals = new TextBlock[] { CurrentE1, CurrentE2, CurrentE3 };
            TextBlock[] ValuePlatforms = new TextBlock[] { CurrentP1, CurrentP2, CurrentP3, CurrentP4 };
            RobotMaster RobotMaster = KinematicsManager.Instance.Robot;

            // update robot info etc.
            if (RobotMaster == null || !RobotMaster.IsConnected)
            {
                foreach (TextBlock text in ValueJoints)
                {
                    UpdateTextBlockNotAvailable(text);
                }
                foreach (TextBlock text in ValueExternals)
                {
                    UpdateTextBlockNotAvailable(text);
                }
                foreach (TextBlock text in ValuePlatforms)
                {
                    UpdateTextBlockNotAvailable(text);
                }

                MotorCurrents.Visibility = Visibility.Collapsed;
            }
            else
            {
                 // One format string from UnitsProvider is shared by all three axis kinds.
                 string format = UnitsProvider.Instance.FormatMilliAmps;
                 // In simulation the group is collapsed even though its cells are still filled.
                 // The tick pass never changes this visibility, so it stays as set here until the
                 // next config pass.
                 MotorCurrents.Visibility=  ConnectionSingleton.Instance.IsSimulation ? Visibility.Collapsed : Visibility.Visible;
                var axes = RobotMaster.HardwareInterface.RobotAxes;
                var eaxes = RobotMaster.HardwareInterface.ExternalAxes;
                var paxes = RobotMaster.HardwareInterface.PlatformAxes;
                 for (int i = 0; i < ValueJoints.Length; i++)
                {
                    if (i < axes.Count)
                    {
                        // Current values are never coloured red, so they always get the accent
                        // colour.
                        UpdateTextBlock(ValueJoints[i], string.Format(format, axes[i].Current));
                    }
                    else
                    {
                        UpdateTextBlockNotAvailable(ValueJoints[i]);
                    }
                }

                for (int i = 0; i < ValueExternals.Length; i++)
                {
                    if (i < eaxes.Count)
                    {
                        UpdateTextBlock(ValueExternals[i], string.Format(format, eaxes[i].Current));
                    }
                    else
                    {
                        UpdateTextBlockNotAvailable(ValueExternals[i]);
                    }
                }

                for (int i = 0; i < ValuePlatforms.Length; i++)
                {
                    if (i < paxes.Count)
                    {
                        UpdateTextBlock(ValuePlatforms[i], string.Format(format, paxes[i].Current));
                    }
                    else
                    {
                        UpdateTextBlockNotAvailable(ValuePlatforms[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Plain current pass run on every timer tick while connected. Unlike the other plain
        /// passes, it also writes N/A for missing axes, so it matches the config pass apart from
        /// group visibility.
        /// </summary>
        private void InvokeUpdateMotorCurrents()
        {
            RobotMaster RobotMaster = KinematicsManager.Instance.Robot;

            if (RobotMaster != null && RobotMaster.IsConnected)
            {
                TextBlock[] ValueControlJoints = new TextBlock[] { CurrentA1, CurrentA2, CurrentA3, CurrentA4, CurrentA5, CurrentA6 };
                TextBlock[] ValueControlExternals = new TextBlock[] { CurrentE1, CurrentE2, CurrentE3 };
                TextBlock[] ValueControlPlatforms = new TextBlock[] { CurrentP1, CurrentP2, CurrentP3, CurrentP4 };

                string format = UnitsProvider.Instance.FormatMilliAmps;
                var axes = RobotMaster.HardwareInterface.RobotAxes;
                var eaxes = RobotMaster.HardwareInterface.ExternalAxes;
                var paxes = RobotMaster.HardwareInterface.PlatformAxes;
                for (int i = 0; i < ValueControlJoints.Length; i++)

                {
                    // When an axis disappears between ticks, its cell turns to N/A here without
                    // waiting for a config pass.
                    if (i < axes.Count)
                    {
                        UpdateTextBlock(ValueControlJoints[i], string.Format(format, axes[i].Current));
                    }
                    else
                    {
                        UpdateTextBlockNotAvailable(ValueControlJoints[i]);
                    }
                }

                for (int i = 0; i < ValueControlExternals.Length; i++)
                {
                    if (i < eaxes.Count)
                    {
                        UpdateTextBlock(ValueControlExternals[i], string.Format(format, eaxes[i].Current));
                    }
                    else
                    {
                        UpdateTextBlockNotAvailable(ValueControlExternals[i]);
                    }
                }

                for (int i = 0; i < ValueControlPlatforms.Length; i++)
                {
                    if (i < paxes.Count)
                    {
                        UpdateTextBlock(ValueControlPlatforms[i], string.Format(format, paxes[i].Current));
                    }
                    else
                    {
                        UpdateTextBlockNotAvailable(ValueControlPlatforms[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Config pass for the State group. With no robot or when disconnected, all cells become
        /// N/A. When connected, each existing axis
        /// shows its short error text, in red when its error code is nonzero.
        /// </summary>
        private void InvokeUpdateJointStatesConfig()
        {
            TextBlock[] ValueJoints = new TextBlock[] { StateA1, StateA2, StateA3, StateA4, StateA5, StateA6 };
            TextBlock[] ValueExternals = new TextBlock[] { StateE1, StateE2, StateE3 };
            TextBlock[] ValuePlatforms = new TextBlock[] { StateP1, StateP2, StateP3, StateP4 };
            RobotMaster RobotMaster = KinematicsManager.Instance.Robot;

            // update robot info etc.
            if (RobotMaster == null || !RobotMaster.IsConnected)
            {
                // With no robot or when disconnected, the error codes cannot be read, so every
                // state cell, including those of missing axes, shows N/A in grey.
                foreach (TextBlock text in ValueJoints)
                {
                    UpdateTextBlockNotAvailable(text);
                }
                foreach (TextBlock text in ValueExternals)
                {
                    UpdateTextBlockNotAvailable(text);
                }
                foreach (TextBlock text in ValuePlatforms)
                {
                    UpdateTextBlockNotAvailable(text);
                }
            }
            else
            {
                var axes = RobotMaster.HardwareInterface.RobotAxes;
                var eaxes = RobotMaster.HardwareInterface.ExternalAxes;
                var paxes = RobotMaster.HardwareInterface.PlatformAxes;
                for (int i = 0; i < ValueJoints.Length; i++)
                {
                    if (i < axes.Count)
                    {
                        // ErrorCode 0 is the only value drawn in the accent colour. For example,
                        // an axis with ErrorCode 3 shows its ErrorCodeStringShort in red.
                        UpdateTextBlock(ValueJoints[i], axes[i].ErrorCodeStringShort, axes[i].ErrorCode != 0);
                    }
                    else
                    {
                        UpdateTextBlockNotAvailable(ValueJoints[i]);
                    }
                }
                for (int i = 0; i < ValueExternals.Length; i++)
                {
                    if (i < eaxes.Count)
                    {
                        UpdateTextBlock(ValueExternals[i], eaxes[i].ErrorCodeStringShort, eaxes[i].ErrorCode != 0);
                    }
                    else
                    {
                        UpdateTextBlockNotAvailable(ValueExternals[i]);
                    }
                }

                for (int i = 0; i < ValuePlatforms.Length; i++)
                {
                    if (i < paxes.Count)
                    {
                        UpdateTextBlock(ValuePlatforms[i], paxes[i].ErrorCodeStringShort, paxes[i].ErrorCode != 0);
                    }
                    else
                    {
                        UpdateTextBlockNotAvailable(ValuePlatforms[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Plain state pass run on each error event. It rewrites text and colour only for existing
        /// axes of a connected robot. It writes no N/A and changes no visibility.
        /// </summary>
        private void InvokeUpdateJointStates()
        {
            RobotMaster RobotMaster = KinematicsManager.Instance.Robot;

            // This one condition covers both a null robot and a disconnected robot.
            if (RobotMaster?.IsConnected == true)
            {
                TextBlock[] ValueJoints = new TextBlock[] { StateA1, StateA2, StateA3, StateA4, StateA5, StateA6 };
                TextBlock[] ValueExternals = new TextBlock[] { StateE1, StateE2, StateE3 };
                TextBlock[] ValuePlatforms = new TextBlock[] { StateP1, StateP2, StateP3, StateP4 };

                var axes = RobotMaster.HardwareInterface.RobotAxes;
                var eaxes = RobotMaster.HardwareInterface.ExternalAxes;
                var paxes = RobotMaster.HardwareInterface.PlatformAxes;
                for (int i = 0; i < ValueJoints.Length; i++)
                {
                    if (i < axes.Count)
                    {
                        // The red rule is the same as in the config pass, so an error that clears
                        // turns its cell back to the accent colour on the next event.
                        UpdateTextBlock(ValueJoints[i], axes[i].ErrorCodeStringShort, axes[i].ErrorCode != 0);
                    }
                }
                for (int i = 0; i < ValueExternals.Length; i++)
                {
                    if (i < eaxes.Count)
                    {
                        UpdateTextBlock(ValueExternals[i], eaxes[i].ErrorCodeStringShort, eaxes[i].ErrorCode != 0);
                    }
                }

                for (int i = 0; i < ValuePlatforms.Length; i++)
                {
                    if (i < paxes.Count)
                    {
                        UpdateTextBlock(ValuePlatforms[i], paxes[i].ErrorCodeStringShort, paxes[i].ErrorCode != 0);
                    }
                }
            }
        }

        /// <summary>
        /// Shows E1 to E3 label and value pairs in all five groups according to the number of
        /// external axes. The separator before each external block appears only when at least one
        /// exists. The external grids themselves are always set visible, so their collapsed
        /// children are what make the blocks disappear.
        /// </summary>
        private void InvokeSetExtAxesVisibility()
        {
            RobotMaster RobotMaster = KinematicsManager.Instance.Robot;
            // This count comes from RobotMaster.CYVIREL.ExternalAxes, while the value passes use
            // HardwareInterface.ExternalAxes. With no robot it is 0.
            int numExternalAxes = RobotMaster?.CYVIREL.ExternalAxes.Count ?? 0;
            // For example, with 2 external axes, the separators and E1 and E2 are visible and E3
            // is collapsed. With 0, all of them are collapsed and each empty external grid takes
            // no space.
            Visibility separatorsVis = numExternalAxes > 0 ? Visibility.Visible : Visibility.Collapsed;

            Visibility visibilityE1 = numExternalAxes >= 1 ? Visibility.Visible : Visibility.Collapsed;
            Visibility visibilityE2 = numExternalAxes >= 2 ? Visibility.Visible : Visibility.Collapsed;
            Visibility visibilityE3 = numExternalAxes >= 3 ? Visibility.Visible : Visibility.Collapsed;

            // Each line sets the value cell and its label in one chained assignment, so a label is
            // never shown without its value.
            ValueE1.Visibility = LabelValueE1.Visibility = visibilityE1;
            ValueE2.Visibility = LabelValueE2.Visibility = visibilityE2;
            ValueE3.Visibility = LabelValueE3.Visibility = visibilityE3;
            StateE1.Visibility = LabelStateE1.Visibility = visibilityE1;
            StateE2.Visibility = LabelStateE2.Visibility = visibilityE2;
            StateE3.Visibility = LabelStateE3.Visibility = visibilityE3;
            CtrlTempE1.Visibility = LabelCtrlTempE1.Visibility = visibilityE1;
            CtrlTempE2.Visibility = LabelCtrlTempE2.Visibility = visibilityE2;
            CtrlTempE3.Visibility = LabelCtrlTempE3.Visibility = visibilityE3;
            MotorTempE1.Visibility = LabelMotorTempE1.Visibility = visibilityE1;
            MotorTempE2.Visibility = LabelMotorTempE2.Visibility = visibilityE2;
            MotorTempE3.Visibility = LabelMotorTempE3.Visibility = visibilityE3;
            CurrentE1.Visibility = LabelCurrentE1.Visibility = visibilityE1;
            CurrentE2.Visibility = LabelCurrentE2.Visibility = visibilityE2;
            CurrentE3.Visibility = LabelCurrentE3.Visibility = visibilityE3;

            SeparatorExternal1.Visibility = separatorsVis;
            SeparatorExternal2.Visibility = separatorsVis;
            SeparatorExternal4.Visibility = separatorsVis;
            SeparatorExternalCtrlTemp3.Visibility = separatorsVis;
            SeparatorExternalMotorTemp3.Visibility = separatorsVis;
            // Set to Visible every time rather than based on the count, so the grids never stay
            // collapsed from an earlier state.
            GridExternal1.Visibility = GridExternal2.Visibility = GridExternalCtrlTemp3.Visibility = GridExternalMotorTemp3.Visibility = GridExternal4.Visibility = Visibility.Visible;

        }

        /// <summary>
        /// A dispatcher wrapper for the external-axis visibility pass, with the same pattern as the
        /// other wrappers.
        /// </summary>
        private void SetExtAxesVisibility()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Action(InvokeSetExtAxesVisibility));
                return;
            }
            InvokeSetExtAxesVisibility();
        }

        /// <summary>
        /// Reached from PoseChanged. Off the UI thread, the pose pass is queued rather than run, so
        /// several quick pose events each queue their own update.
        /// </summary>
        private void UpdatePose()
        {
            if (!Dispatcher.CheckAccess())
            {
                // BeginInvoke returns without waiting, so the handler does not block the thread
                // that raised the pose event.
                Dispatcher.BeginInvoke(new System.Action(InvokeUpdatePose));
                return;
            }
            InvokeUpdatePose();
        }

        /// <summary>
        /// Dispatcher wrapper for the pose config pass, used by UpdateConfig and by OnSceneChanged.
        /// </summary>
        private void UpdatePoseConfig()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Action(InvokeUpdatePoseConfig));
                return;
            }
            InvokeUpdatePoseConfig();
        }

        /// <summary>
        /// Reached from every timer tick. If the UI thread falls behind, ticks keep queueing
        /// temperature updates that then run one after another.
        /// </summary>
        private void UpdateTemperatures()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Action(InvokeUpdateTemperatures));
                return;
            }
            InvokeUpdateTemperatures();
        }

        /// <summary>
        /// Dispatcher wrapper for the temperature config pass, which alone clears the temperature
        /// cells and collapses both groups when the robot is missing or offline.
        /// </summary>
        private void UpdateTemperaturesConfig()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Action(InvokeUpdateTemperaturesConfig));
                return;
            }
            InvokeUpdateTemperaturesConfig();
        }

        /// <summary>
        /// Reached from every timer tick after UpdateTemperatures, so a tick's current update is
        /// queued after its temperature update.
        /// </summary>
        private void UpdateMotorCurrents()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Action(InvokeUpdateMotorCurrents));
                return;
            }
            InvokeUpdateMotorCurrents();
        }

        /// <summary>
        /// Dispatcher wrapper for the current config pass, which alone sets the Motor Current
        /// group's visibility, including the simulation check.
        /// </summary>
        private void UpdateMotorCurrentsConfig()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Action(InvokeUpdateMotorCurrentsConfig));
                return;
            }
            InvokeUpdateMotorCurrentsConfig();
        }

        /// <summary>
        /// Reached from JointErrorsChanged. It queues or runs the plain state pass, which writes
        /// only existing axes of a connected robot.
        /// </summary>
        private void UpdateJointStates()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Action(InvokeUpdateJointStates));
                return;
            }
            InvokeUpdateJointStates();
        }

        /// <summary>
        /// Dispatcher wrapper for the state config pass. It queues the pass off the UI thread and
        /// runs it directly on it.
        /// </summary>
        private void UpdateJointStatesConfig()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Action(InvokeUpdateJointStatesConfig));
                return;
            }
            InvokeUpdateJointStatesConfig();

        }
        #endregion
    }
}
