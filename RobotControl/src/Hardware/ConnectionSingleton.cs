/*
 * The program's one connection state. ConnectSimulationAsync starts the local core with a project
 * (simulation, or the local core driving the hardware) and connects the robot to it through
 * ConnectionManager.ConnectRobot; ConnectionManager.Connect connects a remote controller. Only one
 * attempt runs at a time: each raises IsConnectingChanged(true) and PreConnect first and
 * IsConnectingChanged(false) at the end. The last connection (local core with its project, or
 * remote) is kept for ReconnectAsync and, through StartUpReader, in StartUp.xml, which
 * StartUpConfiguration reads back at start.
 */
using log4net;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Kinematic;
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using TimerPrecision = RobotControl.Hardware.CoreProcessController.TimerPrecision;

namespace RobotControl
{
    /// <summary>
    /// Connection state of the program and the entry points that connect it.
    /// </summary>
    public class ConnectionSingleton
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Kind of the last connection: none, the local core, or a remote controller.
        /// </summary>
        public enum LastConnection
        {
            None,
            Core,
            Remote
        }

        /// <summary>
        /// Port of the local core.
        /// </summary>
        private const int LocalCorePort = 3920;

        public static ConnectionSingleton Instance { get; } = new ConnectionSingleton();

        /// <summary>
        /// Raised with true when a connection attempt starts and with false when it ends.
        /// </summary>
        public event BoolChangedHandler IsConnectingChanged;

        /// <summary>
        /// Raised at the start of each connection attempt.
        /// </summary>
        public event ChangedHandler PreConnect;

        private int m_isConnecting;

        private string m_lastLocalProject = "";

        private VelocitySetting m_lastLocalVelocitySetting = VelocitySetting.Automatic;

        private TimerPrecision m_lastTimerPrecision = TimerPrecision.Auto;

        private ConnectionSingleton()
        {
            ConnectionManager = new ConnectionManager();
        }

        public ConnectionManager ConnectionManager { get; }

        public CoreManager CoreManager { get; } = new CoreManager();

        /// <summary>
        /// Data folder of the local core.
        /// </summary>
        public static string DataDirCoreAbsolute => Path.Combine(CoreProcessController.CoreWorkingDirectory, "Data");

        /// <summary>
        /// True while the robot is (being) connected to the local core this program started.
        /// </summary>
        public bool IsCoreStartedByUs { get; private set; }

        /// <summary>
        /// True while connected to the local core in simulation (not driving the hardware).
        /// </summary>
        public bool IsSimulation { get; private set; }

        public LastConnection LastConnectionType { get; private set; } = LastConnection.None;

        /// <summary>
        /// For LastConnection.Core: whether that was a simulation or the hardware.
        /// </summary>
        public bool LastLocalWasSimulation { get; private set; } = true;

        public void SetLastConnectionLocalSim(string projectFile, VelocitySetting velocitySetting)
        {
            SetLastConnectionLocal(projectFile, velocitySetting, true);
        }

        public void SetLastConnectionLocalHardware(string projectFile, VelocitySetting velocitySetting)
        {
            SetLastConnectionLocal(projectFile, velocitySetting, false);
        }

        /// <summary>
        /// The address comes from the newest entry of the connection history.
        /// </summary>
        public void SetLastConnectionRemote()
        {
            LastConnectionType = LastConnection.Remote;
        }

        private void SetLastConnectionLocal(string projectFile, VelocitySetting velocitySetting, bool simulation)
        {
            LastConnectionType = LastConnection.Core;
            m_lastLocalProject = projectFile ?? "";
            m_lastLocalVelocitySetting = velocitySetting;
            LastLocalWasSimulation = simulation;
        }

