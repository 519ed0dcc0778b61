/*
 * Lets the operator pick the robot's tool from a list of tool XML file names, with a placeholder
 * entry at index 0 meaning no tool. The names come from the local data directory or from the
 * controller. InitAsync disables the control, then builds the list on a background thread while
 * the embedded file-access control loads; the list is rebuilt whenever that control reports
 * changed tools. Rebuilds and Apply share the list through a reader-writer lock, and Apply is
 * serialised by a static mutex. IsChanged and Apply do nothing until a rebuild on a connected
 * robot has marked the control initialised.
 */
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Configuration.ConfigFileAccess;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace RobotControl.PkgUserInterface.Configuration.Project
{
	/// <summary>
	/// Interaction logic for ToolConfigControl.xaml
	/// </summary>
	public partial class ToolConfigControl : UserControl, IConfigurationSection
	{
		private bool m_isConfigInitialized;

		/// <summary>
		/// Determines whether or not this control is ready to use
		/// </summary>
		public bool IsConfigInitialized
		{
			get { return m_isConfigInitialized; }
			protected set
			{
				// Only a real change touches IsEnabled, which must be set on the UI thread, so
				// calls from background threads post it to the dispatcher.
				if(m_isConfigInitialized != value)
				{
					m_isConfigInitialized = value;
					if (!Dispatcher.CheckAccess())
						Dispatcher.BeginInvoke((Action)(() => { IsEnabled = m_isConfigInitialized; }));
					else
						IsEnabled = m_isConfigInitialized;
				}
			}
		}

		/// <summary>
		/// Tool name last read from or applied to the controller; empty means no tool.
		/// </summary>
		private String m_currentTool = "";

		/// <summary>
		/// Tool file names last reported as present, placeholder included; written only by
		/// UpdateToolsList and read by Apply under the lock below.
		/// </summary>
		private readonly List<String> m_availableTools = new List<String>();
		private readonly ReaderWriterLockSlim m_availableToolsLock = new ReaderWriterLockSlim();
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Static, so Apply calls from every instance of this control upload and set tools one at a
		/// time.
		/// </summary>
		private static readonly Mutex s_UploadMutex = new Mutex(false);
		
		/// <summary>
		/// Init member variables
		/// </summary>
		public ToolConfigControl()
		{
			InitializeComponent();
			IsEnabled = false;
			this.ConfigFileControl.AvailableToolsChanged += OnAvailableToolsChanged;
		}

		private void OnAvailableToolsChanged()
		{
			UpdateToolsList();
		}
		
		/// <summary>
		/// Reset this control to uninitialized
		/// </summary>
		public void ResetInitialized()
		{
			IsConfigInitialized = false;
		}
		
		/// <summary>
		/// Setup all variables etc in a asynchronous fashion
		/// </summary>
		public Task InitAsync()
		{
			ResetInitialized();

			return Task.WhenAll(new[]
			{
				Task.Factory.StartNew(() => UpdateToolsList()),
				ConfigFileControl.InitAsync()
			});
		}


		/// <summary>
		/// Lists all available tools and displays them in the combo box
		/// </summary>
		private void UpdateToolsList()
		{
			// Held for the whole rebuild, including the wait for the list and the synchronous UI
			// update, so Apply never reads a half-filled list.
			m_availableToolsLock.EnterWriteLock();
			try
			{
				m_availableTools.Clear();
				
				var robot = KinematicsManager.Instance.Robot;
				if (robot?.IsConnected != true)
					return;
				
				var toolListTask = GetAvailableTools();
				toolListTask.Wait();
				var tools = toolListTask.Result;
				m_availableTools.AddRange(tools);

				m_currentTool = robot?.ToolName ?? "";
				// If the controller's tool is not listed, the placeholder is selected, and
				// IsChanged then reports a change because its text differs from the stored name.
				var selectedIndex = tools.FindIndex(x => x.Equals(m_currentTool));
				if (selectedIndex == -1)
				{
					selectedIndex = 0;
				}

				Dispatcher.Invoke(() =>
				{
					cbToolType.ItemsSource = tools;
					cbToolType.SelectedIndex = selectedIndex;
					IsConfigInitialized = true;
				});
			}
			catch (Exception e)
			{
				string error = App.LoadString("ToolConfigCtrl_InitFailed", e.Message);
				log.Error(error);
			}
			finally
			{
				m_availableToolsLock.ExitWriteLock();
			}
		}

		/// <summary>
		/// Determines whether or not this section's configuration differs from the one stored on the robot
		/// </summary>
		/// <returns>true: Please Save / false: Please Don't Save</returns>
		public Boolean IsChanged()
		{
			if (!IsConfigInitialized)
				return false;

			if (!Dispatcher.CheckAccess())
			{
				bool result = false;
				Dispatcher.Invoke(() =>
				{
					result = IsChanged();
				});
				return result;
			}

			// Index 0 is the no-tool placeholder, so with no tool stored this counts as unchanged.
			if (cbToolType.SelectedIndex == 0 && string.IsNullOrEmpty(m_currentTool))
				return false;
			var selected = cbToolType.SelectedItem as String;
			return selected != null && selected != m_currentTool;
		}

		/// <summary>
		/// Returns a list of all available tools and paths
		/// </summary>
		private Task<List<string>> GetAvailableTools()
		{
			return Task.Factory.StartNew(() =>
			{
				List<string> availableTools = new List<string>();
				
				var robot = KinematicsManager.Instance.Robot;
				if(robot?.IsConnected == true)
				{
					// File names are read directly only when the controller runs on this machine
					// and was started by this program.
					if (robot.CYVIREL.IsLocalHost && ConnectionSingleton.Instance.IsCoreStartedByUs)
					{
						// Tool files are located on local Windows filesystem, simply query file names from here
						var absoluteToolsLocal = System.IO.Path.Combine(ConnectionSingleton.DataDirCoreAbsolute, "Tools");
						foreach(var file in Directory.GetFiles(absoluteToolsLocal))
						{
							if(file.EndsWith(".xml"))
								availableTools.Add(file.Substring(file.LastIndexOf("\\") + 1));
						}
					}
					else
					{
						// Core already runs somewhere (external instance or outside of Windows). Ask the Core 
						// for its list of saved tools
						try
						{
							var framesListTask = robot.CYVIREL.ListFilesAsync("Tools", TimeSpan.FromSeconds(5));
							framesListTask.Wait();
			
							// Parse result
							foreach (var relPath in framesListTask.Result)
							{
								// Only the last path segment is kept, e.g. Tools/Gripper.xml gives
								// Gripper.xml.
								var parts = relPath.Split('/');
								if (parts.Length == 0)
									continue;
								var file = parts[parts.Length - 1];
								if (file.EndsWith(".xml"))
									availableTools.Add(file);
							}
						}
						catch(AggregateException ae)
						{
							// Wait wraps failures in AggregateException, so the inner message is
							// logged; the list then holds only the placeholder.
							log.ErrorFormat("Exception while reading tools list from robot control: {0}", ae.InnerException.Message);
						}
						catch(Exception e)
						{
							log.ErrorFormat("Exception while reading tools list from robot control: {0}", e.Message);
						}
					}
				}

				// Sorting before the insert keeps the placeholder first, so index 0 always means
				// no tool, even when no files were found.
				availableTools.Sort();
				availableTools.Insert(0, App.LoadString("ToolConfigCtrl_NoTool"));
				return availableTools;
			});
		}

		/// <summary>
		/// Activate the currently configured tool
		/// </summary>
		public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
		{
			if (!IsConfigInitialized)
				return;
			
			// Released in finally, which also covers the early return when nothing changed.
			s_UploadMutex.WaitOne();
			try
			{
				var robot = KinematicsManager.Instance.Robot;
				if (robot?.IsConnected == true)
				{
					String tool = cbToolType.Text;
					if (cbToolType.SelectedIndex == 0)
						tool = "";

					// Only change anything if it really changed
					if (m_currentTool == tool)
						return;

					// Upload accompanying files (3D models etc, if not already available)
					if (tool != "")
					{
						m_availableToolsLock.EnterReadLock();
						try
						{
							// Uploads happen only when the controller did not list this tool; its
							// kinematic is loaded locally to learn which 3D files it needs, and
							// the tool file itself is added.
							if (!m_availableTools.Contains(tool))
							{
								var kinematic = Kinematic.Tools.ToolFactory.Load(tool).GetKinematic();
								var files = kinematic.Get3DFiles();
								files.Add(tool);

								foreach (var filename in files)
								{
									String fromPath = Path.Combine(DataTypes.PathSingleton.Instance.ToolsBaseDir, filename);
									// Missing local files are skipped and a failed upload is only
									// logged, so SetTool still runs with whatever reached the
									// controller.
									if (File.Exists(fromPath))
									{
										String toPath = Path.Combine("Tools", filename).Replace("\\", "/");
										try
										{
											robot.CYVIREL.UploadFile(fromPath, toPath, Hardware.LorviRel.FileTransferMode.Binary);
										}
										catch (Hardware.UploadException e)
										{
											log.WarnFormat("Could not upload tool file {0}: {1}", fromPath, e.Message);
										}
									}
								}
							}
						}
						finally
						{
							m_availableToolsLock.ExitReadLock();
						}
					}

					// Setting save config means it will be saved persistently on the controller
					robot?.CYVIREL.SetTool(tool, true);
					robot?.CYVIREL.RequestSaveConfig();
				}

				// Runs also when no robot is connected, so the stored tool follows the selection
				// either way; the placeholder at index 0 is stored as no tool.
				var index = cbToolType.SelectedItem as String;
				if (index != null && cbToolType.SelectedIndex != 0)
					m_currentTool = index;
				else
					m_currentTool = "";
			}
			catch (Exception e)
			{
				string error = App.LoadString("ToolConfigCtrl_ApplyFailed", e.Message);
				log.Error(error);
			}
			finally
			{
				s_UploadMutex.ReleaseMutex();
			}
		}

		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			MainWindow.OpenWebsite(e.Uri.AbsoluteUri);
			e.Handled = true;
		}

		private void PRIBENOButton_Click(object sender, RoutedEventArgs e)
		{
			MainWindow.OpenWebsite(App.LoadString("URLRBTX"));
		}
	}
}
