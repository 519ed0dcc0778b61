/*
 * Owns the local core: StartCore fills the core's data folder from the user's data folder and the
 * chosen project, starts the core found through the app setting "LocalCorePath" (relative to the
 * program folder) and waits until it accepts connections on its port. The core loads the project
 * as Projects/EmbeddedCtrl.prj. The user's Robots, Tools, Programs, Platforms, Maps, Missions and
 * Tracks folders are copied over the core's on every start (files whose copy has the same size
 * and time are skipped); for a project that refers to a robot's temporary configuration
 * (MyRobots), that device's Robots and Tools follow, and the references are written back in the
 * core's relative form.
 */
using log4net;
using RobotControl.DataTypes;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Xml;

namespace RobotControl.Hardware
{
    /// <summary>
    /// Prepares, starts and stops the local core.
    /// </summary>
    public class CoreManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string LocalCorePathSetting = "LocalCorePath";

        /// <summary>
        /// Name under which the core loads its project.
        /// </summary>
        private const string CoreProjectFileName = "EmbeddedCtrl.prj";

        private static readonly TimeSpan CoreStartTimeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// The one controller of the local core process; it stays the same across restarts.
        /// </summary>
        public CoreProcessController CoreController { get; } = new CoreProcessController();

        /// <summary>
        /// Starts the local core with the given project (absolute path) on the given port and
        /// returns true once it accepts connections.
        /// </summary>
        public bool StartCore(string projectFile, int port)
        {
            string corePath = GetLocalCorePath();
            if (string.IsNullOrEmpty(corePath))
            {
                log.ErrorFormat("No local core is configured (app setting \"{0}\")", LocalCorePathSetting);
                return false;
            }
            if (!File.Exists(projectFile))
            {
                log.ErrorFormat("Project file \"{0}\" does not exist", projectFile);
                return false;
            }

            CoreController.Stop();
            try
            {
                PrepareDataDirectory(projectFile);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not prepare the data folder of the local core: {0}", ex.Message);
                return false;
            }

            if (!CoreController.Start(corePath, port, ConnectionSingleton.DataDirCoreAbsolute))
            {
                return false;
            }
            if (!WaitForCore(port))
            {
                log.ErrorFormat("Local core did not accept connections on port {0}", port);
                CoreController.Stop();
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stops the local core.
        /// </summary>
        public void StopCore()
        {
            CoreController.Stop();
        }

        private static string GetLocalCorePath()
        {
            string setting = ConfigurationManager.AppSettings[LocalCorePathSetting];
            if (string.IsNullOrEmpty(setting))
            {
                return null;
            }
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, setting));
        }

        private static void PrepareDataDirectory(string projectFile)
        {
            string dataDir = ConnectionSingleton.DataDirCoreAbsolute;
            PathSingleton paths = PathSingleton.Instance;
            foreach (string dir in new[] { paths.RobotBaseDir, paths.ToolsBaseDir, paths.ProgramsBaseDir, paths.PlatformsBaseDir,
                paths.MapsBaseDir, paths.MissionsBaseDir, paths.TracksBaseDir })
            {
                CopyIfExists(dir, Path.Combine(dataDir, Path.GetFileName(dir)));
            }

            string projectsDir = Path.Combine(dataDir, "Projects");
            Directory.CreateDirectory(projectsDir);
            string coreProject = Path.Combine(projectsDir, CoreProjectFileName);

            // Device folders (…\MyRobots\<device>\) the project refers to.
            var deviceDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                ConnectionManager.RewriteProjectPaths(projectFile, coreProject, value =>
                {
                    string relative = ConnectionManager.RemoveTemporaryPath(value);
                    if (relative != value)
                    {
                        deviceDirs.Add(value.Substring(0, value.Length - relative.Length));
                    }
                    return relative;
                });
            }
            catch (XmlException)
            {
                File.Copy(projectFile, coreProject, true);
            }

            foreach (string deviceDir in deviceDirs)
            {
                CopyIfExists(Path.Combine(deviceDir, "Robots"), Path.Combine(dataDir, "Robots"));
                CopyIfExists(Path.Combine(deviceDir, "Tools"), Path.Combine(dataDir, "Tools"));
            }
            log.InfoFormat("Local core data folder \"{0}\" prepared for project \"{1}\"", dataDir, projectFile);
        }

        /// <summary>
        /// Copies the files of sourceDir (with subfolders) into targetDir, skipping those whose
        /// copy there has the same size and time.
        /// </summary>
        private static void CopyIfExists(string sourceDir, string targetDir)
        {
            if (!Directory.Exists(sourceDir))
            {
                return;
            }
            string source = Path.GetFullPath(sourceDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            foreach (string file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            {
                FileInfo from = new FileInfo(file);
                FileInfo to = new FileInfo(Path.Combine(targetDir, file.Substring(source.Length + 1)));
                if (!to.Exists || to.Length != from.Length || to.LastWriteTimeUtc != from.LastWriteTimeUtc)
                {
                    Directory.CreateDirectory(to.DirectoryName);
                    from.CopyTo(to.FullName, true);
                }
            }
        }

        /// <summary>
        /// Polls the port until it accepts a connection, the core exits or CoreStartTimeout passes.
        /// </summary>
        private bool WaitForCore(int port)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.Elapsed < CoreStartTimeout)
            {
                if (!CoreController.IsRunning)
                {
                    return false;
                }
                try
                {
                    using (TcpClient client = new TcpClient())
                    {
                        client.Connect(IPAddress.Loopback, port);
                        return true;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(200);
                }
            }
            return false;
        }
    }
}
