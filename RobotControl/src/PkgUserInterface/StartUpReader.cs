/*
 * Loads and edits the StartUp.xml settings file that sits in the parent folder of the data
 * directory. A single instance is created when the type is first used. Its constructor either
 * loads the recent-projects list or, if the file is missing, writes a default file. Read() then
 * fills the startup, graphics and expert-mode properties by scanning elements by name. Each Update
 * method loads the file, creates the attribute if it is absent, sets it and saves. The
 * recent-projects list is kept in memory with the newest first, trimmed to a maximum and rewritten
 * as a whole.
 */
using log4net;
using RobotControl.DataTypes;
using static RobotControl.Hardware.CoreProcessController;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace RobotControl.PkgUserInterface
{
	public class StartUpReader
	{
		public static string FileName
		{
			get
			{
				// For a DataDirectory of "C:\App\Data", the parent is "C:\App", so the path is
				// "C:\App\StartUp.xml".
				return System.IO.Path.Combine(System.IO.Directory.GetParent(System.IO.Path.GetFullPath(Blackboard.Instance.DataDirectory)).FullName, "StartUp.xml");
			}
		}

		/// <summary>
		/// Set by Read from the Project attribute, and null if that attribute is absent.
		/// UpdateProjectFile also sets it, even when it does not save to the file.
		/// </summary>
		public string LatestProjectFile { get; private set; } = "";

		public bool ShowStartScreen { get; private set; }

		public VelocitySetting LatestProjectVelocitySetting { get; private set; } = VelocitySetting.Automatic;

		public TimerPrecision TimerPrecision { get; private set; }

		public int AntiAliasing { get; private set; } = 4;

		public int FramesPerSecond { get; private set; } = 15;

		/// <summary>
		/// Returns a new array on each call, so callers cannot change the internal list.
		/// </summary>
		public string[] RecentProjects
		{
			get
			{
				return m_RecentProjects.ToArray();
			}
		}

		public bool ExpertMode { get; private set; }

		public static StartUpReader Instance
		{
			get
			{
				return instance;
			}
		}

		public event ChangedHandler RecentProjectsChanged;

		private StartUpReader()
		{
			// When the file is missing, the recent list stays empty and the maximum stays at the
			// field's initial 10, not the MaxEntries value written to the new file. Settings keep
			// their property defaults until Read is called.
			if (System.IO.File.Exists(FileName))
			{
				GetRecentProjects(out m_MaxRecentProjectsCount, out m_RecentProjects);
				RecentProjectsChanged?.Invoke();
				return;
			}
			log.Error(App.LoadString("ProjectManager_BELBEFENFrontendDoesNotExist"));
			WriteDefaultConfig();
		}

		private static void WriteDefaultConfig()
		{
			if (System.IO.File.Exists(FileName))
			{
				System.IO.File.Delete(FileName);
			}
			// The default template leaves the recent-projects element empty and sets Language to
			// EN. Its AntiAliasing is 16, but Read only falls back to 4 when the attribute cannot
			// be parsed.
			string value = "<RobotControlModule>\r\n\t<INFO NAME=\"RobotControl Configuration File\" AUTHOR=\"n/a\" />\r\n\t<Program Language=\"EN\" ExpertMode=\"false\" />\r\n\t<StartUp Project=\"\" StartScreen=\"True\" />\r\n\t<Graphics UseDisplayLists=\"true\" AntiAliasing=\"16\" FPS=\"15\" />\r\n\t<ShowTips RobotChange=\"False\" VersionNews=\"True\" />\r\n\t<RecentProjects MaxEntries=\"6\">\r\n\t</RecentProjects>\r\n</RobotControlModule>";
			System.IO.File.WriteAllText(FileName, value);
		}

		public bool Read()
		{
			try
			{
				StartUpLog.Instance.Write(GetType().Name, "Opening StartUp.xml");
				using (XmlTextReader xmlTextReader = new XmlTextReader(FileName))
				{
					// With a null resolver, no external resources referenced by the file are
					// fetched while parsing.
					xmlTextReader.XmlResolver = null;
					StartUpLog.Instance.Write(GetType().Name, "Reading StartUp.xml");
					// After this positions the reader on the root element, the next Read steps
					// past the root. From then on, elements are matched by name at any depth, so a
					// repeated element overwrites earlier values.
					xmlTextReader.MoveToContent();
					while (xmlTextReader.Read())
					{
						if (xmlTextReader.NodeType != XmlNodeType.Element)
						{
							continue;
						}
						string name = xmlTextReader.Name;
						bool result;
						switch (name)
						{
							case "StartUp":
							{
								StartUpLog.Instance.Write(GetType().Name, "StartUp.xml: Reading StartUp");
								LatestProjectFile = xmlTextReader.GetAttribute("Project");
								if (bool.TryParse(xmlTextReader.GetAttribute("StartScreen"), out result))
								{
									ShowStartScreen = result;
								}
								else
								{
									ShowStartScreen = true;
								}
								if (int.TryParse(xmlTextReader.GetAttribute("VelocitySetting"), out var result2))
								{
									LatestProjectVelocitySetting = VelocitySettingHelper.FromInt(result2);
								}
								// This runs after Project and VelocitySetting are read, because
								// the connection setters take those values from the same element.
								// The type is matched case-insensitively, and unknown values are
								// ignored.
								string attribute = xmlTextReader.GetAttribute("LastConnectionType");
								if (!string.IsNullOrEmpty(attribute))
								{
									switch (attribute.ToLower())
									{
										case "simulation":
											ConnectionSingleton.Instance.SetLastConnectionLocalSim(LatestProjectFile, LatestProjectVelocitySetting);
											break;
										case "hardware":
											ConnectionSingleton.Instance.SetLastConnectionLocalHardware(LatestProjectFile, LatestProjectVelocitySetting);
											break;
										case "remote":
											ConnectionSingleton.Instance.SetLastConnectionRemote();
											break;
									}
								}
								string attribute2 = xmlTextReader.GetAttribute("TimerPrecision");
								// A missing TimerPrecision resets to Auto, while an unrecognised
								// value keeps whatever value was there before.
								if (string.IsNullOrEmpty(attribute2))
								{
									TimerPrecision = TimerPrecision.Auto;
									break;
								}
								attribute2 = attribute2.ToLower();
								switch (attribute2)
								{
									case "auto":
										TimerPrecision = TimerPrecision.Auto;
										break;
									case "simulation":
										TimerPrecision = TimerPrecision.Simulation;
										break;
									case "normal":
										TimerPrecision = TimerPrecision.Normal;
										break;
									case "busywait":
										TimerPrecision = TimerPrecision.Busywait;
										break;
									case "timeslot":
										TimerPrecision = TimerPrecision.Timeslot;
										break;
								}
								break;
							}
							case "Graphics":
							{
								StartUpLog.Instance.Write(GetType().Name, "StartUp.xml: Reading Graphics");
								if (!int.TryParse(xmlTextReader.GetAttribute("AntiAliasing"), out var result3))
								{
									AntiAliasing = 4;
								}
								else
								{
									AntiAliasing = result3;
								}
								if (!int.TryParse(xmlTextReader.GetAttribute("FPS"), out var result4))
								{
									FramesPerSecond = 15;
									break;
								}
								FramesPerSecond = result4;
								break;
							}
							case "Program":
							{
								StartUpLog.Instance.Write(GetType().Name, "StartUp.xml: Reading Program");
								if (bool.TryParse(xmlTextReader.GetAttribute("ExpertMode"), out result))
								{
									ExpertMode = result;
								}
								break;
							}
						}
					}
					xmlTextReader.Close();
					StartUpLog.Instance.Write(GetType().Name, "StartUp.xml read");
				}
			}
			catch (Exception ex)
			{
				StartUpLog.Instance.Write(GetType().Name, "Could not read StartUp.xml: " + ex.Message);
				log.Error((object)App.LoadString("FailedReadFile", "StartUp.xml", ex.Message));
				return false;
			}
			return true;
		}

		/// <summary>
		/// The method returns true only when an exception was caught. In that case the outputs keep
		/// the en-US/EN defaults, or the values from a Program element read before the failure.
		/// </summary>
		public static bool ReadLanguage(out string cultureString, out string cultureStringShort)
		{
			cultureString = "en-US";
			cultureStringShort = "EN";
			try
			{
				StartUpLog.Instance.Write("BELBEFENFrontendReader", "Opening StartUp.xml");
				using (XmlTextReader xmlTextReader = new XmlTextReader(FileName))
				{
					xmlTextReader.XmlResolver = null;
					StartUpLog.Instance.Write("BELBEFENFrontendReader", "Reading StartUp.xml");
					xmlTextReader.MoveToContent();
					while (xmlTextReader.Read())
					{
						if (xmlTextReader.NodeType == XmlNodeType.Element && xmlTextReader.Name == "Program")
						{
							// A missing Language attribute gives "EN" and so "en-US". Other codes
							// are lower-cased as they are: "zh" becomes "ZH" and maps to
							// "zh-Hans", while "fr" becomes "fr".
							cultureStringShort = (xmlTextReader.GetAttribute("Language") ?? "EN");
							cultureStringShort = cultureStringShort.ToUpperInvariant();
							if (cultureStringShort == "DE")
							{
								cultureString = "de-DE";
							}
							else if (cultureStringShort == "EN")
							{
								cultureString = "en-US";
							}
							else if (cultureStringShort == "ZH")
							{
								cultureString = "zh-Hans";
							}
							else
							{
								cultureString = cultureStringShort.ToLower();
							}
							StartUpLog.Instance.Write("BELBEFENFrontendReader", "Read culture from StartUp.xml: " + cultureString);
						}
					}
					xmlTextReader.Close();
				}
			}
			catch (Exception ex)
			{
				string message = "Failed to read language from StartUp.xml: " + ex.Message;
				StartUpLog.Instance.Write("BELBEFENFrontendReader", message);
				return true;
			}
			return false;
		}

		/// <summary>
		/// The code is stored exactly as given; ReadLanguage upper-cases it when reading. A missing
		/// Program element causes an exception, which is caught and logged.
		/// </summary>
		public static void UpdateLanguage(string languageCode)
		{
			try
			{
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.Load(FileName);
				XmlNode xmlNode = xmlDocument.SelectSingleNode("RobotControlModule/Program");
				XmlAttribute xmlAttribute = xmlNode.Attributes["Language"];
				if (xmlAttribute == null)
				{
					xmlAttribute = xmlDocument.CreateAttribute("Language");
					xmlNode.Attributes.Append(xmlAttribute);
				}
				xmlAttribute.Value = languageCode;
				xmlDocument.Save(FileName);
			}
			catch (Exception ex)
			{
				log.ErrorFormat(App.LoadString("ComCentral_ErrorUpdateLanguage", ex.Message));
			}
		}

		/// <summary>
		/// The in-memory properties change first and always. The file is only written for a real
		/// project name, that is, not empty and not "n/a".
		/// </summary>
		public void UpdateProjectFile(string projectFile, VelocitySetting velocitySetting, TimerPrecision timerPrecision)
		{
			LatestProjectFile = projectFile;
			LatestProjectVelocitySetting = velocitySetting;
			TimerPrecision = timerPrecision;
			try
			{
				if (!string.IsNullOrEmpty(projectFile) && projectFile != "n/a")
				{
					XmlDocument xmlDocument = new XmlDocument();
					xmlDocument.Load(FileName);
					XmlNode xmlNode = xmlDocument.SelectSingleNode("RobotControlModule/StartUp");
					XmlAttribute xmlAttribute = xmlNode.Attributes["Project"];
					if (xmlAttribute == null)
					{
						xmlAttribute = xmlDocument.CreateAttribute("Project");
						xmlNode.Attributes.Append(xmlAttribute);
					}
					// The project is saved relative to the Data\Projects folder when its path
					// contains that folder.
					xmlAttribute.Value = ProjectFileNameToRelative(projectFile);
					XmlAttribute xmlAttribute2 = xmlNode.Attributes["VelocitySetting"];
					if (xmlAttribute2 == null)
					{
						xmlAttribute2 = xmlDocument.CreateAttribute("VelocitySetting");
						xmlNode.Attributes.Append(xmlAttribute2);
					}
					// Stored as an integer, so that Read's int.TryParse and
					// VelocitySettingHelper.FromInt can turn it back.
					xmlAttribute2.Value = VelocitySettingHelper.ToInt(velocitySetting).ToString();
					XmlAttribute xmlAttribute3 = xmlNode.Attributes["LastConnectionType"];
					if (xmlAttribute3 == null)
					{
						xmlAttribute3 = xmlDocument.CreateAttribute("LastConnectionType");
						xmlNode.Attributes.Append(xmlAttribute3);
					}
					switch (ConnectionSingleton.Instance.LastConnectionType)
					{
						case ConnectionSingleton.LastConnection.None:
							// An empty value is skipped by Read, so no last connection is
							// restored.
							xmlAttribute3.Value = "";
							break;
						case ConnectionSingleton.LastConnection.Core:
							xmlAttribute3.Value = (ConnectionSingleton.Instance.LastLocalWasSimulation ? "simulation" : "hardware");
							break;
						case ConnectionSingleton.LastConnection.Remote:
							xmlAttribute3.Value = "remote";
							break;
					}
					string value;
					// These lower-case names match the cases in Read. Auto, and any value not
					// listed, are written as "auto".
					switch (TimerPrecision)
					{
						case TimerPrecision.Normal:
							value = "normal";
							break;
						case TimerPrecision.Busywait:
							value = "busywait";
							break;
						case TimerPrecision.Timeslot:
							value = "timeslot";
							break;
						case TimerPrecision.Simulation:
							value = "simulation";
							break;
						default:
							value = "auto";
							break;
					}
					XmlAttribute xmlAttribute4 = xmlNode.Attributes["TimerPrecision"];
					if (xmlAttribute4 == null)
					{
						xmlAttribute4 = xmlDocument.CreateAttribute("TimerPrecision");
						xmlNode.Attributes.Append(xmlAttribute4);
					}
					xmlAttribute4.Value = value;
					xmlDocument.Save(FileName);
				}
			}
			catch (Exception ex)
			{
				log.ErrorFormat(App.LoadString("ComCentral_ErrorUpdateProject", ex.Message));
			}
			// This is outside the try block, so the recent list still updates when saving the
			// StartUp attributes fails.
			if (!string.IsNullOrEmpty(projectFile) && projectFile != "n/a")
			{
				AddRecentProject(projectFile);
			}
		}

		/// <summary>
		/// Only the file changes. Neither the connection state nor any property of this class is
		/// touched.
		/// </summary>
		public static void UpdateLastConnectionRemote()
		{
			try
			{
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.Load(FileName);
				XmlNode xmlNode = xmlDocument.SelectSingleNode("RobotControlModule/StartUp");
				XmlAttribute xmlAttribute = xmlNode.Attributes["LastConnectionType"];
				if (xmlAttribute == null)
				{
					xmlAttribute = xmlDocument.CreateAttribute("LastConnectionType");
					xmlNode.Attributes.Append(xmlAttribute);
				}
				xmlAttribute.Value = "remote";
				xmlDocument.Save(FileName);
			}
			catch (Exception ex)
			{
				log.ErrorFormat(App.LoadString("ComCentral_ErrorUpdateProject", ex.Message));
			}
		}

		public static void UpdateShowStartScreen(bool bShow)
		{
			try
			{
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.Load(FileName);
				XmlNode xmlNode = xmlDocument.SelectSingleNode("RobotControlModule/StartUp");
				XmlAttribute xmlAttribute = xmlNode.Attributes["StartSceen"];
				if (xmlAttribute == null)
				{
					xmlAttribute = xmlDocument.CreateAttribute("StartScreen");
					xmlNode.Attributes.Append(xmlAttribute);
				}
				// bool.ToString writes "True" or "False", which bool.TryParse in Read accepts.
				xmlAttribute.Value = bShow.ToString();
				xmlDocument.Save(FileName);
			}
			catch (Exception ex)
			{
				log.ErrorFormat(App.LoadString("ComCentral_ErrorUpdateStartScreen", ex.Message));
			}
		}

		/// <summary>
		/// The ExpertMode property is not updated here; it changes only on the next call to Read.
		/// </summary>
		public static void UpdateExpertMode(bool bExpertMode)
		{
			try
			{
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.Load(FileName);
				XmlNode xmlNode = xmlDocument.SelectSingleNode("RobotControlModule/Program");
				XmlAttribute xmlAttribute = xmlNode.Attributes["ExpertMode"];
				if (xmlAttribute == null)
				{
					xmlAttribute = xmlDocument.CreateAttribute("ExpertMode");
					xmlNode.Attributes.Append(xmlAttribute);
				}
				xmlAttribute.Value = bExpertMode.ToString();
				xmlDocument.Save(FileName);
			}
			catch (Exception ex)
			{
				log.ErrorFormat(App.LoadString("ComCentral_ErrorUpdateExpertMode", ex.Message));
			}
		}

		/// <summary>
		/// Projects are kept in file order, with duplicates and entries whose file is found neither
		/// as given nor under DataDirectory\Projects dropped. The list is then cut to MaxEntries.
		/// For example, MaxEntries 6 with 8 valid entries removes the last 2.
		/// </summary>
		public static void GetRecentProjects(out int recentProjectsCnt, out List<string> recentProjects)
		{
			recentProjects = new List<string>();
			// Without a MaxEntries attribute the count stays 0, so the trimming below empties the
			// list.
			recentProjectsCnt = 0;
			try
			{
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.Load(FileName);
				XmlNode xmlNode = xmlDocument.SelectSingleNode("RobotControlModule/RecentProjects");
				if (xmlNode != null)
				{
					XmlAttribute xmlAttribute = xmlNode.Attributes["MaxEntries"];
					if (xmlAttribute != null)
					{
						// A value that is not an integer throws before any project is read,
						// leaving an empty list and a count of 0.
						recentProjectsCnt = int.Parse(xmlAttribute.Value, CultureInfo.InvariantCulture);
					}
					foreach (XmlNode childNode in xmlNode.ChildNodes)
					{
						if (childNode.Name == "Project")
						{
							// A Project element without a Filename attribute throws here. The
							// entries gathered so far are kept, but the trimming is skipped.
							string value = childNode.Attributes["Filename"].Value;
							if (!string.IsNullOrEmpty(value) && !recentProjects.Contains(value))
							{
								if (System.IO.File.Exists(value))
								{
									recentProjects.Add(value);
								}
								else if (System.IO.File.Exists(System.IO.Path.Combine(Blackboard.Instance.DataDirectory, "Projects", value)))
								{
									recentProjects.Add(value);
								}
							}
						}
					}
				}
				while (recentProjects.Count > recentProjectsCnt)
				{
					recentProjects.RemoveAt(recentProjects.Count - 1);
				}
			}
			catch (Exception ex)
			{
				log.Error((object)App.LoadString("ProjectManager_BELBEFENFrontendError", ex.Message));
			}
		}

		/// <summary>
		/// "C:\App\Data\Projects\Sub\a.xml" becomes "Sub\a.xml". The match is case-sensitive, and a
		/// match at index 0 is not stripped because of the &gt; 0 test. Names that are already
		/// relative come back unchanged, so calling this twice is harmless.
		/// </summary>
		private static string ProjectFileNameToRelative(string filename)
		{
			if (string.IsNullOrEmpty(filename))
			{
				return "";
			}
			string value = "\\Data\\Projects\\";
			int num = filename.IndexOf(value);
			if (num > 0)
			{
				return filename.Substring(num + value.Length);
			}
			return filename;
		}

		/// <summary>
		/// Moves the project to the front. For example, adding b to [a, b, c] gives [b, a, c],
		/// after which the list is trimmed to the maximum, persisted and the event is raised.
		/// </summary>
		private void AddRecentProject(string filename)
		{
			string item = ProjectFileNameToRelative(filename);
			if (m_RecentProjects.Contains(item))
			{
				m_RecentProjects.Remove(item);
			}
			m_RecentProjects.Insert(0, item);
			while (m_RecentProjects.Count > m_MaxRecentProjectsCount)
			{
				m_RecentProjects.RemoveAt(m_RecentProjects.Count - 1);
			}
			UpdateRecentProjects();
			RecentProjectsChanged?.Invoke();
		}

		private void UpdateRecentProjects()
		{
			try
			{
				// The path is built from RootDirectory, not from the FileName property.
				string filename = System.IO.Path.Combine(Blackboard.Instance.RootDirectory, "StartUp.xml");
				XmlDocument xmlDocument = new XmlDocument();
				xmlDocument.Load(filename);
				XmlNode xmlNode = xmlDocument.SelectSingleNode("RobotControlModule/RecentProjects");
				if (xmlNode != null)
				{
					// The whole element is rebuilt rather than edited. It is appended again, so it
					// becomes the last child of the root.
					xmlNode.ParentNode.RemoveChild(xmlNode);
				}
				XmlNode xmlNode2 = xmlDocument.SelectSingleNode("RobotControlModule").AppendChild(xmlDocument.CreateElement("RecentProjects"));
				xmlNode2.Attributes.Append(xmlDocument.CreateAttribute("MaxEntries")).Value = m_MaxRecentProjectsCount.ToString(CultureInfo.InvariantCulture);
				for (int i = 0; i < m_RecentProjects.Count; i++)
				{
					string value = ProjectFileNameToRelative(m_RecentProjects[i]);
					xmlNode2.AppendChild(xmlDocument.CreateElement("Project")).Attributes.Append(xmlDocument.CreateAttribute("Filename")).Value = value;
				}
				xmlDocument.Save(filename);
			}
			catch (Exception ex)
			{
				log.ErrorFormat("Error in Updating recent projects: {0}", ex.Message);
			}
		}

		private readonly int m_MaxRecentProjectsCount = 10;

		private readonly List<string> m_RecentProjects = new List<string>();

		/// <summary>
		/// Declared before instance on purpose: static fields are initialised in text order, and
		/// the constructor needs log when the file is missing.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private static readonly StartUpReader instance = new StartUpReader();
	}
}
