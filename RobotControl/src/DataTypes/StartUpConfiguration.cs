using log4net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using TimerPrecision = RobotControl.Hardware.CoreProcessController.TimerPrecision;

namespace RobotControl.DataTypes
{
    /// <summary>
    /// The local start-up settings, kept in StartUp.xml in the user data directory. This is the
    /// file StartUpReader reads and updates, in the same format:
    /// <code>
    /// &lt;RobotControlModule&gt;
    ///   &lt;INFO NAME="RobotControl Configuration File" AUTHOR="n/a" /&gt;
    ///   &lt;Program Language="EN" ExpertMode="False" /&gt;
    ///   &lt;StartUp Project="Cell\A.prj" StartScreen="True" VelocitySetting="0" LastConnectionType="simulation" TimerPrecision="auto" /&gt;
    ///   &lt;Graphics UseDisplayLists="true" AntiAliasing="16" FPS="15" /&gt;
    ///   &lt;ShowTips RobotChange="False" VersionNews="True" /&gt;
    ///   &lt;RecentProjects MaxEntries="6"&gt;&lt;Project Filename="Cell\A.prj" /&gt;&lt;/RecentProjects&gt;
    ///   &lt;UserInterface MoveAreaHorizontalAlignment="Right" FirmwareParameterFilter="Basic" /&gt;
    /// &lt;/RobotControlModule&gt;
    /// </code>
    /// Project names are stored relative to the projects folder when they lie in it.
    /// Write updates only the attributes this class owns and keeps everything else in the file.
    /// </summary>
    public class StartUpConfiguration
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Which amplifier parameters the firmware parameter editor shows.
        /// </summary>
        public enum FirmwareParameterFilterMode
        {
            Basic,
            Advanced,
            All
        }

        /// <summary>
        /// Content of a new StartUp.xml (the same as StartUpReader creates).
        /// </summary>
        private const string DefaultContent = "<RobotControlModule>\r\n\t<INFO NAME=\"RobotControl Configuration File\" AUTHOR=\"n/a\" />\r\n\t<Program Language=\"EN\" ExpertMode=\"false\" />\r\n\t<StartUp Project=\"\" StartScreen=\"True\" />\r\n\t<Graphics UseDisplayLists=\"true\" AntiAliasing=\"16\" FPS=\"15\" />\r\n\t<ShowTips RobotChange=\"False\" VersionNews=\"True\" />\r\n\t<RecentProjects MaxEntries=\"6\">\r\n\t</RecentProjects>\r\n</RobotControlModule>";

        private const int DefaultMaxRecentProjects = 6;

        private readonly object m_lock = new object();

        private readonly string m_fileName;

        private readonly List<string> m_recentProjects = new List<string>();

        private int m_maxRecentProjects = DefaultMaxRecentProjects;

        private string m_latestProjectFile = "";

        /// <summary>
        /// Raised when the list of recent projects changed.
        /// </summary>
        public event ChangedHandler RecentProjectsChanged;

        /// <summary>
        /// The project used last, relative to the projects folder or absolute. Setting it also
        /// makes it the first of the recent projects.
        /// </summary>
        public string LatestProjectFile
        {
            get
            {
                return m_latestProjectFile;
            }
            set
            {
                m_latestProjectFile = value ?? "";
                AddRecentProject(m_latestProjectFile);
            }
        }

        /// <summary>
        /// Supply voltage chosen for the latest project.
        /// </summary>
        public VelocitySetting LatestProjectVelocitySetting { get; set; } = VelocitySetting.Automatic;

        /// <summary>
        /// Timer precision for the local simulation core.
        /// </summary>
        public TimerPrecision TimerPrecision { get; set; } = TimerPrecision.Auto;

        /// <summary>
        /// Whether the start screen is shown when the program starts.
        /// </summary>
        public bool ShowStartScreen { get; set; } = true;

        /// <summary>
        /// Expert mode (Program/ExpertMode); Blackboard.ExpertMode reads and sets it.
        /// </summary>
        public bool ExpertMode { get; set; }

        /// <summary>
        /// Side of the move (hover) area: true = right, false = left.
        /// </summary>
        public bool MoveAreaHorizontalAlignment { get; set; } = true;

        public FirmwareParameterFilterMode FirmwareParameterFilter { get; set; } = FirmwareParameterFilterMode.Basic;

