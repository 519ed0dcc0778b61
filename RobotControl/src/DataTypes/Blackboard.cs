using log4net;
using RobotControl.PkgUserInterface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace RobotControl.DataTypes
{
    /// <summary>
    /// Program-wide state shared between the parts of the program: the registry of scene objects
    /// with their current poses, the defaults for new program commands, the start-up settings
    /// (StartUp.xml), expert mode and the kinematic error handler.
    /// </summary>
    public class Blackboard
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly Lazy<Blackboard> instance = new Lazy<Blackboard>(() => new Blackboard());

        /// <summary>
        /// One registered scene object.
        /// </summary>
        private sealed class Entry
        {
            public string Name;
            public string Type;
            public string Units;
            public RobotState Pose;
        }

        private readonly object m_lock = new object();

        /// <summary>
        /// Scene objects in order of registration; the index is the object number.
        /// </summary>
        private readonly List<Entry> m_entries = new List<Entry>();

        private bool m_interactionElementButtonGripper = true;

        public static Blackboard Instance => instance.Value;

        private Blackboard()
        {
            StartUpConfiguration = new StartUpConfiguration(Path.Combine(RootDirectory, "StartUp.xml"));
        }

        #region Events

        /// <summary>
        /// Raised when ExpertMode changed.
        /// </summary>
        public event ChangedHandler ExpertModeChanged;

        /// <summary>
        /// Raised when the pose of a registered scene object was set.
        /// </summary>
        public event ChangedHandler PoseChanged;

        /// <summary>
        /// Raised when a scene object was registered.
        /// </summary>
        public event ChangedHandler SceneChanged;

        /// <summary>
        /// Raised when InteractionElementButtonGripper changed.
        /// </summary>
        public event ChangedHandler InteractionElementButtonGripperChanged;

        #endregion

        #region Folders and settings

        /// <summary>
        /// The user data directory; StartUp.xml lies here.
        /// </summary>
        public string RootDirectory => PathSingleton.Instance.UserDataDirectory;

        /// <summary>
        /// The user's data folder (RootDirectory\Data).
        /// </summary>
        public string DataDirectory => PathSingleton.Instance.DataDirectory;

        /// <summary>
        /// The start-up settings read from and written to RootDirectory\StartUp.xml.
        /// </summary>
        public StartUpConfiguration StartUpConfiguration { get; }

        /// <summary>
        /// Expert mode shows additional functions. Kept in the start-up settings; call
        /// StartUpConfiguration.Write() to save it.
        /// </summary>
        public bool ExpertMode
        {
            get
            {
                return StartUpConfiguration.ExpertMode;
            }
            set
            {
                if (StartUpConfiguration.ExpertMode != value)
                {
                    StartUpConfiguration.ExpertMode = value;
                    log.InfoFormat("Expert mode {0}", value ? "enabled" : "disabled");
                    ExpertModeChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Whether the gripper control is offered beside the jog controls.
        /// </summary>
        public bool InteractionElementButtonGripper
        {
            get
            {
                return m_interactionElementButtonGripper;
            }
            set
            {
                if (m_interactionElementButtonGripper != value)
                {
                    m_interactionElementButtonGripper = value;
                    InteractionElementButtonGripperChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Whether the cloud configuration tab is offered in the interface configuration.
        /// </summary>
        public bool InteractionElementCloudConfig { get; set; } = true;

        /// <summary>
        /// Set by the scene graphics when the background image was loaded.
        /// </summary>
        public bool flagBackgroundimageLoaded { get; set; }

        /// <summary>
        /// Shows the kinematic error state of the robot.
        /// </summary>
        public KinematicErrorHandler KinErrorHandler { get; } = new KinematicErrorHandler();

        #endregion

        #region Defaults for new program commands

        /// <summary>
        /// Joint velocity in percent.
        /// </summary>
        public double DefaultVelPercent { get; set; } = 40;

        /// <summary>
        /// Cartesian velocity in mm/s.
        /// </summary>
        public double DefaultVelMms { get; set; } = 100;

        /// <summary>
        /// Acceleration in percent.
        /// </summary>
        public int DefaultAcceleration { get; set; } = 40;

        /// <summary>
        /// Smoothing in percent.
        /// </summary>
        public int DefaultSmoothing { get; set; } = 0;

        /// <summary>
        /// Velocity of the set-velocity command.
        /// </summary>
        public double DefaultVelModeVelocity { get; set; } = 25;

        /// <summary>
        /// Acceleration of the set-velocity command.
        /// </summary>
        public double DefaultVelModeAcceleration { get; set; } = 50;

        /// <summary>
        /// Zero-based digital output of the output command.
        /// </summary>
        public int DefaultDIONum { get; set; } = 20;

        /// <summary>
        /// Duration of the wait command in seconds.
        /// </summary>
        public int DefaultWaitDuration { get; set; } = 5;

        /// <summary>
        /// Platform forward velocity.
        /// </summary>
        public double DefaultVelFwd { get; set; } = 20;

        /// <summary>
        /// Platform lateral velocity.
        /// </summary>
        public double DefaultVelLat { get; set; } = 20;

        /// <summary>
        /// Platform rotational velocity.
        /// </summary>
        public double DefaultVelRot { get; set; } = 20;

        /// <summary>
        /// Offsets of the platform target alignment command.
        /// </summary>
        public double DefaultXOffset { get; set; } = 0.4;

        public double DefaultYOffset { get; set; } = 0;

        public double DefaultHOffset { get; set; } = 0;

        #endregion

        #region Scene objects and poses

        /// <summary>
        /// Program points per program slot, drawn by the program visualization; the slot of an
        /// object number nr is (nr - 1) / 2. There is one slot per registered object.
        /// </summary>
        public List<List<ProgramPoint>> Program { get; } = new List<List<ProgramPoint>>();

        /// <summary>
        /// Set when the points of a program slot changed and have not been drawn yet.
        /// </summary>
        public List<bool> flagProgramHasChanged { get; } = new List<bool>();

        /// <summary>
        /// Registers a scene object by name and type; registering it again keeps its number.
        /// </summary>
        public void AddEntry(string name, string type)
        {
            lock (m_lock)
            {
                if (FindEntry(name, type) >= 0)
                {
                    return;
                }
                m_entries.Add(new Entry { Name = name, Type = type, Units = "mm", Pose = new RobotState() });
                Program.Add(new List<ProgramPoint>());
                flagProgramHasChanged.Add(false);
            }
            SceneChanged?.Invoke();
        }

        /// <summary>
        /// Number of a registered scene object.
        /// </summary>
        /// <exception cref="KeyNotFoundException">The object is not registered.</exception>
        public int GetNr(string name, string type)
        {
            lock (m_lock)
            {
                int nr = FindEntry(name, type);
                if (nr < 0)
                {
                    throw new KeyNotFoundException(string.Format("Scene object '{0}' of type '{1}' is not registered", name, type));
                }
                return nr;
            }
        }

        /// <summary>
        /// Name, type and length unit of object nr (0 is the first registered object, the robot);
        /// empty strings if there is no such object.
        /// </summary>
        public void GetNameAndType(int nr, out string name, out string type, out string units)
        {
            lock (m_lock)
            {
                if (nr >= 0 && nr < m_entries.Count)
                {
                    name = m_entries[nr].Name;
                    type = m_entries[nr].Type;
                    units = m_entries[nr].Units;
                }
                else
                {
                    name = "";
                    type = "";
                    units = "";
                }
            }
        }

        /// <summary>
        /// Copy of the current pose of an object; an unregistered object gives an empty pose.
        /// </summary>
        public void GetPose(string name, string type, out RobotState pose)
        {
            lock (m_lock)
            {
                int nr = FindEntry(name, type);
                if (nr >= 0)
                {
                    pose = new RobotState(m_entries[nr].Pose);
                    return;
                }
            }
            log.WarnFormat("No pose for unregistered scene object '{0}' of type '{1}'", name, type);
            pose = new RobotState();
        }

        /// <summary>
        /// Copy of the current pose of object nr.
        /// </summary>
        /// <exception cref="ArgumentOutOfRangeException">There is no object nr.</exception>
        public void GetPoseGlobal(int nr, out RobotState pose)
        {
            lock (m_lock)
            {
                if (nr < 0 || nr >= m_entries.Count)
                {
                    throw new ArgumentOutOfRangeException(nameof(nr), nr, "No such scene object");
                }
                pose = new RobotState(m_entries[nr].Pose);
            }
        }

        /// <summary>
        /// Stores the current pose of an object (a copy) and raises PoseChanged; the robot's
        /// state is fed in here. An unregistered object is registered first.
        /// </summary>
        public void SetPose(string name, string type, RobotState pose)
        {
            AddEntry(name, type);
            lock (m_lock)
            {
                m_entries[FindEntry(name, type)].Pose = new RobotState(pose);
            }
            PoseChanged?.Invoke();
        }

        private int FindEntry(string name, string type)
        {
            return m_entries.FindIndex(e => e.Name == name && e.Type == type);
        }

        #endregion
    }
}
