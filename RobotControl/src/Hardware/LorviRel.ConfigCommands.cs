/*
 * Turns configuration and control requests into space-separated text commands, mostly prefixed
 * CONFIG, CMD, SYSTEM, VAR, NAVIGATION or SENSOR, and sends each through SendCommand. Reads use
 * request/poll pairs: a Get…Async method checks IsConnected, then starts a task that clears a
 * shared field, sends the matching Request call, and polls every 20 ms. The poll ends when the
 * field is filled, the timeout passes or the connection drops. Those fields are shared with
 * whatever handles incoming replies, so clearing must happen before the request goes out.
 * ParseCameraInformation goes the other way, splitting an incoming camera message and pushing the
 * parsed values into cameras held by CameraManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using log4net;
using RobotControl.DataTypes;
using RobotControl.Hardware.Camera;
using RobotControl.Kinematic;
using RobotControl.Programs;

using Newtonsoft.Json;


namespace RobotControl.Hardware
{
	// This class implements all functions necessary to talk to the robot_control CYVIREL
	public partial class LorviRel : HardwareProtocol, IDisposable
	{
		/// <summary>
		/// Returns the reset-state and error-state output arrays as a pair, or fails with
		/// NotConnectedException, ConnectionLostException or RequestTimedOutException.
		/// </summary>
		public Task<Tuple<DataTypes.DOutTargetState[], DataTypes.DOutTargetState[]>> GetDOutDefaultsAsync(TimeSpan timeout)
		{
			if (!IsConnected)
				return Task.FromException<Tuple<DataTypes.DOutTargetState[], DataTypes.DOutTargetState[]>>(new NotConnectedException());

			return Task.Factory.StartNew(() =>
			{
				// Both fields are set to null before the request so that values left over from an
				// earlier reply cannot end the wait at once; null is the "not yet received"
				// marker.
				DOutResetStates = null;
				DOutErrorStates = null;
				RequestDOutDefaults();
				DateTime timestamp = DateTime.Now;
				DateTime timestampStart = timestamp;
				// Blocks a pool thread, sleeping 20 ms per pass, until both arrays are non-null or
				// the timeout elapses; a lost connection aborts the wait with
				// ConnectionLostException.
				while ((DOutResetStates == null || DOutErrorStates == null) && timestamp - timestampStart < timeout)
				{
					System.Threading.Thread.Sleep(20);
					if (!IsConnected) throw new ConnectionLostException();

					timestamp = DateTime.Now;
				}
				// The elapsed-time test means a zero timeout always ends in
				// RequestTimedOutException, because the loop never runs and 0 >= 0; a reply seen
				// only on the pass that crosses the deadline is also reported as a timeout.
				if (DOutResetStates == null || DOutErrorStates == null || timestamp - timestampStart >= timeout)
					throw new RequestTimedOutException("GetDOutDefaults");
				return new Tuple<DataTypes.DOutTargetState[], DataTypes.DOutTargetState[]>(DOutResetStates, DOutErrorStates);
			});
		}

		/// <summary>
		/// These three only send the request; any reply is handled outside these methods.
		/// </summary>
		public void RequestInputNames() => SendCommand("CONFIG GetInputNames");
		public void RequestOutputNames() => SendCommand("CONFIG GetOutputNames");
		public void RequestGSigNames() => SendCommand("CONFIG GetGSigNames");

		/// <summary>
		/// Builds one command with each name quoted, e.g. {"A", null, "B"} gives CONFIG
		/// SetInputNames "A" "" "B"; names pass through StringUtils.EscapeBackslash before quoting.
		/// </summary>
		public void SetInputNames(string[] names)
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("CONFIG SetInputNames");
			foreach (string name in names)
			{
				// Null and empty names are sent as an empty quoted pair, so every entry keeps its
				// position in the list.
				if (string.IsNullOrEmpty(name))
				{
					builder.Append(" \"\"");
				}
				else
				{
					builder.Append(" \"")
						   .Append(StringUtils.EscapeBackslash(name))
						   .Append('"');
				}
			}
			SendCommand(builder.ToString());
		}

		/// <summary>
		/// Same quoting rules as SetInputNames, applied to output names.
		/// </summary>
		public void SetOutputNames(string[] names)
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("CONFIG SetOutputNames");
			foreach (string name in names)
			{
				if (string.IsNullOrEmpty(name))
				{
					builder.Append(" \"\"");
				}
				else
				{
					builder.Append(" \"")
						   .Append(StringUtils.EscapeBackslash(name))
						   .Append('"');
				}
			}
			SendCommand(builder.ToString());
		}

		/// <summary>
		/// Same quoting rules as SetInputNames, for global signal names taken from a List.
		/// </summary>
		public void SetGlobalSignalNames(List<string> names)
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("CONFIG SetGSigNames");
			foreach (string name in names)
			{
				if (string.IsNullOrEmpty(name))
				{
					builder.Append(" \"\"");
				}
				else
				{
					builder.Append(" \"")
						   .Append(StringUtils.EscapeBackslash(name))
						   .Append('"');
				}
			}
			SendCommand(builder.ToString());
		}

		/// <summary>
		/// Packs up to 128 flags into two 64-bit masks, entry i setting bit i; entries past index
		/// 127 are ignored.
		/// </summary>
		public void SetGlobalSignalVisibility(bool[] visibility)
		{
			ulong upperBits = 0;
			ulong lowerBits = 0;

			for (int i = 0; i < visibility.Length && i < 64; ++i)
			{
				// Example: visibility[0] and visibility[65] true gives lowerBits 1 and upperBits
				// 2, sent as 0000000000000002 0000000000000001, upper mask first.
				lowerBits |= (visibility[i] ? 1UL : 0UL) << i;
			}

			for (int i = 64; i < visibility.Length && i < 128; ++i)
			{
				upperBits |= (visibility[i] ? 1UL : 0UL) << (i - 64);
			}

			string cmd = string.Format("CONFIG SetGSigVisibility {0:X16} {1:X16}", upperBits, lowerBits);
			SendCommand(cmd);
		}

		/// <summary>
		/// DOut flags fill upperBits and DIn flags fill lowerBits, at most 64 of each.
		/// </summary>
		public void SetDIOVisibility(bool[] visibilityDOut, bool[] visibilityDIn)
		{
			ulong upperBits = 0;
			ulong lowerBits = 0;

			for (int i = 0; i < visibilityDOut.Length && i < 64; ++i)
			{
				upperBits |= (visibilityDOut[i] ? 1UL : 0UL) << i;
			}

			for (int i = 0; i < visibilityDIn.Length && i < 64; ++i)
			{
				lowerBits |= (visibilityDIn[i] ? 1UL : 0UL) << i;
			}

			// Sends lowerBits (inputs) before upperBits (outputs), hex padded to at least eight
			// digits; e.g. DIn[0] and DOut[1] true gives CONFIG SetDIOVisibility 00000001
			// 00000002.
			string cmd = string.Format("CONFIG SetDIOVisibility {0:X8} {1:X8}", lowerBits, upperBits);
			SendCommand(cmd);
		}

		void RequestDIOVisibility() => SendCommand("CONFIG GetDIOVisibility");

		/// <summary>
		/// Sends two separate requests; GetPLCInterfaceAsync waits for replies to both.
		/// </summary>
		public void RequestPLCInterface()
		{
			SendCommand("CONFIG GetPLCInterface");
			SendCommand("CONFIG GetPLCInterfaceEnabled");
		}

		public Task<DataTypes.PLCInterfaceConfig> GetPLCInterfaceAsync(TimeSpan timeout)
		{
			if (!IsConnected)
				return Task.FromException<DataTypes.PLCInterfaceConfig>(new NotConnectedException());

			return Task.Factory.StartNew(() =>
			{
				// The start time is taken before the request is sent, so any reply recorded after
				// this moment counts as fresh.
				DateTime timestamp = DateTime.Now;
				DateTime timestampStart = timestamp;
				RequestPLCInterface();
				// Unlike the other getters, this one clears no field; it waits until both
				// last-received timestamps are at or after the start time.
				while ((timestampStart > m_plcInterfaceLastReceived || timestampStart > m_plcInterfaceEnabledLastReceived) && timestamp - timestampStart < timeout)
				{
					System.Threading.Thread.Sleep(20);
					if (!IsConnected)
						throw new ConnectionLostException();
					timestamp = DateTime.Now;
				}

				// On success the config is read from m_plcInterfaceConfig, as it stands when the
				// wait ends.
				if (timestampStart > m_plcInterfaceLastReceived || timestampStart > m_plcInterfaceEnabledLastReceived || timestamp - timestampStart >= timeout)
					throw new RequestTimedOutException("GetPLCInterface");

				return m_plcInterfaceConfig;
			});
		}

		/// <summary>
		/// Values are appended with default ToString in a fixed order, and that order sets each
		/// value's position in the command, so fields must not be reordered.
		/// </summary>
		public void SetPLCInterface(DataTypes.PLCInterfaceConfig plc)
		{
			string cmd = "CONFIG SetPLCInterface";
			cmd += " " + plc.InEnable;
			cmd += " " + plc.InRequestReference;
			cmd += " " + plc.InPlay;
			cmd += " " + plc.OutNoError;
			cmd += " " + plc.OutProgramRunning;
			cmd += " " + plc.OutRobotIsReferenced;
			cmd += " " + plc.InPause;
			cmd += " " + plc.InAltStart;
			cmd += " " + plc.InAltStop;
			cmd += " " + plc.InStartPlatformMission;
			cmd += " " + plc.InShutdown;
			cmd += " " + plc.InAddJointCommand;
			cmd += " " + plc.InAddLinearCommand;
			cmd += " " + plc.OutError;
			cmd += " " + plc.OutProgramNotRunning;
			cmd += " " + plc.OutPlatformMissionRunning;
			SendCommand(cmd);
		}

		public void SetPLCEnabled(bool enabled, bool autoConnect)
		{
			string cmd = "CONFIG SetPLCInterfaceEnabled";
			// A bool appended to a string becomes True or False, e.g. CONFIG
			// SetPLCInterfaceEnabled True False.
			cmd += " " + enabled;
			cmd += " " + autoConnect;
			SendCommand(cmd);
		}

		void RequestPLCTriggers() => SendCommand("CONFIG GetPLCTriggers");

		/// <summary>
		/// Completion is signalled by the PlcTriggersChanged event rather than by a null field, and
		/// the result is read from PLCProgramTriggers.
		/// </summary>
		public Task<List<DataTypes.PLCInterfaceTrigger>> GetPLCTriggersAsync(TimeSpan timeout)
		{
			if (!IsConnected)
				return Task.FromException<List<DataTypes.PLCInterfaceTrigger>>(new NotConnectedException());

			return Task.Factory.StartNew(() =>
			{
				// Captured by the handler closure, so the event firing on another thread flips the
				// flag the loop polls.
				bool triggersReceived = false;
				DataTypes.ChangedHandler handler = () => {
					triggersReceived = true;
				};
				try
				{
					// The handler is attached before the request is sent so that a fast reply
					// cannot fire the event before anyone is listening.
					PlcTriggersChanged += handler;
					RequestPLCTriggers();

					DateTime timestamp = DateTime.Now;
					DateTime timestampStart = timestamp;
					while (!triggersReceived && timestamp - timestampStart < timeout)
					{
						System.Threading.Thread.Sleep(20);
						if (!IsConnected) throw new ConnectionLostException();
						timestamp = DateTime.Now;
					}

					if (!triggersReceived || timestamp - timestampStart >= timeout)
						throw new RequestTimedOutException("GetPLCTriggers");
				}
				finally
				{
					// Detaching in finally removes the handler on success, timeout and lost
					// connection alike, so handlers do not pile up across calls.
					PlcTriggersChanged -= handler;
				}

				return PLCProgramTriggers;
			});
		}

		/// <summary>
		/// Replaces the whole trigger set: one clear, then one add per trigger, then a fresh
		/// request so the local copy reflects the result.
		/// </summary>
		public void SetPLCTriggers(List<DataTypes.PLCInterfaceTrigger> triggers)
		{
			SendCommand("CONFIG ClearPLCTriggers");

			foreach (DataTypes.PLCInterfaceTrigger trigger in triggers)
			{
				string path = trigger.targetFileRelative;
				// A null or empty target path is sent as none so that the command still has five
				// fields.
				if (path == null || path.Length == 0)
					path = "none";
				// Example: active, DIn, channel 3, Program, a.prg gives CONFIG AddPLCTrigger True
				// DIn 3 Program a.prg; any signal type other than DIn is sent as GSig, and any
				// target type other than Program is sent as Mission.
				string cmd = string.Format("CONFIG AddPLCTrigger {0} {1} {2} {3} {4}", trigger.flagActive, trigger.signalType == DataTypes.PLCInterfaceTrigger.SignalType.DIn ? "DIn" : "GSig", trigger.channel, trigger.targetType == DataTypes.PLCInterfaceTrigger.TargetType.Program ? "Program" : "Mission", path);
				SendCommand(cmd);
			}

			RequestPLCTriggers();
		}

		// This function sends a request to the CYVIREL to get the current modbus
		// configuration. The CYVIREL will send back the configuration and our
		// event handler will save it where it can be accessed from other
		// functions.
		public void RequestModbusConfiguration() => SendCommand("CONFIG GetModbus");

		// This function sends a request to the CYVIREL to set the modbus config
		public void SendModbusConfiguration(bool enabled, int port, int maxConnections, bool logRequests)
		{
			// Example: enabled, port 502, 4 connections, no logging gives CONFIG SetModbus True
			// 502 4 False.
			string cmd = string.Format("CONFIG SetModbus {0} {1} {2} {3}",
									   enabled,
									   port,
									   maxConnections,
									   logRequests);
			SendCommand(cmd);
		}

		public Task<ModbusConfiguration> GetModbusConfigAsync(TimeSpan timeout)
		{
			if (!IsConnected)
				return Task.FromException<ModbusConfiguration>(new NotConnectedException());

			return Task.Factory.StartNew(() =>
			{
				// Clearing m_ModbusConfig first makes null mean that no reply has been received
				// for this call.
				m_ModbusConfig = null;
				RequestModbusConfiguration();
				DateTime timestamp = DateTime.Now;
				DateTime timestampStart = timestamp;
				while (m_ModbusConfig == null && timestamp - timestampStart < timeout)
				{
					System.Threading.Thread.Sleep(20);
					if (!IsConnected) throw new ConnectionLostException();
					timestamp = DateTime.Now;
				}
				if (m_ModbusConfig == null || timestamp - timestampStart >= timeout)
					throw new RequestTimedOutException("GetModbus");
				return m_ModbusConfig;
			});
		}
		public void RequestCloudConfig() => SendCommand("CONFIG GetCloud");

		/// <summary>
		/// This overload sends only the enabled flag; the four-argument overload below also sends
		/// the credentials.
		/// </summary>
		public void SendCloudConnection(bool enabled)
		{
			string cmd = string.Format("CONFIG SetCloudConnection {0}", enabled);
			SendCommand(cmd);
		}

		/// <summary>
		/// Client ID, user name and password are each escaped and wrapped in double quotes, so
		/// spaces inside them stay within one field.
		/// </summary>
		public void SendCloudConnection(bool enabled, string clientID, string username, string password)
		{
			string cmd = string.Format("CONFIG SetCloudConnection {0} \"{1}\" \"{2}\" \"{3}\"",
									   enabled,
									   StringUtils.EscapeBackslash(clientID),
									   StringUtils.EscapeBackslash(username),
									   StringUtils.EscapeBackslash(password));
			SendCommand(cmd);
		}

		/// <summary>
		/// All four texts are escaped and quoted the same way as the credentials above.
		/// </summary>
		public void SendCloudInfo(string robotName, string robotOwner, string cameraEnvironmentName, string cameraWorkareaName)
		{
			string cmd = string.Format("CONFIG SetCloudInfo \"{0}\" \"{1}\" \"{2}\" \"{3}\"",
									   StringUtils.EscapeBackslash(robotName),
									   StringUtils.EscapeBackslash(robotOwner),
									   StringUtils.EscapeBackslash(cameraEnvironmentName),
									   StringUtils.EscapeBackslash(cameraWorkareaName));
			SendCommand(cmd);
		}

		public Task<CloudConfiguration> GetCloudConfigAsync(TimeSpan timeout)
		{
			if (!IsConnected)
				return Task.FromException<CloudConfiguration>(new NotConnectedException());

			return Task.Factory.StartNew(() =>
			{
				// Same clear-request-poll sequence as GetModbusConfigAsync, using m_CloudConfig as
				// the completion marker.
				m_CloudConfig = null;
				RequestCloudConfig();
				DateTime timestamp = DateTime.Now;
				DateTime timestampStart = timestamp;
				while (m_CloudConfig == null && timestamp - timestampStart < timeout)
				{
					System.Threading.Thread.Sleep(20);
					if (!IsConnected) throw new ConnectionLostException();
					timestamp = DateTime.Now;
				}
				if (m_CloudConfig == null || timestamp - timestampStart >= timeout)
					throw new RequestTimedOutException("GetCloud");
				return m_CloudConfig;
			});
		}

		void RequestPathGenConfig() => SendCommand("CONFIG GetPathGeneration");

		public Task<PathGenerationConfiguration> GetPathGenConfigAsync(TimeSpan timeout)
		{
			if (!IsConnected)
				return Task.FromException<PathGenerationConfiguration>(new NotConnectedException());

			return Task.Factory.StartNew(() =>
			{
				// Same clear-request-poll sequence, with m_pathGenConfiguration as the marker.
				m_pathGenConfiguration = null;
				RequestPathGenConfig();
				DateTime timestamp = DateTime.Now;
				DateTime timestampStart = timestamp;
				while (m_pathGenConfiguration == null && timestamp - timestampStart < timeout)
				{
					System.Threading.Thread.Sleep(20);
					if (!IsConnected)
						throw new ConnectionLostException();
					timestamp = DateTime.Now;
				}
				if (m_pathGenConfiguration == null || timestamp - timestampStart >= timeout)
					throw new RequestTimedOutException("GetPathGeneration");
				return m_pathGenConfiguration;
			});
		}

		public void SetPathGenConfig(int lookAhead)
		{
			// The integer look-ahead value is the only parameter sent.
			SendCommand(string.Format("CONFIG SetPathGeneration {0}", lookAhead));
		}

		public void SendGamepadConfig(string xml)
		{
			// A null or empty XML string sends nothing at all.
			if (!string.IsNullOrEmpty(xml))
				SendCommand("CONFIG SetJoypad " + xml);
		}

		/// <summary>
		/// Reads an incoming message split on single spaces; token 3 selects the kind, and tokens
		/// from 4 on carry the data.
		/// </summary>
		private void ParseCameraInformation(string msg)
		{
			string[] valueStrings = msg.Split(' ');
			if (valueStrings[3] == "CameraResult")
			{
				// Only these three camera types are parsed; any other type is logged and ignored.
				if (valueStrings[4] == "IFMO2D" || valueStrings[4] == "SolutionBinPicking" || valueStrings[4] == "USB")
				{
					// The try block catches parse failures and missing tokens past index 4, and
					// logs them without stopping message handling.
					try
					{
						string cameraName = valueStrings[5];

						// Status
						Camera.CameraInterface.Status status = CameraInterface.Status.ERROR;
						// Token 6 maps to a status; any unrecognised text becomes UNKNOWN rather
						// than failing.
						switch (valueStrings[6])
						{
							case "INACTIVE":
								status = CameraInterface.Status.INACTIVE;
								break;
							case "NOTCONNECTED":
								status = CameraInterface.Status.NOTCONNECTED;
								break;
							case "CONNECTED":
								status = CameraInterface.Status.CONNECTED;
								break;
							case "ERROR":
								status = CameraInterface.Status.ERROR;
								break;
							default:
								status = CameraInterface.Status.UNKNOWN;
								break;
						}

						// Offset
						DataTypes.Vector3 offset = new DataTypes.Vector3(double.Parse(valueStrings[7], System.Globalization.CultureInfo.InvariantCulture),
													 double.Parse(valueStrings[8], System.Globalization.CultureInfo.InvariantCulture),
													 double.Parse(valueStrings[9], System.Globalization.CultureInfo.InvariantCulture));

						// Angle
						DataTypes.Vector3 angle = new DataTypes.Vector3(double.Parse(valueStrings[10], System.Globalization.CultureInfo.InvariantCulture),
													  double.Parse(valueStrings[11], System.Globalization.CultureInfo.InvariantCulture),
													  double.Parse(valueStrings[12], System.Globalization.CultureInfo.InvariantCulture));
						// ObjectCount
						int objectCount = int.Parse(valueStrings[13]);

						// Set parsed camera results
						CameraInterface cam = CameraManager.Instance.Get(cameraName);
						// Tokens 7–9 are the offset, 10–12 the angles and 13 the object count, all
						// parsed with invariant culture apart from the count; a camera name not
						// known to CameraManager is silently skipped.
						cam?.SetRemoteResults(offset, angle, objectCount, status);
					}
					catch (Exception e)
					{
						log.ErrorFormat("Could not parse CameraResult message for camera of type {0}: {1}", "IFMO2D", e.Message);
					}
				}
				else
					log.ErrorFormat("Could not parse CameraResult message for camera of type {0}: Unknown type", valueStrings[4]);
			}
			else if (valueStrings[3] == "CameraImage")
			{
				// For CameraImage, token 4 is the camera name and token 5 either the literal
				// NOIMAGE, which clears the image, or the encoded image text.
				CameraInterface cam = CameraManager.Instance.Get(valueStrings[4]);
				if (cam != null)
				{
					if (valueStrings[5].Length == 7 && valueStrings[5].Equals("NOIMAGE"))
						cam.EncodedImage = null;
					else
						cam.EncodedImage = valueStrings[5];
				}
			}
		}

		public void RequestCameras()
		{
			// The local camera list is emptied before the request so the reply can rebuild it
			// without duplicates.
			CameraManager.Instance.Clear();
			SendCommand("CONFIG GetCameras");
		}

		/// <summary>
		/// Sends one SetCamera command per camera currently held by CameraManager.
		/// </summary>
		public void SendCameraConfigurationAll()
		{
			foreach (CameraInterface cam in CameraManager.Instance.CameraList)
				SendCameraConfiguration(cam);
		}

		/// <summary>
		/// The camera object produces its own configuration text, which is appended after the
		/// prefix.
		/// </summary>
		private void SendCameraConfiguration(CameraInterface camera) => SendCommand("CONFIG SetCamera " + camera.GetCYVIRELConfiguration());

		public void SendClearCameras() => SendCommand("CONFIG ClearCameras");

		/// <summary>
		/// Sent as CMD, not CONFIG; the camera name goes in unquoted.
		/// </summary>
		public void SendTriggerCamera(string cameraName) => SendCommand("CMD TriggerCamera " + cameraName);

		void RequestBrakeConfig()
		{
			SendCommand("CONFIG GetBrake");
		}

		public Task<BrakeConfiguration> GetBrakeConfigAsync(TimeSpan timeout)
		{
			if (!IsConnected)
				return Task.FromException<BrakeConfiguration>(new NotConnectedException());

			return Task.Factory.StartNew(() =>
			{
				// BrakeConfig is cleared first so that null marks a reply not yet received.
				BrakeConfig = null;
				RequestBrakeConfig();
				DateTime timestamp = DateTime.Now;
				DateTime timestampStart = timestamp;
				while (BrakeConfig == null && timestamp - timestampStart < timeout)
				{
					System.Threading.Thread.Sleep(20);
					if (!IsConnected)
						throw new ConnectionLostException();
					timestamp = DateTime.Now;
				}
				if (BrakeConfig == null || timestamp - timestampStart >= timeout)
					throw new RequestTimedOutException("GetBrake");
				return BrakeConfig;
			});
		}

		/// <summary>
		/// Clamps the inputs before sending: channel numbers below -1 become -1 and a negative
		/// delay becomes 0; e.g. brakeDOut -5 is sent as -1, and brakeDelay is unsigned so it needs
		/// no clamp.
		/// </summary>
		public void SetBrakeConfig(int brakeDOut, uint brakeDelay, int estopMonitoringDIn, int estopMonitoringDelayMS)
		{
			if (brakeDOut < -1)
				brakeDOut = -1;
			if (estopMonitoringDIn < -1)
				estopMonitoringDIn = -1;
			if (estopMonitoringDelayMS < 0)
				estopMonitoringDelayMS = 0;

			SendCommand(string.Format("CONFIG SetBrake {0} {1} {2} {3}",
									  brakeDOut,
									  brakeDelay,
									  estopMonitoringDIn,
									  estopMonitoringDelayMS));
		}

		public void SetRobotOffset(double posX, double posY, double posZ, double oriA, double oriB, double oriC)
		{
			// Invariant culture keeps '.' as the decimal separator whatever the local settings, so
			// 1.5 is sent as 1.5 and never as 1,5.
			SendCommand(string.Format(System.Globalization.CultureInfo.InvariantCulture, "CONFIG SetRobotOffset {0} {1} {2} {3} {4} {5}",
									  posX, posY, posZ,
									  oriA, oriB, oriC));
		}

		public void SetGantryLength(double lengthX, double lengthY, double lengthZ)
		{
			SendCommand(string.Format(System.Globalization.CultureInfo.InvariantCulture, "CONFIG SetGantryLength {0} {1} {2}",
									  lengthX, lengthY, lengthZ));
		}

		public void SetGroundPlate(double xMin, double xMax,
								   double yMin, double yMax, double z)
		{
			SendCommand(string.Format(System.Globalization.CultureInfo.InvariantCulture, "CONFIG SetGroundPlate {0} {1} {2} {3} {4}",
									  xMin, xMax, yMin, yMax, z));
		}

		void RequestGantryLength() => SendCommand("CONFIG GetGantryLength");

		/// <summary>
		/// Sends a minimum and maximum from indexes 0 and 1 of each array, for at most nine
		/// entries; e.g. [-90, 90] and [0, 45] gives CONFIG SetKinematicLimits -90 90 0 45.
		/// </summary>
		public void SetKinematicLimits(List<double[]> limits)
		{
			StringBuilder cmd = new StringBuilder();
			cmd.Append("CONFIG SetKinematicLimits");
			for (int i = 0; i < limits.Count && i < 9; ++i)
			{
				cmd.Append(' ').Append(limits[i][0].ToString(System.Globalization.CultureInfo.InvariantCulture));
				cmd.Append(' ').Append(limits[i][1].ToString(System.Globalization.CultureInfo.InvariantCulture));
			}
			SendCommand(cmd.ToString());
		}

		void RequestExternalAxes() => SendCommand("CONFIG GetExternalAxes2");

		public Task<List<ExternalAxis>> GetExternalAxesConfigAsync(TimeSpan timeout)
		{
			if (!IsConnected)
				return Task.FromException<List<ExternalAxis>>(new NotConnectedException());

			return Task.Factory.StartNew(() =>
			{
				// Null marks nothing received; the list can also be non-null while still holding
				// null entries.
				ExternalAxesConfig = null;
				RequestExternalAxes();
				DateTime timestamp = DateTime.Now;
				DateTime timestampStart = timestamp;
				bool axesLoaded = false;
				while (!axesLoaded && timestamp - timestampStart < timeout)
				{
					System.Threading.Thread.Sleep(20);
					if (!IsConnected)
						throw new ConnectionLostException();
					timestamp = DateTime.Now;

					// The axes count as loaded only when the list exists and every entry in it is
					// non-null; one null entry keeps the wait going.
					if (ExternalAxesConfig != null)
					{
						axesLoaded = true;
						foreach (ExternalAxis a in ExternalAxesConfig)
						{
							if (a == null)
							{
								axesLoaded = false;
								break;
							}
						}
					}
				}
				if (!axesLoaded || timestamp - timestampStart >= timeout)
					throw new RequestTimedOutException("GetExternalAxes2");
				return ExternalAxesConfig;
			});
		}

		public void SetExternalAxes(List<ExternalAxis> axes)
		{
			int numAxes = axes.Count;

			// An empty list sends CONFIG SetExternalAxis 0 0; otherwise one command per axis
			// carries the total count and that axis's index.
			if (numAxes > 0)
			{
				for (int i = 0; i < numAxes; ++i)
				{
					ExternalAxis axis = axes[i];
					// aliasOut starts empty, so the following check always sets it to na.
					string aliasOut = "";
					if (aliasOut.Length == 0)
						aliasOut = "na";
					// Decimal places are fixed per field, e.g. GearScale 2 becomes 2.00000 and Min
					// 0 becomes 0.000000; the literal independent and the four zeros occupy fixed
					// positions between the acceleration and temperature fields.
					string cmd = "CONFIG SetExternalAxis "
						+ numAxes.ToString() + " " + i.ToString() + " "
						+ aliasOut + " independent " + axis.MotionMode.ToString()
						+ " " + axis.ID.ToString()
						+ " " + axis.GearScale.ToString("F5", System.Globalization.CultureInfo.InvariantCulture)
						+ " " + axis.Min.ToString("F6", System.Globalization.CultureInfo.InvariantCulture)
						+ " " + axis.Max.ToString("F6", System.Globalization.CultureInfo.InvariantCulture)
						+ " " + axis.VelMax.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)
						+ " " + axis.Acc.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)
						+ " " + axis.AccInc.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)
						+ " 0 0 0 0"
						+ " " + axis.TemperatureScale.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)
						+ " " + axis.TemperatureZero.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)
						+ " " + axis.CurrentScale.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)
						+ " " + axis.CurrentZero.ToString("F4", System.Globalization.CultureInfo.InvariantCulture)
						+ " " + ExternalAxis.ControllerTypeToString(axis.Controller)
						;
					SendCommand(cmd);
				}
			}
			else
				SendCommand("CONFIG SetExternalAxis 0 0");
		}

		/// <summary>
		/// These four methods differ only in the number sent after SYSTEM Shutdown: 99, 100, 101
		/// and 102.
		/// </summary>
		public void SendShutdownSoftware()
		{
			log.Info("Sending shutdown request via CYVIREL");
			SendCommand("SYSTEM Shutdown 99");
		}

		public void SendShutdownSystem()
		{
			log.Info("Sending shutdown request via CYVIREL");
			SendCommand("SYSTEM Shutdown 100");
		}

		public void SendRebootSystem()
		{
			log.Info("Sending shutdown request via CYVIREL");
			SendCommand("SYSTEM Shutdown 101");
		}

		public override void RestartModules()
		{
			log.Info("Sending restart request via CYVIREL");
			SendCommand("SYSTEM Shutdown 102");
		}

		/// <summary>
		/// Single-word CMD commands with no arguments and no reply handling here.
		/// </summary>
		public void SendCmdReset() => SendCommand("CMD Reset");
		public void SendCmdEnable() => SendCommand("CMD Enable");
		public void SendCmdDisable() => SendCommand("CMD Disable");
		public void SendCmdSetJointsToZero() => SendCommand("CMD SetJointsToZero");

		/// <summary>
		/// Program control commands; each only sends the text.
		/// </summary>
		public void StartProgram() => SendCommand("CMD StartProgram");
		public void StopProgram() => SendCommand("CMD StopProgram");
		public void PauseProgram() => SendCommand("CMD PauseProgram");
		public void RemoveProgram() => SendCommand("CMD DeleteProgram");
		public void RemoveLogicProgram() => SendCommand("CMD DeleteLogicProgram");

		public void SendCmdSetVariablePosCart(string varName, double x, double y, double z, double a, double b, double c, double e1, double e2, double e3)
		{
			// The name is the first space-separated field after the command, so a space inside it
			// would shift every coordinate that follows.
			if (varName.Contains(' '))
				throw new InvalidOperationException("Variable names cannot contain banks.");

			// Nine values go in the order x, y, z, a, b, c, e1, e2, e3, all with invariant
			// culture.
			SendCommand("VAR SetVariablePosCart " + varName
				+ " " + x.ToString(System.Globalization.CultureInfo.InvariantCulture)
				+ " " + y.ToString(System.Globalization.CultureInfo.InvariantCulture)
				+ " " + z.ToString(System.Globalization.CultureInfo.InvariantCulture)
				+ " " + a.ToString(System.Globalization.CultureInfo.InvariantCulture)
				+ " " + b.ToString(System.Globalization.CultureInfo.InvariantCulture)
				+ " " + c.ToString(System.Globalization.CultureInfo.InvariantCulture)
				+ " " + e1.ToString(System.Globalization.CultureInfo.InvariantCulture)
				+ " " + e2.ToString(System.Globalization.CultureInfo.InvariantCulture)
				+ " " + e3.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}

		public void SendCmdDefineUserFrame(string frameName)
		{
			// Frame names are rejected if they contain a space, because the name is sent unquoted
			// as the last field.
			if (frameName.Contains(' '))
				throw new InvalidOperationException("User frame names cannot contain blanks.");

			SendCommand("CMD DefineUserFrame " + frameName);
		}

		public void SendCmdDeleteUserFrame(string frameName)
		{
			if (frameName.Contains(' '))
				throw new InvalidOperationException("User frame names cannot contain blanks.");

			SendCommand("CMD DeleteUserFrame " + frameName);
		}

		public void SendCmdSelectUserFrame(string frameName)
		{
			if (frameName.Contains(' '))
				throw new InvalidOperationException("User frame names cannot contain blanks.");

			SendCommand("CMD SelectUserFrame " + frameName);
		}

		public void SetProgramReplayMode(ReplayMode replayMode)
		{
			// Single, Repeat and Step map to 0, 1 and 2; any other value throws
			// NotImplementedException and sends nothing.
			switch (replayMode)
			{
				case ReplayMode.Single:
					SendCommand("CMD ProgramReplayMode 0");
					break;
				case ReplayMode.Repeat:
					SendCommand("CMD ProgramReplayMode 1");
					break;
				case ReplayMode.Step:
					SendCommand("CMD ProgramReplayMode 2");
					break;
				default:
					throw new NotImplementedException();
			}
		}

		public void SetMotionType(MotionType motionType)
		{
			// Any value other than the three listed Cartesian and platform types falls through to
			// joint motion.
			switch (motionType)
			{
				case MotionType.CartBase:
					SendCommand("CMD MotionTypeCartBase");
					break;
				case MotionType.CartTool:
					SendCommand("CMD MotionTypeCartTool");
					break;
				case MotionType.Platform:
					SendCommand("CMD MotionTypePlatform");
					break;
				default:
					SendCommand("CMD MotionTypeJoint");
					break;
			}
		}

		private void RequestProgramDefaultState() => SendCommand("CONFIG GetProgramDefaultState");

		/// <summary>
		/// NotRunning is sent as 0 and every other RunState as 1.
		/// </summary>
		public void SetProgramDefaultState(RunState defaultState) => SendCommand("CONFIG SetProgramDefaultState " + (defaultState == RunState.NotRunning ? "0" : "1"));

		public Task<RunState> GetProgramDefaultStateAsync(TimeSpan timeout)
		{
			if (!IsConnected)
				return Task.FromException<RunState>(new NotConnectedException());

			return Task.Factory.StartNew(() =>
			{
				// ProgramDefaultState is nullable; clearing it makes null mean that no reply has
				// been received for this call.
				ProgramDefaultState = null;
				RequestProgramDefaultState();
				DateTime timestamp = DateTime.Now;
				DateTime timestampStart = timestamp;
				while (ProgramDefaultState == null && timestamp - timestampStart < timeout)
				{
					System.Threading.Thread.Sleep(20);
					if (!IsConnected)
						throw new ConnectionLostException();
					timestamp = DateTime.Now;
				}
				if (ProgramDefaultState == null || timestamp - timestampStart >= timeout)
					throw new RequestTimedOutException("GetProgramDefaultState");
				return ProgramDefaultState.GetValueOrDefault(RunState.Paused);
			});
		}

		public void RestartNavThread(bool activate)
		{
			// Example: activate true gives NAVIGATION RestartNavThread 1.
			string cmd = "NAVIGATION RestartNavThread";
			cmd += " ";
			cmd += activate ? "1" : "0";
			SendCommand(cmd);
		}

		public void RestartSensorMaster(bool activateLidar, bool activateMagTrack)
		{
			// The lidar flag is sent first and the magnetic-track flag second, each as 1 or 0,
			// e.g. NAVIGATION false sends SENSOR RestartSensorMaster 1 0 for lidar only.
			string cmd = "SENSOR RestartSensorMaster";
			cmd += " ";
			cmd += activateLidar ? "1" : "0";
			cmd += " ";
			cmd += activateMagTrack ? "1" : "0";
			SendCommand(cmd);
		}

		/// <summary>
		/// These private requests only send the command and return nothing.
		/// </summary>
		private void RequestNavigationState() => SendCommand("NAVIGATION qSLAMState");

		private void RequestListSensors() => SendCommand("SENSOR ListSensors");

		private void RequestTool() => SendCommand("CONFIG GetTool");
	}
}
