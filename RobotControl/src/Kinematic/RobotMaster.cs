/*
 * The robot the program works with. The constructor reads the robot configuration file (root
 * element Robot) into KinematicInfo and the hardware, digital IO and mobile platform settings, and
 * creates the robot's CYVIREL client; whoever connects the robot (ConnectionManager) connects that
 * client. The client's events are published as the robot's own: most by forwarding the
 * subscription to the client or its VariablesManager, the others from an update thread that polls
 * the client every 50 ms, keeps RobotState and the tool state current and raises OverrideChanged,
 * JogModeChanged, MotorsEnabledChanged and ErrorMessageChanged when those values change.
 * Digital IO indices are zero-based. IO names are the client's name lists (received from the
 * controller, edited through the Set...Names methods); UpdateIONameOverlays labels the channels
 * that the tool, the brake and the PLC interface use, and the names with overlay show those labels.
 */
using log4net;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Kinematic.Tools;
using RobotControl.PkgHardware;
using RobotControl.Programs;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Xml;

namespace RobotControl.Kinematic
{
    /// <summary>
    /// The robot: its model, its controller client, states, IO and events.
    /// </summary>
    public class RobotMaster : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Operation mode the controller reports; Unknown until a status arrived.
        /// </summary>
        public enum OpMode
        {
            Unknown,
            NotUsed,
            NoLimit,
            VelocityLimited,
            NoMotion,
            Operational
        }

        /// <summary>
        /// Bus of the robot's motor modules: the controller's own CAN modules, CANopen drives, or a Fairino arm.
        /// </summary>
        public enum HardwareProtocolType
        {
            CAN,
            CANopen,
            Fairino
        }

        public const int DigitalInputCountMax = 64;
        public const int DigitalOutputCountMax = 64;
        public const int GlobalSignalCountMax = 128;

        /// <summary>
        /// Brake delay in ms used when none is given.
        /// </summary>
        public const uint BrakeDelayMSDefault = 500;

        private const int UpdatePeriodMs = 50;

        private volatile bool m_stopRequested;
        private bool m_disposed;

        private volatile RobotState m_robotState = new RobotState();
        private Tool m_tool;

        private readonly List<int> m_digitalIOMessageIDsDefault = new List<int>();
        private readonly int m_inputsPerModule;
        private readonly int m_outputsPerModule;

        private Dictionary<int, string> m_inputOverlays = new Dictionary<int, string>();
        private Dictionary<int, string> m_outputOverlays = new Dictionary<int, string>();
        private Dictionary<int, string> m_globalSignalOverlays = new Dictionary<int, string>();

        private float m_lastOverride = float.NaN;
        private MotionType m_lastJogMode;
        private bool m_lastMotorsEnabled;
        private string m_lastError = "";

        #region Events

        public event RobotChangedHandler OverrideChanged;
        public event RobotChangedHandler JogModeChanged;
        public event RobotChangedHandler MotorsEnabledChanged;
        public event RobotChangedHandler ErrorMessageChanged;
        public event RobotChangedHandler DigitalIOConfigChanged;
        public event RobotChangedHandler IntermediateGoalsReceived;
        public event Tool.StateChange ToolStateChanged;

