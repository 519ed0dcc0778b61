/*
 * Loads the robot's PLC interface mapping on a background thread and shows it as one checkbox and
 * one one-based number per input or output. Edits go back through the robot's CYVIREL. InitAsync
 * disables the panel and fetches the config with a five-second timeout. It then fills the controls
 * on the UI thread and sets IsConfigInitialized, which enables the panel again.
 * m_currentConfiguration is the baseline: GetConfiguration rebuilds a config from the controls,
 * and change detection compares the two. The nested programTriggersControl is reset, initialized,
 * checked and applied alongside this section.
 */
using log4net;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using System;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Threading.Tasks;

namespace RobotControl.PkgUserInterface.Configuration
{
    /// <summary>
    /// Interaction logic for PLCConfigurationControl.xaml
    /// </summary>
    public partial class PLCConfigurationControl : UserControl, IConfigurationSection
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Baseline for change detection, set by InitAsync after a load and by Apply after writing.
        /// IsPLCConfigChanged reads it only once IsConfigInitialized is true, so it is not used
        /// before the first load.
        /// </summary>
        private PLCInterfaceConfig m_currentConfiguration;

        private bool m_isConfigInitialized = false;
        /// <summary>
        /// Mirrors the flag into IsEnabled, so the panel is editable only after a load. The setter
        /// acts only on an actual change. Off the UI thread it uses BeginInvoke, so IsEnabled may
        /// update a moment after the flag.
        /// </summary>
        public bool IsConfigInitialized
        {
            get { return m_isConfigInitialized; }
            protected set
            {
                if (m_isConfigInitialized != value)
                {
                    m_isConfigInitialized = value;
                    if (!Dispatcher.CheckAccess())
                    {
                        Dispatcher.BeginInvoke(new Action(() => { IsEnabled = m_isConfigInitialized; }));
                    }
                    else
                    {
                        IsEnabled = m_isConfigInitialized;
                    }
                }
            }
        }

        /// <summary>
        /// Clears both this section and the nested triggers control, so neither reports itself
        /// initialized until its next load finishes.
        /// </summary>
        public void ResetInitialized()
        {
            IsConfigInitialized = false;
            programTriggersControl.ResetInitialized();
        }

        public PLCConfigurationControl()
        {
            InitializeComponent();
            // Stays disabled until InitAsync completes a load while a robot is connected.
            IsEnabled = false;

            lPlcIfInPCOnlyNote.Text = App.LoadString("InterfaceConfigurationPlcItfWithPCOnly", App.LoadString("SWNameShort"));
        }

