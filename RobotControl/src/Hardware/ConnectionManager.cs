/*
 * Connects the program to a robot controller. ConnectRobot first opens a short-lived CYVIREL
 * client to learn the controller's robot type, name, velocity setting and device ID, fetches the
 * robot configuration (from the local core's data folder, or from a remote controller into the
 * device's temporary folder), loads the robot through KinematicsManager.LoadRobot and then
 * connects the robot's own client. Connect does this for a remote controller, stopping a local
 * core first, records the controller's project as loaded (its file name in the device folder) and
 * the address in the connection history (PreviousConnections.xml in the user data directory, most
 * recent first).
 * Configurations of a robot are kept per device under Data\Projects\MyRobots\<device ID>\
 * (Robots\<type>, Tools, Audio). A project saved there refers to them by absolute paths;
 * UpdateTemporaryPaths points a project's "Robots/…" and "Tools/…" references there, and
 * RemoveTemporaryPath turns such a path back into the controller's relative form.
 */
using log4net;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Kinematic;
using RobotControl.Scene;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;

namespace RobotControl
{
    /// <summary>
    /// Connections to robot controllers, their history and the per-device local folders.
    /// </summary>
    public class ConnectionManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const string MyRobotsFolderName = "MyRobots";

        private const int MaxPreviousConnections = 20;

        private const double ThumbnailWidth = 320;

        private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

        private static readonly TimeSpan DeviceIdTimeout = TimeSpan.FromSeconds(3);

        private static readonly TimeSpan DownloadTimeout = TimeSpan.FromSeconds(10);

        /// <summary>
        /// One entry of the connection history.
        /// </summary>
        public class RobotListEntry
        {
            public RobotListEntry(string address, string name, int port)
            {
                Address = address;
                Name = name;
                Port = port;
            }

            public string Address { get; }

            /// <summary>
            /// Robot name the controller reported.
            /// </summary>
            public string Name { get; }

            public int Port { get; }
        }

        public delegate void ThumbnailUpdatedHandler(string file);

        /// <summary>
        /// Raised with the file name after CreateThumbnail wrote a thumbnail.
        /// </summary>
        public event ThumbnailUpdatedHandler ThumbnailUpdated;

        private readonly object m_historyLock = new object();

        private readonly List<RobotListEntry> m_previousConnections = new List<RobotListEntry>();

        private readonly string m_historyFile;

        public ConnectionManager()
        {
            m_historyFile = Path.Combine(PathSingleton.Instance.UserDataDirectory, "PreviousConnections.xml");
            LoadPreviousConnections();
        }

        /// <summary>
        /// Device ID of the controller connected last; its address when the controller reports none.
        /// </summary>
        public string CurrentDeviceID { get; private set; } = "";

        /// <summary>
        /// Remote controllers connected before, most recent first (a copy).
        /// </summary>
        public List<RobotListEntry> PreviousConnectionsByTime
        {
            get
            {
                lock (m_historyLock)
                {
                    return new List<RobotListEntry>(m_previousConnections);
                }
            }
        }

        /// <summary>
        /// Connects to the robot controller at address:port. velocitySetting null takes the one the
        /// controller reports. silent suppresses the client's error dialogs. Returns false if a
        /// connection attempt is already running or the connection fails.
        /// </summary>
        public bool Connect(string address, bool silent, bool testConnection, VelocitySetting? velocitySetting, int port)
        {
            ConnectionSingleton connection = ConnectionSingleton.Instance;
            if (!connection.BeginConnecting())
            {
                return false;
            }
            try
            {
                KinematicsManager.Instance.RemoveRobot();
                connection.StopLocalCore();

                if (!ConnectRobot(address, false, silent, testConnection, velocitySetting, port, out string robotName))
                {
                    return false;
                }
                AddPreviousConnection(address, port, robotName);
                connection.SetLastConnectionRemote();
                return true;
            }
            finally
            {
                connection.EndConnecting();
            }
        }

