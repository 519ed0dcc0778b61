/*
 * Shows whether the robot's axes are referenced by polling the robot once a second and on every
 * connection change. Each refresh runs on a background task: InvokeUpdate works out the severity,
 * the enabled state and the visibility of seven status lines off the UI thread, because the
 * referencing query can block for seconds. It then applies all of them in a single blocking
 * Dispatcher.Invoke. The timer is one-shot and is re-armed only inside that Invoke, so the next
 * tick is scheduled one second after the last update was applied, and polling stops while the tile
 * is hidden. The connection subscription and the timer exist only from Loaded to Unloaded. A
 * completed click opens the Referencing backstage view.
 */
using System;
using System.Reflection;
using System.Timers;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using log4net;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Kinematic;

namespace RobotControl.PkgUserInterface.RobotStatusBar.Tiles
{
    /// <summary>
    /// Interaction logic for ReferencingTile.xaml
    /// </summary>
    public partial class ReferencingTile
    {
        /// <summary>
        /// Bar levels from none to error; SetColorBar maps each level to a themed brush, and Hidden
        /// hides the bar.
        /// </summary>
        private enum Severity
        {
            Hidden,
            Info,
            Success,
            Warning,
            Error
        }

        private static readonly  ILog                log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// One-shot timer that is null outside the Loaded–Unloaded span; every use checks it,
        /// including the UI-thread callback at the end of InvokeUpdate.
        /// </summary>
        private                  Timer               m_timer = null;
        /// <summary>
        /// True only when the last mouse press began over the tile; it is cleared on every release.
        /// </summary>
        private                  bool                m_ClickStarted;