        /// <summary>
        /// Recent projects, most recent first, as stored (relative to the projects folder or absolute).
        /// </summary>
        public string[] RecentProjects
        {
            get
            {
                lock (m_lock)
                {
                    return m_recentProjects.ToArray();
                }
            }
        }

        /// <summary>
        /// Reads the settings from the given file; a missing file is created with the defaults.
        /// </summary>
        public StartUpConfiguration(string fileName)
        {
            m_fileName = fileName;
            if (!File.Exists(m_fileName))
            {
                log.InfoFormat("Creating start-up configuration {0}", m_fileName);
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_fileName)));
                    File.WriteAllText(m_fileName, DefaultContent);
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Could not create {0}: {1}", m_fileName, ex.Message);
                }
            }
            Read();
        }

        private void Read()
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                doc.XmlResolver = null;
                doc.Load(m_fileName);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not read {0}: {1}", m_fileName, ex.Message);
                return;
            }

            XmlElement program = doc.SelectSingleNode("RobotControlModule/Program") as XmlElement;
            if (program != null && bool.TryParse(program.GetAttribute("ExpertMode"), out bool expertMode))
            {
                ExpertMode = expertMode;
            }

            XmlElement startUp = doc.SelectSingleNode("RobotControlModule/StartUp") as XmlElement;
            if (startUp != null)
            {
                m_latestProjectFile = startUp.GetAttribute("Project");
                ShowStartScreen = !bool.TryParse(startUp.GetAttribute("StartScreen"), out bool startScreen) || startScreen;
                if (int.TryParse(startUp.GetAttribute("VelocitySetting"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int velocitySetting))
                {
                    LatestProjectVelocitySetting = VelocitySettingHelper.FromInt(velocitySetting);
                }
                TimerPrecision = TimerPrecisionHelper.FromString(startUp.GetAttribute("TimerPrecision"));
                // The last connection, for the Motion ribbon's Connect (as StartUpReader.UpdateProjectFile writes it).
                switch (startUp.GetAttribute("LastConnectionType").ToLower())
                {
                    case "simulation":
                        ConnectionSingleton.Instance.SetLastConnectionLocalSim(m_latestProjectFile, LatestProjectVelocitySetting);
                        break;
                    case "hardware":
                        ConnectionSingleton.Instance.SetLastConnectionLocalHardware(m_latestProjectFile, LatestProjectVelocitySetting);
                        break;
                    case "remote":
                        ConnectionSingleton.Instance.SetLastConnectionRemote();
                        break;
                }
            }

            XmlElement userInterface = doc.SelectSingleNode("RobotControlModule/UserInterface") as XmlElement;
            if (userInterface != null)
            {
                MoveAreaHorizontalAlignment = !userInterface.GetAttribute("MoveAreaHorizontalAlignment").Equals("Left", StringComparison.OrdinalIgnoreCase);
                if (Enum.TryParse(userInterface.GetAttribute("FirmwareParameterFilter"), true, out FirmwareParameterFilterMode filter))
                {
                    FirmwareParameterFilter = filter;
                }
            }

            XmlElement recent = doc.SelectSingleNode("RobotControlModule/RecentProjects") as XmlElement;
            lock (m_lock)
            {
                m_recentProjects.Clear();
                if (recent != null)
                {
                    if (!int.TryParse(recent.GetAttribute("MaxEntries"), NumberStyles.Integer, CultureInfo.InvariantCulture, out m_maxRecentProjects)
                        || m_maxRecentProjects < 0)
                    {
                        m_maxRecentProjects = DefaultMaxRecentProjects;
                    }
                    foreach (XmlNode node in recent.ChildNodes)
                    {
                        string name = (node as XmlElement)?.Name == "Project" ? ((XmlElement)node).GetAttribute("Filename") : null;
                        // Projects that no longer exist are dropped.
                        if (!string.IsNullOrEmpty(name) && !m_recentProjects.Contains(name) && File.Exists(ProjectFileNameToAbsolute(name)))
                        {
                            m_recentProjects.Add(name);
                        }
                    }
                }
                TrimRecentProjects();
            }
        }

        /// <summary>
        /// Saves the settings into StartUp.xml.
        /// </summary>
        public void Write()
        {
            lock (m_lock)
            {
                try
                {
                    XmlDocument doc = new XmlDocument();
                    doc.XmlResolver = null;
                    try
                    {
                        doc.Load(m_fileName);
                    }
                    catch (Exception ex)
                    {
                        log.WarnFormat("Rewriting {0} from the defaults: {1}", m_fileName, ex.Message);
                        doc.LoadXml(DefaultContent);
                    }
                    XmlElement root = doc.DocumentElement;

                    XmlElement program = GetOrCreateElement(doc, root, "Program");
                    program.SetAttribute("ExpertMode", ExpertMode.ToString());

                    XmlElement startUp = GetOrCreateElement(doc, root, "StartUp");
                    startUp.SetAttribute("Project", ProjectFileNameToRelative(m_latestProjectFile));
                    startUp.SetAttribute("StartScreen", ShowStartScreen.ToString());
                    startUp.SetAttribute("VelocitySetting", VelocitySettingHelper.ToInt(LatestProjectVelocitySetting).ToString(CultureInfo.InvariantCulture));
                    startUp.SetAttribute("TimerPrecision", TimerPrecisionHelper.ToString(TimerPrecision));

                    XmlElement recent = root.SelectSingleNode("RecentProjects") as XmlElement;
                    if (recent != null)
                    {
                        root.RemoveChild(recent);
                    }
                    recent = (XmlElement)root.AppendChild(doc.CreateElement("RecentProjects"));
                    recent.SetAttribute("MaxEntries", m_maxRecentProjects.ToString(CultureInfo.InvariantCulture));
                    foreach (string project in m_recentProjects)
                    {
                        ((XmlElement)recent.AppendChild(doc.CreateElement("Project"))).SetAttribute("Filename", ProjectFileNameToRelative(project));
                    }

                    XmlElement userInterface = GetOrCreateElement(doc, root, "UserInterface");
                    userInterface.SetAttribute("MoveAreaHorizontalAlignment", MoveAreaHorizontalAlignment ? "Right" : "Left");
                    userInterface.SetAttribute("FirmwareParameterFilter", FirmwareParameterFilter.ToString());

                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(m_fileName)));
                    doc.Save(m_fileName);
                }
                catch (Exception ex)
                {
                    log.ErrorFormat("Could not write {0}: {1}", m_fileName, ex.Message);
                }
            }
        }

        private static XmlElement GetOrCreateElement(XmlDocument doc, XmlElement root, string name)
        {
            return root.SelectSingleNode(name) as XmlElement ?? (XmlElement)root.AppendChild(doc.CreateElement(name));
        }

        private void AddRecentProject(string filename)
        {
            if (string.IsNullOrEmpty(filename) || filename == "n/a")
            {
                return;
            }
            lock (m_lock)
            {
                string item = ProjectFileNameToRelative(filename);
                m_recentProjects.Remove(item);
                m_recentProjects.Insert(0, item);
                TrimRecentProjects();
            }
            RecentProjectsChanged?.Invoke();
        }

        private void TrimRecentProjects()
        {
            while (m_recentProjects.Count > m_maxRecentProjects)
            {
                m_recentProjects.RemoveAt(m_recentProjects.Count - 1);
            }
        }

        /// <summary>
        /// A project inside the projects folder becomes relative to it, e.g.
        /// "...\Data\Projects\Cell\A.prj" gives "Cell\A.prj"; other names stay as they are.
        /// </summary>
        private static string ProjectFileNameToRelative(string filename)
        {
            if (string.IsNullOrEmpty(filename))
            {
                return "";
            }
            string projectsDir = PathSingleton.Instance.ProjectsBaseDir.TrimEnd('\\', '/');
            if (filename.Length > projectsDir.Length + 1 && filename.StartsWith(projectsDir, StringComparison.OrdinalIgnoreCase)
                && (filename[projectsDir.Length] == '\\' || filename[projectsDir.Length] == '/'))
            {
                return filename.Substring(projectsDir.Length + 1);
            }
            const string marker = "\\Data\\Projects\\";
            int index = filename.IndexOf(marker, StringComparison.Ordinal);
            if (index > 0)
            {
                return filename.Substring(index + marker.Length);
            }
            return filename;
        }

        private static string ProjectFileNameToAbsolute(string filename)
        {
            return Path.IsPathRooted(filename) ? filename : Path.Combine(PathSingleton.Instance.ProjectsBaseDir, filename);
        }
    }
}
