/*
 * Edits the external axes of the connected robot: how many there are and, for each, its module
 * ID, motion mode, gear scale, position limits, velocity, acceleration, jerk and controller type.
 * InitAsync disables the control, reads the axes from the controller on a worker thread and fills
 * the grid on the UI thread, keeping separate copies as the baseline for IsChanged. Apply sends
 * every axis with CONFIG SetExternalAxis and asks for a core restart, because the controller sets
 * up its axis modules when it starts.
 */
using log4net;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.Project
{
    /// <summary>
    /// Interaction logic for ExternalAxesConfigControl.xaml
    /// </summary>
    public partial class ExternalAxesConfigControl : UserControl, IConfigurationSection
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// True once the axes have been read from a connected robot. It also drives IsEnabled, and
        /// the setter posts that update to the UI thread when called from another thread.
        /// </summary>
        public bool IsConfigInitialized
        {
            get => m_isConfigInitialized;
            protected set
            {
                if (m_isConfigInitialized != value)
                {
                    m_isConfigInitialized = value;
                    if (!Dispatcher.CheckAccess())
                        Dispatcher.BeginInvoke(new Action(() => IsEnabled = m_isConfigInitialized));
                    else
                        IsEnabled = m_isConfigInitialized;
                }
            }
        }
        private bool m_isConfigInitialized;

        /// <summary>
        /// Rows bound to the grid and edited in place; the row index is the axis number.
        /// </summary>
        private readonly ObservableCollection<ExternalAxis> m_axes = new ObservableCollection<ExternalAxis>();
        /// <summary>
        /// Copies of the axes as last loaded or applied, compared row by row with m_axes.
        /// </summary>
        private readonly List<ExternalAxis> m_originalAxes = new List<ExternalAxis>();

        public ExternalAxesConfigControl()
        {
            InitializeComponent();
            IsEnabled = false;
            colMotionMode.ItemsSource = Enum.GetValues(typeof(ExternalAxis.MotionModeType));
            colController.ItemsSource = Enum.GetValues(typeof(ExternalAxis.ControllerType));
            Table.ItemsSource = m_axes;
        }

        public void ResetInitialized()
        {
            IsConfigInitialized = false;
        }

        /// <summary>
        /// Failures are logged, not rethrown, so the returned task completes normally and the
        /// control stays disabled. With no connected robot nothing is read.
        /// </summary>
        public Task InitAsync()
        {
            ResetInitialized();

            return Task.Factory.StartNew(() =>
            {
                try
                {
                    var robot = KinematicsManager.Instance.Robot;
                    if (robot?.IsConnected != true)
                        return;

                    List<ExternalAxis> axes = robot.CYVIREL.GetExternalAxesConfigAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();

                    Dispatcher.Invoke(() =>
                    {
                        // Copies, so editing the rows leaves the client's list and the baseline alone.
                        m_axes.Clear();
                        m_originalAxes.Clear();
                        foreach (ExternalAxis axis in axes)
                        {
                            m_axes.Add(Copy(axis));
                            m_originalAxes.Add(Copy(axis));
                        }

                        // Set before the flag, so tbAxesCount_ValueChanged ignores it.
                        tbAxesCount.Value = m_axes.Count;
                        IsConfigInitialized = true;
                    });
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Could not read the external axes configuration: {0}", ex.Message);
                }
            });
        }

        public bool IsChanged()
        {
            if (!IsConfigInitialized)
                return false;

            // The rows belong to the UI thread.
            if (!Dispatcher.CheckAccess())
                return Dispatcher.Invoke(() => IsChanged());

            if (m_axes.Count != m_originalAxes.Count)
                return true;

            for (int i = 0; i < m_axes.Count; i++)
            {
                if (!AreEqual(m_axes[i], m_originalAxes[i]))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Does nothing until InitAsync has loaded the axes. Sends all rows, numbered by their
        /// position, and then makes them the new baseline.
        /// </summary>
        public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
        {
            if (!IsConfigInitialized)
                return;

            try
            {
                var robot = KinematicsManager.Instance.Robot;
                if (robot?.CYVIREL?.IsConnected == true)
                {
                    robot.CYVIREL.SetExternalAxes(m_axes.ToList());
                    requiresRestartCore = true;
                }

                m_originalAxes.Clear();
                foreach (ExternalAxis axis in m_axes)
                    m_originalAxes.Add(Copy(axis));
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not apply the external axes configuration: {0}", ex.Message);
            }
        }

        /// <summary>
        /// Cuts or extends the rows to the new count. A row that comes back gets the loaded values
        /// of that axis again, and a row beyond the loaded axes starts from the defaults.
        /// </summary>
        private void tbAxesCount_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (!IsConfigInitialized)
                return;

            int count = tbAxesCount.Value ?? 0;
            while (m_axes.Count > count)
                m_axes.RemoveAt(m_axes.Count - 1);
            while (m_axes.Count < count)
                m_axes.Add(m_axes.Count < m_originalAxes.Count ? Copy(m_originalAxes[m_axes.Count]) : new ExternalAxis { Number = m_axes.Count });
        }

        /// <summary>
        /// Labels the rows E1, E2, ... by position.
        /// </summary>
        private void Table_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            e.Row.Header = "E" + (e.Row.GetIndex() + 1);
        }

        private static ExternalAxis Copy(ExternalAxis axis)
        {
            return new ExternalAxis
            {
                Number = axis.Number,
                ID = axis.ID,
                MotionMode = axis.MotionMode,
                GearScale = axis.GearScale,
                Min = axis.Min,
                Max = axis.Max,
                VelMax = axis.VelMax,
                Acc = axis.Acc,
                AccInc = axis.AccInc,
                TemperatureScale = axis.TemperatureScale,
                TemperatureZero = axis.TemperatureZero,
                CurrentScale = axis.CurrentScale,
                CurrentZero = axis.CurrentZero,
                Controller = axis.Controller
            };
        }

        private static bool AreEqual(ExternalAxis a, ExternalAxis b)
        {
            return a.ID == b.ID && a.MotionMode == b.MotionMode && a.GearScale == b.GearScale
                && a.Min == b.Min && a.Max == b.Max && a.VelMax == b.VelMax && a.Acc == b.Acc && a.AccInc == b.AccInc
                && a.TemperatureScale == b.TemperatureScale && a.TemperatureZero == b.TemperatureZero
                && a.CurrentScale == b.CurrentScale && a.CurrentZero == b.CurrentZero && a.Controller == b.Controller;
        }
    }
}