        /// <summary>
        /// Loads the robot of the controller at address:port and connects it; isLocalCore: the
        /// controller is the local core started by this program.
        /// </summary>
        internal bool ConnectRobot(string address, bool isLocalCore, bool silent, bool testConnection, VelocitySetting? velocitySetting,
            int port, out string robotName)
        {
            robotName = null;
            string robotType;
            string deviceFolder;
            string robotFile;
            string projectFile = null;
            VelocitySetting velocity;

            using (LorviRel probe = new LorviRel(new RemoteServices()))
            {
                Open(probe, address, isLocalCore, silent, testConnection, port);
                if (!WaitFor(() => probe.IsConnected && !string.IsNullOrEmpty(probe.RobotType), () => probe.IsStopRequested))
                {
                    log.ErrorFormat("Could not connect to the robot controller at {0}:{1} or it did not report its robot type", address, port);
                    return false;
                }

                robotType = probe.RobotType;
                string robotTypeSimple = robotType.Split('\\').Last();
                robotName = string.IsNullOrEmpty(probe.RobotName) ? robotTypeSimple : probe.RobotName;
                velocity = velocitySetting ?? probe.VelocitySetting;
                string deviceId = GetDeviceId(probe);
                deviceFolder = string.IsNullOrEmpty(deviceId) ? address : deviceId;

                if (isLocalCore)
                {
                    robotFile = Path.Combine(ConnectionSingleton.DataDirCoreAbsolute, "Robots",
                        robotType.Replace('\\', Path.DirectorySeparatorChar), robotTypeSimple + ".xml");
                }
                else
                {
                    robotFile = Path.Combine(GetLocalTempRobotConfigDir(deviceFolder, robotType, true), robotTypeSimple + ".xml");
                    string remoteFile = "Robots/" + robotType.Replace('\\', '/') + "/" + robotTypeSimple + ".xml";
                    try
                    {
                        if (!probe.DownloadFileFast(remoteFile, robotFile, DownloadTimeout, false, true))
                        {
                            log.WarnFormat("Could not download the robot configuration \"{0}\"", remoteFile);
                        }
                    }
                    catch (Exception ex)
                    {
                        log.WarnFormat("Could not download the robot configuration \"{0}\": {1}", remoteFile, ex.Message);
                    }
                    try
                    {
                        projectFile = Path.Combine(GetDeviceDir(deviceFolder), Path.GetFileName(probe.GetProjectFileAsync(DeviceIdTimeout).Result));
                    }
                    catch (Exception ex)
                    {
                        log.WarnFormat("Robot controller reported no project file: {0}", ex.InnerException?.Message ?? ex.Message);
                    }
                }
                // Without it LoadRobot looks in the robots folder.
                if (!File.Exists(robotFile))
                {
                    robotFile = null;
                }
            }

            CurrentDeviceID = deviceFolder;
            if (!KinematicsManager.Instance.LoadRobot(robotName, robotType, velocity, robotFile))
            {
                return false;
            }

            LorviRel cyvirel = KinematicsManager.Instance.Robot.CYVIREL;
            Open(cyvirel, address, isLocalCore, silent, testConnection, port);
            if (!WaitFor(() => cyvirel.IsConnected, () => cyvirel.IsStopRequested))
            {
                log.ErrorFormat("Robot \"{0}\" could not connect to the robot controller at {1}:{2}", robotName, address, port);
                return false;
            }
            GetDeviceId(cyvirel);
            if (!isLocalCore)
            {
                ProjectManager.Instance.SetLoadedProject(projectFile, velocity); // null: none reported
            }
            log.InfoFormat("Connected robot \"{0}\" ({1}) to the robot controller at {2}:{3}", robotName, robotType, address, port);
            return true;
        }

        private static void Open(LorviRel cyvirel, string address, bool isLocalCore, bool silent, bool testConnection, int port)
        {
            if (isLocalCore)
            {
                cyvirel.ConnectLocalhost(silent, port);
            }
            else
            {
                cyvirel.ConnectRemote(address, silent, testConnection, port);
            }
        }