        /// <summary>
        /// True if ReconnectAsync has a connection to repeat.
        /// </summary>
        public bool IsReconnectAvailable()
        {
            switch (LastConnectionType)
            {
                case LastConnection.Core:
                    return !string.IsNullOrEmpty(m_lastLocalProject);
                case LastConnection.Remote:
                    return ConnectionManager.PreviousConnectionsByTime.Count > 0;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Repeats the last connection on a worker task; the result tells whether it succeeded.
        /// </summary>
        public Task<bool> ReconnectAsync()
        {
            return Task.Run(() =>
            {
                switch (LastConnectionType)
                {
                    case LastConnection.Core:
                        return ConnectSimulation(m_lastTimerPrecision, m_lastLocalProject, m_lastLocalVelocitySetting, !LastLocalWasSimulation);
                    case LastConnection.Remote:
                        var previous = ConnectionManager.PreviousConnectionsByTime;
                        if (previous.Count > 0)
                        {
                            return ConnectionManager.Connect(previous[0].Address, false, true, null, previous[0].Port);
                        }
                        break;
                }
                log.Warn("No connection to repeat");
                return false;
            });
        }

        /// <summary>
        /// Starts the local core with the project (relative to the projects folder or absolute;
        /// null or empty: the last local project, else the latest project of the start-up
        /// configuration) and connects the robot to it, on a worker task. connectToHardware: the
        /// core drives the hardware instead of simulating it. On success the project, velocity
        /// setting and timer precision become the latest of the start-up configuration.
        /// </summary>
        public Task<bool> ConnectSimulationAsync(TimerPrecision timerPrecision, string file = null,
            VelocitySetting velocitySetting = VelocitySetting.Automatic, bool connectToHardware = false)
        {
            return Task.Run(() => ConnectSimulation(timerPrecision, file, velocitySetting, connectToHardware));
        }

        private bool ConnectSimulation(TimerPrecision timerPrecision, string file, VelocitySetting velocitySetting, bool connectToHardware)
        {
            if (string.IsNullOrEmpty(file))
            {
                file = !string.IsNullOrEmpty(m_lastLocalProject) ? m_lastLocalProject : Blackboard.Instance.StartUpConfiguration.LatestProjectFile;
            }
            if (string.IsNullOrEmpty(file))
            {
                log.Error("Could not start the local core: no project");
                return false;
            }
            string projectFile = Path.IsPathRooted(file) ? file : Path.Combine(PathSingleton.Instance.ProjectsBaseDir, file);

            if (!BeginConnecting())
            {
                return false;
            }
            try
            {
                log.InfoFormat("Connecting to the local core with project \"{0}\" ({1}, velocity setting {2}, timer precision {3})",
                    projectFile, connectToHardware ? "hardware" : "simulation", velocitySetting, timerPrecision);
                KinematicsManager.Instance.RemoveRobot();
                StopLocalCore();
                m_lastTimerPrecision = timerPrecision;
                SetLastConnectionLocal(file, velocitySetting, !connectToHardware);

                if (!CoreManager.StartCore(projectFile, LocalCorePort))
                {
                    return false;
                }
                IsCoreStartedByUs = true;
                IsSimulation = !connectToHardware;

                if (!ConnectionManager.ConnectRobot("127.0.0.1", true, false, true, velocitySetting, LocalCorePort, out _))
                {
                    StopLocalCore();
                    return false;
                }

                StartUpConfiguration startUp = Blackboard.Instance.StartUpConfiguration;
                startUp.LatestProjectFile = file;
                startUp.LatestProjectVelocitySetting = velocitySetting;
                startUp.TimerPrecision = timerPrecision;
                startUp.Write();
                Scene.ProjectManager.Instance.SetLoadedProject(file, velocitySetting);
                return true;
            }
            finally
            {
                EndConnecting();
            }
        }

        /// <summary>
        /// Marks the start of a connection attempt; false if one is already running.
        /// </summary>
        internal bool BeginConnecting()
        {
            if (Interlocked.CompareExchange(ref m_isConnecting, 1, 0) != 0)
            {
                log.Warn("A connection attempt is already running");
                return false;
            }
            IsConnectingChanged?.Invoke(true);
            PreConnect?.Invoke();
            return true;
        }

        internal void EndConnecting()
        {
            Interlocked.Exchange(ref m_isConnecting, 0);
            IsConnectingChanged?.Invoke(false);
        }

        /// <summary>
        /// Stops the local core, if this program started one.
        /// </summary>
        internal void StopLocalCore()
        {
            IsCoreStartedByUs = false;
            IsSimulation = false;
            CoreManager.StopCore();
        }
    }
}