        public event Hardware.LorviRel.ConnectionChangeHandler ConnectionChanged { add => CYVIREL.ConnectionChanged += value; remove => CYVIREL.ConnectionChanged -= value; }
        public event ChangedHandler MainRobotProgramChanged { add => CYVIREL.MainMotionProgramChanged += value; remove => CYVIREL.MainMotionProgramChanged -= value; }
        public event ChangedHandler MainLogicProgramChanged { add => CYVIREL.MainLogicProgramChanged += value; remove => CYVIREL.MainLogicProgramChanged -= value; }
        public event ChangedHandler MainMissionChanged { add => CYVIREL.MainMissionChanged += value; remove => CYVIREL.MainMissionChanged -= value; }
        public event ChangedHandler ActiveRobotProgramInfoChanged { add => CYVIREL.ActiveMotionProgramInfoChanged += value; remove => CYVIREL.ActiveMotionProgramInfoChanged -= value; }
        public event ChangedHandler ActiveLogicProgramInfoChanged { add => CYVIREL.ActiveLogicProgramInfoChanged += value; remove => CYVIREL.ActiveLogicProgramInfoChanged -= value; }
        public event ChangedHandler ActiveMissionInfoChanged { add => CYVIREL.ActiveMissionInfoChanged += value; remove => CYVIREL.ActiveMissionInfoChanged -= value; }
        public event ChangedHandler MotionProgramReplayModeChanged { add => CYVIREL.MotionProgramReplayModeChanged += value; remove => CYVIREL.MotionProgramReplayModeChanged -= value; }
        public event ChangedHandler LogicProgramReplayModeChanged { add => CYVIREL.LogicProgramReplayModeChanged += value; remove => CYVIREL.LogicProgramReplayModeChanged -= value; }
        public event ChangedHandler MissionReplayModeChanged { add => CYVIREL.MissionReplayModeChanged += value; remove => CYVIREL.MissionReplayModeChanged -= value; }
        public event ChangedHandler MotionProgramRunStateChanged { add => CYVIREL.MotionProgramRunStateChanged += value; remove => CYVIREL.MotionProgramRunStateChanged -= value; }
        public event ChangedHandler LogicProgramRunStateChanged { add => CYVIREL.LogicProgramRunStateChanged += value; remove => CYVIREL.LogicProgramRunStateChanged -= value; }
        public event ChangedHandler MissionRunStateChanged { add => CYVIREL.MissionRunStateChanged += value; remove => CYVIREL.MissionRunStateChanged -= value; }
        public event ChangedHandler MissionCompleted { add => CYVIREL.MissionCompleted += value; remove => CYVIREL.MissionCompleted -= value; }
        public event ChangedHandler JointErrorsChanged { add => CYVIREL.ErrorCodesChanged += value; remove => CYVIREL.ErrorCodesChanged -= value; }
        public event ChangedHandler AxisConfigChanged { add => CYVIREL.AxisConfigurationUpdated += value; remove => CYVIREL.AxisConfigurationUpdated -= value; }
        public event Hardware.LorviRel.LogCYVIRELHandler LogCYVIREL { add => CYVIREL.LogCYVIREL += value; remove => CYVIREL.LogCYVIREL -= value; }
        public event Hardware.LorviRel.UserFramesChangedHandler UserFramesChanged { add => CYVIREL.UserFramesChanged += value; remove => CYVIREL.UserFramesChanged -= value; }
        public event Hardware.LorviRel.ActiveFrameChangedHandler ActiveFrameChanged { add => CYVIREL.ActiveFrameChanged += value; remove => CYVIREL.ActiveFrameChanged -= value; }
        public event ChangedHandler ToolIDChanged { add => CYVIREL.ToolIDChanged += value; remove => CYVIREL.ToolIDChanged -= value; }
        public event ChangedHandler ProjectFileChanged { add => CYVIREL.ProjectFileChanged += value; remove => CYVIREL.ProjectFileChanged -= value; }
        public event Hardware.LorviRel.VirtualBoxChangeHandler VirtualBoxChanged { add => CYVIREL.VirtualBoxChanged += value; remove => CYVIREL.VirtualBoxChanged -= value; }
        public event ChangedHandler ZeroTorqueChanged { add => CYVIREL.ZeroTorqueChanged += value; remove => CYVIREL.ZeroTorqueChanged -= value; }
        public event BoolChangedHandler CYVIRELIsActiveChanged { add => CYVIREL.IsActiveChanged += value; remove => CYVIREL.IsActiveChanged -= value; }
        public event VariablesManager.NumberVariableChange NumberVariableAdded { add => CYVIREL.Variables.NumberVariableAdded += value; remove => CYVIREL.Variables.NumberVariableAdded -= value; }
        public event VariablesManager.NumberVariableChange NumberVariableChanged { add => CYVIREL.Variables.NumberVariableChanged += value; remove => CYVIREL.Variables.NumberVariableChanged -= value; }
        public event VariablesManager.VariableListChange NumberVariableRemoved { add => CYVIREL.Variables.NumberVariableRemoved += value; remove => CYVIREL.Variables.NumberVariableRemoved -= value; }
        public event VariablesManager.PositionVariableChange PositionVariableAdded { add => CYVIREL.Variables.PositionVariableAdded += value; remove => CYVIREL.Variables.PositionVariableAdded -= value; }
        public event VariablesManager.PositionVariableChange PositionVariableChanged { add => CYVIREL.Variables.PositionVariableChanged += value; remove => CYVIREL.Variables.PositionVariableChanged -= value; }
        public event VariablesManager.VariableListChange PositionVariableRemoved { add => CYVIREL.Variables.PositionVariableRemoved += value; remove => CYVIREL.Variables.PositionVariableRemoved -= value; }
        public event ChangedHandler SLAMParametersReceived { add => CYVIREL.SLAMParametersReceived += value; remove => CYVIREL.SLAMParametersReceived -= value; }
        public event Hardware.LorviRel.PoseChangedHandler MapPoseChanged { add => CYVIREL.OnMapPoseChange += value; remove => CYVIREL.OnMapPoseChange -= value; }
        public event ChangedHandler DigitalInStatesChanged { add => CYVIREL.DigitalInputStatesChanged += value; remove => CYVIREL.DigitalInputStatesChanged -= value; }
        public event ChangedHandler DigitalOutStatesChanged { add => CYVIREL.DigitalOutputStatesChanged += value; remove => CYVIREL.DigitalOutputStatesChanged -= value; }
        public event ChangedHandler GlobalSignalStatesChanged { add => CYVIREL.GlobalSignalStatesChanged += value; remove => CYVIREL.GlobalSignalStatesChanged -= value; }
        public event ChangedHandler DIOVisibilityChanged { add => CYVIREL.DIOVisibilityChanged += value; remove => CYVIREL.DIOVisibilityChanged -= value; }

