using System;

using System.Timers;
using System.Windows;
using System.Windows.Controls;

using RobotControl.Kinematic;

namespace RobotControl.PkgUserInterface.RobotStatusBar.Tiles
{
    /// <summary>
    /// Interaction logic for KinematicsTimingTile.xaml
    /// </summary>
    public partial class KinematicsTimingTile : UserControl
    {
        /// <summary>
        /// Construction
        /// </summary>
        public KinematicsTimingTile()
            : base()
        {
            InitializeComponent();

            m_cycleTimeMaxFormat = CycleTimeMaxValue.Text;
            m_workloadFormat = WorkloadValue.Text;

            this.Unloaded += OnUnloaded;
            this.Loaded += OnLoaded;
            this.IsVisibleChanged += OnIsVisibleChanged;
            if (this.IsLoaded)
            {
                OnLoaded(null, null);
            }
        }

        /// <summary>
        /// The UI update timer.
        /// </summary>
        private System.Timers.Timer m_timer = null;

        /// <summary>
        /// The cached format string for these output parameters.
        /// </summary>
        private readonly string m_cycleTimeMaxFormat;

        /// <summary>
        /// The cached format string for these output parameters.
        /// </summary>
        private readonly string m_workloadFormat;

        /// <summary>
        /// Event handler for loaded event.
        /// </summary>
        /// <param name="sender">The object sending the request.</param>
        /// <param name="e">The event arguments.</param>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (m_timer == null)
            {
                m_timer = new System.Timers.Timer();
                m_timer.AutoReset = false;
                m_timer.Interval = 500;
                m_timer.Elapsed += OnTimerElapsed;
                m_timer.Enabled = true;
            }
        }

        /// <summary>
        /// Event handler for unloaded event.
        /// </summary>
        /// <param name="sender">The object sending the request.</param>
        /// <param name="e">The event arguments.</param>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (m_timer != null)
            {
                m_timer.Enabled = false;
                m_timer.Dispose();
                m_timer = null;
            }
        }

        /// <summary>
        /// Event handler for IsVisibleChanged event.
        /// </summary>
        /// <param name="sender">The object sending the request.</param>
        /// <param name="e">The event arguments.</param>
        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (m_timer != null)
            {
                m_timer.Enabled = this.IsVisible;
            }
        }

        /// <summary>
        /// Handler for the timer.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event arguments.</param>
        private void OnTimerElapsed(object sender, ElapsedEventArgs e)
        {
            Update();
        }

        /// <summary>
        /// Updates the display of the data.
        /// </summary>
        private void Update()
        {
            if (this.Dispatcher.CheckAccess())
            {
                InvokeUpdate();
            }
            else
            {
                this.Dispatcher.Invoke(new System.Action(InvokeUpdate));
            }
        }

        /// <summary>
        /// Updates the display of the data.
        /// </summary>
        private void InvokeUpdate()
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;

            if (robot == null || robot.CYVIREL?.IsConnected != true)
            {
                this.IsEnabled = false;
                CycleTimeMaxValue.Text = UnitsProvider.Instance.NA;
                WorkloadValue.Text = UnitsProvider.Instance.NA;
            }
            else
            {
                this.IsEnabled = true;
                CycleTimeMaxValue.Text = string.Format(m_cycleTimeMaxFormat, robot.CYVIREL.CycleTimeMax);
                WorkloadValue.Text = string.Format(m_workloadFormat, robot.CYVIREL.Workload);
            }

            if (m_timer != null)
            {
                m_timer.Enabled = this.IsVisible;
            }
        }
    }
}
