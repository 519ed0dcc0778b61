using log4net;
using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

namespace RobotControl.DataTypes
{
    /// <summary>
    /// Local folders of the program. The user's files live in the user data directory under the
    /// user's application-data folder:
    /// <code>
    /// %APPDATA%\RobotControl            UserDataDirectory (StartUp.xml, log files, RemoteLogs)
    ///     FirmwareParameterBackup       FirmwareParameterBackupDir
    ///     Data                          DataDirectory (Cell, License, ...)
    ///         Robots Tools Programs Projects Maps Missions Tracks Platforms
    /// </code>
    /// The program ships a "Data" folder beside its executable. On the first start it is copied
    /// into the user data directory; on later starts files that a newer installation added are
    /// copied in the background, existing user files are never overwritten, and
    /// DataDirectoryUpgraded is raised when anything was added.
    /// </summary>
    public class PathSingleton
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private static readonly Lazy<PathSingleton> instance = new Lazy<PathSingleton>(() => new PathSingleton());

        /// <summary>
        /// The single instance; created, and the user data prepared, on first use.
        /// </summary>
        public static PathSingleton Instance => instance.Value;

        /// <summary>
        /// Raised after files of the installed data folder were added to DataDirectory.
        /// </summary>
        public event ChangedHandler DataDirectoryUpgraded;

        /// <summary>
        /// Per-user root folder of the program.
        /// </summary>
        public string UserDataDirectory { get; }

        /// <summary>
        /// The user's data folder (UserDataDirectory\Data).
        /// </summary>
        public string DataDirectory { get; }

        public string RobotBaseDir { get; }

        public string ToolsBaseDir { get; }

        public string ProgramsBaseDir { get; }

        public string ProjectsBaseDir { get; }

        public string MapsBaseDir { get; }

        public string MissionsBaseDir { get; }

        public string TracksBaseDir { get; }

        public string PlatformsBaseDir { get; }

        /// <summary>
        /// Folder for backups of the amplifier (firmware) parameters.
        /// </summary>
        public string FirmwareParameterBackupDir { get; }

        /// <summary>
        /// The data folder shipped beside the program.
        /// </summary>
        private readonly string m_installedDataDirectory;

        private PathSingleton()
        {
            UserDataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "RobotControl");
            DataDirectory = Path.Combine(UserDataDirectory, "Data");
            RobotBaseDir = Path.Combine(DataDirectory, "Robots");
            ToolsBaseDir = Path.Combine(DataDirectory, "Tools");
            ProgramsBaseDir = Path.Combine(DataDirectory, "Programs");
            ProjectsBaseDir = Path.Combine(DataDirectory, "Projects");
            MapsBaseDir = Path.Combine(DataDirectory, "Maps");
            MissionsBaseDir = Path.Combine(DataDirectory, "Missions");
            TracksBaseDir = Path.Combine(DataDirectory, "Tracks");
            PlatformsBaseDir = Path.Combine(DataDirectory, "Platforms");
            FirmwareParameterBackupDir = Path.Combine(UserDataDirectory, "FirmwareParameterBackup");
            m_installedDataDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data");

            bool firstStart = !Directory.Exists(DataDirectory);
            try
            {
                if (firstStart && Directory.Exists(m_installedDataDirectory))
                {
                    CopyDir.Copy(m_installedDataDirectory, DataDirectory);
                }
                foreach (string dir in new[] { DataDirectory, RobotBaseDir, ToolsBaseDir, ProgramsBaseDir, ProjectsBaseDir,
                    MapsBaseDir, MissionsBaseDir, TracksBaseDir, PlatformsBaseDir, FirmwareParameterBackupDir })
                {
                    Directory.CreateDirectory(dir);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not prepare the user data directory '{0}': {1}", UserDataDirectory, ex.Message);
            }

            if (!firstStart && Directory.Exists(m_installedDataDirectory))
            {
                Task.Run(() => UpgradeDataDirectory());
            }
        }

        /// <summary>
        /// Copies the installed data files that the user's data folder lacks.
        /// </summary>
        private void UpgradeDataDirectory()
        {
            int added = 0;
            try
            {
                string source = Path.GetFullPath(m_installedDataDirectory).TrimEnd(Path.DirectorySeparatorChar);
                foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
                {
                    string target = Path.Combine(DataDirectory, file.Substring(source.Length + 1));
                    if (!File.Exists(target))
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(target));
                        File.Copy(file, target, false);
                        added++;
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not update the user data directory from '{0}': {1}", m_installedDataDirectory, ex.Message);
            }

            if (added > 0)
            {
                log.InfoFormat("Added {0} files of the installed data folder to '{1}'", added, DataDirectory);
                DataDirectoryUpgraded?.Invoke();
            }
        }
    }
}