        #endregion

        /// <summary>
        /// Creates the robot from its configuration file and its (not yet connected) CYVIREL client.
        /// </summary>
        /// <param name="name">name of the robot</param>
        /// <param name="type">robot type, the folder of the configuration file below the robots folder</param>
        /// <param name="file">robot configuration file</param>
        /// <param name="velocitySetting">velocity setting the robot is used with</param>
        public RobotMaster(string name, string type, string file, VelocitySetting velocitySetting)
        {
            RobotName = name;
            RobotType = type;
            RobotTypeSimple = type.Split('\\', '/').Last();
            RobotConfigFileName = file;
            VelocitySetting = velocitySetting;
            KinematicInfo = new KinematicInfo();
            MobilePlatformConfigFileName = "";

            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(file);
                XmlElement robot = doc.DocumentElement;
                KinematicInfo = new KinematicInfo(robot);
                if (robot.GetElementsByTagName("Hardware")[0] is XmlElement hardware)
                {
                    string protocol = hardware.GetAttribute("Protocol");
                    if (protocol.Length > 0)
                    {
                        RemoteHardwareProtocolType = (HardwareProtocolType)Enum.Parse(typeof(HardwareProtocolType), protocol);
                    }
                }
                if (robot.GetElementsByTagName("DigitalIO")[0] is XmlElement dio)
                {
                    m_digitalIOMessageIDsDefault.AddRange(dio.GetAttribute("ModuleIDs").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse));
                    m_inputsPerModule = (int)KinematicInfo.ReadDouble(dio, "InputsPerModule", 0);
                    m_outputsPerModule = (int)KinematicInfo.ReadDouble(dio, "OutputsPerModule", 0);
                }
                if (robot.GetElementsByTagName("MobilePlatform")[0] is XmlElement platform)
                {
                    MobilePlatformConfigFileName = platform.GetAttribute("Config");
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not read robot configuration file \"{0}\": {1}", file, e.Message);
            }

            CYVIREL = new LorviRel(new RemoteServices());
            CYVIREL.DigitalIOModulesChanged += OnDigitalIOModulesChanged;
            CYVIREL.PlcConfigChanged += UpdateIONameOverlays;
            CYVIREL.PlcTriggersChanged += UpdateIONameOverlays;
            CYVIREL.IntermediateGoals += OnIntermediateGoals;

            new Thread(UpdateLoop) { Name = "RobotMaster_Update", IsBackground = true }.Start();
            log.InfoFormat("Robot \"{0}\" of type \"{1}\" created from \"{2}\"", name, type, file);
        }

        #region Identity, files and model

        public string RobotName { get; }

        /// <summary>
        /// Robot type as given, possibly with sub folders ("Maker\Type").
        /// </summary>
        public string RobotType { get; }

        /// <summary>
        /// Robot type in the form of a local path (backslashes).
        /// </summary>
        public string LocalRobotType => RobotType.Replace('/', '\\');

        /// <summary>
        /// Last part of the robot type, the name of the configuration file without ".xml".
        /// </summary>
        public string RobotTypeSimple { get; }

        public string RobotConfigFileName { get; }

        /// <summary>
        /// Name of the mobile platform configuration (MobilePlatforms\name\name.xml); empty without platform.
        /// </summary>
        public string MobilePlatformConfigFileName { get; }

        public bool HasPlatform => !string.IsNullOrEmpty(MobilePlatformConfigFileName);

        public VelocitySetting VelocitySetting { get; }

        public KinematicInfo KinematicInfo { get; }

        public HardwareProtocolType RemoteHardwareProtocolType { get; } = HardwareProtocolType.CAN;

        /// <summary>
        /// True if the robot uses the controller's own CAN modules.
        /// </summary>
        public bool IsBelbefenCan => RemoteHardwareProtocolType == HardwareProtocolType.CAN;

        /// <summary>
        /// Bus message IDs of the digital IO modules, in module order.
        /// </summary>
        public IReadOnlyList<int> DigitalIOMessageIDsDefault => m_digitalIOMessageIDsDefault;

        #endregion

        #region Connection and state

        /// <summary>
        /// The robot's CYVIREL client.
        /// </summary>
        public LorviRel CYVIREL { get; }

        public HardwareProtocol HardwareInterface => CYVIREL;

        public bool IsConnected => CYVIREL.IsConnected;

        public bool IsSimulation => CYVIREL.IsSimulation;

        /// <summary>
        /// True if the controller's system may be shut down from here: connected, and not on this PC.
        /// </summary>
        public bool IsShutDownSupported => IsConnected && !CYVIREL.IsLocalHost;

        public bool IsMotorsEnabled => IsConnected && CYVIREL.IsMotorsEnabled;

        public bool IsRefAllPossible => IsMotorsEnabled && CYVIREL.IsConnectionActive;

        public OpMode OperationMode => CYVIREL.OperationMode;

        public RunState RunState => CYVIREL.MotionProgramRunState;

        public double SupplyVoltage => CYVIREL.SupplyVoltage;

        /// <summary>
        /// Velocity override in percent.
        /// </summary>
        public double Override
        {
            get => CYVIREL.VelocityOverride;
            set => CYVIREL.SetOverride(value);
        }

        public MotionType JogMode
        {
            get => CYVIREL.JogMode;
            set => CYVIREL.SetMotionType(value);
        }

        /// <summary>
        /// Current state (joints, poses, tool, platform), renewed every update period.
        /// </summary>
        public RobotState RobotState => m_robotState;

        /// <summary>
        /// Average period of the update thread in ms.
        /// </summary>
        public double CycleTimeAverage { get; private set; } = UpdatePeriodMs;

        /// <summary>
        /// Status text of the controller, e.g. "NoError" or "MNE_LAG".
        /// </summary>
        public string ErrorShort => CYVIREL.ErrorShort;

        /// <summary>
        /// The status text followed by the decoded error of each module that reports one, e.g.
        /// "Status: MNE_LAG - A2 LAG".
        /// </summary>
        public string ErrorLong
        {
            get
            {
                StringBuilder text = new StringBuilder("Status: " + ErrorShort);
                AppendModuleErrors(text, "A", CYVIREL.RobotAxes);
                AppendModuleErrors(text, "E", CYVIREL.ExternalAxes);
                AppendModuleErrors(text, "T", CYVIREL.ToolAxes);
                AppendModuleErrors(text, "P", CYVIREL.PlatformAxes);
                AppendModuleErrors(text, "DIO", CYVIREL.DigitalIOModules);
                return text.ToString();
            }
        }

        public string ErrorLongTranslated => ErrorCodeTranslator.TranslateErrorByLocale(ErrorLong, RemoteHardwareProtocolType);

        /// <summary>
        /// Translates an error text of the controller into the user's language.
        /// </summary>
        public static string TranslateErrorByLocale(string error)
        {
            return ErrorCodeTranslator.TranslateErrorByLocale(error, KinematicsManager.Instance.Robot?.RemoteHardwareProtocolType ?? HardwareProtocolType.CAN);
        }

        private static void AppendModuleErrors<T>(StringBuilder text, string prefix, List<T> modules) where T : HardwareModule
        {
            for (int i = 0; i < modules.Count; i++)
            {
                if (modules[i].ErrorCode != 0)
                {
                    text.Append(" - ").Append(prefix).Append(i + 1).Append(' ').Append(modules[i].ErrorCodeStringShort);
                }
            }
        }

        public void EnableMotor() => CYVIREL.EnableMotor(true);

        public void DisableMotor() => CYVIREL.EnableMotor(false);

        public void ResetError() => CYVIREL.ResetError();

        public void ReferenceAllJoints() => CYVIREL.ReferenceJoints();

        #endregion

        #region Tool

        /// <summary>
        /// Tool id the controller reports (file below its tools folder); empty without tool.
        /// </summary>
        public string ToolName => CYVIREL.Tool;

        /// <summary>
        /// The loaded tool; its state changes are raised as ToolStateChanged.
        /// </summary>
        public Tool Tool
        {
            get => m_tool;
            set
            {
                if (m_tool != null)
                {
                    m_tool.StateChanged -= OnToolStateChanged;
                }
                m_tool = value;
                CYVIREL.ToolLink.Protocol = m_tool == null ? "none" : m_tool is ToolOneChannelDigital || m_tool is ToolTwoChannelDigital ? "digital" : "bus";
                if (m_tool != null)
                {
                    m_tool.StateChanged += OnToolStateChanged;
                }
            }
        }

        private void OnToolStateChanged(Tool source)
        {
            ToolStateChanged?.Invoke(source);
        }

        #endregion

        #region Digital IO

        public bool GetDigitalInputState(int index) => index >= 0 && index < DigitalInputCountMax && (CYVIREL.DigitalInStates & (1UL << index)) != 0;

        public bool GetDigitalOutputState(int index) => index >= 0 && index < DigitalOutputCountMax && (CYVIREL.DigitalOutStates & (1UL << index)) != 0;

        public bool GetGlobalSignalState(int index)
        {
            if (index < 0 || index >= GlobalSignalCountMax)
            {
                return false;
            }
            return index < 64 ? (CYVIREL.GsigLower & (1UL << index)) != 0 : (CYVIREL.GsigUpper & (1UL << (index - 64))) != 0;
        }

        /// <summary>
        /// Sets an input; only a simulating controller takes it.
        /// </summary>
        public void SetDigitalInputState(int index, bool state) => CYVIREL.SetDigitalInput(index, state);

        public void SetDigitalOutputState(int index, bool state) => CYVIREL.SetDigitalOutput(index, state);

        public void SetGlobalSignalState(int index, bool state) => CYVIREL.SetGlobalSignal(index, state);

        /// <summary>
        /// Name of an input; with overlay, the label of its use (tool, PLC interface) if it has one.
        /// </summary>
        public string GetDigitalInputName(int index, bool withOverlay = false) => GetName(CYVIREL.DInNames, m_inputOverlays, index, withOverlay);

        public string GetDigitalOutputName(int index, bool withOverlay = false) => GetName(CYVIREL.DOutNames, m_outputOverlays, index, withOverlay);

        public string GetGlobalSignalName(int index, bool withOverlay = false) => GetName(CYVIREL.GSigNames, m_globalSignalOverlays, index, withOverlay);

        private static string GetName(string[] names, Dictionary<int, string> overlays, int index, bool withOverlay)
        {
            if (withOverlay && overlays.TryGetValue(index, out string overlay))
            {
                return overlay;
            }
            return (index >= 0 && index < names.Length) ? names[index] ?? "" : "";
        }

        /// <summary>
        /// Takes new input names (the caller sends them to the controller).
        /// </summary>
        public void SetDigitalInputNames(IList<string> names) => SetNames(CYVIREL.DInNames, names);

        public void SetDigitalOutputNames(IList<string> names) => SetNames(CYVIREL.DOutNames, names);

        public void SetGlobalSignalNames(IList<string> names) => SetNames(CYVIREL.GSigNames, names);

        private void SetNames(string[] target, IList<string> names)
        {
            for (int i = 0; i < target.Length; i++)
            {
                target[i] = i < names.Count ? names[i] ?? "" : "";
            }
            DigitalIOConfigChanged?.Invoke();
        }

        /// <summary>
        /// True if the input exists on the present digital IO modules and is free for use (not the
        /// emergency stop monitoring input).
        /// </summary>
        public bool HasDigitalInput(int index) => HasDigitalInput(index, CYVIREL.DigitalIOModules.Count);

        /// <summary>
        /// True if the input exists on the first moduleCount modules; modules beyond the present ones
        /// follow them with the number of inputs per module of the configuration file.
        /// </summary>
        public bool HasDigitalInput(int index, int moduleCount)
        {
            return index != CYVIREL.BrakeConfig?.EStopMonitoringDIn
                && IsOnModules(index, moduleCount, m => m.FirstInput, m => m.InputCount, m_inputsPerModule);
        }

        public bool HasDigitalOutput(int index) => HasDigitalOutput(index, CYVIREL.DigitalIOModules.Count);

        public bool HasDigitalOutput(int index, int moduleCount)
        {
            return IsOnModules(index, moduleCount, m => m.FirstOutput, m => m.OutputCount, m_outputsPerModule);
        }

        private bool IsOnModules(int index, int moduleCount, Func<DigitalIOModule, int> first, Func<DigitalIOModule, int> count, int countPerModule)
        {
            List<DigitalIOModule> modules = CYVIREL.DigitalIOModules;
            int next = 0;
            for (int i = 0; i < moduleCount; i++)
            {
                int start = i < modules.Count ? first(modules[i]) : next;
                int end = start + (i < modules.Count ? count(modules[i]) : countPerModule);
                if (index >= start && index < end)
                {
                    return true;
                }
                next = Math.Max(next, end);
            }
            return false;
        }

        /// <summary>
        /// Labels the channels in use: the tool's outputs, the brake output and the inputs, outputs
        /// and global signals of the active PLC interface and its program triggers. Raises
        /// DigitalIOConfigChanged.
        /// </summary>
        public void UpdateIONameOverlays()
        {
            Dictionary<int, string> inputs = new Dictionary<int, string>();
            Dictionary<int, string> outputs = new Dictionary<int, string>();
            Dictionary<int, string> globalSignals = new Dictionary<int, string>();

            Tool tool = Tool;
            if (tool != null)
            {
                foreach (KeyValuePair<int, string> name in tool.GetDigitalOutputNames())
                {
                    outputs[name.Key] = name.Value;
                }
            }
            AddOverlay(outputs, CYVIREL.BrakeConfig?.BrakeDOut ?? -1, "Brake");

            PLCInterfaceConfig plc = CYVIREL.PLCInterfaceConfig;
            if (plc.flagActive)
            {
                AddOverlay(inputs, plc.InEnable, "PLC Enable");
                AddOverlay(inputs, plc.InRequestReference, "PLC Request reference");
                AddOverlay(inputs, plc.InPlay, "PLC Play");
                AddOverlay(inputs, plc.InPause, "PLC Pause");
                AddOverlay(inputs, plc.InAltStart, "PLC Alternative start");
                AddOverlay(inputs, plc.InAltStop, "PLC Alternative stop");
                AddOverlay(inputs, plc.InShutdown, "PLC Shutdown");
                AddOverlay(inputs, plc.InStartPlatformMission, "PLC Start platform mission");
                AddOverlay(inputs, plc.InAddJointCommand, "PLC Add joint command");
                AddOverlay(inputs, plc.InAddLinearCommand, "PLC Add linear command");
                AddOverlay(outputs, plc.OutNoError, "PLC No fault");
                AddOverlay(outputs, plc.OutError, "PLC Fault");
                AddOverlay(outputs, plc.OutRobotIsReferenced, "PLC Robot is referenced");
                AddOverlay(outputs, plc.OutProgramRunning, "PLC Program running");
                AddOverlay(outputs, plc.OutProgramNotRunning, "PLC Program not running");
                AddOverlay(outputs, plc.OutPlatformMissionRunning, "PLC Platform mission running");
            }
            foreach (PLCInterfaceTrigger trigger in CYVIREL.PLCProgramTriggers.Where(t => t.flagActive))
            {
                AddOverlay(trigger.signalType == PLCInterfaceTrigger.SignalType.GSignal ? globalSignals : inputs,
                    trigger.channel, "PLC Start " + Path.GetFileName(trigger.targetFileRelative));
            }

            m_inputOverlays = inputs;
            m_outputOverlays = outputs;
            m_globalSignalOverlays = globalSignals;
            DigitalIOConfigChanged?.Invoke();
        }

        private static void AddOverlay(Dictionary<int, string> overlays, int channel, string label)
        {
            if (channel >= 0)
            {
                overlays[channel] = label;
            }
        }

        private void OnDigitalIOModulesChanged()
        {
            DigitalIOConfigChanged?.Invoke();
        }

        #endregion

        #region Programs

        /// <summary>
        /// Uploads a program with all sub programs and path files it uses to the controller's
        /// programs folder, keeping their places relative to the program's folder.
        /// </summary>
        /// <param name="programFile">local program file</param>
        /// <param name="uploadedProgram">the program's name on the controller, to load it with</param>
        public void UploadProgramWithSubPrograms(string programFile, out string uploadedProgram)
        {
            string programFileAbsolute = Path.IsPathRooted(programFile) ? programFile : Path.Combine(PathSingleton.Instance.ProgramsBaseDir, programFile);
            string baseDir = Path.GetDirectoryName(programFileAbsolute);
            ProgramHelper.GetAllSubprograms(programFileAbsolute, out HashSet<string> subPrograms, out HashSet<string> pathFiles);
            subPrograms.UnionWith(pathFiles);

            uploadedProgram = ProgramHelper.TranslateToRemoteProgramFileName(baseDir, programFileAbsolute);
            CYVIREL.UploadProgram(programFileAbsolute, uploadedProgram);
            CYVIREL.UploadPrograms(ProgramHelper.TranslateToRemoteProgramFileNames(baseDir, subPrograms));
        }

        #endregion

        #region Update thread

        private void UpdateLoop()
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!m_stopRequested)
            {
                Thread.Sleep(UpdatePeriodMs);
                if (m_stopRequested)
                {
                    break;
                }
                CycleTimeAverage = 0.9 * CycleTimeAverage + 0.1 * watch.Elapsed.TotalMilliseconds;
                watch.Restart();
                try
                {
                    Update();
                }
                catch (Exception e)
                {
                    log.ErrorFormat("Could not update robot state: {0}", e.Message);
                }
            }
        }

        /// <summary>
        /// Takes the client's current values into a new RobotState (the platform pose of the
        /// localisation is kept), updates the tool, hands a kinematic error to the error handler and
        /// raises the events of changed values.
        /// </summary>
        private void Update()
        {
            RobotState state = new RobotState();
            CYVIREL.GetJoints(ref state.axis);
            CYVIREL.GetPositionBase(ref state.mat);
            state.UpdateABC();
            CYVIREL.GetPositionUser(ref state.matUser);
            state.matUser.GetABCDeg(out float a, out float b, out float c);
            state.A_User = a;
            state.B_User = b;
            state.C_User = c;
            state.toolState = CYVIREL.ToolState;
            CYVIREL.GetJointsPlatform(ref state.platformJoints);
            CYVIREL.GetPosePlatform(ref state.platformPosition);
            state.platformPositionSensor = m_robotState.platformPositionSensor;
            state.CartVelocity = CYVIREL.CartVelocity;
            state.IsValid = IsConnected && CYVIREL.HasReceivedStatus;
            m_robotState = state;
            Blackboard.Instance.SetPose(RobotName, RobotType.Replace('/', '\\'), state); // the scene reads the pose from here

            Tool?.UpdateState(state, CYVIREL.ToolAxes);
            KinematicState kinState = CYVIREL.GetKinState();
            if (kinState != KinematicState.Normal)
            {
                Blackboard.Instance.KinErrorHandler.SetKinematicState(kinState); // kept while it lasts; the handler clears it a second later
            }

            float ovr = CYVIREL.VelocityOverride;
            if (!ovr.Equals(m_lastOverride))
            {
                m_lastOverride = ovr;
                OverrideChanged?.Invoke();
            }
            MotionType jogMode = CYVIREL.JogMode;
            if (jogMode != m_lastJogMode)
            {
                m_lastJogMode = jogMode;
                JogModeChanged?.Invoke();
            }
            bool motorsEnabled = IsMotorsEnabled;
            if (motorsEnabled != m_lastMotorsEnabled)
            {
                m_lastMotorsEnabled = motorsEnabled;
                MotorsEnabledChanged?.Invoke();
            }
            string error = ErrorLong;
            if (error != m_lastError)
            {
                m_lastError = error;
                ErrorMessageChanged?.Invoke();
            }
        }

        private void OnIntermediateGoals(int cmdNr, ref List<Vector3> subgoals, int activeSubgoal)
        {
            IntermediateGoalsReceived?.Invoke();
        }

        #endregion

        /// <summary>
        /// Stops the update thread (it ends within one update period, without being waited for)
        /// and disconnects the client.
        /// </summary>
        public void Stop()
        {
            m_stopRequested = true;
            CYVIREL.Disconnect(true);
        }

        /// <summary>
        /// Stops the robot and releases its client.
        /// </summary>
        public void Dispose()
        {
            if (m_disposed)
            {
                return;
            }
            m_disposed = true;
            Stop();
            Tool = null;
            CYVIREL.DigitalIOModulesChanged -= OnDigitalIOModulesChanged;
            CYVIREL.PlcConfigChanged -= UpdateIONameOverlays;
            CYVIREL.PlcTriggersChanged -= UpdateIONameOverlays;
            CYVIREL.IntermediateGoals -= OnIntermediateGoals;
            CYVIREL.Dispose();
        }
    }
}