        /// <summary>
        /// If no robot is connected, the PLC task does nothing, the panel stays disabled and
        /// IsChanged reports no PLC change. The returned task finishes only when both this load and
        /// the triggers load finish.
        /// </summary>
        public Task InitAsync()
        {
            ResetInitialized();

            Task taskPlcInterface = Task.Factory.StartNew(() =>
            {
                RobotMaster robot = KinematicsManager.Instance.Robot;
                if (robot?.IsConnected == true)
                {
                    PLCInterfaceConfig cfg;
                    try
                    {
                        // Wait blocks the worker thread, not the UI. Any failure, including the
                        // timeout, is logged and replaced by a default config, so the panel still
                        // becomes editable.
                        var task = robot.CYVIREL.GetPLCInterfaceAsync(TimeSpan.FromSeconds(5));
                        task.Wait();
                        cfg = task.Result;
                    }
                    catch (Exception ex)
                    {
                        log.ErrorFormat("Failed to get PLC interface configuration: {0}", ex.Message);
                        cfg = new PLCInterfaceConfig();
                    }

                    // Invoke runs synchronously on the UI thread, because the controls may only be
                    // touched there. The baseline is assigned before the flag, so change checks
                    // never see the flag without a baseline.
                    Dispatcher.Invoke(() =>
                    {
                        m_currentConfiguration = cfg;
                        cbPlcIfActive.IsChecked = cfg.flagActive;

                        // "+1" because IN's and OUT's are arrays and starting with one. The Client Robot Interface classes are starting from zero.
                        tbPlcIfInEnableNumber.Value = cfg.InEnable + 1;
                        tbPlcIfInRequestReferenceNumber.Value = cfg.InRequestReference + 1;
                        tbPlcIfInPlayNumber.Value = cfg.InPlay + 1;
                        tbPlcIfInPauseNumber.Value = cfg.InPause + 1;
                        tbPlcIfInAltStartNumber.Value = cfg.InAltStart + 1;
                        tbPlcIfInAltStopNumber.Value = cfg.InAltStop + 1;
                        tbPlcIfInShutdownNumber.Value = cfg.InShutdown + 1;
                        tbPlcIfInStartMission.Value = cfg.InStartPlatformMission + 1;
                        tbPlcIfInAddJointNumber.Value = cfg.InAddJointCommand + 1;
                        tbPlcIfInAddLinearNumber.Value = cfg.InAddLinearCommand + 1;

                        tbPlcIfOutNoFaultNumber.Value = cfg.OutNoError + 1;
                        tbPlcIfOutFaultNumber.Value = cfg.OutError + 1;
                        tbPlcIfOutRobotIsReferencedNumber.Value = cfg.OutRobotIsReferenced + 1;
                        tbPlcIfOutProgramRunningNumber.Value = cfg.OutProgramRunning + 1;
                        tbPlcIfOutProgramNotRunningNumber.Value = cfg.OutProgramNotRunning + 1;
                        tbPlcIfOutMissionRunningNumber.Value = cfg.OutPlatformMissionRunning + 1;

                        // An index of -1 means the signal is not used, so its checkbox is cleared.
                        // Its spinner then holds 0 and is disabled through the XAML binding to the
                        // checkbox.
                        cbUseInEnable.IsChecked = (cfg.InEnable != -1);
                        cbUseInRequestReference.IsChecked = (cfg.InRequestReference != -1);
                        cbUseInPlay.IsChecked = (cfg.InPlay != -1);
                        cbUseInPause.IsChecked = (cfg.InPause != -1);
                        cbUseInAltStart.IsChecked = (cfg.InAltStart != -1);
                        cbUseInAltStop.IsChecked = (cfg.InAltStop != -1);
                        cbUseInShutdown.IsChecked = (cfg.InShutdown != -1);
                        cbUseInStartMission.IsChecked = (cfg.InStartPlatformMission != -1);
                        cbUseInAddJoint.IsChecked = (cfg.InAddJointCommand != -1);
                        cbUseInAddLinear.IsChecked = (cfg.InAddLinearCommand != -1);

                        cbUseOutNoError.IsChecked = (cfg.OutNoError != -1);
                        cbUseOutError.IsChecked = (cfg.OutError != -1);
                        cbUseOutProgRunning.IsChecked = (cfg.OutProgramRunning != -1);
                        cbUseOutProgNotRunning.IsChecked = (cfg.OutProgramNotRunning != -1);
                        cbUseOutReferenced.IsChecked = (cfg.OutRobotIsReferenced != -1);
                        cbUseOutMissionRunning.IsChecked = (cfg.OutPlatformMissionRunning != -1);

                        IsConfigInitialized = true;
                    });
                }
            });
            return Task.WhenAll(taskPlcInterface, programTriggersControl.InitAsync());
        }

        #region IConfigurationSection

        /// <summary>
        /// The triggers control is checked first and short-circuits. GetConfiguration runs only
        /// when the triggers are unchanged.
        /// </summary>
        public bool IsChanged()
        {
            if (programTriggersControl.IsChanged()) return true;
            return IsPLCConfigChanged(GetConfiguration());
        }

        private bool IsPLCConfigChanged(PLCInterfaceConfig config)
        {
            // With no loaded baseline there is nothing to compare against, so the section counts
            // as unchanged.
            if (!IsConfigInitialized) return false;
            return !m_currentConfiguration.Equals(config);
        }

