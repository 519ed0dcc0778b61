/*
 * Parses the text messages a remote robot server sends over the CYVIREL connection and sends app
 * UI events back to it. Each handler splits a message on spaces and reads tokens by position, with
 * the start token, a counter and a keyword before the payload and the end token last. User frames
 * are rebuilt into a new sorted list and swapped in under m_ProtectUserFrames, and
 * UserFramesChanged is raised only when the set differs. App register and unregister work is
 * queued as unstarted tasks in m_queuedTasks under m_queuedTasksLock. UI updates are applied at
 * once. Install feedback, backup results and the app status list are published by assigning a
 * whole new object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using RobotControl.Apps;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.PkgUserInterface.Apps.Elements.Events;
using System.Threading.Tasks;
using RobotControl.PkgUserInterface.Message;
using System.Security.Cryptography;
using System.Net.Sockets;
using Multimedia.Joystick;
using System.Collections.Concurrent;

namespace RobotControl.Hardware
{
	/// <summary>
	/// Hardware communication via CYVIREL protocol (XML)
	/// </summary>
	public partial class LorviRel : HardwareProtocol, IDisposable
	{
		/// <summary>
		/// Each frame takes 26 tokens: a name, nine coordinates and 16 matrix entries. Four header
		/// tokens come before the frames and the end token after them, so 2 frames make 4 + 52 + 1
		/// = 57 tokens. (57 - 5) % 26 = 0, and the loop reads frames at i = 4 and i = 30. Header
		/// token 3 is never read.
		/// </summary>
		private void ParseUserFrames(string msg)         // <CRISTART> " + m_CYVIRELCounter + " USERFRAMES user_frame_id tcp_wrf_x_mm tcp_wrf_y_mm tcp_wrf_z_mm x_axis_x_mm x_axis_y_mm x_axis_z_mm xy_plane_x_mm xy_plane_y_mm xy_plane_z_mm 16xMatrix44Entries <CRIEND>   
		{
			// Get all parts
			string[] msgSplit = msg.Split(' ');

			// Correct length?   (begin sequence + 5 fixed values + 26 * number of user frames)
			if ((msgSplit.Length - 5) % 26 != 0)
			{
				// Returning here leaves the stored frames and observers untouched. A five-token
				// message with no frames passes this check and yields an empty list, which
				// replaces any stored frames.
				log.Error("CYVIREL: a USERFRAMES message that was not well-formed has been received.");
				return;
			}

			// Build user frame list
			SortedList<string, UserFrame> userframes = new SortedList<string, UserFrame>();
			// The bound Length - 1 keeps the end token out of the last frame. With 57 tokens, i =
			// 56 fails the test.
			for (int i = 4; i < msgSplit.Length - 1; i += 26)
			{
				// Parse
				string name = msgSplit[i];

				// double.Parse throws on a malformed number, and nothing here catches it, so a bad
				// value aborts the whole message before the lock is taken.
				double tcp_wrf_x_mm = double.Parse(msgSplit[i + 1], CultureInfo.InvariantCulture);
				double tcp_wrf_y_mm = double.Parse(msgSplit[i + 2], CultureInfo.InvariantCulture);
				double tcp_wrf_z_mm = double.Parse(msgSplit[i + 3], CultureInfo.InvariantCulture);

				double x_axis_x_mm = double.Parse(msgSplit[i + 4], CultureInfo.InvariantCulture);
				double x_axis_y_mm = double.Parse(msgSplit[i + 5], CultureInfo.InvariantCulture);
				double x_axis_z_mm = double.Parse(msgSplit[i + 6], CultureInfo.InvariantCulture);

				double xy_plane_x_mm = double.Parse(msgSplit[i + 7], CultureInfo.InvariantCulture);
				double xy_plane_y_mm = double.Parse(msgSplit[i + 8], CultureInfo.InvariantCulture);
				double xy_plane_z_mm = double.Parse(msgSplit[i + 9], CultureInfo.InvariantCulture);

				Matrix44 m44 = new Matrix44();
				int index = 0;
				for (int y = 0; y < 4; y++)
				{
					for (int x = 0; x < 4; x++)
					{
						// Because index always equals 4 * y + x, tokens i + 10 through i + 25 fill
						// mat[0] through mat[15] in order, row by row. They are parsed as float,
						// not double.
						m44.mat[4 * y + x] = float.Parse(msgSplit[i + 10 + index], CultureInfo.InvariantCulture);
						index++;
					}
				}

				// Create user frame
				Vector3 tcp_wrf = new Vector3(tcp_wrf_x_mm, tcp_wrf_y_mm, tcp_wrf_z_mm);
				Vector3 x_axis = new Vector3(x_axis_x_mm, x_axis_y_mm, x_axis_z_mm);
				Vector3 xy_plane = new Vector3(xy_plane_x_mm, xy_plane_y_mm, xy_plane_z_mm);
				// SortedList.Add throws on a duplicate frame name. A message that repeats a name
				// is therefore never stored.
				userframes.Add(name, new UserFrame(name, tcp_wrf, x_axis, xy_plane, m44));
			}

			// Verify user frame data changes
			bool changed = false;
			// The comparison and the swap both happen inside one write lock, so no reader can see
			// a list that is half compared and half replaced.
			m_ProtectUserFrames.EnterWriteLock();   // <== LOCK ==
			try
			{
				// Keys are unique. If the counts match and every old key maps to an equal frame in
				// the new list, the two sets are identical. Any missing key or unequal frame marks
				// a change.
				changed = userframes.Count != m_UserFrames.Count;
				if (!changed)
				{
					foreach (var pair in m_UserFrames)
					{
						bool result = userframes.TryGetValue(pair.Key, out UserFrame frame) && frame.Equals(pair.Value);
						if (!result)
						{
							changed = true;
							break;
						}
					}
				}
				if (changed)
				{
					// The stored reference is replaced, not edited, so a reader holding the old
					// list keeps a consistent snapshot.
					m_UserFrames = userframes;
				}
			}
			finally
			{
				m_ProtectUserFrames.ExitWriteLock();    // <== UNLOCK ==
			}
			// The event fires after the lock is released, so handlers run without the write lock
			// held. It does not fire for identical resends.
			if (changed) UserFramesChanged?.Invoke();   // tell external observers...
		}



		private void ParseMessage(string msg)
		{
			string[] msgSplit = msg.Split(' ');

			string info = msg;
			// This is the length of the prefix "<start> <counter> MESSAGE ", including the
			// trailing space. Removing it and then the end token leaves only the free text. The
			// calculation assumes one space between each prefix token.
			int length = (TOKEN_CRISTART + " " + msgSplit[1] + " " + "MESSAGE" + " ").Length;
			info = info.Remove(0, length);
			info = info.Remove(info.Length - TOKEN_CRIEND.Length, TOKEN_CRIEND.Length);
			info = info.Trim();

			log.InfoFormat("Message from remote system: {0}", info);

			// The text is routed by its leading words. Text that matches none of the branches is
			// only logged above.
			if (info.StartsWith("Configuration:"))       // "Configuration: "  <name> \"" + name + "\" type: \"" + type + "\"  or LEGACY! \"" + name + "\" | \"" + type + "\"   +   blabla  [ + \"  Simulation: yes\"" ]"
			{
				ParseConfigurationString(info);
			}
			else if (info.StartsWith("VelocitySetting:"))      // "VelocitySetting: \"" [0-100] "\""        
			{
				ParseVelocitySetting(info);
			}
			else if (info.StartsWith("RobotControl Version "))  // "RobotControl Version " + V14              
			{
				ParseVersionString(info);
				// The version check must follow the parse, because it compares the
				// ServerVersionMajor and ServerVersionMinor values set by ParseVersionString.
				CheckServerVersion();
			}
			else if (info.StartsWith("TinyCtrl Version ") || info.StartsWith("CPRog Version "))
			{
				ParseVersionString(info);
				// Servers that announce themselves under these older product names get an
				// unsupported-server error. The parsed version numbers are still stored.
				string msgText = App.LoadString("LorviRel_UnsupportedServer", ServerVersionMajor, ServerVersionMinor, App.SWVersionMajor, App.LoadString("SWNameShort"));
				log.Error(msgText);
				MessageDialog.ShowError(msgText, null, true);
			}
			else if (info.StartsWith("Serious Failure"))           // "Serious Failure" + reason info
			{
				string suffix = "";
				// The + 1 skips the space after the keyword. For example, "Serious Failure disk
				// full" gives the suffix "disk full". If nothing follows the keyword, the suffix
				// stays empty.
				if (info.Length > "Serious Failure".Length + 1)        //Extract failure reason
				{

					suffix = info.Substring(("Serious Failure".Length + 1));
				}
				// A failure that says the client is legacy and mentions V14 gets no dialog. Every
				// other serious failure is shown.
				if (!(suffix.StartsWith("You seem to be using a legacy client") && suffix.Contains("to V14")))
				{
					MessageDialog.ShowError(App.LoadString("LorviRel_SeriousFailure") + "\r\n" + suffix
						+ "\r\n\r\n" + App.LoadString("LorviRel_SeriousFailureSuggestion"),
							App.LoadString("LorviRel_SeriousFailureTitle"),
							true);
				}
			}
			else if (info.StartsWith("ErrorMsg"))             // "ErrorMsg" + reason info
			{
				string suffix = "";
				// As above, "ErrorMsg timeout" gives "timeout", and a bare "ErrorMsg" gives an
				// empty reason.
				if (info.Length > ("ErrorMsg".Length + 1))        //Extract error reason
				{
					suffix = info.Substring("ErrorMsg".Length + 1);
				}
				MessageDialog.ShowError(App.LoadString("LorviRel_RemoteError") + "\r\n" + suffix,
							App.LoadString("Error"),
							true);
			}
			else if (info.StartsWith("Cannot start, not referenced"))
			{
				MessageDialog.ShowError(
					App.LoadString("RobotMasterReferencingErrorMsg"),
					App.LoadString("Error"),
					true);
			}
		}


		private void ParseConfigurationString(string info)
		{
			// Robot Controller Name & Number
			string[] msgSplit = StringUtils.SplitIgnoreEscaped(info, '"', true);
			// The first two pieces from splitting at quotes become the robot name and type. If a
			// piece is missing, the previous value is kept.
			if (msgSplit.Length > 0)
			{
				RobotName = msgSplit[0];
			}
			if (msgSplit.Length > 1)
			{
				RobotType = msgSplit[1];
			}

			//Check for Simu-Mode
			IsSimulation = info.Contains("Simulation: yes");
		}

		// Expect string containing 'VelocitySetting:'       "VelocitySetting: \"" [0-100] "\""      
		private void ParseVelocitySetting(string info)
		{
			// Split() with no arguments splits on whitespace. "VelocitySetting: \"50\"" gives
			// "\"50\"" at index 1, and trimming the quotes gives 50. A double space leaves an
			// empty token at index 1, so the parse fails and the text is logged.
			string[] msgSplit = info.Split();
			if (msgSplit.Length >= 2 && int.TryParse(msgSplit[1].Trim('\"'), out int newValue))
			{
				VelocitySetting = VelocitySettingHelper.FromInt(newValue);
				log.InfoFormat("Velocity setting: {0}", VelocitySetting);
			}
			else
			{
				log.ErrorFormat("Could not parse velocity setting: \"{0}\"", info);
			}
		}


		// Expected format: "RobotControl Version V14-11-0"
		private void ParseVersionString(string text)
		{
			// The + 8 skips "Version" and the space after it. "RobotControl Version V14-11-0"
			// leaves "V14-11-0", which sets product 14, major 11 and minor 0.
			int index = text.IndexOf("Version");
			if (index < 0)
			{
				log.ErrorFormat("Could not parse server version \"{0}\"", text);
				return;
			}
			string versionString = text.Substring(index + 8);                          // Starting at "V14-11-0"
			var matched = System.Text.RegularExpressions.Regex.Match(versionString, @"V(?<product>\d*)-(?<major>\d*)-(?<minor>\d*)");
			try
			{
				// If the pattern does not match, or a group is empty, int.Parse throws. The catch
				// logs the error and leaves the three numeric properties unchanged, but
				// ServerVersion is still set to the raw text.
				int product = (int.Parse(matched.Groups["product"].Value));
				int major = (int.Parse(matched.Groups["major"].Value));
				int minor = (int.Parse(matched.Groups["minor"].Value));
				ServerProductID = product;
				ServerVersionMajor = major;      // => V14 prefix is implied
				ServerVersionMinor = minor;
			}
			catch (Exception ex)
			{
				log.ErrorFormat("Could not parse server version \"{0}\": {1}", versionString, ex.Message);
			}
			ServerVersion = versionString;
		}


		//Check if Server Verson matches SW Version
		private void CheckServerVersion()
		{
			// The major versions are compared first, and the minors only when the majors are
			// equal. For example, server 11-0 against software 11-2 only logs a warning. A newer
			// minor on the server is silently accepted.
			if (ServerVersionMajor < App.SWVersionMajor)
			{
				string msgText = App.LoadString("LorviRel_ServerTooOld", ServerVersionMajor, ServerVersionMinor, App.SWVersionMajor, App.LoadString("SWNameShort"));
				log.Warn(msgText);
				MessageDialog.ShowError(msgText, App.LoadString("WarningMsgBoxTitle"), true);
				return;
			}
			else if (ServerVersionMajor > App.SWVersionMajor)
			{
				string msgText = App.LoadString("LorviRel_ServerTooNew", ServerVersionMajor, ServerVersionMinor, App.LoadString("SWNameShort"));
				log.Warn(msgText);
				MessageDialog.ShowError(msgText, App.LoadString("WarningMsgBoxTitle"), true);
			}
			else if (ServerVersionMinor < App.SWVersionMinor)
			{
				log.WarnFormat("Server version minor is older than {0} (V{1}-{2}). Consider updating the robot if you experience any issues.",
					App.LoadString("SWNameShort"), App.SWVersionMajor, App.SWVersionMinor);
			}			
		}


		/// <summary>
		/// HasAppInterface is set before any validation, so even a malformed APP message marks the
		/// interface as present.
		/// </summary>
		private void ParseApp(string msg)
		{
			HasAppInterface = true;
			string[] msgSplit = msg.Split(' ');
			if (msgSplit.Length < 5)
			{
				log.ErrorFormat("CYVIREL-Client: App message too short");
				return;
			}

			//APP * List (received zero or more times after connecting to the robot)
			if (msgSplit[3] == "List")
			{
				ParseAppList(msgSplit);
			}

			//APP * ( Install | Update ) ...
			else if ((msgSplit[3] == "Install") || (msgSplit[3] == "Update"))
			{
				//APP <name> (Install | Update) ( ( "failed" <Fehlermeldung> ) | "success" ) 
				AppInstallFeedback appInstallFeedback = new AppInstallFeedback();
				// The keyword's first position in the raw message locates the answer. The answer
				// spans from after the keyword and its space to one character before the end
				// token. For example, "... Install failed no space <end>" gives "failed no space"
				// and the error "no space".
				int posInstall = msg.IndexOf(msgSplit[3]);
				int posEnd = msg.LastIndexOf(TOKEN_CRIEND);
				if ((posInstall > 0) && (posEnd > 0))
				{
					posInstall += (msgSplit[3].Length + 1);
					posEnd -= 1;
					string answer = msg.Substring(posInstall, (posEnd - posInstall)).Trim();
					if (answer.StartsWith("success"))          //"success"
					{
						appInstallFeedback.m_success = true;
					}
					else if (answer.StartsWith("failed"))      //"failed"
					{
						appInstallFeedback.m_success = false;
						appInstallFeedback.m_errorMessage = answer.Substring("failed".Length + 1);
					}
					else
					{
						appInstallFeedback.m_success = false;
					}
					// Feedback is published only when both positions were found. An answer that is
					// neither success nor failed counts as a failure with no message.
					m_AppInstallFeedback = appInstallFeedback;
				}
			}

			//APP ...
			else if (msgSplit.Length >= 6)
			{
				//APP <name> UIEvent ...  
				//APP <name> (Register | UIRegister | Unregister | UIUnregister | UIUpdate | Backup ) ...
				string appid = msgSplit[3];
				string cmd = msgSplit[4];
				switch (cmd)
				{
					//APP <name> Register <appInit> <CRIEND>
					case "Register":                    //Register App
						// Register creates a Task without starting it and appends it under the
						// write lock. The registration runs whenever the queue is processed, not
						// during parsing.
						m_queuedTasksLock.EnterWriteLock();
						try
						{
							m_queuedTasks.AddLast(new Task(() =>
							{
								//APP <name> Register <appInit> <CRIEND>
								string[] msgSplitApp = msg.Split(new char[] { ' ' }, 6);
								if (msgSplitApp.Length != 6)
								{
									log.ErrorFormat("CYVIREL-Client: App Register message too short");
									return;
								}

								string appInit = msgSplitApp[5];
								int appInitPos = appInit.LastIndexOf(TOKEN_CRIEND);
								if (appInitPos > 1)
								{
									// This cuts at one character before the end token, dropping
									// the space in front of it. If the end token is missing or
									// sits at position 0 or 1, nothing is registered.
									appInit = appInit.Substring(0, (appInitPos - 1));
									AppManager.Instance.Register(appid, appInit);
								}
							}));
						}
						finally
						{
							m_queuedTasksLock.ExitWriteLock();
						}
						break;
					//APP <name> Unregister <CRIEND>
					case "Unregister":                  //Unregister App
						m_queuedTasksLock.EnterWriteLock();
						try
						{
							m_queuedTasks.AddLast(new Task(() =>
							{
								//APP <name> Unregister <CRIEND>
								AppManager.Instance.Unregister(appid);
							}));
						}
						finally
						{
							m_queuedTasksLock.ExitWriteLock();
						}
						break;
					//APP <name> UIRegister <uiInit> <CRIEND>
					case "UIRegister":                  //Register UI elements
						m_queuedTasksLock.EnterWriteLock();
						try
						{
							m_queuedTasks.AddLast(new Task(() =>
							{
								// The app is looked up when the task runs, not when it is queued.
								// An app that is not registered by then only produces a log entry.
								RobotControl.Apps.App app = AppManager.Instance.Get(appid);
								if (app == null)
								{
									log.ErrorFormat("Failed to register app UI: app \"{0}\" not registered", appid);
									return;
								}

								//APP <name> UIRegister <uiInit> <CRIEND>
								string[] msgSplitApp = msg.Split(new char[] { ' ' }, 6);
								if (msgSplitApp.Length != 6)
								{
									log.ErrorFormat("CYVIREL-Client: App UIRegister message too short");
									return;
								}

								string appInit = msgSplitApp[5];
								int appInitPos = appInit.LastIndexOf(TOKEN_CRIEND);
								if (appInitPos > 1)
								{
									appInit = appInit.Substring(0, (appInitPos - 1));
									app.RegisterUI(appInit);
								}
							}));
						}
						finally
						{
							m_queuedTasksLock.ExitWriteLock();
						}
						break;
					//APP <name> UIUnregister (all | ribbon | main) <CRIEND>
					case "UIUnregister":                //Unregister UI elements
						m_queuedTasksLock.EnterWriteLock();
						try
						{
							m_queuedTasks.AddLast(new Task(() =>
							{
								RobotControl.Apps.App app = AppManager.Instance.Get(appid);
								if (app == null)
								{
									log.ErrorFormat("Failed to unregister app UI: app \"{0}\" not registered", appid);
									return;
								}

								//APP <name> UIUnregister (all | ribbon | main) <CRIEND>
								if (msgSplit.Length < 6)
								{
									log.ErrorFormat("CYVIREL-Client: App UIUnregister message too short");
									return;
								}

								// The type token is lower-cased, so "ALL" also matches. "all" and
								// "ribbon" call the same method, and an unknown type does nothing.
								string uiType = msgSplit[5].ToLower();
								switch (uiType)
								{
									case "all":
										app.UnregisterRibbonAndMainUI();
										break;
									case "ribbon":
										app.UnregisterRibbonAndMainUI();
										break;
									case "main":
										app.UnregisterMainUI();
										break;
								}
							}));
						}
						finally
						{
							m_queuedTasksLock.ExitWriteLock();
						}
						break;
					//APP <name> UIUpdate ...
					case "UIUpdate":                    //Update UI element
						// Unlike registration, UI updates are applied immediately on this thread
						// instead of being queued.
						UIImageUpdate uiupdate = new UIImageUpdate();
						uiupdate.app = AppManager.Instance.Get(appid);
						if (uiupdate.app == null)
						{
							log.ErrorFormat("CYVIREL-Client: Failed to update app UI: app \"{0}\" not registered", appid);
							return;
						}
						//APP <name> UIUpdate <uiid> boolean (true | false) <CRIEND>
						if (msgSplit.Length < 7)
						{
							log.ErrorFormat("CYVIREL-Client: App UIUpdate message too short");
							return;
						}
						uiupdate.uielement = msgSplit[5];
						string type = msgSplit[6];
						try
						{
							switch (type)
							{
								case "boolean":
									{
										// Types other than combo and text read their value from
										// token 7. With exactly seven tokens, the index error is
										// caught below and logged.
										bool value = bool.Parse(msgSplit[7]);
										uiupdate.app.SetUIBoolean(uiupdate.uielement, value);
									}
									break;
								case "combo":
									{
										// The whole message is split at quotes. The first piece
										// becomes the combo text and all later pieces become the
										// options, in order.
										string[] msgSplitQ = StringUtils.SplitIgnoreEscaped(msg, '"', true);
										string text = null;
										List<string> options = new List<string>();
										if (msgSplitQ.Length > 0)
										{
											text = msgSplitQ[0];
										}
										for (int i = 1; i < msgSplitQ.Length; i++)
										{
											options.Add(msgSplitQ[i]);
										}
										uiupdate.app.SetUIComboOptions(uiupdate.uielement, options, text);
									}
									break;
								case "image":
									uiupdate.base64 = msgSplit[7];
									// If token 7 is the end token, no payload was sent and the
									// image is cleared. Otherwise SetImage runs on the thread pool
									// so this parser is not blocked.
									if (uiupdate.base64 != TOKEN_CRIEND)
									{
										//                                         v non-Blocking                                       
										Task.Factory.StartNew(uiupdate.SetImage);
									}
									else
									{
										uiupdate.app.SetUIImage(uiupdate.uielement, null);
									}
									break;
								case "number":
									{
										// NumberStyles.Any with the invariant culture accepts
										// signs, exponents and thousands separators, and always
										// uses '.' as the decimal point.
										double value = double.Parse(msgSplit[7], NumberStyles.Any, CultureInfo.InvariantCulture);
										uiupdate.app.SetUINumber(uiupdate.uielement, value);
									}
									break;
								case "text":
									{
										// The value is the text between the first and second
										// double quote in the raw message. A quote at index 0 is
										// also rejected. The captured text is then unescaped and
										// &amp; and &quot; are decoded, in that order.
										int qPos = msg.IndexOf('"');
										if (qPos <= 0) throw new Exception("invalid app text message: missing first '\"'");
										int qPos2 = msg.IndexOf('"', qPos + 1);
										if (qPos2 <= qPos) throw new Exception("invalid app text message: missing last '\"'");
										string value = StringUtils.UnescapeBackslash(msg.Substring(qPos + 1, qPos2 - qPos - 1)).
											Replace("&amp;", "&").Replace("&quot;", "\"");
										uiupdate.app.SetUIText(uiupdate.uielement, value);
									}
									break;
								case "visible":
									{
										bool value = bool.Parse(msgSplit[7]);
										uiupdate.app.SetUIVisible(uiupdate.uielement, value);
									}
									break;
								default:
									log.ErrorFormat("CYVIREL-Client: Unknown UI value type for app \"{0}\": \"{1}\"", appid, type);
									break;
							}
						}
						catch (Exception ex)
						{
							// Any parse or index error from the cases above ends here, so one bad
							// update is logged per app and does not stop the parser.
							log.ErrorFormat("CYVIREL-Client: Failed to update UI of app \"{0}\": {1}", appid, ex.Message);
						}
						break;
					//APP <name> Backup (("failed" <reason>) | "success")
					case "Backup":
						{
							// Any answer that does not start with "failed" is stored as successful
							// backup content, trimmed, from after "Backup " up to the end token.
							int posBackup = msg.IndexOf("Backup");
							int posEnd = msg.LastIndexOf(TOKEN_CRIEND);
							if ((posBackup > 0) && (posEnd > 0))
							{
								posBackup += "Backup".Length + 1;
								posEnd -= 1;
								string answer = msg.Substring(posBackup, (posEnd - posBackup)).Trim();
								if (answer.StartsWith("failed"))          //"failed"
								{
									string errorMessage = answer.Substring("failed".Length + 1);
									m_AppBackup = AppBackup.CreateError(appid, errorMessage);
								}
								else                    // "success" content
								{
									m_AppBackup = AppBackup.CreateSuccess(appid, answer);
								}
							}
						}
						break;
					default:
						// Commands not listed here are logged with the app id and otherwise
						// ignored.
						log.ErrorFormat("CYVIREL-Client: Unknown command for app \"{0}\": \"{1}\"", appid, cmd);
						break;
				}
			}
			else
			{
				// This branch is reached when token 3 is not List, Install or Update and there are
				// fewer than six tokens.
				log.ErrorFormat("CYVIREL-Client: App message too short");
			}

		}


		// APP(0) * (1) List(2) (APP(3) "<name>" (4) 0/1(disabled/enabled)(5) PROC(6) "<binname" (7) 0/1(stopped/started)(8) RCON(9))* (APIVER(10) MAJOR::MINOR::PATCH (11) 0/1(unsupported/supported)(12))? (13) 0/1(fullscreen/splitscreen(14))? (15)
		private void ParseAppList(string[] msgSplit)
		{
			// prepare
			List<AppStatus> appStatusList = new List<AppStatus>();
			// step is the state of a token-by-token parser: 0 waits for an app, 1 to 5 read one
			// app's fields, 100 and 101 read a process, and 200 and 201 read an API version.
			int step = 0;
			char[] trimChars = new char[] { ' ', '"' };

            // waiting for an app...
            msgSplit[2] = ""; //remove "APP"

            for (int i = 0; i < msgSplit.Length; i++)
            {
				string value = msgSplit[i];

                switch (step)
                {
					// Blanking the header token at index 2 before the loop keeps it from starting
					// a phantom entry. Only later "APP" tokens begin an app.
					case 0:
						if (value == "APP")
                        {
							step++; // app name starts in next package
                        }
						break;
					case 1:
						appStatusList.Add(new AppStatus());
						// Surrounding spaces and quotes are stripped, so "\"demo\"" is stored as
						// demo. This name is later used to look up the registered app.
						appStatusList.Last().m_appName = value.Trim(trimChars);
						step++;
						break;
					case 2:
						// Only "1" or "true" (in any case) counts as enabled. Any other token
						// means disabled.
						appStatusList.Last().m_isEnabled = (value == "1") || (value.ToLower() == "true");
						step++;
						break;
					case 3:
						appStatusList.Last().m_isRunning = (value == "1") || (value.ToLower() == "true");
						step++;
						break;
					case 4:
						//split screen flag is optional for backwards compatibility
                        if (value == "0" || value == "1" || value.ToLower() == "false" || value.ToLower() == "true")
                        {
							appStatusList.Last().m_splitscreen = (value == "1") || (value.ToLower() == "true");
							RobotControl.Apps.App app4 = AppManager.Instance.Get(appStatusList.Last().m_appName);
							if (app4 != null)
							{
								app4.IsSplitScreen = appStatusList.Last().m_splitscreen;
							}
						}
						else
						{
							i--;
						}
						step++;
						break;
					case 5:
						// After an app's fields, the next marker picks the state. PROC reads a
						// process, RCON or any unknown token ends the app, APP starts the next app
						// directly, and APIVER reads a version.
						if (value == "PROC")       // app has processes: APP 1::MAIN NONE
                        {
							step = 100;
                        }
						else if (value == "RCON")   // app has no processes: APP 1::MAIN 
                        {
							step = 0; 
                        }
						else if (value == "APP")
                        {
							step = 1;
                        }
						else if (value == "APIVER")
                        {
							step = 200;
                        }
                        else
                        {
							step = 0;
                        }
						break;
					case 100:
						appStatusList.Last().m_processes.Add(new AppStatus.Process());
						appStatusList.Last().m_processes.Last().m_binaryName = value.Trim(trimChars);
						step++;
						break;
					case 101:
						{
							// "true" means running. An integer is read as bits: bit 0 means
							// running, and bit 1 set means the binary is missing. So "3" means
							// running but missing, and "2" means stopped and missing. Any other
							// text means stopped with the binary present.
							bool isRunning = false;
							bool binaryExists = true;
							if (value.ToLower() == "true")
							{
								isRunning = true;
							}
							else if (int.TryParse(value, out int test))
							{
								isRunning = (test & 0x1) > 0;
								binaryExists = (test & 0x2) == 0;
							}

							appStatusList.Last().m_processes.Last().m_isRunning = isRunning;
							appStatusList.Last().m_processes.Last().m_binaryExists = binaryExists;

							// Returning to step 5 lets several PROC entries, or an APIVER entry,
							// follow the same app.
							step = 5;
						}
						break;
					case 200:
						{
							// The version is split on dots. For example, "1.2.3" gives 1, 2 and 3.
							// If any part fails to parse, the fields keep their defaults but the
							// supported flag is still read. Fewer than three parts are logged, and
							// the flag token is then skipped as an unknown marker.
							string[] splitApiVersion = value.Split('.');
							if (splitApiVersion.Length >= 3)
							{
								bool sucessmajor = int.TryParse(splitApiVersion[0], out int appVersionMajor);
								bool sucessminor = int.TryParse(splitApiVersion[1], out int appVersionMinor);
								bool sucesspatch = int.TryParse(splitApiVersion[2], out int appVersionPatch);

								if (sucessmajor && sucessminor && sucesspatch)
								{
									appStatusList.Last().m_apiVersionMajor = appVersionMajor;
									appStatusList.Last().m_apiVersionMinor = appVersionMinor;
									appStatusList.Last().m_apiVersionPatch = appVersionPatch;
								}
								step++;
							}
							else
							{
								log.Error("CYVIREL-Client: Could not parse app API version");
								step = 0;
							}
						}
						break;
					case 201:
						// The supported flag follows the version. Step 5 then looks for more
						// markers for the same app.
						appStatusList.Last().m_isApiSupported = (value == "1") || (value.ToLower() == "true");
						step = 5;
						break;
				}
			}

			// set missing binary flag
            foreach(AppStatus appStatus in appStatusList)
            {
				// Apps in the list that are not registered locally are skipped. For registered
				// apps, IsBinaryMissing becomes true if any of their processes reported a missing
				// binary.
				RobotControl.Apps.App app = AppManager.Instance.Get(appStatus.m_appName);
				if (app != null)
				{
					app.IsBinaryMissing = appStatus.m_processes.Where((p) => { return p.m_binaryExists == false; }).Any();
				}
			}

			//                     atomic assignment

			AppStatusList = appStatusList;
		}


		private void OnAppUIEvent(string appid, AppUIEvent appEvent)
		{
			// The event is sent as "APP <appid> UIEvent <event text>", with the text taken from
			// the event's own CYVIREL form.
			SendCommand(string.Format("APP {0} UIEvent {1}", appid, appEvent.ToCYVIRELString()));
		}
	}

}
