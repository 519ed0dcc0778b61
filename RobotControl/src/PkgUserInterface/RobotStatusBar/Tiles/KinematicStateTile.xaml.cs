/*
 * Keeps a status tile in step with the robot's kinematic state. Connection and error-state events,
 * subscribed on singletons in the constructor, redraw the status text and color bar. A one-shot
 * 500 ms timer, running only while the tile is visible, polls the Cartesian speed and operation
 * mode. Every path that touches UI elements first checks Dispatcher access and otherwise marshals
 * onto the UI thread with a blocking Invoke. The timer is created on Loaded and disposed on
 * Unloaded, so polling happens only while the tile is in a loaded tree. A press and release both
 * over the tile hands a link loaded from the application's strings to Process.Start.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using log4net;
using RobotControl.DataTypes;
using System.Timers;
using RobotControl.Hardware;
using RobotControl.Kinematic;

namespace RobotControl.PkgUserInterface.RobotStatusBar.Tiles
{
    /// <summary>
    /// Interaction logic for KinematicStateTile.xaml
    /// </summary>
    public partial class KinematicStateTile
    {
        /// <summary>
        /// Bar levels from none to error; SetColorBar maps each level to a themed brush, and Hidden
        /// falls through to its default branch, which hides the bar.
        /// </summary>
        private enum Severity
        {
            Hidden,
            Info,
            Success,
            Warning,
            Error
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Format string taken from the CartSpeed TextBlock as authored in XAML, where the leading
        /// {} escape leaves "{0:F1} mm/s".
        /// </summary>
        private readonly string                    m_cartSpeedFormat;
        /// <summary>
        /// One-shot timer that is null whenever the tile is unloaded, which is why every handler
        /// checks it before use.
        /// </summary>
        private          System.Timers.Timer       m_timer;
        /// <summary>
        /// True only when the last mouse press began over the tile; it is cleared on every release.
        /// </summary>
        private          bool                      m_ClickStarted;

        public KinematicStateTile()
        {
            this.InitializeComponent();

            // Read right after InitializeComponent and before the Update call below, because
            // Update replaces CartSpeed.Text with a formatted value and the format would be lost.
            this.m_cartSpeedFormat = this.CartSpeed.Text;

            this.Unloaded         += this.OnUnloaded;
            this.Loaded           += this.OnLoaded;
            this.IsVisibleChanged += this.OnIsVisibleChanged;

            KinematicsManager.Instance.ConnectionChanged += this.OnConnectionChanged;
            Blackboard.Instance.KinErrorHandler.KinematicStatusChanged += this.OnKinematicStateChanged;
            // Draws an initial state without waiting for an event: with no connected robot it
            // shows "Not connected"; with a connected robot it shows the layout and bar for the
            // current error state.
            this.Update(Blackboard.Instance.KinErrorHandler.KinematicErrorState);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again after Unloaded, and the null check keeps this to one timer. A
            // tile loaded while hidden leaves the timer stopped until OnIsVisibleChanged starts
            // it.
            if (this.m_timer == null)
            {
                this.m_timer             = new System.Timers.Timer();
                this.m_timer.AutoReset   = false;
                this.m_timer.Interval    = 500d;
                this.m_timer.Elapsed    += this.OnTimerElapsed;
                this.m_timer.Enabled     = this.IsVisible;
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (this.m_timer != null)
            {
                // Disposing and nulling the timer stops polling for a tile removed from the tree;
                // a later Loaded builds a new timer.
                this.m_timer.Enabled = false;
                this.m_timer.Dispose();
                this.m_timer = null;
            }
        }

        /// <summary>
        /// Because the timer is one-shot, setting Enabled to true restarts the 500 ms wait, and
        /// hiding the tile stops polling.
        /// </summary>
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (this.m_timer != null)
            {
                this.m_timer.Enabled = this.IsVisible;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. Both update calls marshal themselves to the UI thread, and
        /// the timer is then re-armed there, so the next tick comes 500 ms after this one finishes.
        /// </summary>
        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            this.UpdateCartSpeed();
            this.UpdateOpMode();
            this.Dispatcher.Invoke(() =>
            {
                if (this.m_timer != null)
                {
                    this.m_timer.Enabled = this.IsVisible;
                }
            });
        }

        /// <summary>
        /// The flag is not used, because InvokeUpdate reads the connection from the robot itself;
        /// only the current error state has to be fetched from Blackboard.
        /// </summary>
        private void OnConnectionChanged(bool isConnected)
        {
            this.Update(Blackboard.Instance.KinErrorHandler.KinematicErrorState);
        }

        private void OnKinematicStateChanged(KinematicState state)
        {
            this.Update(state);
        }

        /// <summary>
        /// On the UI thread the update runs inline; from any other thread, Invoke blocks the caller
        /// until the UI thread has applied it.
        /// </summary>
        private void Update(KinematicState state)
        {
            if (this.Dispatcher.CheckAccess())
            {
                this.InvokeUpdate(state);
            }
            else
            {
                this.Dispatcher.Invoke(() =>
                {
                    this.InvokeUpdate(state);
                    return;
                });
            }

            return;
        }

        /// <summary>
        /// Chooses one of four layouts. A missing or disconnected robot disables the tile and hides
        /// the bar. Otherwise the error message is shown with a success bar for Normal, a warning
        /// bar for ErrMotionNotAllowed and an error bar for every other state.
        /// </summary>
        private void InvokeUpdate(KinematicState state)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot?.IsConnected != true)
            {
                // A disabled WPF element receives no mouse input, so the help link cannot be
                // opened while disconnected.
                this.IsEnabled = false;
                this.HardwareStatusNotAvailable.Visibility = Visibility.Visible;
                this.HardwareStatus.Visibility = Visibility.Collapsed;
                this.SetColorBar(Severity.Hidden);
            }
            else if (state == KinematicState.Normal)
            {
                this.IsEnabled = true;
                this.HardwareStatus.Text = Blackboard.Instance.KinErrorHandler.KinematicErrorMessage;
                this.HardwareStatusNotAvailable.Visibility = Visibility.Collapsed;
                this.HardwareStatus.Visibility = Visibility.Visible;
                this.SetColorBar(Severity.Success);
            }
            else if (state == KinematicState.ErrMotionNotAllowed)
            {
                this.IsEnabled = true;
                this.HardwareStatus.Text = Blackboard.Instance.KinErrorHandler.KinematicErrorMessage;
                this.HardwareStatusNotAvailable.Visibility = Visibility.Collapsed;
                this.HardwareStatus.Visibility = Visibility.Visible;
                this.SetColorBar(Severity.Warning);
            }
            else
            {
                this.IsEnabled = true;
                this.HardwareStatus.Text = Blackboard.Instance.KinErrorHandler.KinematicErrorMessage;
                this.HardwareStatusNotAvailable.Visibility = Visibility.Collapsed;
                this.HardwareStatus.Visibility = Visibility.Visible;
                this.SetColorBar(Severity.Error);
            }
            
            // Refreshes speed and mode at once rather than waiting up to 500 ms for the next tick.
            this.UpdateCartSpeed();
            this.UpdateOpMode();
        }

        /// <summary>
        /// Re-enters itself through Invoke when called from the timer thread, so the text is always
        /// set on the UI thread. For example, a CartVelocity of 12.34 gives "12.3 mm/s" in a
        /// culture that uses a period; with no connected robot, the integer 0 formats as "0.0
        /// mm/s".
        /// </summary>
        private void UpdateCartSpeed()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(this.UpdateCartSpeed);
            }
            else
            {
                RobotMaster robot = KinematicsManager.Instance.Robot;
                if (robot?.IsConnected == true)
                {
                    this.CartSpeed.Text = string.Format(this.m_cartSpeedFormat, robot.CYVIREL.CartVelocity);
                }
                else
                {
                    this.CartSpeed.Text = string.Format(this.m_cartSpeedFormat, 0);
                }
            }
        }

        /// <summary>
        /// Shows the label for any mode other than Unknown, plus only the one text that matches
        /// OperationMode. Unknown, or no connected robot, collapses all four lines.
        /// </summary>
        private void UpdateOpMode()
        {
            if (!this.Dispatcher.CheckAccess())
            {
                this.Dispatcher.Invoke(this.UpdateOpMode);
            }
            else
            {
                RobotMaster robot = KinematicsManager.Instance.Robot;

                if (robot?.IsConnected == true)
                {
                    this.LabelOpMode.Visibility = robot.OperationMode == RobotMaster.OpMode.Unknown ? Visibility.Collapsed : Visibility.Visible;
                    this.OpModeLimited.Visibility = robot.OperationMode == RobotMaster.OpMode.VelocityLimited ? Visibility.Visible : Visibility.Collapsed;
                    this.OpModeNoLimit.Visibility = robot.OperationMode == RobotMaster.OpMode.NoLimit ? Visibility.Visible : Visibility.Collapsed;
                    this.OpModeNoMotion.Visibility = robot.OperationMode == RobotMaster.OpMode.NoMotion ? Visibility.Visible : Visibility.Collapsed;
                }
                else
                {
                    this.LabelOpMode.Visibility = Visibility.Collapsed;
                    this.OpModeLimited.Visibility = Visibility.Collapsed;
                    this.OpModeNoLimit.Visibility = Visibility.Collapsed;
                    this.OpModeNoMotion.Visibility = Visibility.Collapsed;
                }
            }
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
        /// Any failure in loading the string or starting the process is logged and swallowed, so a
        /// click never passes an exception up into the UI.
        /// </summary>
        private void OnClick()
        {
            try
            {
                string urlWikiKinematicErrors = App.LoadString("URLWikiKinematicErrors");
                Process.Start(urlWikiKinematicErrors);
            }
            catch (Exception ex)
            {
                log.Error($"Could not open support link: {ex.Message}");
            }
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
        /// Opens the link only when the matching press also started over the tile. The flag is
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
