/*
 * Keeps a TCP text-protocol session with a robot controller and mirrors the controller's reported
 * state in properties whose private setters raise a change event only when the value actually
 * differs. Two threads share the socket stream and the IsStopRequested flag. WriteLoop sends a
 * hello and then, every 50 ms, a heartbeat carrying the jog values; it also sends periodic monitor
 * requests and starts queued tasks one at a time. ReadLoop extracts each message framed by the
 * CRISTART and CRIEND markers, hands it to ParseString and, when it ends, sets the stop flag,
 * marks the connection lost and resets state. SendCommand frames and numbers every outgoing
 * command under one lock, and collections read by other threads sit behind reader-writer locks,
 * with getters that mostly return copies.
 */
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.PkgHardware;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
//-- log4 net
using log4net;
using System.Threading;
using System.Globalization;
using System.Windows;
using RobotControl.Apps;
using System.Windows.Documents;
using static RobotControl.Hardware.CoreProcessController;
using RobotControl.Programs;
using RobotControl.SensorDefinitions;

namespace RobotControl.Hardware
{
    /// <summary>
    /// Class for the CYVIREL Ethernet communication, check the robot control documentation for a CYVIREL description.
    /// </summary>
    public partial class LorviRel : HardwareProtocol, IDisposable
    {
        #region forked from class Robot

        public string ServerVersion { get; private set; } = "";

        public int ServerProductID { get; private set; }
        public int ServerVersionMajor { get; private set; }
        public int ServerVersionMinor { get; private set; }
        public bool IsSimulation { get; private set; }
        public VelocitySetting VelocitySetting { get; private set; }
        public float VelocityOverride { get; private set; }
        public double CartVelocity { get; private set; }

        /**
         * INTERNAL BACKING FIELDS BEGIN
         * Every field with the getter/setter and event trigger must have 
         * a corresponding private field, as it will trigger the event.
         */
        private RobotControl.Kinematic.KinematicState kinState;
        /// <summary>
        /// Written only through OperationMode, whose setter raises no event, unlike most other
        /// mirrored values here.
        /// </summary>
        private RobotMaster.OpMode opMode;
        private ulong m_digitalInStates;
        /// <summary>
        /// Every visibility mask starts with all 64 bits set, so until the controller sends other
        /// masks nothing is hidden; the matching setters raise DIOVisibilityChanged on any change.
        /// </summary>
        private ulong m_digitalInVisibility = unchecked(0xFFFFFFFFFFFFFFFF);
        private ulong m_digitalOutStates;
        private ulong m_digitalOutVisibility = unchecked(0xFFFFFFFFFFFFFFFF);
        private ulong m_gsigLower;
        private ulong m_gsigLowerVisibility = unchecked(0xFFFFFFFFFFFFFFFF);
        private ulong m_gsigUpper;
        private ulong m_gsigUpperVisibility = unchecked(0xFFFFFFFFFFFFFFFF);

        private readonly SortedList<string, SensorInformation> m_Sensors = new SortedList<string, SensorInformation>();
        private readonly Mutex m_SensorMutex = new Mutex();

        private string deviceID = "";

        /// <summary>
        /// A public delegate field rather than an event, so outside code can replace the whole
        /// invocation list or invoke it directly, not just add or remove handlers.
        /// </summary>
        public VirtualBoxChangeHandler VirtualBoxChanged;

        /// <summary>
        /// INTERNAL BACKING FIELDS END
        /// </summary>

        public readonly string[] DOutNames = new string[RobotMaster.DigitalOutputCountMax];
        /// <summary>
        /// Name tables are sized by the RobotMaster maximum counts, not by the channels a
        /// controller has, and their entries stay null until assigned.
        /// </summary>
        public readonly string[] DInNames = new string[RobotMaster.DigitalInputCountMax];
        public readonly string[] GSigNames = new string[RobotMaster.GlobalSignalCountMax];

        private readonly PLCInterfaceConfig m_plcInterfaceConfig = new PLCInterfaceConfig();
        /// <summary>
        /// Both timestamps start at construction time, so any age measured from them starts small
        /// rather than from DateTime.MinValue.
        /// </summary>
        private DateTime m_plcInterfaceLastReceived = DateTime.Now;
        private DateTime m_plcInterfaceEnabledLastReceived = DateTime.Now;
        private readonly List<PLCInterfaceTrigger> m_plcProgramTriggers = new List<PLCInterfaceTrigger>();
        /// <summary>
        /// Guards m_plcProgramTriggers; PLCProgramTriggers reads under it and returns a copy, so
        /// callers never enumerate the live list.
        /// </summary>
        private readonly ReaderWriterLockSlim m_plcProgramTriggersLock = new ReaderWriterLockSlim();

        private DOutTargetState[] DOutResetStates;
        private DOutTargetState[] DOutErrorStates;

        public List<ExternalAxis> ExternalAxesConfig;

        /// <summary>
        /// Starts as an empty list, not null, so callers can enumerate it before the controller has
        /// sent any axis data.
        /// </summary>
        public List<bool> ZeroTorqueAllowedAxes { get; private set; } = new List<bool>();

        private bool m_isZeroTorqueAllowed;

        private bool m_IsZeroTorqueEnabled;

        private GeneralProjectConfigInfo m_ProjectConfigInfo;

        private LicenseData License;

