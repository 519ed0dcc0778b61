/*
 * Shows the mobile platform's battery voltage, polled every 2.5 seconds while the tile is loaded
 * and visible. A one-shot timer is created on Loaded and disposed on Unloaded. Each tick updates
 * the value on the UI thread and then re-arms the timer only if the tile is still visible, so
 * polls never overlap. Visibility changes start or stop the timer directly.
 */
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.RobotStatusBar.Tiles
{
    /// <summary>
    /// Interaktionslogik für MobilePlatformStatusTile.xaml
    /// </summary>
    public partial class MobilePlatformStatusTile : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MobilePlatformStatusTile"/> class.
        /// </summary>
        public MobilePlatformStatusTile()
        {
            InitializeComponent();
            // The XAML text of BatteryState is kept as the format string, with the voltage passed
            // as argument {0}.
            m_batteryStateFormat = BatteryState.Text;

            Unloaded += OnUnloaded;
            Loaded += OnLoaded;
            IsVisibleChanged += OnIsVisibleChanged;
        }
        #region ### Event handler ###

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (m_timer == null)
            {
                // AutoReset false makes each Elapsed a single shot. OnTimerElapsed re-enables the
                // timer, so the next poll starts 2500 ms after the previous update has finished.
                m_timer = new System.Timers.Timer
                {
                    AutoReset = false,
                    Interval = 2500,
                };
                m_timer.Elapsed += OnTimerElapsed;
                m_timer.Enabled = IsVisible;
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (m_timer != null)
            {
                m_timer.Enabled = false;
                m_timer.Dispose();
                m_timer = null;
            }
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (m_timer != null)
            {
                m_timer.Enabled = IsVisible;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. The null check inside the dispatched call covers an
        /// Unloaded that disposed the timer while the update was running.
        /// </summary>
        private void OnTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            UpdateValues();
            Dispatcher.Invoke(() =>
            {
                if (m_timer != null)
                {
                    m_timer.Enabled = IsVisible;
                }
            });
        }

        private void UpdateValues()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(UpdateValues);
            }
            else
            {
                Kinematic.RobotMaster robot = Kinematic.KinematicsManager.Instance.Robot;
                // The voltage is read only from a connected robot that is not a simulation;
                // otherwise the units provider's not-available text is shown.
                if ((robot?.IsConnected == true)
                    && (robot?.IsSimulation == false))
                {
                    double voltage = Sensors.SensorMaster.Instance.GetVoltage();
                    BatteryState.Text = string.Format(m_batteryStateFormat, voltage);
                }
                else
                {
                    BatteryState.Text = UnitsProvider.Instance.NA;
                }
            }
        }
        #endregion ### Event handler ###

        #region ### data ###

        private readonly string m_batteryStateFormat;
        private System.Timers.Timer m_timer;
        #endregion ### data ###
    }
}