        /// <summary>
        /// Reverses the mapping done in InitAsync. A spinner showing 3 gives index 2. An empty
        /// spinner gives (0) - 1 = -1.
        /// </summary>
        private PLCInterfaceConfig GetConfiguration()
        {

            PLCInterfaceConfig cfg = new PLCInterfaceConfig();
            cfg.flagActive = cbPlcIfActive.IsChecked ?? false;

            cfg.InEnable = (tbPlcIfInEnableNumber.Value ?? 0) - 1;
            cfg.InRequestReference = (tbPlcIfInRequestReferenceNumber.Value ?? 0) - 1;
            cfg.InPlay = (tbPlcIfInPlayNumber.Value ?? 0) - 1;
            cfg.InPause = (tbPlcIfInPauseNumber.Value ?? 0) - 1;
            cfg.InAltStart = (tbPlcIfInAltStartNumber.Value ?? 0) - 1;
            cfg.InAltStop = (tbPlcIfInAltStopNumber.Value ?? 0) - 1;
            cfg.InShutdown = (tbPlcIfInShutdownNumber.Value ?? 0) - 1;
            cfg.InStartPlatformMission = (tbPlcIfInStartMission.Value ?? 0) - 1;
            cfg.InAddJointCommand = (tbPlcIfInAddJointNumber.Value ?? 0) - 1;
            cfg.InAddLinearCommand = (tbPlcIfInAddLinearNumber.Value ?? 0) - 1;

            cfg.OutNoError = (tbPlcIfOutNoFaultNumber.Value ?? 0) - 1;
            cfg.OutError = (tbPlcIfOutFaultNumber.Value ?? 0) - 1;
            cfg.OutProgramRunning = (tbPlcIfOutProgramRunningNumber.Value ?? 0) - 1;
            cfg.OutProgramNotRunning = (tbPlcIfOutProgramNotRunningNumber.Value ?? 0) - 1;
            cfg.OutRobotIsReferenced = (tbPlcIfOutRobotIsReferencedNumber.Value ?? 0) - 1;
            cfg.OutPlatformMissionRunning = (tbPlcIfOutMissionRunningNumber.Value ?? 0) - 1;

            // An unchecked box forces -1 whatever the spinner holds, so a disabled row with 5
            // still saves as -1 and compares equal to a loaded -1.
            if (!(cbUseInEnable.IsChecked ?? false)) cfg.InEnable = -1;
            if (!(cbUseInRequestReference.IsChecked ?? false)) cfg.InRequestReference = -1;
            if (!(cbUseInPlay.IsChecked ?? false)) cfg.InPlay = -1;
            if (!(cbUseInPause.IsChecked ?? false)) cfg.InPause = -1;
            if (!(cbUseInAltStart.IsChecked ?? false)) cfg.InAltStart = -1;
            if (!(cbUseInAltStop.IsChecked ?? false)) cfg.InAltStop = -1;
            if (!(cbUseInShutdown.IsChecked ?? false)) cfg.InShutdown = -1;
            if (!(cbUseInStartMission.IsChecked ?? false)) cfg.InStartPlatformMission = -1;
            if (!(cbUseInAddJoint.IsChecked ?? false)) cfg.InAddJointCommand = -1;
            if (!(cbUseInAddLinear.IsChecked ?? false)) cfg.InAddLinearCommand = -1;

            if (!(cbUseOutNoError.IsChecked ?? false)) cfg.OutNoError = -1;
            if (!(cbUseOutError.IsChecked ?? false)) cfg.OutError = -1;
            if (!(cbUseOutProgRunning.IsChecked ?? false)) cfg.OutProgramRunning = -1;
            if (!(cbUseOutProgNotRunning.IsChecked ?? false)) cfg.OutProgramNotRunning = -1;
            if (!(cbUseOutReferenced.IsChecked ?? false)) cfg.OutRobotIsReferenced = -1;
            if (!(cbUseOutMissionRunning.IsChecked ?? false)) cfg.OutPlatformMissionRunning = -1;

            return cfg;
        }

        /// <summary>
        /// The change flags are computed before the baseline is overwritten below. Reversing that
        /// order would make every comparison report no change.
        /// </summary>
        public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
        {
            var cfg = GetConfiguration();
            var plcCfgChanged = IsPLCConfigChanged(cfg);
            var programTriggersChanged = programTriggersControl.IsChanged();

            RobotMaster robot = KinematicsManager.Instance.Robot;
            // Writes only when connected and the PLC config changed. It sends the mapping, then
            // the active flag, then asks the robot for its interface again.
            if ((robot?.IsConnected ?? false) && plcCfgChanged)
            {
                robot.CYVIREL.SetPLCInterface(cfg);
                robot.CYVIREL.SetPLCEnabled(cfg.flagActive, false);
                robot.CYVIREL.RequestPLCInterface();
            }
            // The baseline takes the edited config even when nothing was sent, so IsChanged
            // reports false afterwards.
            m_currentConfiguration = cfg;

            if (programTriggersChanged)
            {
                programTriggersControl.Apply(ref requiresRestartCore, ref requiresRestartGUI);
            }

            // Overlays are refreshed on a background task after either part changes. The
            // null-conditional call covers a missing robot.
            if(plcCfgChanged || programTriggersChanged)
            {
                Task.Factory.StartNew(() => {
                    robot?.UpdateIONameOverlays();
                });
            }
        }
        #endregion

        /// <summary>
        /// Opens the link through MainWindow. Handled is set so the link does not also navigate
        /// itself.
        /// </summary>
        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            MainWindow.OpenWebsite(e.Uri.AbsoluteUri);
            e.Handled = true;
        }
    }
}
