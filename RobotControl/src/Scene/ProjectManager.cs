/*
 * Keeps the project loaded last and tells the user interface when a project was loaded. The code
 * that loads a project on a controller (local core or remote robot) reports it with
 * SetLoadedProject once the robot is connected; ProjectLoaded is raised on that caller's thread.
 */
using log4net;
using RobotControl.DataTypes;
using System.Reflection;

namespace RobotControl.Scene
{
    /// <summary>
    /// The project loaded last.
    /// </summary>
    public class ProjectManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Get the singleton object instance of this class
        /// </summary>
        public static ProjectManager Instance { get; } = new ProjectManager();

        /// <summary>
        /// Raised after a project was loaded.
        /// </summary>
        public event ChangedHandler ProjectLoaded;

        /// <summary>
        /// Project file loaded last, relative to the projects folder or absolute; empty before the first.
        /// </summary>
        public string LastestProjectFile { get; private set; } = "";

        /// <summary>
        /// Velocity setting the last project was loaded with.
        /// </summary>
        public VelocitySetting LatestVelocitySetting { get; private set; } = VelocitySetting.Automatic;

        private ProjectManager()
        {
        }

        /// <summary>
        /// Records a loaded project and raises ProjectLoaded.
        /// </summary>
        public void SetLoadedProject(string projectFile, VelocitySetting velocitySetting)
        {
            LastestProjectFile = projectFile ?? "";
            LatestVelocitySetting = velocitySetting;
            log.InfoFormat("Project loaded: \"{0}\" ({1})", LastestProjectFile, velocitySetting);
            ProjectLoaded?.Invoke();
        }
    }
}