        private HashSet<string> m_LicenseFeatures;
        /// <summary>
        /// Guards m_LicenseFeatures; the LicenseFeatures getter reads the field only while holding
        /// the read lock.
        /// </summary>
        private readonly ReaderWriterLockSlim m_licenseLock = new ReaderWriterLockSlim();

        public BrakeConfiguration BrakeConfig;
        private ModbusConfiguration m_ModbusConfig;
        private CloudConfiguration m_CloudConfig;

        private PathGenerationConfiguration m_pathGenConfiguration;

        public OperationStatistics OperationStats;

        private TranslateKinematicResult m_TranslateKinResult;

        /// <summary>
        /// Both version parts start at -1, a value a real major or minor number would not take.
        /// </summary>
        private int m_embeddedConfiguratorVersionMajor = -1, m_embeddedConfiguratorVersionMinor = -1;

        /// <summary>
        /// These nullable flags start as null, a third state apart from true and false, and stay
        /// null until something assigns them.
        /// </summary>
        private bool? m_embeddedConfiguratorFound;

        private bool? m_isWiFiConfigSupported;

        private string m_isWiFiConfigSupportedErrorMsg = "";

        private bool? m_isEthernetConfigSupported;

        private string m_isEthernetConfigSupportedErrorMsg = "";

        private WiFiStatus? WiFiState;

        private StaticIPConfig? StaticIPConfiguration;

        /// <summary>
        /// Starts as true; IsConnectionActive logs and raises IsActiveChanged only when this value
        /// flips.
        /// </summary>
        private bool connectionActive = true;

        private ReferencingState RefState;

        public ReferencingConfiguration RefConfig;
        #endregion

        private string m_tool;

        /// <summary>
        /// Stores the app status received from the robot controller
        /// </summary>
        private List<AppStatus> AppStatusList;

        private AppBackup m_AppBackup;

        private AppInstallFeedback m_AppInstallFeedback;

        public event ChangedHandler MainMotionProgramChanged;
        public event ChangedHandler MainLogicProgramChanged;
        public event ChangedHandler MainMissionChanged;
        public event ChangedHandler ActiveMotionProgramInfoChanged;
        public event ChangedHandler ActiveLogicProgramInfoChanged;

        public event ChangedHandler MotionProgramReplayModeChanged;
        public event ChangedHandler LogicProgramReplayModeChanged;
        public event ChangedHandler MissionReplayModeChanged;
        public event ChangedHandler MotionProgramRunStateChanged;
        public event ChangedHandler LogicProgramRunStateChanged;
        public event ChangedHandler MissionRunStateChanged;
        public event ChangedHandler DigitalIOModulesChanged;
        public event ChangedHandler AxisConfigurationUpdated;
        public event ChangedHandler DigitalInputStatesChanged;
        public event ChangedHandler DigitalOutputStatesChanged;
        public event ChangedHandler GlobalSignalStatesChanged;
        public event ChangedHandler DIOVisibilityChanged;
        public event ChangedHandler ErrorCodesChanged;
        public event ChangedHandler ToolIDChanged;
        public event ChangedHandler PlcConfigChanged;
        public event ChangedHandler PlcTriggersChanged;
        public event ChangedHandler ProjectFileChanged;
        public event ChangedHandler ZeroTorqueChanged;
        public event ChangedHandler ActiveMissionInfoChanged;
        public event ChangedHandler MissionCompleted;
        public event ChangedHandler SLAMParametersReceived;
        public event BoolChangedHandler IsActiveChanged;
        public event IntermediateGoalsReceived IntermediateGoals;
        public event PoseChangedHandler OnMapPoseChange;
        public event LogCYVIRELHandler LogCYVIREL;

        /// <summary>
        /// Receives every LogCYVIREL message, because the constructor subscribes its
        /// OnLogMessageReceived handler.
        /// </summary>
        private readonly RemoteCoreFileLogger m_remoteCoreFileLogger = new RemoteCoreFileLogger();
        private readonly ReaderWriterLockSlim m_logLock = new ReaderWriterLockSlim();
        /// <summary>
        /// In-memory log list; it is read only under m_logLock through LogMessages.
        /// </summary>
        private readonly LinkedList<LogEntry> m_log = new LinkedList<LogEntry>();

