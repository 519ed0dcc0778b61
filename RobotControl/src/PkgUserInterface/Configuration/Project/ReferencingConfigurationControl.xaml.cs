/*
 * Shows and edits the referencing program, meaning the program run after referencing, and whether
 * it runs after referencing all axes. InitAsync reads both values from the connected controller
 * into the view model and a baseline on the UI thread, and enables the control only when that
 * succeeds. IsChanged compares the view model with the baseline. Apply sends both values to the
 * controller in one call and then resets the baseline.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using log4net;
using Microsoft.Win32;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using static RobotControl.Hardware.LorviRel;
using System.Reflection;

namespace RobotControl.PkgUserInterface.Configuration.Project
{
    /// <summary>
    /// Binding source for the two inputs; each setter raises PropertyChanged only when the value
    /// really changes, which avoids redundant binding updates.
    /// </summary>
    public class ReferencingConfigurationControl_ViewModel : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Starts empty rather than null, so the text box shows nothing before init.
        /// </summary>
        private string m_referencingPrograFile = "";

        /// <summary>
        /// Name of a program which gets loaded from the PC and started on robot after each referencing
        /// </summary>
        public string ReferencingProgramFile
        {
            get => m_referencingPrograFile;
            set
            {
                if (m_referencingPrograFile != value)
                {
                    m_referencingPrograFile = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ReferencingProgramFile)));
                }
            }
        }

        private bool m_referencingProgramAfterRefAll = false;
        
        /// <summary>
        /// Flag if the program specified by ReferencingProgramFile gets loaded from the PC
        /// and executed after each referencing
        /// </summary>
        public bool ReferencingProgramAfterRefAll
        {
            get => m_referencingProgramAfterRefAll;
            set
            {
                if (m_referencingProgramAfterRefAll != value)
                {
                    m_referencingProgramAfterRefAll = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(ReferencingProgramAfterRefAll)));
                }
            }
        }

    }

    public partial class ReferencingConfigurationControl : System.Windows.Controls.UserControl, IConfigurationSection
    {
        /// <summary>
        /// Logger named after the declaring type.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Gates IsChanged and Apply; it stays false until a successful init against a connected
        /// controller.
        /// </summary>
        private bool m_isConfigInitialized = false;

        /// <summary>
        /// Values last read from or written to the controller; IsChanged compares the view model
        /// with these.
        /// </summary>
        private string m_originalReferencingProgramFile;
        private bool m_originalReferencingProgramAfterRefAll;

        public ReferencingConfigurationControl()
        {
            InitializeComponent();

            IsEnabled = false;  // disable control until components are initialized (@see IsConfigInitialized)
        }

        /// <summary>
        /// Mirrors the flag into IsEnabled, queuing the update to the UI thread when set from
        /// elsewhere; only real changes take effect.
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
                    {
                        Dispatcher.BeginInvoke((Action)delegate ()
                        {
                            IsEnabled = m_isConfigInitialized;
                        });
                    }
                    else
                    {
                        IsEnabled = m_isConfigInitialized;
                    }
                }
            }
        }


        public void ResetInitialized()
        {
            IsConfigInitialized = false;
        }

        /// <summary>
        /// Init the configuration with values from robot firmware
        /// </summary>
        public Task InitAsync()
        {
            // Disables the panel while loading, so a previous baseline cannot be applied or
            // compared meanwhile.
            ResetInitialized();

            var task = Task.Factory.StartNew(() =>
            {
                RobotMaster robot = KinematicsManager.Instance.Robot;
                // Without a robot or a connection the task just completes, leaving the panel
                // disabled and the view model unchanged.
                if (robot != null)
                {
                    if (robot.CYVIREL?.IsConnected == true)
                    {
                        try
                        {
                            // Blocks only the worker thread for up to three seconds; a fault
                            // arrives as an AggregateException from Wait.
                            var configTask = robot.CYVIREL.GetReferencingConfigAsync(TimeSpan.FromSeconds(3.0));
                            configTask.Wait();

                            ReferencingConfiguration referencingConfiguration = configTask.Result;
                            // A null configuration is not an error here: nothing is logged and the
                            // panel stays disabled.
                            if (referencingConfiguration != null)
                            {
                                Dispatcher.Invoke((System.Action)delegate ()
                                {
                                    ReferencingConfigurationControl_ViewModel viewModel = DataContext as ReferencingConfigurationControl_ViewModel;

                                    // The chained assignment gives the view model and the baseline
                                    // the same value, so IsChanged starts out false.
                                    viewModel.ReferencingProgramFile = m_originalReferencingProgramFile = referencingConfiguration.ReferencingProgram;
                                    viewModel.ReferencingProgramAfterRefAll = m_originalReferencingProgramAfterRefAll = referencingConfiguration.IsReferencingProgramRunAfterRefAll;

                                    IsConfigInitialized = true;
                                });
                            }
                        }
                        catch (AggregateException ae)
                        {
                            // Failures are logged, not rethrown, so the returned task always
                            // completes normally.
                            string msg = App.LoadString("ReferencingConfigCtrl_InitFailed", ae.InnerException.Message);
                            log.Error(msg);
                        }
                        catch (Exception ex)
                        {
                            string msg = App.LoadString("ReferencingConfigCtrl_InitFailed", ex.Message);
                            log.Error(msg);
                        }
                    }
                }
            });

            return task;
        }

        public bool IsChanged()
        {
            if (!IsConfigInitialized)
            {
                return false;
            }

            // The view model belongs to the UI thread, so calls from other threads run the
            // comparison synchronously on the dispatcher.
            if (!Dispatcher.CheckAccess())
            {
                bool ret = false;
                Dispatcher.Invoke((System.Action)delegate ()
                {
                    ret = IsChanged();
                });

                return ret;
            }
            else
            {
                var viewModel = (ReferencingConfigurationControl_ViewModel)DataContext;
                return
                    viewModel.ReferencingProgramAfterRefAll != m_originalReferencingProgramAfterRefAll ||
                    viewModel.ReferencingProgramFile != m_originalReferencingProgramFile;
            }
        }

        /// <summary>
        /// Does nothing before initialization. The restart flags are never changed here.
        /// </summary>
        public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
        {
            if (IsConfigInitialized)
            {
                var viewModel = DataContext as ReferencingConfigurationControl_ViewModel;

                RobotMaster robot = KinematicsManager.Instance.Robot;
                // When the controller is not connected nothing is sent, but the baseline below is
                // still updated, so IsChanged reports no change afterwards.
                if (robot?.CYVIREL.IsConnected == true)
                {
                    // One command replace all setters
                    robot.CYVIREL.SetReferencingProgram(viewModel.ReferencingProgramFile, viewModel.ReferencingProgramAfterRefAll);
                }

                m_originalReferencingProgramFile = viewModel.ReferencingProgramFile;
                m_originalReferencingProgramAfterRefAll = viewModel.ReferencingProgramAfterRefAll;
            }
        }

        /// <summary>
        /// Stores the chosen path relative to the programs base directory by removing the base and
        /// its backslash; a file outside the base keeps its full path.
        /// </summary>
        private void bSelectRefProgram_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            dialog.Filter = App.LoadString("ProgramFilesAllFilesFilter");
            dialog.InitialDirectory = PathSingleton.Instance.ProgramsBaseDir;
            dialog.RestoreDirectory = true;
            if (dialog.ShowDialog() == true)
            {
                ReferencingConfigurationControl_ViewModel viewModel = DataContext as ReferencingConfigurationControl_ViewModel;
                viewModel.ReferencingProgramFile = dialog.FileName.Replace(PathSingleton.Instance.ProgramsBaseDir + "\\", "");
            }
        }

    }
}