        /// <summary>
        /// Waits up to ConnectTimeout for done; gives up early when failed.
        /// </summary>
        private static bool WaitFor(Func<bool> done, Func<bool> failed)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!done())
            {
                if (failed() || watch.Elapsed > ConnectTimeout)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        private static string GetDeviceId(LorviRel cyvirel)
        {
            if (!string.IsNullOrEmpty(cyvirel.DeviceID))
            {
                return cyvirel.DeviceID;
            }
            try
            {
                return cyvirel.GetDeviceIDAsync(DeviceIdTimeout).Result;
            }
            catch (Exception ex)
            {
                log.WarnFormat("Robot controller reported no device ID: {0}", ex.InnerException?.Message ?? ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Renders the 3D view into a PNG of at most ThumbnailWidth pixels width and raises
        /// ThumbnailUpdated. Errors are logged.
        /// </summary>
        public void CreateThumbnail(string file)
        {
            try
            {
                var view = SceneManager.Instance.MyGLControl;
                if (view == null)
                {
                    log.Warn("Could not create thumbnail: no 3D view");
                    return;
                }
                view.Dispatcher.Invoke(() => SaveThumbnail(view, file));
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not create thumbnail \"{0}\": {1}", file, ex.Message);
                return;
            }
            ThumbnailUpdated?.Invoke(file);
        }

        private static void SaveThumbnail(FrameworkElement view, string file)
        {
            int width = (int)Math.Ceiling(view.ActualWidth);
            int height = (int)Math.Ceiling(view.ActualHeight);
            if (width <= 0 || height <= 0)
            {
                throw new InvalidOperationException("the 3D view is not shown");
            }

            RenderTargetBitmap bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(view);
            double scale = Math.Min(1.0, ThumbnailWidth / width);
            BitmapSource thumbnail = scale < 1.0 ? new TransformedBitmap(bitmap, new ScaleTransform(scale, scale)) : (BitmapSource)bitmap;

            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(thumbnail));
            using (FileStream stream = File.Create(file))
            {
                encoder.Save(stream);
            }
        }

        #region Connection history

        private void AddPreviousConnection(string address, int port, string name)
        {
            lock (m_historyLock)
            {
                m_previousConnections.RemoveAll(entry => entry.Address == address && entry.Port == port);
                m_previousConnections.Insert(0, new RobotListEntry(address, name ?? "", port));
                if (m_previousConnections.Count > MaxPreviousConnections)
                {
                    m_previousConnections.RemoveRange(MaxPreviousConnections, m_previousConnections.Count - MaxPreviousConnections);
                }
                SavePreviousConnections();
            }
        }

        /// <summary>
        /// Reads &lt;PreviousConnections&gt;&lt;Robot Address Port Name/&gt;…&lt;/PreviousConnections&gt;.
        /// </summary>
        private void LoadPreviousConnections()
        {
            if (!File.Exists(m_historyFile))
            {
                return;
            }
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(m_historyFile);
                foreach (XmlElement robot in doc.SelectNodes("PreviousConnections/Robot"))
                {
                    if (!int.TryParse(robot.GetAttribute("Port"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int port))
                    {
                        port = 3920;
                    }
                    m_previousConnections.Add(new RobotListEntry(robot.GetAttribute("Address"), robot.GetAttribute("Name"), port));
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not read the connection history \"{0}\": {1}", m_historyFile, ex.Message);
            }
        }

        private void SavePreviousConnections()
        {
            try
            {
                XmlDocument doc = new XmlDocument();
                XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("PreviousConnections"));
                foreach (RobotListEntry entry in m_previousConnections)
                {
                    XmlElement robot = (XmlElement)root.AppendChild(doc.CreateElement("Robot"));
                    robot.SetAttribute("Address", entry.Address);
                    robot.SetAttribute("Port", entry.Port.ToString(CultureInfo.InvariantCulture));
                    robot.SetAttribute("Name", entry.Name);
                }
                doc.Save(m_historyFile);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not write the connection history \"{0}\": {1}", m_historyFile, ex.Message);
            }
        }

        #endregion

        #region Temporary configuration folders

        private static string GetDeviceDir(string deviceId)
        {
            return Path.Combine(PathSingleton.Instance.ProjectsBaseDir, MyRobotsFolderName, deviceId);
        }

        private static string GetDir(string dir, bool create)
        {
            if (create)
            {
                Directory.CreateDirectory(dir);
            }
            return dir;
        }

        /// <summary>
        /// Local folder of the configuration of robot type robotType of a device:
        /// …\MyRobots\&lt;deviceId&gt;\Robots\&lt;robotType&gt;; create makes sure it exists.
        /// </summary>
        public static string GetLocalTempRobotConfigDir(string deviceId, string robotType, bool create = true)
        {
            return GetDir(Path.Combine(GetDeviceDir(deviceId), "Robots", robotType.Replace('\\', Path.DirectorySeparatorChar)), create);
        }

        /// <summary>
        /// Local folder of the tool configurations of a device: …\MyRobots\&lt;deviceId&gt;\Tools.
        /// </summary>
        public static string GetLocalToolConfigDir(string deviceId, bool create = true)
        {
            return GetDir(Path.Combine(GetDeviceDir(deviceId), "Tools"), create);
        }

        /// <summary>
        /// Local folder of the audio files of a device: …\MyRobots\&lt;deviceId&gt;\Audio.
        /// </summary>
        public static string GetLocalAudioDir(string deviceId, bool create = true)
        {
            return GetDir(Path.Combine(GetDeviceDir(deviceId), "Audio"), create);
        }

        /// <summary>
        /// A path inside a device folder becomes relative to it, in the controller's form:
        /// "…\MyRobots\&lt;device&gt;\Robots\R1\R1.xml" gives "Robots\R1\R1.xml". Other paths are
        /// returned unchanged.
        /// </summary>
        public static string RemoveTemporaryPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }
            string normalized = path.Replace('\\', '/');
            string marker = "/" + MyRobotsFolderName + "/";
            int index = normalized.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return path;
            }
            int deviceEnd = normalized.IndexOf('/', index + marker.Length);
            return deviceEnd < 0 ? path : path.Substring(deviceEnd + 1);
        }

        /// <summary>
        /// Points the robot configuration ("Robots/&lt;type&gt;/&lt;name&gt;.xml") and tool ("Tools/…")
        /// references in the project file at the given local folders. Errors are logged.
        /// </summary>
        public static void UpdateTemporaryPaths(string projectFile, string robotConfigDir, string toolConfigDir)
        {
            try
            {
                RewriteProjectPaths(projectFile, projectFile, value =>
                {
                    string relative = RemoveTemporaryPath(value).Replace('\\', '/');
                    if (relative.StartsWith("Robots/", StringComparison.OrdinalIgnoreCase) && relative.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        return Path.Combine(robotConfigDir, Path.GetFileName(relative));
                    }
                    if (relative.StartsWith("Tools/", StringComparison.OrdinalIgnoreCase))
                    {
                        return Path.Combine(toolConfigDir, relative.Substring("Tools/".Length).Replace('/', Path.DirectorySeparatorChar));
                    }
                    return value;
                });
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not update the configuration paths of project \"{0}\": {1}", projectFile, ex.Message);
            }
        }

        /// <summary>
        /// Passes every attribute value of the XML file sourceFile through rewrite and writes the
        /// result to targetFile (sourceFile itself only if a value changed).
        /// </summary>
        internal static void RewriteProjectPaths(string sourceFile, string targetFile, Func<string, string> rewrite)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.PreserveWhitespace = true;
            doc.Load(sourceFile);

            bool changed = false;
            foreach (XmlAttribute attribute in doc.SelectNodes("//@*"))
            {
                string value = rewrite(attribute.Value);
                if (value != attribute.Value)
                {
                    attribute.Value = value;
                    changed = true;
                }
            }
            if (changed || !string.Equals(Path.GetFullPath(sourceFile), Path.GetFullPath(targetFile), StringComparison.OrdinalIgnoreCase))
            {
                doc.Save(targetFile);
            }
        }

        #endregion
    }
}
