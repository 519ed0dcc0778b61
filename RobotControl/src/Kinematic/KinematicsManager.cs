/*
 * Holds the single active RobotMaster and re-raises its events to the rest of the application, so
 * subscribers attach once to this manager and keep their handlers when the robot is swapped. A
 * robot is built from an XML configuration file and installed through the Robot property, which
 * stops the old robot, moves every subscription from it to the new one and then syncs the tool.
 * Tool-ID changes run on a background task under a mutex: the tool file and its 3D files are
 * downloaded into a per-device folder, the tool is loaded, attached to the robot and the scene,
 * and then announced. Project-file changes start a background copy of the project and robot
 * configuration from the Core into local files.
 */
using log4net;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using static RobotControl.Hardware.CoreProcessController;
using RobotControl.Kinematic.Tools;
using RobotControl.Scene;
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace RobotControl.Kinematic
{
	/// <summary>
	/// Handles configured robot and provides its instance.
	/// </summary>
	public class KinematicsManager
	{
		#region Singleton + Constructor
		// Mutex to control that only one action is done at a time when changing the tool
		private readonly Mutex m_toolChangeMutex = new Mutex();

		/// <summary>
		/// Get the singleton object instance of this class
		/// </summary>
		public static KinematicsManager Instance { get; } = new KinematicsManager();

		/// <summary>
		/// Create new manager
		/// </summary>
		public KinematicsManager()
		{
		}

		#endregion

		#region Events

		/// <summary>
		/// Most events below are raised by a private handler that forwards the matching event of
		/// the current robot; those handlers are attached only while a robot is set.
		/// </summary>
		public event RobotChangedHandler OverrideChanged;
		public event RobotChangedHandler MotionTypeChanged;
		public event Hardware.LorviRel.ConnectionChangeHandler ConnectionChanged;
		public event RobotChangedHandler MotorsEnabledChanged;
		/// <summary>
		/// Alias whose add and remove go straight to MotorsEnabledChanged, so a handler attached
		/// through either name sees the same raises.
		/// </summary>
		public event RobotChangedHandler MotionEnabledChanged { add => MotorsEnabledChanged += value; remove => MotorsEnabledChanged -= value; }
		public event RobotChangedHandler ErrorMessageChanged;
		public event RobotChangedHandler ActiveMissionInfoChanged;
		public event RobotChangedHandler MissionCompleted;
		public event RobotChangedHandler MainRobotProgramChanged;
		public event RobotChangedHandler MainLogicProgramChanged;
		public event RobotChangedHandler MainMissionChanged;
		public event RobotChangedHandler ActiveRobotProgramInfoChanged;
		public event RobotChangedHandler ActiveLogicProgramInfoChanged;
		public event ChangedHandler MotionProgramReplayModeChanged;
		public event ChangedHandler LogicProgramReplayModeChanged;
		public event ChangedHandler MissionReplayModeChanged;
		public event ChangedHandler MotionProgramRunStateChanged;
		/// <summary>
		/// Alias of MotionProgramRunStateChanged: subscribing here adds the handler to that event's
		/// list.
		/// </summary>
		public event ChangedHandler RunStateChanged { add => MotionProgramRunStateChanged += value; remove => MotionProgramRunStateChanged -= value; }
		public event ChangedHandler LogicProgramRunStateChanged;
		public event ChangedHandler MissionRunStateChanged;
		public event RobotChangedHandler JointErrorsChanged;
		/// <summary>
		/// Raised last by the background tool update, after the mutex is released and after the
		/// axes configuration request, even when the update caught and logged an error.
		/// </summary>
		public event RobotChangedHandler ToolConfigChanged;
		public event Tool.StateChange ToolStateChanged;
		public event RobotChangedHandler DigitalIOConfigChanged;
		public event RobotChangedHandler UserFramesChanged;
		public event RobotChangedHandler ActiveFrameChanged;
		public event BoolChangedHandler CYVIRELIsActiveChanged;
		public event ChangedHandler DigitalInStatesChanged;
		public event ChangedHandler DigitalOutStatesChanged;
		public event ChangedHandler GlobalSignalStatesChanged;
		public event ChangedHandler DIOVisibilityChanged;
		public event RobotChangedHandler ZeroTorqueChanged;
		/// <summary>
		/// Raised inside the background tool update once the new tool, or its removal, has been
		/// applied to the robot and the scene.
		/// </summary>
		public event RobotChangedHandler ToolChanged;
		public event RobotChangedHandler AxisConfigChanged;
		/// <summary>
		/// Raised by the Robot setter each time a different robot, or null, is installed.
		/// </summary>
		public event ChangedHandler RobotListChanged;
		public event ChangedHandler SLAMParametersReceived;
		public event Hardware.LorviRel.PoseChangedHandler MapPoseChanged;
		public event ChangedHandler IntermediateGoalsReceived;
		public event Hardware.LorviRel.VirtualBoxChangeHandler VirtualBoxChanged;
		public event LogCYVIRELHandler LogCYVIREL;
		public event VariablesManager.VariableListChange NumberVariableRemoved;
		public event VariablesManager.VariableListChange PositionVariableRemoved;
		public event VariablesManager.NumberVariableChange NumberVariableAdded;
		public event VariablesManager.PositionVariableChange PositionVariableAdded;
		public event VariablesManager.NumberVariableChange NumberVariableChanged;
		public event VariablesManager.PositionVariableChange PositionVariableChanged;
		/// <summary>Raised with every number variable added, changed or removed.</summary>
		public event ChangedHandler NumberVariablesChanged;
		/// <summary>Raised with every position variable added, changed or removed.</summary>
		public event ChangedHandler PositionVariablesChanged;

		#endregion

		#region private + internal fields

		/// <summary>
		/// The currently used robot
		/// </summary>
		private RobotMaster m_robot;
		/// <summary>
		/// Logger named after the declaring type, shared by the instance handlers and the static
		/// copy method.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


		/// <summary>
		/// Get or set the configured robot
		/// </summary>
		public RobotMaster Robot
		{
			get { return m_robot; }
			set
			{
				// Assigning the instance already set does nothing, so subscriptions are not moved
				// twice and RobotListChanged is not raised.
				if (this.m_robot != value)
				{
					// The old robot is only stopped here; LoadRobot and RemoveRobot dispose it
					// after the swap, once its events are detached.
					m_robot?.Stop();
					// Has to run before m_robot is replaced, because DisconnectEvents reads Robot
					// to find the instance to unsubscribe from.
					DisconnectEvents();
					m_robot = value;
					// Subscribes to the new robot and, through a direct Rm_ToolIDChanged call,
					// starts loading its tool; does nothing when value is null.
					ConnectEvents();
					RobotListChanged?.Invoke();
				}
			}
		}

		/// <summary>
		/// Load a robot with the specified name and type
		/// </summary>
		/// <param name="name">Name for the robot</param>
		/// <param name="type">digital Type of Robot</param>
		/// <param name="velocitySetting">Velocity setbacks for virtual teach pendant</param>
		/// <param name="fileOverride">Specifies the configuration file to use, if the given file is not found or null, a config file will be searched based on the type parameter</param>
		/// <returns></returns>
		public bool LoadRobot(string name, string type, VelocitySetting velocitySetting, string fileOverride = null)
		{
			// We may get absolute path information in the type
			// In that case, we assume that the file has the same name as the type to search for in that folder
			string file;
			// Without an override the file is derived from type, e.g. type "A\B" gives
			// RobotBaseDir\A\B\B.xml, the last path segment naming the file.
			if (string.IsNullOrEmpty(fileOverride))
			{
				string robotType = type;
				// type must be non-null on this path, since Split is called on it directly.
				string robotTypeSimple = type.Split('\\').Last();

				file = System.IO.Path.Combine(
					PathSingleton.Instance.RobotBaseDir, robotType, robotTypeSimple + ".xml");
			}
			else
			{
				file = fileOverride;
			}

			// Checked for both the derived and the override path; a missing file leaves the
			// current robot untouched and returns false.
			if (!System.IO.File.Exists(file))
			{
				log.ErrorFormat("Could not add robot, file does not exist: {0}", file);
				return false;
			}

			// The old robot is captured before the swap so it can be disposed after the setter has
			// stopped it and detached its events.
			RobotMaster old = this.Robot;
			this.Robot = new RobotMaster(name, type, file, velocitySetting);
			old?.Dispose();

			return true;
		}

		/// <summary>
		/// Remove the configured robot
		/// </summary>
		public void RemoveRobot()
		{
			// Same swap-then-dispose order as LoadRobot; with no robot set this only raises
			// RobotListChanged if the previous value was non-null.
			RobotMaster old = this.Robot;
			this.Robot = null;
			old?.Dispose();
		}

		#endregion

		#region Robot Events

		/// <summary>
		/// Has to mirror ConnectEvents handler for handler; a subscription added there but not
		/// removed here would let a replaced robot keep calling into this manager.
		/// </summary>
		private void DisconnectEvents()
		{
			if (Robot != null)
			{
				this.Robot.OverrideChanged -= this.Rm_OverrideChanged;
				this.Robot.JogModeChanged -= this.Rm_MotionTypeChanged;
				this.Robot.ConnectionChanged -= this.Rm_ConnectionChanged;
				this.Robot.MotorsEnabledChanged -= this.Rm_MotorsEnabledChanged;
				this.Robot.ErrorMessageChanged -= this.Rm_ErrorMessageChanged;
				this.Robot.MainRobotProgramChanged -= this.Rm_MainRobotProgramChanged;
				this.Robot.MainLogicProgramChanged -= this.Rm_MainLogicProgramChanged;
				this.Robot.MainMissionChanged -= this.Rm_MainMissionChanged;
				this.Robot.ActiveRobotProgramInfoChanged -= this.Rm_ActiveRobotProgramInfoChanged;
				this.Robot.ActiveLogicProgramInfoChanged -= this.Rm_ActiveLogicProgramInfoChanged;
				this.Robot.MotionProgramReplayModeChanged -= this.Robot_MotionProgramReplayModeChanged;
				this.Robot.LogicProgramReplayModeChanged -= this.Robot_LogicProgramReplayModeChanged;
				this.Robot.MissionReplayModeChanged -= this.Robot_MissionReplayModeChanged;
				this.Robot.MotionProgramRunStateChanged -= this.Robot_MotionProgramRunStateChanged;
				this.Robot.LogicProgramRunStateChanged -= this.Robot_LogicProgramRunStateChanged;
				this.Robot.MissionRunStateChanged -= this.Robot_MissionRunStateChanged;
				this.Robot.MissionCompleted -= this.Rm_MissionCompleted;
				this.Robot.JointErrorsChanged -= this.Rm_JointErrorsChanged;
				this.Robot.DigitalIOConfigChanged -= this.Rm_DigitalIOConfigChanged;
				this.Robot.AxisConfigChanged -= this.Rm_AxisConfigChanged;
				this.Robot.LogCYVIREL -= this.Rm_LogCYVIREL;
				this.Robot.UserFramesChanged -= this.Rm_UserFramesChanged;
				this.Robot.ActiveFrameChanged -= this.Rm_ActiveFrameChanged;
				this.Robot.ToolIDChanged -= Rm_ToolIDChanged;
				this.Robot.ToolStateChanged -= Rm_ToolStateChanged;
				this.Robot.ProjectFileChanged -= Rm_ProjectFileChanged;
				this.Robot.ActiveMissionInfoChanged -= this.Rm_ActiveMissionInfoChanged;
				this.Robot.VirtualBoxChanged -= this.Rm_VirtualBoxChanged;
				this.Robot.ZeroTorqueChanged -= this.Rm_ZeroTorqueChanged;
				this.Robot.CYVIRELIsActiveChanged -= this.Rm_CYVIRELIsActiveChanged;
				this.Robot.NumberVariableAdded -= Rm_NumberVariableAdded;
				this.Robot.NumberVariableChanged -= Rm_NumberVariableChanged;
				this.Robot.NumberVariableRemoved -= Rm_NumberVariableRemoved;
				this.Robot.PositionVariableAdded -= Rm_PositionVariableAdded;
				this.Robot.PositionVariableChanged -= Rm_PositionVariableChanged;
				this.Robot.PositionVariableRemoved -= Rm_PositionVariableRemoved;

				this.Robot.SLAMParametersReceived -= Rm_SLAMParametersReceived;
				this.Robot.MapPoseChanged -= Rm_MapPoseChanged;
				this.Robot.IntermediateGoalsReceived -= Rm_IntermediateGoalsReceived;
				this.Robot.DigitalInStatesChanged -= Robot_DigitalInStatesChanged;
				this.Robot.DigitalOutStatesChanged -= Robot_DigitalOutStatesChanged;
				this.Robot.GlobalSignalStatesChanged -= Robot_GlobalSignalStatesChanged;
				this.Robot.DIOVisibilityChanged -= Robot_DIOVisibilityChanged;
			}

		}

		/// <summary>
		/// Attaches the forwarding handlers to the current robot; the list must stay in step with
		/// DisconnectEvents.
		/// </summary>
		private void ConnectEvents()
		{
			if (Robot != null)
			{
				this.Robot.OverrideChanged += this.Rm_OverrideChanged;
				this.Robot.JogModeChanged += this.Rm_MotionTypeChanged;
				this.Robot.ConnectionChanged += this.Rm_ConnectionChanged;
				this.Robot.MotorsEnabledChanged += this.Rm_MotorsEnabledChanged;
				this.Robot.ErrorMessageChanged += this.Rm_ErrorMessageChanged;
				this.Robot.MainRobotProgramChanged += this.Rm_MainRobotProgramChanged;
				this.Robot.MainLogicProgramChanged += this.Rm_MainLogicProgramChanged;
				this.Robot.MainMissionChanged += this.Rm_MainMissionChanged;
				this.Robot.ActiveRobotProgramInfoChanged += this.Rm_ActiveRobotProgramInfoChanged;
				this.Robot.ActiveLogicProgramInfoChanged += this.Rm_ActiveLogicProgramInfoChanged;
				this.Robot.MotionProgramReplayModeChanged += this.Robot_MotionProgramReplayModeChanged;
				this.Robot.LogicProgramReplayModeChanged += this.Robot_LogicProgramReplayModeChanged;
				this.Robot.MissionReplayModeChanged += this.Robot_MissionReplayModeChanged;
				this.Robot.MotionProgramRunStateChanged += this.Robot_MotionProgramRunStateChanged;
				this.Robot.LogicProgramRunStateChanged += this.Robot_LogicProgramRunStateChanged;
				this.Robot.MissionRunStateChanged += this.Robot_MissionRunStateChanged;
				this.Robot.MissionCompleted += this.Rm_MissionCompleted;
				this.Robot.JointErrorsChanged += this.Rm_JointErrorsChanged;
				this.Robot.DigitalIOConfigChanged += this.Rm_DigitalIOConfigChanged;
				this.Robot.AxisConfigChanged += this.Rm_AxisConfigChanged;
				this.Robot.LogCYVIREL += this.Rm_LogCYVIREL;
				this.Robot.UserFramesChanged += this.Rm_UserFramesChanged;
				this.Robot.ActiveFrameChanged += this.Rm_ActiveFrameChanged;
				this.Robot.ToolIDChanged += Rm_ToolIDChanged;
				this.Robot.ToolStateChanged += Rm_ToolStateChanged;
				this.Robot.ProjectFileChanged += Rm_ProjectFileChanged;
				this.Robot.ActiveMissionInfoChanged += this.Rm_ActiveMissionInfoChanged;
				this.Robot.VirtualBoxChanged += this.Rm_VirtualBoxChanged;
				this.Robot.ZeroTorqueChanged += this.Rm_ZeroTorqueChanged;
				this.Robot.CYVIRELIsActiveChanged += this.Rm_CYVIRELIsActiveChanged;
				this.Robot.NumberVariableAdded += Rm_NumberVariableAdded;
				this.Robot.NumberVariableChanged += Rm_NumberVariableChanged;
				this.Robot.NumberVariableRemoved += Rm_NumberVariableRemoved;
				this.Robot.PositionVariableAdded += Rm_PositionVariableAdded;
				this.Robot.PositionVariableChanged += Rm_PositionVariableChanged;
				this.Robot.PositionVariableRemoved += Rm_PositionVariableRemoved;

				this.Robot.SLAMParametersReceived += Rm_SLAMParametersReceived;
				this.Robot.MapPoseChanged += Rm_MapPoseChanged;
				this.Robot.IntermediateGoalsReceived += Rm_IntermediateGoalsReceived;

				this.Robot.DigitalInStatesChanged += Robot_DigitalInStatesChanged;
				this.Robot.DigitalOutStatesChanged += Robot_DigitalOutStatesChanged;
				this.Robot.GlobalSignalStatesChanged += Robot_GlobalSignalStatesChanged;
				this.Robot.DIOVisibilityChanged += Robot_DIOVisibilityChanged;

				// Called directly once so the tool of a newly installed robot is loaded without
				// waiting for its first ToolIDChanged event.
				Rm_ToolIDChanged();
			}

		}

		/// <summary>
		/// This and the following handlers pass the robot's event on unchanged unless they carry a
		/// comment of their own.
		/// </summary>
		private void Robot_DigitalInStatesChanged()
		{
			DigitalInStatesChanged?.Invoke();
		}

		private void Robot_DigitalOutStatesChanged()
		{
			DigitalOutStatesChanged?.Invoke();
		}

		private void Robot_GlobalSignalStatesChanged()
		{
			GlobalSignalStatesChanged?.Invoke();
		}

		private void Robot_DIOVisibilityChanged()
		{
			DIOVisibilityChanged?.Invoke();
		}

		/// <summary>
		/// Each variable handler raises the specific event first and then the collection-level
		/// NumberVariablesChanged or PositionVariablesChanged, so a list view can refresh on a
		/// single event.
		/// </summary>
		private void Rm_NumberVariableRemoved(string variableName)
		{
			NumberVariableRemoved?.Invoke(variableName);
			NumberVariablesChanged?.Invoke();
		}

		private void Rm_NumberVariableChanged(string variableName, double newValue)
		{
			NumberVariableChanged?.Invoke(variableName, newValue);
			NumberVariablesChanged?.Invoke();
		}

		private void Rm_NumberVariableAdded(string variableName, double newValue)
		{
			NumberVariableAdded?.Invoke(variableName, newValue);
			NumberVariablesChanged?.Invoke();
		}

		private void Rm_PositionVariableRemoved(string variableName)
		{
			PositionVariableRemoved?.Invoke(variableName);
			PositionVariablesChanged?.Invoke();
		}

		private void Rm_PositionVariableChanged(string variableName, PositionVariable newValue)
		{
			PositionVariableChanged?.Invoke(variableName, newValue);
			PositionVariablesChanged?.Invoke();
		}

		private void Rm_PositionVariableAdded(string variableName, PositionVariable newValue)
		{
			PositionVariableAdded?.Invoke(variableName, newValue);
			PositionVariablesChanged?.Invoke();
		}

		private void Robot_MotionProgramRunStateChanged()
		{
			MotionProgramRunStateChanged?.Invoke();
		}

		private void Robot_LogicProgramRunStateChanged()
		{
			LogicProgramRunStateChanged?.Invoke();
		}

		private void Robot_MissionRunStateChanged()
		{
			MissionRunStateChanged?.Invoke();
		}

		private void Robot_MotionProgramReplayModeChanged()
		{
			MotionProgramReplayModeChanged?.Invoke();
		}

		private void Robot_LogicProgramReplayModeChanged()
		{
			LogicProgramReplayModeChanged?.Invoke();
		}

		private void Robot_MissionReplayModeChanged()
		{
			MissionReplayModeChanged?.Invoke();
		}

		private void Rm_CYVIRELIsActiveChanged(bool value)
		{
			CYVIRELIsActiveChanged?.Invoke(value);
		}
		private void Rm_MainRobotProgramChanged()
		{
			MainRobotProgramChanged?.Invoke();
		}

		private void Rm_MainLogicProgramChanged()
		{
			MainLogicProgramChanged?.Invoke();
		}

		private void Rm_MainMissionChanged()
		{
			MainMissionChanged?.Invoke();
		}

		private void Rm_ZeroTorqueChanged()
		{
			ZeroTorqueChanged?.Invoke();
		}

		/// <summary>
		/// Copies configuration only when the Core was not started by this application; the copy
		/// runs on the thread pool and a continuation that runs only on fault logs the inner
		/// exception message.
		/// </summary>
		private void Rm_ProjectFileChanged()
		{
			if (!ConnectionSingleton.Instance.IsCoreStartedByUs)
			{
				// Potentially time consuming because of the CYVIREL call
				Task.Run(() => CopyConfigurationAsync(null, true)).ContinueWith(
					t => log.ErrorFormat("Could not copy configuration from Core: {0}", t.Exception?.InnerException?.Message),
					TaskContinuationOptions.OnlyOnFaulted);
			}
		}

		/// <summary>
		/// Copies the project loaded in the Core, and optionally the robot configuration file, to
		/// local paths and rewrites temporary paths inside the copied project; returns the target
		/// project path, or an empty string when no robot is set.
		/// </summary>
		private static async Task<string> CopyConfigurationAsync(string projectConfigTarget, bool copyRobotConfig = true)
		{
			RobotMaster rm = KinematicsManager.Instance.Robot;
			if (rm == null)
			{
				log.Error("Could not copy configuration from Core: No RobotMaster");
				return "";
			}

			// Get loaded project file path
			string loadedProject = await rm.CYVIREL.GetProjectFileAsync(TimeSpan.FromSeconds(10));

			// When the Core runs locally its data directory is readable, so files are copied on
			// disk; otherwise they are downloaded through CYVIREL.
			if (ConnectionSingleton.Instance.IsCoreStartedByUs)
			{
				// The reported project path uses forward slashes and is relative to the Core data
				// directory, so it is converted and made absolute before copying.
				string loadedProjectAbsolute = System.IO.Path.Combine(
					ConnectionSingleton.DataDirCoreAbsolute,
					loadedProject.Replace('/', '\\'));

				if (projectConfigTarget == null)
				{
					// A null target means the latest project file recorded in the start-up
					// configuration.
					projectConfigTarget = Blackboard.Instance.StartUpConfiguration.LatestProjectFile;
				}
				// Make sure that to update the path when e.g. loaded from the projects folder
				if (!System.IO.Path.IsPathRooted(projectConfigTarget))
				{
					// A relative target is taken as relative to the projects folder.
					projectConfigTarget = System.IO.Path.Combine(PathSingleton.Instance.ProjectsBaseDir, projectConfigTarget);
				}

				// Source robot file in the Core data directory, built as
				// Robots\LocalRobotType\RobotTypeSimple.xml; it is written over the robot's own
				// configuration file.
				string robotConfigPath = System.IO.Path.Combine(ConnectionSingleton.DataDirCoreAbsolute,
					"Robots", rm.LocalRobotType, rm.RobotTypeSimple + ".xml");
				string targetRobotConfigPath = rm.RobotConfigFileName;

				log.InfoFormat("Saving local project: {0} to {1}",
					loadedProjectAbsolute,
					projectConfigTarget);
				// Overwrites an existing project file at the target.
				System.IO.File.Copy(loadedProjectAbsolute, projectConfigTarget, true);

				if (copyRobotConfig)
				{
					log.InfoFormat("Saving local robot config: {0} to {1}",
						robotConfigPath,
						targetRobotConfigPath);
					System.IO.File.Copy(robotConfigPath, targetRobotConfigPath, true);
				}

				string robotType = rm.RobotType;
				string deviceId = ConnectionSingleton.Instance.ConnectionManager.CurrentDeviceID;

				// If the copied project is in the MyRobot temp directory, the included files will be added so the paths in the project has to be updated
				if (projectConfigTarget.Replace('\\', '/').Contains("/MyRobots/"))
					ConnectionManager.UpdateTemporaryPaths(projectConfigTarget,
						ConnectionManager.GetLocalTempRobotConfigDir(deviceId, robotType, true),
						ConnectionManager.GetLocalToolConfigDir(deviceId, true));
			}
			else
			{
				// Remote branch: the reported path is turned into a path the Core can serve for
				// download.
				string loadedProjectFile = loadedProject;

				// If this is a path containing the projects search path (that the Core uses), remove that part.
				const string projectsPath = "/Projects/";
				// E.g. "/data/Projects/demo/p.xml" finds "/Projects/" at index 5 and becomes
				// "Projects/demo/p.xml"; a path starting with "/Projects/" (index 0) or without it
				// is kept as is.
				int projectsPathStart = loadedProjectFile.IndexOf(projectsPath);
				if (projectsPathStart > 0)
				{
					loadedProjectFile = loadedProjectFile.Substring(projectsPathStart + 1);
				}

				if (projectConfigTarget == null)
				{
					// In this branch a null target falls back to the latest project file of
					// ProjectManager, not the start-up configuration.
					projectConfigTarget = ProjectManager.Instance.LastestProjectFile;
				}

				// Make sure that to update the path when e.g. loaded from the projects folder
				if (!System.IO.Path.IsPathRooted(projectConfigTarget))
				{
					projectConfigTarget = System.IO.Path.Combine(PathSingleton.Instance.ProjectsBaseDir, projectConfigTarget);
				}

				// copies the latest loaded project
				string robotConfigPath =
					"Robots/" + rm.RobotType.Replace('\\', '/') + "/" + rm.RobotTypeSimple + ".xml";
				// Remote source is built from RobotType with forward slashes, unlike the local
				// branch, which uses LocalRobotType.
				string targetRobotConfigPath = rm.RobotConfigFileName;

				log.InfoFormat("Saving local project: {0} to {1}",
					loadedProjectFile,
					projectConfigTarget);
				// Downloads with a ten-second timeout; the returned status is not checked here, so
				// a failed download still goes on to the path update below.
				rm.CYVIREL.DownloadFileFast(loadedProjectFile, projectConfigTarget, TimeSpan.FromSeconds(10), false, false);

				if (copyRobotConfig)
				{
					log.InfoFormat("Saving local robot config: {0} to {1}",
						robotConfigPath,
						targetRobotConfigPath);
					rm.CYVIREL.DownloadFileFast(robotConfigPath, targetRobotConfigPath, TimeSpan.FromSeconds(10), false, false);
				}

				string robotType = rm.RobotType;
				string deviceId = rm.CYVIREL.DeviceID;

				// Unlike the local branch, temporary paths are rewritten for every target, not
				// only for those under a MyRobots folder.
				ConnectionManager.UpdateTemporaryPaths(projectConfigTarget,
					ConnectionManager.GetLocalTempRobotConfigDir(deviceId, robotType, true),
					ConnectionManager.GetLocalToolConfigDir(deviceId, true));
			}

			// The resolved, rooted target path.
			return projectConfigTarget;
		}

		/// <summary>
		/// Runs the whole tool update on a separate task so the raising thread is not blocked by
		/// downloads; the mutex makes overlapping updates apply one after another.
		/// </summary>
		private void Rm_ToolIDChanged()
		{
			Task.Factory.StartNew(() =>
			{
				// Mutex ownership is tied to a thread, so WaitOne and the ReleaseMutex in finally
				// have to stay inside the same task body.
				m_toolChangeMutex.WaitOne();
				// The robot is read after the mutex is acquired, so each update acts on the robot
				// current at that moment.
				RobotMaster rm = this.Robot;
				try
				{
					SceneElementRobot sceneRobot = SceneManager.Instance.GetRobotSceneElement();
					// With no robot this is null, which takes the tool-removal branch.
					string newToolId = rm?.CYVIREL.Tool;

					// An empty ID and the literal "none" both mean no tool is mounted.
					if (!string.IsNullOrEmpty(newToolId) && newToolId != "none")
					{
						string newToolFile = "Tools/" + newToolId;
						string toolConfigDir = ConnectionManager.GetLocalToolConfigDir(ConnectionSingleton.Instance.ConnectionManager.CurrentDeviceID, false);
						if (!System.IO.Directory.Exists(toolConfigDir))
						{
							System.IO.Directory.CreateDirectory(toolConfigDir);
						}
						// The tool ID may contain forward slashes; they are mapped to backslashes
						// so it becomes a relative path below the per-device tool folder.
						string toolFileLocal = System.IO.Path.Combine(toolConfigDir, newToolId.Replace("/", @"\"));
						Tool toolChange = null;
						// Refuses IDs that resolve outside the tool folder, e.g. through "..",
						// leaving toolChange null so the tool is removed.
						if (IsInsideDirectory(toolConfigDir, toolFileLocal))
						{
							// A failed download only logs a warning; loading then uses whatever
							// local copy already exists.
							if (!rm.CYVIREL.DownloadFileFast(newToolFile, toolFileLocal, TimeSpan.FromSeconds(10), false))
							{
								log.WarnFormat("Could not download tool configuration file \"{0}\"", newToolFile);
							}
							// Whether ToolFactory.Load returns null for an unusable file decides
							// between attaching and removing the tool.
							toolChange = ToolFactory.Load(toolFileLocal);
						}
						else
						{
							log.WarnFormat("Tool configuration file \"{0}\" is outside of the tool configuration folder", newToolFile);
						}
						if (toolChange != null)
						{
							// Fetches every 3D file the tool kinematic refers to into the same
							// tool folder before the tool is attached, so the scene can show it.
							foreach (string visFile in toolChange.GetKinematic().Get3DFiles())
							{
								string visFileName = visFile.Replace(@"\", "/");
								// The remote name has temporary path parts removed, while the
								// local file keeps the full relative name below the tool folder.
								string visFileLocalName = ConnectionManager.RemoveTemporaryPath(visFileName);
								string visFileLocal = System.IO.Path.Combine(toolConfigDir, visFileName);
								if (!IsInsideDirectory(toolConfigDir, visFileLocal))
								{
									log.WarnFormat("Tool visualization file \"{0}\" is outside of the tool configuration folder", visFile);
									continue;
								}
								// warnIfExists is false so files already present locally do not
								// produce warnings.
								if (!rm.CYVIREL.DownloadFileFast("Tools/" + visFileLocalName, visFileLocal, TimeSpan.FromSeconds(10), warnIfExists: false))
								{
									if (!visFileLocalName.EndsWith("Coll.obj")) // Collision files are optional, so do not warn in that case
										log.WarnFormat("Could not download tool visualization file \"{0}\"", visFile);
								}
							}
							// The robot's tool is set before the scene element, so both describe
							// the same tool when ToolChanged is raised.
							rm.Tool = toolChange;
							sceneRobot.AttachToolElement(toolChange);
						}
						else
						{
							// Reached when the ID pointed outside the tool folder or the tool
							// could not be loaded.
							rm.Tool = null;
							sceneRobot.RemoveToolElement();
						}
					}
					else
					{
						// rm may be null here, while sceneRobot is used without a check.
						if (rm != null) rm.Tool = null;
						sceneRobot.RemoveToolElement();
					}
					SceneManager.Instance.ScheduleRedraw();
					rm?.UpdateIONameOverlays();
					// The log distinguishes removal from change with the same empty-or-"none" rule
					// as above.
					if (string.IsNullOrEmpty(newToolId) || newToolId == "none")
					{
						log.Info("Tool removed");
					}
					else
					{
						log.Info("Tool changed: \"" + newToolId + "\"");
					}
					this.ToolChanged?.Invoke();
				}
				catch (AggregateException ae)
				{
					// For an AggregateException only the inner exception's message is logged.
					log.ErrorFormat("Error while updating tool: {0}", ae.InnerException.Message);
				}
				catch (Exception ex)
				{
					log.ErrorFormat("Error while updating tool: {0}", ex.Message);
				}
				finally
				{
					// Released even when the update fails, so the next tool change is not blocked.
					m_toolChangeMutex.ReleaseMutex();
				}

				// Runs outside the mutex and after any caught error, so the axes configuration is
				// requested for every tool change attempt.
				rm?.CYVIREL.RequestAxesConfig();

				ToolConfigChanged?.Invoke();
			});
		}

		/// <summary>
		/// Normalises both paths and appends one separator to the base, so "C:\T" matches
		/// "C:\T\a.xml" but neither "C:\TX\a.xml" nor "C:\T\..\a.xml", which resolves to
		/// "C:\a.xml"; the comparison ignores case.
		/// </summary>
		private static bool IsInsideDirectory(string baseDir, string path)
		{
			string fullBase = System.IO.Path.GetFullPath(baseDir).TrimEnd('\\', '/') + System.IO.Path.DirectorySeparatorChar;
			string fullPath = System.IO.Path.GetFullPath(path);
			return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// Besides forwarding, a tool state change schedules a scene redraw.
		/// </summary>
		private void Rm_ToolStateChanged(Tool source)
		{
			ToolStateChanged?.Invoke(source);
			SceneManager.Instance.ScheduleRedraw();
		}

		private void Rm_UserFramesChanged()
		{
			UserFramesChanged?.Invoke();
		}

		private void Rm_ActiveFrameChanged()
		{
			ActiveFrameChanged?.Invoke();
		}

		/// <summary>
		/// Signature for forwarded CYVIREL log entries: a timestamp as a TimeSpan, a severity and
		/// the message text.
		/// </summary>
		public delegate void LogCYVIRELHandler(TimeSpan timeStamp, LogEntry.Severity logLevel, string message);
		private void Rm_LogCYVIREL(TimeSpan timeStamp, LogEntry.Severity logLevel, string message)
		{
			LogCYVIREL?.Invoke(timeStamp, logLevel, message);
		}

		private void Rm_AxisConfigChanged()
		{
			AxisConfigChanged?.Invoke();
		}
		private void Rm_DigitalIOConfigChanged()
		{
			DigitalIOConfigChanged?.Invoke();
		}

		private void Rm_JointErrorsChanged()
		{
			JointErrorsChanged?.Invoke();
		}
		private void Rm_MissionCompleted()
		{
			MissionCompleted?.Invoke();
		}

		private void Rm_ErrorMessageChanged()
		{
			ErrorMessageChanged?.Invoke();
		}

		private void Rm_MotorsEnabledChanged()
		{
			MotorsEnabledChanged?.Invoke();
		}

		private void Rm_ConnectionChanged(bool isConnected)
		{
			ConnectionChanged?.Invoke(isConnected);
		}

		private void Rm_MotionTypeChanged()
		{
			MotionTypeChanged?.Invoke();
		}

		private void Rm_OverrideChanged()
		{
			OverrideChanged?.Invoke();
		}

		private void Rm_ActiveMissionInfoChanged()
		{
			ActiveMissionInfoChanged?.Invoke();
		}
		private void Rm_ActiveRobotProgramInfoChanged()
		{
			ActiveRobotProgramInfoChanged?.Invoke();
		}

		private void Rm_ActiveLogicProgramInfoChanged()
		{
			ActiveLogicProgramInfoChanged?.Invoke();
		}

		private void Rm_VirtualBoxChanged(bool isActive, Vector3 posMin, Vector3 posMax)
		{
			VirtualBoxChanged?.Invoke(isActive, posMin, posMax);
		}

		private void Rm_SLAMParametersReceived()
		{
			this.SLAMParametersReceived?.Invoke();
		}

		private void Rm_MapPoseChanged(Pose newPose)
		{
			this.MapPoseChanged?.Invoke(newPose);
		}

		private void Rm_IntermediateGoalsReceived()
		{
			this.IntermediateGoalsReceived?.Invoke();
		}
		#endregion
	}
}