        /// <summary>
        /// Returns a snapshot array taken under the read lock, so callers can iterate it while new
        /// entries are being added to the list.
        /// </summary>
        public LogEntry[] LogMessages
        {
            get
            {
                m_logLock.EnterReadLock();
                try
                {
                    return m_log.ToArray();
                }
                finally
                {
                    m_logLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Reader-writer lock kept next to the download state in m_Download.
        /// </summary>
        private readonly ReaderWriterLockSlim m_DownloadMutex = new ReaderWriterLockSlim();

        private DownloadData m_Download = new DownloadData();

        /// <summary>
        /// Reader-writer lock kept next to m_ListFilesData, the per-request file listing entries
        /// keyed by an int.
        /// </summary>
        private readonly ReaderWriterLockSlim m_ListFilesMutex = new ReaderWriterLockSlim();

        private readonly Dictionary<int, ListFilesData> m_ListFilesData = new Dictionary<int, ListFilesData>();

        /// <summary>
        /// Readonly, so the same VariablesManager instance lives as long as this object;
        /// ActiveNumberVariables and ActivePositionVariables read their names from it.
        /// </summary>
        public readonly VariablesManager Variables = new VariablesManager();

        /// <summary>
        /// Names of the number variables the controller currently reports (as kept in <see cref="Variables"/>).
        /// </summary>
        public IEnumerable<string> ActiveNumberVariables => Variables.NumberVariableNames;

        /// <summary>
        /// Names of the position variables the controller currently reports (as kept in <see cref="Variables"/>).
        /// </summary>
        public IEnumerable<string> ActivePositionVariables => Variables.PositionVariableNames;

        private readonly Mutex m_VariableNamesMutex = new Mutex();
        private readonly ReaderWriterLockSlim m_VariableNamesLock = new ReaderWriterLockSlim();
        private string[] m_VariableNames;

        private RunState m_motionProgramRunState;

        private RunState m_logicProgramRunState;

        private RunState m_missionRunState;

        private ReplayMode m_motionProgramReplayMode;

        private ReplayMode m_logicProgramReplayMode;

        private ReplayMode m_missionReplayMode;

        public event UserFramesChangedHandler UserFramesChanged;

        /// <summary>
        /// User frames sorted by name; GetUserFrames reads them only under m_ProtectUserFrames.
        /// </summary>
        private SortedList<string, UserFrame> m_UserFrames = new SortedList<string, UserFrame>();
        private readonly ReaderWriterLockSlim m_ProtectUserFrames = new ReaderWriterLockSlim();

        /// <summary>
        /// The active frame name starts as BaseFrame, so there is a valid frame name before any
        /// user frame has been received.
        /// </summary>
        private string m_ActiveUserFrame = BaseFrame;
        public event ActiveFrameChangedHandler ActiveFrameChanged;

        public event ConnectionChangeHandler ConnectionChanged;

        private bool isConnected;

        /// <summary>
        /// Assigning the current value again does nothing; only a real change stores the value and
        /// raises ConnectionChanged with the new state.
        /// </summary>
        public override bool IsConnected
        {
            get => isConnected;
            protected set
            {
                if (isConnected != value)
                {
                    isConnected = value;
                    ConnectionChanged?.Invoke(value);
                }
            }
        }
        public string RemoteSoftwareName { get; private set; } = "";
        public int MissionCurrentCmd { get; private set; } = -1;

        public string MissionFileActive { get; private set; } = "";

        public string RobotProgramFile { get; private set; } = "";
        public string RobotProgramFileActive { get; private set; } = "";

        public string LogicProgramFile { get; private set; } = "";
        public string LogicProgramFileActive { get; private set; } = "";

        public int RobotProgramCurrentCmd { get; private set; } = -1;
        public int LogicProgramCurrentCmd { get; private set; } = -1;

        /// <summary>
        /// Starts as true, so SendCommand returns -1 and both loops stay idle until the flag is
        /// cleared; a write failure or the end of ReadLoop sets it to true again.
        /// </summary>
        public bool IsStopRequested { get; private set; } = true;

        private readonly Matrix44 pos = new Matrix44();
        private readonly Matrix44 posUser = new Matrix44();

        private readonly Vector3 platformPosition = new Vector3();
        private double platformHeading = 0;
        /// <summary>
        /// Nine jog values, all sent in every ALIVEJOG heartbeat, scaled by 100 there.
        /// </summary>
        private readonly double[] jogValues = new double[9];
        private string ipAddress = "192.168.3.11";
        /// <summary>
        /// The port defaults to 3920 and can only be changed from inside this class.
        /// </summary>
        public int Port { get; private set; } = 3920;

        /// <summary>
        /// Socket and stream are shared by both loops; ReadLoop closes both when it ends.
        /// </summary>
        private TcpClient clientSocket;
        private NetworkStream serverStream;

        /** A way of separating remote requests. Started with 1 rather than 0 to ensure
            * that a 0 value sent by robot control is interpreted as unused
            */
        private int sendCnt = 1;
        /// <summary>
        /// Serialises SendCommand, so the counter read, the write and the counter increment happen
        /// as one step per message and concurrent callers never interleave bytes on the stream.
        /// </summary>
        private readonly object m_sendLock = new object();

        private readonly Dictionary<int, CmdAck> CmdAcknowledgements = new Dictionary<int, CmdAck>();

        /// <summary>
        /// One thread runs ReadLoop and the other WriteLoop.
        /// </summary>
        private Thread m_ReadLoopThread, m_WriteLoopThread;

        public readonly RemoteServices rServices;

        private readonly AudioData m_AudioData = new AudioData();
        public DateTime IsMutedLastReceived { get; private set; } = DateTime.Now;
        private ReaderWriterLockSlim DownloadFilePromtLock = new ReaderWriterLockSlim();
        private HashSet<string> DownloadFilePromtLockedFiles = new HashSet<string>();

        private bool m_loggerStarted = false;

        /// <summary>
        /// Fixed table of 256 CAN bridge messages, filled in the constructor.
        /// </summary>
        private readonly CANBridgeMsg[] canMsgBuffer;

        /// <summary>
        /// Needs a RemoteServices instance; the IpAddress setter later copies every new address
        /// into it.
        /// </summary>
        public LorviRel(RemoteServices rs)
        {
            rServices = rs;
            canMsgBuffer = new CANBridgeMsg[256];
            // The entries are assigned field by field in place, which only works because
            // CANBridgeMsg is a value type. Each entry starts with id -1, no new-data flag, an
            // 8-byte data array and zero length and times.
            for (int i = 0; i < 256; i++)
            {
                canMsgBuffer[i].flagNewData = false;
                canMsgBuffer[i].id = -1;
                canMsgBuffer[i].data = new byte[8];
                canMsgBuffer[i].length = 0;
                canMsgBuffer[i].time = 0;
                canMsgBuffer[i].systemTime = 0;
                canMsgBuffer[i].winTime = DateTime.Now;
            }
            // Subscribes this instance to the app manager's UI events for as long as the manager
            // keeps the handler.
            AppManager.Instance.UIEvent += new AppManager.AppUIEventHandler(OnAppUIEvent);
            // Routes every LogCYVIREL message to the remote file logger as well as to any other
            // subscribers.
            LogCYVIREL += m_remoteCoreFileLogger.OnLogMessageReceived;
        }

        public MotionType JogMode { get; private set; }

        public KinematicState GetKinState()
        {
            return kinState;
        }

        /// <summary>
        /// Inputs are kept as one 64-bit mask; the private setter raises DigitalInputStatesChanged
        /// only when at least one bit differs.
        /// </summary>
        public ulong DigitalInStates
        {
            get
            {
                return m_digitalInStates;
            }
            private set
            {
                if (m_digitalInStates != value)
                {
                    m_digitalInStates = value;
                    DigitalInputStatesChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// The setter raises DigitalOutputStatesChanged only when at least one bit of the output
        /// mask differs.
        /// </summary>
        public ulong DigitalOutStates
        {
            get
            {
                return m_digitalOutStates;
            }
            private set
            {
                if (m_digitalOutStates != value)
                {
                    m_digitalOutStates = value;
                    DigitalOutputStatesChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// The global signals are split into a lower and an upper 64-bit word, and a change in
        /// either word raises the same GlobalSignalStatesChanged event.
        /// </summary>
        public ulong GsigLower
        {
            get
            {
                return m_gsigLower;
            }
            private set
            {
                if (m_gsigLower != value)
                {
                    m_gsigLower = value;
                    GlobalSignalStatesChanged?.Invoke();
                }
            }
        }

        public ulong GsigUpper
        {
            get
            {
                return m_gsigUpper;
            }
            private set
            {
                if (m_gsigUpper != value)
                {
                    m_gsigUpper = value;
                    GlobalSignalStatesChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// All four visibility setters share DIOVisibilityChanged, so a handler learns that some
        /// mask changed but not which one.
        /// </summary>
        public ulong DigitalInVisibility
        {
            get
            {
                return m_digitalInVisibility;
            }
            private set
            {
                if (m_digitalInVisibility != value)
                {
                    m_digitalInVisibility = value;
                    DIOVisibilityChanged?.Invoke();
                }
            }
        }

        public ulong DigitalOutVisibility
        {
            get
            {
                return m_digitalOutVisibility;
            }
            private set
            {
                if (m_digitalOutVisibility != value)
                {
                    m_digitalOutVisibility = value;
                    DIOVisibilityChanged?.Invoke();
                }
            }
        }

        public ulong GsigLowerVisibility
        {
            get
            {
                return m_gsigLowerVisibility;
            }
            private set
            {
                if (m_gsigLowerVisibility != value)
                {
                    m_gsigLowerVisibility = value;
                    DIOVisibilityChanged?.Invoke();
                }
            }
        }

        public ulong GsigUpperVisibility
        {
            get
            {
                return m_gsigUpperVisibility;
            }
            private set
            {
                if (m_gsigUpperVisibility != value)
                {
                    m_gsigUpperVisibility = value;
                    DIOVisibilityChanged?.Invoke();
                }
            }
        }

        public RobotMaster.OpMode OperationMode
        {
            get
            {
                return opMode;
            }
            // Unlike the other state setters this one is public and raises no event, so
            // subscribers are not told about mode changes.
            set
            {
                if (opMode != value)
                {
                    opMode = value;
                }
            }
        }

        public string DeviceID
        {
            get
            {
                // A null ID or the value "n/a" both come back as an empty string, so callers only
                // need to test for empty.
                if (deviceID == null || deviceID == "n/a")
                {
                    return "";
                }
                return deviceID;
            }
            private set
            {
                deviceID = value;
            }
        }

        public string RemoteDataDirectory { get; private set; }

        public string RemoteProjectFile { get; private set; }

        public string RemotePlatformType { get; private set; }

        public bool IsVirtualBoxActive { get; private set; }

        public Vector3 VirtualBoxMin { get; private set; }

        public Vector3 VirtualBoxMax { get; private set; }

        /// <summary>
        /// Returns the single readonly config instance itself, not a copy, so changes made by
        /// callers act on the shared object.
        /// </summary>
        public PLCInterfaceConfig PLCInterfaceConfig
        {
            get
            {
                return m_plcInterfaceConfig;
            }
        }

        public List<PLCInterfaceTrigger> PLCProgramTriggers
        {
            get
            {
                m_plcProgramTriggersLock.EnterReadLock();
                try
                {
                    // Returns a new list made under the read lock; adding to or removing from it
                    // does not change the stored triggers.
                    return new List<PLCInterfaceTrigger>(m_plcProgramTriggers);
                }
                finally
                {
                    m_plcProgramTriggersLock.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Both zero-torque setters raise ZeroTorqueChanged, and only when their own value changes.
        /// </summary>
        public bool IsZeroTorqueAllowed
        {
            get
            {
                return m_isZeroTorqueAllowed;
            }
            private set
            {
                if (m_isZeroTorqueAllowed != value)
                {
                    m_isZeroTorqueAllowed = value;
                    ZeroTorqueChanged?.Invoke();
                }
            }
        }

        public bool IsZeroTorqueEnabled
        {
            get
            {
                return m_IsZeroTorqueEnabled;
            }
            private set
            {
                if (m_IsZeroTorqueEnabled != value)
                {
                    m_IsZeroTorqueEnabled = value;
                    ZeroTorqueChanged?.Invoke();
                }
            }
        }

        public HashSet<string> LicenseFeatures
        {
            get
            {
                m_licenseLock.EnterReadLock();
                try
                {
                    // Returns the stored set itself when there is one, so callers see later
                    // changes to it and can use it outside the lock; when none is stored yet, each
                    // call gets a new empty set.
                    if (m_LicenseFeatures != null)
                    {
                        return m_LicenseFeatures;
                    }
                    return new HashSet<string>();
                }
                finally
                {
                    m_licenseLock.ExitReadLock();
                }
            }
        }

        public bool IsLocalHost
        {
            // A string that parses as an IP address is tested with IsLoopback, which covers every
            // 127.x.x.x address and ::1. Only strings that do not parse fall through to the text
            // comparison, where "localhost" is the case that can match.
            get => System.Net.IPAddress.TryParse(IpAddress, out System.Net.IPAddress ipAddress) ? System.Net.IPAddress.IsLoopback(ipAddress) : IpAddress == "localhost" || IpAddress == "127.0.0.1";
        }

        public float CycleTimeMax { get; private set; }

        public float Workload { get; private set; }

        public override string ProtocolName
        {
            get
            {
                // For example, ProtocolVersion 3 yields "CYVIREL ver. 3", while the default 0
                // yields "CYVIREL legacy".
                if (ProtocolVersion > 0)
                {
                    return "CYVIREL ver. " + ProtocolVersion;
                }
                return "CYVIREL legacy";
            }
        }

        /// <summary>
        /// Try to reference the joints on the connected platform
        /// </summary>
        public override void ReferenceJoints()
        {
            // Returns without sending when there is no connection, so the caller gets no error
            // report in that case.
            if (!IsConnected)
                return;

            string command = "CMD ReferenceAllJoints";
            SendCommand(command);
        }

        public override void ReferenceSingleJoint(AxisType type, int nr)
        {
            // Maps the axis type to a one-letter prefix. External axis 2, for example, becomes
            // "CMD ReferenceSingleJoint E2". An unknown type is logged and nothing is sent, and
            // unlike ReferenceJoints there is no IsConnected check here.
            char c;
            switch (type)
            {
                case AxisType.Robot:
                    c = 'A';
                    break;
                case AxisType.External:
                    c = 'E';
                    break;
                case AxisType.Tool:
                    c = 'T';
                    break;
                case AxisType.Platform:
                    c = 'P';
                    break;
                default:
                    log.ErrorFormat("CYVIREL: Can not reference axis {0}, invalid type '{1}'", nr, type);
                    return;
            }

            string command = $"CMD ReferenceSingleJoint {c}{nr}";
            SendCommand(command);
        }

        /// <summary>
        /// Heartbeat thread: it sends the hello once, then repeats every 50 ms until
        /// IsStopRequested is set. Each pass sends the jog values, sends monitor requests about
        /// once per second and moves the queued-task chain forward.
        /// </summary>
        private void WriteLoop()
        {
            // Invariant culture makes the decimal separator a dot whatever the PC's regional
            // settings.
            NumberFormatInfo en = CultureInfo.InvariantCulture.NumberFormat;
            // waitTimes counts elapsed milliseconds in steps of waitMs and wraps at 10000, giving
            // a cheap timer for the once-per-second requests.
            int waitTimes = 0, waitMs = 50;
            //-- Send hello
            SendHello();
            while (!IsStopRequested)
            {
                try
                {
                    //-- Send heartbeat
                    string req = "ALIVEJOG "
                        + (100 * jogValues[0]).ToString("0.0", en) + " "
                        + (100 * jogValues[1]).ToString("0.0", en) + " "
                        + (100 * jogValues[2]).ToString("0.0", en) + " "
                        + (100 * jogValues[3]).ToString("0.0", en) + " "
                        + (100 * jogValues[4]).ToString("0.0", en) + " "
                        + (100 * jogValues[5]).ToString("0.0", en) + " "
                        + (100 * jogValues[6]).ToString("0.0", en) + " "
                        + (100 * jogValues[7]).ToString("0.0", en) + " "
                        + (100 * jogValues[8]).ToString("0.0", en);

                    // Each jog value is multiplied by 100 and written with one decimal, so 0.25 is
                    // sent as 25.0. The Replace keeps the message limited to dots as decimal
                    // separators.
                    SendCommand(req.Replace(",", "."));

                    //-- Request CoreMonitorData from the controller
                    if (waitTimes % 1000 < waitMs)
                    {
                        // The monitor condition holds whenever waitTimes is a multiple of 1000 (0,
                        // 1000, 2000 …). With 50 ms steps that is every 20th pass, roughly once
                        // per second plus send time.
                        RequestBoardTemperatures();

                        //-- Request each 1s new Motortemperatures
                        RequestMotorTemperatures();
                        // A voltage request is only sent when the current robot has a platform; a
                        // null robot counts as no platform.
                        if (KinematicsManager.Instance.Robot?.HasPlatform ?? false)
                        {
                            RequestVoltage();
                        }
                    }

                    // An upgradeable read lock lets this thread inspect the queue and move to the
                    // write lock only when it has to remove an entry. Only one thread at a time
                    // can hold the upgradeable mode.
                    m_queuedTasksLock.EnterUpgradeableReadLock();
                    try
                    {
                        if (m_queuedTasks.Count > 0)
                        {
                            // Tasks run strictly in queue order. Only the head task is ever
                            // started, and only while it is still in the Created state.
                            if (m_queuedTasks.First.Value.Status == TaskStatus.Created)
                            {
                                m_queuedTasks.First.Value.Start();
                            } else if (m_queuedTasks.First.Value.IsCompleted)
                            {
                                // A finished head is removed and the next task is started in the
                                // same pass, so a chain of tasks does not wait an extra 50 ms
                                // between entries.
                                m_queuedTasksLock.EnterWriteLock();
                                try
                                {
                                    m_queuedTasks.RemoveFirst();
                                    if (m_queuedTasks.Count > 0)
                                        m_queuedTasks.First.Value.Start();
                                } finally
                                {
                                    m_queuedTasksLock.ExitWriteLock();
                                }
                            }
                        }
                    }
                    finally
                    {
                        m_queuedTasksLock.ExitUpgradeableReadLock();
                    }

                    //-- Counter
                    waitTimes = (waitTimes + waitMs) % 10000;

                    // Sleeping between passes sets the heartbeat rate. The catch below swallows
                    // any exception, including an interrupt during this sleep, and the loop then
                    // just tests the stop flag again.
                    Thread.Sleep(waitMs);
                }
                catch
                {
                    //-- Thread can be killed while it is sleeping
                }
            }

            // Reached only once IsStopRequested is true, set either by ReadLoop's cleanup or by a
            // failed write in SendCommand.
            log.Info("CYVIREL write loop stopped");
        }

        private void SendHello()
        {
            // The software name is backslash-escaped and quoted so that spaces in it stay one
            // token. The timestamp is UTC in the sortable "s" pattern (yyyy-MM-ddTHH:mm:ss),
            // without an offset suffix.
            string command = "INFO Hello "
                + '"' + StringUtils.EscapeBackslash(App.SWNameShort) + '"'
                + ' ' + (App.SWVersionMajorMinorPatch) + ' '
                + DateTime.Now.ToUniversalTime().ToString("s");

            int outMsgCnt = SendCommand(command);
            // Any negative result is one of SendCommand's error codes; the code is logged and the
            // write loop carries on with its heartbeats anyway.
            if (outMsgCnt < 0)
            {
                log.ErrorFormat("Could not send Hello message: {0}", outMsgCnt);
            }
        }

        /// <summary>
        /// Frames a command as CRISTART, counter, command text, CRIEND and writes it as UTF-8. On
        /// success it returns the counter used, which is never below 1. On failure it returns -1
        /// when stopping, -2 when the text contains a frame marker, -4 when there is no stream and
        /// -3 when the write throws.
        /// </summary>
        public int SendCommand(string cmd)
        {
            if (IsStopRequested) return -1;

            // A command containing either marker would make the reader end or restart the frame in
            // the wrong place, so it is refused before anything is written.
            if (cmd.Contains(TOKEN_CRISTART) || cmd.Contains(TOKEN_CRIEND))
            {
                log.ErrorFormat("Could not send message to robot controller, it contains a reserved token: '{0}'", cmd);
                return -2;
            }

            // Reads the shared field once, so a concurrent reset of serverStream cannot change the
            // stream between the null check and the write.
            NetworkStream s = serverStream;
            if (s == null)
            {
                log.Error("Could not send message, stream is null");
                return -4;
            }

            lock (m_sendLock)
            {
                int outMsgCnt = sendCnt;
                string msg = TOKEN_CRISTART + " " + outMsgCnt + " " + cmd + " " + TOKEN_CRIEND;
                // Length is only checked and warned about, never cut. The warning shows at most
                // the first 32 characters of the message.
                if (msg.Length > REMOTE_BUFFER_LENGTH_WARNING)
                {
                    log.WarnFormat("CYVIREL message may be longer than the Core's receive buffer! Length: {0}, Message: \"{1}...\"", msg.Length, msg.Substring(0, Math.Min(32, msg.Length)));
                }

                try
                {
                    byte[] sendBytes = Encoding.UTF8.GetBytes(msg);

                    s.Write(sendBytes, 0, sendBytes.Length);
                    s.Flush();
                    // The counter only advances after a successful write and flush, so a failed
                    // send does not use up a number.
                    sendCnt++;
                    //-- Restart counter at some point
                    if (sendCnt >= 10000)
                    {
                        // Wraps from 9999 back to 1, so the counter never takes the value 0.
                        sendCnt = 1;
                    }
                    return outMsgCnt;
                }
                catch (Exception e)
                {
                    log.ErrorFormat("Could not write to robot controller: {0}", e.Message);
                    // One failed write sets the stop flag, which ends both loops and makes every
                    // later SendCommand return -1.
                    IsStopRequested = true;
                }
            }
            // Only reached when the write threw, so -3 means a transport failure.
            return -3;
        }

        #region CYVIRELRead

        /// <summary>
        /// Reader thread: it pulls framed messages off the stream and passes each to ParseString.
        /// It ends on a stop request, on a lost socket, or after 10 s without a complete message.
        /// Every exit path, including exceptions, then runs the shared cleanup at the end.
        /// </summary>
        private void ReadLoop()
        {
            try
            {
                log.InfoFormat("Connected to robot controller: {0}", IpAddress);

                //-- Wait a little bit
                Wait(50);

                //-- Flush several times: Flush with an empty buffer does nothing...
                serverStream.Flush();
                serverStream.Flush();
                serverStream.Flush();

                // checkTime is reset on every complete message and drives the 10 s inactivity
                // limit. msgTimeout is never reset and only matters until the first message.
                DateTime checkTime = DateTime.Now;
                DateTime msgTimeout = DateTime.Now;

                bool responseReceived = false;

                // 400 KB is the largest frame, markers included, that can be taken in; anything
                // longer is dropped.
                byte[] buf = new byte[1024 * 400]; //-- Alloc 400 KB
                while (!IsStopRequested && clientSocket.Connected && DateTime.Now.Subtract(checkTime).TotalSeconds < 10)
                {
                    try
                    {
                        if (serverStream.DataAvailable)
                        {
                            //-- Get start token
                            bool foundStart = false;
                            // Only scans while bytes are already waiting, so this search never
                            // blocks; any bytes before the start marker are thrown away.
                            while (serverStream.DataAvailable && !IsStopRequested)
                            {
                                // Keeps the last eight bytes read in buf[0..7], shifting left by
                                // one per new byte, so that when CRISTART matches it already sits
                                // at the front of the buffer and the body can follow from index 8.
                                buf[0] = buf[1];
                                buf[1] = buf[2];
                                buf[2] = buf[3];
                                buf[3] = buf[4];
                                buf[4] = buf[5];
                                buf[5] = buf[6];
                                buf[6] = buf[7];
                                buf[7] = (byte)serverStream.ReadByte();

                                if (buf[0] == 'C'
                                    && buf[1] == 'R'
                                    && buf[2] == 'I'
                                    && buf[3] == 'S'
                                    && buf[4] == 'T'
                                    && buf[5] == 'A'
                                    && buf[6] == 'R'
                                    && buf[7] == 'T')
                                {
                                    foundStart = true;
                                    break;
                                }
                            }

                            if (foundStart)
                            {
                                bool foundEnd = false;
                                int k = 0;

                                //-- Read until end token found
                                k = 8;
                                // From here ReadByte blocks until more bytes arrive, so a frame
                                // that stops midway holds this loop until the rest comes, an error
                                // occurs or a stop is requested.
                                while (k < buf.Length && !IsStopRequested)
                                {
                                    buf[k] = (byte)serverStream.ReadByte();
                                    k++;

                                    // After each byte, k points one past the newest byte, so
                                    // buf[k-6..k-1] are the last six bytes read. When they spell
                                    // CRIEND, buf[0..k) runs from the C of the start marker to the
                                    // D of the end marker.
                                    if (buf[k - 6] == 'C'
                                        && buf[k - 5] == 'R'
                                        && buf[k - 4] == 'I'
                                        && buf[k - 3] == 'E'
                                        && buf[k - 2] == 'N'
                                        && buf[k - 1] == 'D')
                                    {
                                        foundEnd = true;
                                        break;
                                    }
                                }

                                //-- Have we received a full message?
                                if (foundEnd)
                                {
                                    String msg = Encoding.UTF8.GetString(buf, 0, k);
                                    // ParseString gets the whole frame, both markers included.
                                    ParseString(msg);
                                    responseReceived = true;
                                    // Only complete messages reset the inactivity timer, so
                                    // traffic that never forms a full frame still leads to the 10
                                    // s timeout.
                                    checkTime = DateTime.Now;
                                }
                                else
                                {
                                    //-- Something went wrong...
                                    if (!IsStopRequested)
                                    {
                                        // A full buffer without an end marker drops the frame and
                                        // logs only its first 64 bytes. The bytes that follow are
                                        // skipped by the next start-marker search.
                                        String msg = Encoding.UTF8.GetString(buf, 0, 64);
                                        log.ErrorFormat("CYVIREL-Client: Dropped too long message starting with '{0}'...", msg);
                                    }
                                }
                            }
                        }
                        else
                        {
                            //-- Loop while waiting: Make sure read thread reacts when robot drives
                            System.Threading.Thread.Sleep(10);
                        }
                    }
                    catch (Exception)
                    {
                        // Any read or parse error is swallowed and the loop continues after 1 ms.
                        // A partly read frame is lost, and the next pass searches for a new start
                        // marker.
                        Thread.Sleep(1);
                    }

                    //-- Is this a direct connection?
                    if (!responseReceived)
                    {
                        // This check is outside the inner try, so the exception thrown here
                        // reaches the outer catch. There it is logged and the same cleanup runs.
                        // Once any message has arrived the check stops applying.
                        if (DateTime.Now.Subtract(msgTimeout).TotalSeconds >= 5)
                        {
                            throw new Exception($"Could not connect to robot control at address \"{this.IpAddress}\", it did not respond");
                        }
                    }
                }

                // The branches are tested in order, so when several reasons hold the stop request
                // is reported first.
                if (IsStopRequested)
                {
                    log.Info("CYVIREL read loop stopped: stop requested");
                }
                else if (!clientSocket.Connected)
                {
                    log.Info("CYVIREL read loop stopped: client socket disconnected");
                }
                else if (DateTime.Now.Subtract(checkTime).TotalSeconds >= 10)
                {
                    log.Info("CYVIREL read loop stopped: connection timed out");
                }
                else
                {
                    log.Info("CYVIREL read loop stopped");
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not read from robot controller: {0}", e.Message);
                log.Info("CYVIREL read loop stopped");
            }

            // Setting the flag here also ends WriteLoop and makes SendCommand refuse new messages.
            // IsConnected then raises ConnectionChanged(false) if the state was connected.
            IsStopRequested = true;
            IsConnected = false;

            ErrorShort = "NotConnected";

            //-- Remove any callbacks of apps
            AppManager.Instance.UnregisterAll();

            //-- Cleanup
            if (serverStream != null)
            {
                // Closing the stream and socket here means a new session needs a new socket and
                // stream.
                serverStream.Close();
            }

            if (clientSocket != null)
            {
                clientSocket.Close();
            }

            // Runs last, after the socket is closed, so values are cleared only once no more
            // messages can be parsed.
            ResetValues(); //-- Clear all variable
            log.Info("CYVIREL read thread stopped");
        }

        #endregion CYVIRELRead

        /// <summary>
        /// Stays 0 until set from inside this class; ProtocolName reports 0 as the legacy protocol.
        /// </summary>
        public int ProtocolVersion { get; private set; } = 0;

        public int RobotProgramCommandCount { get; private set; }

        public int LogicProgramCommandCount { get; private set; }

        /// <summary>
        /// The three run-state properties and the three replay-mode properties below use the same
        /// pattern: each has its own event, raised only when the new value differs.
        /// </summary>
        public RunState MotionProgramRunState
        {
            get
            {
                return m_motionProgramRunState;
            }
            private set
            {
                if (m_motionProgramRunState != value)
                {
                    m_motionProgramRunState = value;
                    MotionProgramRunStateChanged?.Invoke();
                }
            }
        }

        public RunState LogicProgramRunState
        {
            get
            {
                return m_logicProgramRunState;
            }
            private set
            {
                if (m_logicProgramRunState != value)
                {
                    m_logicProgramRunState = value;
                    LogicProgramRunStateChanged?.Invoke();
                }
            }
        }

        public RunState MissionRunState
        {
            get
            {
                return m_missionRunState;
            }
            private set
            {
                if (m_missionRunState != value)
                {
                    m_missionRunState = value;
                    MissionRunStateChanged?.Invoke();
                }
            }
        }

        public ReplayMode MotionProgramReplayMode
        {
            get
            {
                return m_motionProgramReplayMode;
            }
            private set
            {
                if (m_motionProgramReplayMode != value)
                {
                    m_motionProgramReplayMode = value;
                    MotionProgramReplayModeChanged?.Invoke();
                }
            }
        }

        public ReplayMode LogicProgramReplayMode
        {
            get
            {
                return m_logicProgramReplayMode;
            }
            private set
            {
                if (m_logicProgramReplayMode != value)
                {
                    m_logicProgramReplayMode = value;
                    LogicProgramReplayModeChanged?.Invoke();
                }
            }
        }

        private RunState? ProgramDefaultState { get; set; } = null;

        public string MissionFile { get; private set; }

        public int MissionCommandCount { get; private set; }

        public int MissionCurrentCommand { get; private set; }

        public ReplayMode MissionReplayMode
        {
            get
            {
                return m_missionReplayMode;
            }
            private set
            {
                if (m_missionReplayMode != value)
                {
                    m_missionReplayMode = value;
                    MissionReplayModeChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Tasks added here are not started by whoever adds them. WriteLoop starts the head task
        /// and removes it once complete, so queued work runs one task after another on the thread
        /// pool.
        /// </summary>
        private readonly LinkedList<Task> m_queuedTasks = new LinkedList<Task>();
        private readonly ReaderWriterLockSlim m_queuedTasksLock = new ReaderWriterLockSlim();

        public string IpAddress
        {
            get => ipAddress;
            // Every assignment, even of the same address, is also copied into the RemoteServices
            // instance so both use the same host.
            set {
                ipAddress = value;
                rServices.IpAddress = ipAddress;
            }
        }

        public bool IsConnectionActive
        {
            get => connectionActive;
            set
            {
                // A change is logged as active or passive and then reported through
                // IsActiveChanged; assigning the same value again does nothing.
                if (connectionActive != value)
                {
                    connectionActive = value;
                    if (connectionActive)
                    {
                        log.Info("LorviRel: connection changed to active");
                    }
                    else
                    {
                        log.Info("LorviRel: connection changed to passive");
                    }
                    IsActiveChanged?.Invoke(connectionActive);
                }
            }
        }

        public string Tool
        {
            // The stored value may be null, but the getter turns it into an empty string.
            get { var ret = m_tool ?? ""; return ret; }
            private set
            {
                // An empty tool name is stored as null. Going from null to "" is therefore no
                // change and raises no ToolIDChanged, and the getter reports both as "".
                if (string.IsNullOrEmpty(value))
                {
                    value = null; // Avoid empty strings
                }
                if (m_tool != value)
                {
                    m_tool = value;
                    ToolIDChanged?.Invoke();
                }
            }
        }

        public double ToolState { get; private set; }

        public bool HasAppInterface { get; private set; }

        #region local_user_frames

        /// <summary>
        /// Returns a new sorted copy taken under the read lock; the caller gets a read-only view
        /// and cannot change the stored frames through it.
        /// </summary>
        public IReadOnlyDictionary<string, UserFrame> GetUserFrames()
        {
            m_ProtectUserFrames.EnterReadLock();
            try
            {
                return new SortedList<string, UserFrame>(m_UserFrames);
            }
            finally
            {
                m_ProtectUserFrames.ExitReadLock();
            }
        }

        #endregion local_user_frames

        private bool disposedValue;
    }
}