        public ReferencingTile()
        {
            this.InitializeComponent();

            this.Unloaded += this.OnUnloaded;
            this.Loaded   += this.OnLoaded;
            this.IsVisibleChanged += this.OnIsVisibleChanged;

            // A tile that is already loaded here would never see its Loaded event, so OnLoaded is
            // run directly to subscribe and start polling. Its null arguments are never read.
            if (this.IsLoaded)
            {
                this.OnLoaded(null,null);
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Paired with the removal in OnUnloaded, so each load cycle adds the handler once and
            // each unload removes it. Update runs at once, so the state appears without waiting
            // for the first tick.
            KinematicsManager.Instance.ConnectionChanged += this.OnConnectionChanged;
            this.Update();

            if (this.m_timer == null)
            {
                // Started even if the tile is hidden; the re-arm step in InvokeUpdate then leaves
                // it off while IsVisible is false.
                this.m_timer            = new Timer();
                this.m_timer.AutoReset  = false;
                // The cycle is this one-second wait plus however long the query takes, up to its
                // two-second timeout, because the timer restarts only after an update has been
                // applied.
                this.m_timer.Interval   = 1000d;
                this.m_timer.Elapsed   += this.OnTimerElapsed;
                this.m_timer.Enabled    = true;
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Removing the handler and disposing the timer means a tile outside the tree neither
            // polls nor receives connection events from the singleton.
            KinematicsManager.Instance.ConnectionChanged -= this.OnConnectionChanged;
            if (this.m_timer != null)
            {
                this.m_timer.Enabled = false;
                this.m_timer.Dispose();
                this.m_timer = null;
            }
        }

        private void OnConnectionChanged(bool isConnected)
        {
            // The flag is not needed, because InvokeUpdate reads the connection from the robot
            // itself.
            this.Update();
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Setting Enabled restarts the one-shot wait when the tile is shown and stops it when
            // hidden. An update that is already in flight still applies its result.
            if (this.m_timer != null)
            {
                this.m_timer.Enabled = this.IsVisible;
            }
        }
        
        /// <summary>
        /// Runs on a thread-pool thread and only queues the work; the timer stays off until
        /// InvokeUpdate re-arms it.
        /// </summary>
        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            this.Update();
        }

        private void Update()
        {
            // Loads, connection changes and timer ticks all start a new task here, so the caller
            // returns at once while the blocking query runs elsewhere.
            System.Threading.Tasks.Task.Factory.StartNew(this.InvokeUpdate);
        }

        /// <summary>
        /// Touches no UI element until the final Invoke. It first computes every value into locals
        /// and then applies them together, so the tile never shows a half-updated mix of lines.
        /// </summary>
        private void InvokeUpdate()
        {
            // These defaults stand only when a state is returned whose AllAxes matches none of
            // NotReferenced, Referencing or Referenced. In that case the tile is disabled, shows
            // no status line and gets the info bar.
            Severity         severity            = Severity.Info;
            bool             isEnabled           = false;
            Visibility       visStatusNotConnected       = Visibility.Collapsed;
            Visibility       visStatusNotAvailable       = Visibility.Collapsed;
            Visibility       visStatusNotMandatory       = Visibility.Collapsed;
            Visibility       visStatusNotReferenced      = Visibility.Collapsed;
            Visibility       visStatusReferencing        = Visibility.Collapsed;
            Visibility       visStatusIsReferenced       = Visibility.Collapsed;
            Visibility       visStatusReferencingProgramRunning = Visibility.Collapsed;
            RobotMaster      robot = KinematicsManager.Instance.Robot;

            // Branch order sets the precedence. A missing robot, a missing CYVIREL or a disconnected
            // CYVIREL shows "Not connected"; a simulation shows "Not available", and both of these
            // disable the tile. A connected real robot that does not require referencing shows
            // "Not required", stays clickable and hides the bar.
            if (robot?.CYVIREL?.IsConnected != true)
            {
                isEnabled = false;
                severity  = Severity.Hidden;
                visStatusNotConnected       = Visibility.Visible;
                visStatusNotAvailable       = Visibility.Collapsed;
                visStatusNotMandatory       = Visibility.Collapsed;
                visStatusNotReferenced      = Visibility.Collapsed;
                visStatusReferencing        = Visibility.Collapsed;
                visStatusIsReferenced       = Visibility.Collapsed;
                visStatusReferencingProgramRunning = Visibility.Collapsed;
            }
            else if (robot.IsSimulation)
            {
                isEnabled = false;
                severity  = Severity.Hidden;
                visStatusNotConnected       = Visibility.Collapsed;
                visStatusNotAvailable       = Visibility.Visible;
                visStatusNotMandatory       = Visibility.Collapsed;
                visStatusNotReferenced      = Visibility.Collapsed;
                visStatusReferencing        = Visibility.Collapsed;
                visStatusIsReferenced       = Visibility.Collapsed;
                visStatusReferencingProgramRunning = Visibility.Collapsed;
            }
            else if (!robot.CYVIREL.ReferencingIsMandatory)
            {
                isEnabled = true;
                severity = Severity.Hidden;
                visStatusNotConnected       = Visibility.Collapsed;
                visStatusNotAvailable       = Visibility.Collapsed;
                visStatusNotMandatory       = Visibility.Visible;
                visStatusNotReferenced      = Visibility.Collapsed;
                visStatusReferencing        = Visibility.Collapsed;
                visStatusIsReferenced       = Visibility.Collapsed;
                visStatusReferencingProgramRunning = Visibility.Collapsed;
            }
            else
            {
                try
                {
                    // Queries with a two-second timeout and blocks this task thread on the result.
                    // Wait rethrows failures wrapped in an AggregateException, so any failure here
                    // lands in the catch below.
                    var referencingInfo = robot.CYVIREL.GetReferencingInfoAsync(TimeSpan.FromSeconds(2d));
                    referencingInfo.Wait();
                    LorviRel.ReferencingState state = referencingInfo.Result;

                    // When no state comes back, the tile shows "Not available" but stays enabled,
                    // so the Referencing view can still be opened.
                    if (state == null)
                    {
                        isEnabled = true;
                        severity = Severity.Hidden;
                        visStatusNotConnected       = Visibility.Collapsed;
                        visStatusNotAvailable       = Visibility.Visible;
                        visStatusNotMandatory       = Visibility.Collapsed;
                        visStatusNotReferenced      = Visibility.Collapsed;
                        visStatusReferencing        = Visibility.Collapsed;
                        visStatusIsReferenced       = Visibility.Collapsed;
                        visStatusReferencingProgramRunning = Visibility.Collapsed;
                    }
                    else if (state.IsReferencingProgramRunning)
                    {
                        isEnabled = true;
                        severity = Severity.Info;
                        visStatusNotConnected       = Visibility.Collapsed;
                        visStatusNotAvailable       = Visibility.Collapsed;
                        visStatusNotMandatory       = Visibility.Collapsed;
                        visStatusNotReferenced      = Visibility.Collapsed;
                        visStatusReferencing        = Visibility.Collapsed;
                        visStatusIsReferenced       = Visibility.Collapsed;
                        visStatusReferencingProgramRunning = Visibility.Visible;
                    }
                    else if (state.AllAxes == LorviRel.ReferencingState.State.NotReferenced)
                    {
                        isEnabled = true;
                        severity = Severity.Warning;
                        visStatusNotConnected       = Visibility.Collapsed;
                        visStatusNotAvailable       = Visibility.Collapsed;
                        visStatusNotMandatory       = Visibility.Collapsed;
                        visStatusNotReferenced      = Visibility.Visible;
                        visStatusReferencing        = Visibility.Collapsed;
                        visStatusIsReferenced       = Visibility.Collapsed;
                        visStatusReferencingProgramRunning = Visibility.Collapsed;
                    }
                    else if (state.AllAxes == LorviRel.ReferencingState.State.Referencing)
                    {
                        isEnabled = true;
                        severity  = Severity.Info;
                        visStatusNotConnected       = Visibility.Collapsed;
                        visStatusNotAvailable       = Visibility.Collapsed;
                        visStatusNotMandatory       = Visibility.Collapsed;
                        visStatusNotReferenced      = Visibility.Collapsed;
                        visStatusReferencing        = Visibility.Visible;
                        visStatusIsReferenced       = Visibility.Collapsed;
                        visStatusReferencingProgramRunning = Visibility.Collapsed;
                    }
                    else if (state.AllAxes == LorviRel.ReferencingState.State.Referenced)
                    {
                        isEnabled = true;
                        severity  = Severity.Success;
                        visStatusNotConnected       = Visibility.Collapsed;
                        visStatusNotAvailable       = Visibility.Collapsed;
                        visStatusNotMandatory       = Visibility.Collapsed;
                        visStatusNotReferenced      = Visibility.Collapsed;
                        visStatusReferencing        = Visibility.Collapsed;
                        visStatusIsReferenced       = Visibility.Visible;
                        visStatusReferencingProgramRunning = Visibility.Collapsed;
                    }
                }
                catch (Exception ex)
                {
                    // A failed query is logged as a warning and shown like a missing state: "Not
                    // available", enabled, with no bar. A query that keeps failing logs once per
                    // polling cycle.
                    log.WarnFormat("Referencing Tile: Could not receive referencing info: {0}", ex.Message);

                    isEnabled = true;
                    severity = Severity.Hidden;
                    visStatusNotConnected       = Visibility.Collapsed;
                    visStatusNotAvailable       = Visibility.Visible;
                    visStatusNotMandatory       = Visibility.Collapsed;
                    visStatusNotReferenced      = Visibility.Collapsed;
                    visStatusReferencing        = Visibility.Collapsed;
                    visStatusIsReferenced       = Visibility.Collapsed;
                    visStatusReferencingProgramRunning = Visibility.Collapsed;
                }
            }

            // All element changes must happen on the UI thread, and Invoke blocks this task until
            // they are applied. The timer is re-armed here because IsVisible, like other element
            // properties, belongs to the UI thread; because the timer is one-shot, this step is
            // what schedules the next poll.
            this.Dispatcher.Invoke(() =>
            {
                this.IsEnabled = isEnabled;
                this.SetColorBar(severity);
                this.StatusNotConnected.Visibility            = visStatusNotConnected;
                this.StatusNotAvailable.Visibility            = visStatusNotAvailable;
                this.StatusNotMandatory.Visibility            = visStatusNotMandatory;
                this.StatusNotReferenced.Visibility           = visStatusNotReferenced;
                this.StatusReferencing.Visibility             = visStatusReferencing;
                this.StatusIsReferenced.Visibility            = visStatusIsReferenced;
                this.StatusReferencingProgramRunning.Visibility = visStatusReferencingProgramRunning;

                // m_timer is null if Unloaded ran while the query was in flight, and then nothing
                // is re-armed.
                if (this.m_timer != null)
                {
                    this.m_timer.Enabled = this.IsVisible;
                }
                return;
            });
        }

        /// <summary>
        /// FindResource throws when a key cannot be resolved, so all four brush keys must be
        /// reachable from this control or the application resources.
        /// </summary>
        private void SetColorBar(Severity severity)
        {
            switch (severity)
            {
                case Severity.Info:
                    this.ColorBar.Background = (Brush) this.FindResource("IRC.Brushes.SignalInfo");
                    this.ColorBar.Visibility = Visibility.Visible;
                    break;
                case Severity.Success:
                    this.ColorBar.Background = (Brush) this.FindResource("IRC.Brushes.SignalSuccess");
                    this.ColorBar.Visibility = Visibility.Visible;
                    break;
                case Severity.Warning:
                    this.ColorBar.Background = (Brush) this.FindResource("IRC.Brushes.SignalWarning");
                    this.ColorBar.Visibility = Visibility.Visible;
                    break;
                case Severity.Error:
                    this.ColorBar.Background = (Brush) this.FindResource("IRC.Brushes.SignalDanger");
                    this.ColorBar.Visibility = Visibility.Visible;
                    break;
                default:
                    this.ColorBar.Visibility = Visibility.Hidden;
                    break;
            }
        }

        /// <summary>
        /// Switches the main window to its Referencing backstage view.
        /// </summary>
        private void OnClick()
        {
            MainWindow.Instance.MainCtrl.ShowBackstage(PkgUserInterface.MainView.Backstage.View.Referencing);
        }

        /// <summary>
        /// Records whether the press started over the tile so that MouseUp can require a matching
        /// press.
        /// </summary>
        private void UserControl_MouseDown(object sender, MouseButtonEventArgs e)
        {
            this.m_ClickStarted = this.IsMouseOver;
        }

        /// <summary>
        /// Opens the view only when the matching press also started over the tile. The flag is
        /// reset after every release so that one press cannot count twice.
        /// </summary>
        private void UserControl_MouseUp(object sender, MouseButtonEventArgs e)
        {
            if (this.m_ClickStarted && this.IsMouseOver)
            {
                this.OnClick();
            }
            this.m_ClickStarted = false;
        }
    }
}
