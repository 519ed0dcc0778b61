/*
 * Presents the robot's Modbus server settings (enable flag, request logging, port, maximum
 * connections) for editing and writes edits back to the connected robot. InitAsync disables the
 * control, reads the configuration from the robot on a background task and pushes it into the
 * fields through the dispatcher. Only a successful read re-enables the control. m_currentConfig
 * holds the last loaded or applied values: IsChanged compares the fields against it, and Apply
 * overwrites it after sending. InitAsync should therefore finish before IsChanged or Apply give
 * meaningful results.
 */
using static RobotControl.Hardware.LorviRel;
using RobotControl.Kinematic;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace RobotControl.PkgUserInterface.Configuration
{
    public partial class ModbusConfigurationControl : UserControl, IConfigurationSection
    {
        private bool m_isConfigInitialized = false;
        /// <summary>
        /// Gets or sets whether the configuration section is initialized
        /// </summary>
        public bool IsConfigInitialized
        {
            get 
            {
                return m_isConfigInitialized;
            }
            protected set
            {
                if(m_isConfigInitialized != value)
                {
                    m_isConfigInitialized = value;
                    // IsEnabled belongs to the UI thread, so a call from any other thread is
                    // queued asynchronously rather than set directly; the outer check skips all
                    // work when the value is unchanged.
                    if (!Dispatcher.CheckAccess())
                    {
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            IsEnabled = m_isConfigInitialized;
                        }));
                    }
                    else
                    {
                        IsEnabled = m_isConfigInitialized;
                    }
                }
            }
        }

        // The current config
        private ModbusConfiguration m_currentConfig = new ModbusConfiguration();


        public ModbusConfigurationControl()
        {
            InitializeComponent();
            // always disabled in the beginning.
            IsEnabled = false;
        }

        /// <summary>
        /// Resets the IsInitialized flag
        /// </summary>
        public void ResetInitialized()
        {
            IsConfigInitialized = false;
        }

        /// <summary>
        /// Initializes this Control
        /// </summary>
        public Task InitAsync()
        {
            // Disables the control before loading, so stale values cannot be edited while the read
            // is running.
            ResetInitialized();
            return Task.Factory.StartNew(() =>
            {
                RobotMaster robot = KinematicsManager.Instance.Robot;
                if (robot?.IsConnected == true)
                {
                    Task<ModbusConfiguration> TConfig = robot.CYVIREL.GetModbusConfigAsync(TimeSpan.FromSeconds(4));
                    try
                    {
                        // A failed or timed-out read surfaces as an AggregateException here; it is
                        // swallowed so the TConfig.Status check below decides what happens.
                        TConfig.Wait();
                    }
                    catch (AggregateException)
                    {
                    }
                    // Waiting on the dispatcher operation keeps the returned task from completing
                    // until the fields and flag are set, so awaiting InitAsync observes the final
                    // state.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (TConfig.Status == TaskStatus.RanToCompletion)
                        {
                            SetConfig(TConfig.Result);
                            IsConfigInitialized = true;
                        }
                        else
                        {
                            // Shows defaults but leaves the control disabled, so IsChanged stays
                            // false and these defaults are never applied.
                            SetConfig(new ModbusConfiguration());
                        }
                    })).Wait();
                }
                else
                {
                    // Runs on the background task; SetConfig marshals itself to the UI thread.
                    SetConfig(new ModbusConfiguration());
                }
            });
        }

        /// <summary>
        /// Sets the config
        /// </summary>
        /// <param name="config"></param>
        private void SetConfig(ModbusConfiguration config)
        {
            // Uses a synchronous Invoke, so a background caller returns only after the fields hold
            // the new values.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() =>
                {
                    SetConfig(config);
                });
                return;
            }
            // _____ SET CURRENT CONFIG _____
            m_currentConfig = config;

            // _____ APPLY MODBUS SETTINGS _____
            cbEnabledRemote.IsChecked = config.IsEnabled;
            cbLogRequests.IsChecked = config.IsLoggingEnabled;
            tbPortRemote.Value = config.Port;
            tbMaxConnectionsRemote.Value = config.MaxConnections;
        }


        /// <summary>
        /// Checks if the configuration was changed
        /// </summary>
        /// <returns></returns>
        public bool IsChanged()
        {
            // Until a load has succeeded, nothing counts as changed.
            if (IsConfigInitialized == false) return false;

            // The fields are nullable, so an unchecked-null box or an empty number field never
            // equals the stored value and counts as a change.
            if (cbEnabledRemote.IsChecked == m_currentConfig.IsEnabled &&
                cbLogRequests.IsChecked == m_currentConfig.IsLoggingEnabled &&
                tbPortRemote.Value == m_currentConfig.Port &&
                tbMaxConnectionsRemote.Value == m_currentConfig.MaxConnections)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the Settings
        /// </summary>
        public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            // Without a connected robot, nothing is sent and m_currentConfig keeps its old values,
            // so IsChanged keeps reporting the edit; the restart flags are never set here.
            if (robot?.IsConnected == true)
            {
                bool enabledRemote = cbEnabledRemote.IsChecked.GetValueOrDefault(false);
                bool enableLogging = cbLogRequests.IsChecked.GetValueOrDefault(false);
                // Empty fields fall back to 502 for the port and 5 for connections, and these
                // fallbacks are what get sent.
                int portRemote = tbPortRemote.Value.GetValueOrDefault(502);
                int maxConnectionRemote = tbMaxConnectionsRemote.Value.GetValueOrDefault(5);

                // The values are copied into locals first because the background task must not
                // read the controls; the send is not awaited.
                Task.Factory.StartNew(() =>
                {
                    robot.CYVIREL.SendModbusConfiguration(enabledRemote, portRemote, maxConnectionRemote, enableLogging);
                });

                // Updates the cache immediately, so IsChanged returns false right after Apply,
                // whatever the send's outcome.
                m_currentConfig.IsEnabled = enabledRemote;
                m_currentConfig.IsLoggingEnabled = enableLogging;
                m_currentConfig.Port = portRemote;
                m_currentConfig.MaxConnections = maxConnectionRemote;
            }
        }

        /// <summary>
        /// Opens a link
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            MainWindow.OpenWebsite(e.Uri.AbsoluteUri);
            // Marks the event handled so the hyperlink's own navigation does not also run.
            e.Handled = true;
        }
    }
}
