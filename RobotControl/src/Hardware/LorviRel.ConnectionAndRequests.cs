using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Globalization;
using System.IO;
using System.Windows.Threading;

using RobotControl.DataTypes;
using RobotControl.PkgUserInterface.Message;
using RobotControl.Kinematic;

namespace RobotControl.Hardware
{
    /// <summary>
    /// Read/Write communication wrapper to protocol front CYVIREL_Server/Client
    /// </summary>
    public partial class LorviRel : HardwareProtocol, IDisposable
    {
        /// <summary>
        /// reads information of cycle statistics
        /// </summary>
        private void ParseCycleStatisticsMessage(string subMsg)
        {
            var splitMsg = subMsg.Split();
            if (splitMsg.Length > 5)
            {
                CycleTimeMax = float.Parse(splitMsg[3], CultureInfo.InvariantCulture);
                Workload = float.Parse(splitMsg[4], CultureInfo.InvariantCulture);
            }
        }

        private void ParsePltfExecAck(string subMsg)
        {
            var splitMsg = subMsg.Split();
            if (splitMsg.Length >= 6)
            {
                int cmdNr = int.Parse(splitMsg[3]);
                string prgName = splitMsg[5];
                MissionFileActive = prgName;
                MissionCurrentCmd = cmdNr;
                ActiveMissionInfoChanged?.Invoke();
            }
            else
            {
                log.Error("wrong length in CYVIREL PLTFEXECACK message!");
            }
        }

        /// <summary>
        /// Parses EXECACK or EXECERROR / EXECEND messages
        /// </summary>
        /// <param name="subMsg">message string without message counter and #CRIEND token</param>
        private void ParseExecMessage(string subMsg)
        {
            var splitMsg = subMsg.Split();
            string commandWord = splitMsg[2];
            if (commandWord == "EXECACK")
            {
                if (splitMsg.Length >= 6)
                {
                    int cmdNr = int.Parse(splitMsg[3]);
                    string prgName = splitMsg[5] ?? "";
                    RobotProgramFileActive = prgName;
                    RobotProgramCurrentCmd = cmdNr;
                    ActiveMotionProgramInfoChanged?.Invoke();
                }
                else
                {
                    log.Error("wrong length in CYVIREL EXECACK message!");
                }
            }
            else if (commandWord == "EXECERROR")
            {
                if (splitMsg.Length >= 7)
                {
                    int cmdNr = int.Parse(splitMsg[3]);
                    int progNr = int.Parse(splitMsg[4]);
                    string prgName = splitMsg[5] ?? "";
                    string reason = subMsg;
                    int origLength = 9 + splitMsg[1].Length + 10 +
                                     splitMsg[3].Length + splitMsg[4].Length + splitMsg[5].Length + 4;
                    // the last 7 chars are the CRIEND token
                    reason = reason.Substring(origLength, reason.Length - origLength - 7);

                    string errorMsg = TranslateExecError(reason, progNr, cmdNr, prgName);
                    log.ErrorFormat("Program execution stopped at command {0} in program {1} with error {2}", cmdNr, prgName, reason);
                    Blackboard.Instance.KinErrorHandler.SetKinematicState(reason, Kinematic.KinematicState.Normal);

                    MessageDialog.ShowError(errorMsg, App.LoadString("LorviRel_RemoteIPOErrorTitle"), true);
                }
                else
                {
                    log.Error("wrong length in CYVIREL EXECERROR message!");
                }
            }
        }

        private void ParseGripperState(string subMsg)
        {
            var multiMessageSplit = subMsg.Split();
            if (multiMessageSplit.Length >= 4 && multiMessageSplit[2] == "GRIPPERSTATE")
            {
                if (double.TryParse(multiMessageSplit[3], NumberStyles.Any, CultureInfo.InvariantCulture, out double value))
                {
                    ToolState = value;
                    ToolLink.CurrentState = value;
                }
            }
        }
        #region Exec error
            /// <summary>
            /// Translates a complex (and sometimes vaguely worded) exec error message received
            /// from Core into something that is more easily understood by the average user.
            /// </summary>
            /// <param name="errorMsg">Raw message from core, formatted like this 'IPO error: Kinematic error: Joint Limit Max (-10.2/42.5)'</param>
            /// <param name="progNr">program number reported by core</param>
            /// <param name="cmdNr">command index reported by core</param>
            /// <param name="programName">name of the executed program</param>
            /// <returns>Translated and enriched version of the message</returns>
            private string TranslateExecError(string errorMsg, int progNr, int cmdNr, string programName)
            {
                int splitIndex = errorMsg.IndexOf(':');
                if (splitIndex < 0) return errorMsg; // return original if unexpected error

                string part1 = errorMsg.Substring(0, splitIndex);
                string part2 = errorMsg.Substring(splitIndex + 1).Trim();

                #region part 2 (inner part)
                string coreError = part2;
                string lowCoreError = coreError.Trim('\'', ' ').ToLower();
                if (lowCoreError == "joint min" || lowCoreError.StartsWith("joint limit min"))
                {
                    // joint axis limits are different per robot, e.g. D10 vs D80, so parse pass them on from the core message
                    var posMatch = System.Text.RegularExpressions.Regex.Match(lowCoreError, @"\((-?\d+(?:\.\d+))[^\d]+(-?\d+(?:\.\d+))\)");
                    if (posMatch.Success && posMatch.Groups.Count == 3)
                    {
                        coreError = App.LoadString("LorviRel_ExecErr_JoinMin_Details", posMatch.Groups[1], posMatch.Groups[2]);
                    }
                    else
                    {
                        coreError = App.LoadString("LorviRel_ExecErr_JoinMin");
                    }
                }
                else if (lowCoreError == "joint max" || lowCoreError.StartsWith("joint limit max"))
                {
                    // joint axis limits are different per robot, e.g. D10 vs D80, so parse pass them on from the core message
                    var posMatch = System.Text.RegularExpressions.Regex.Match(lowCoreError, @"\((-?\d+(?:\.\d+))[^\d]+(-?\d+(?:\.\d+))\)");
                    if (posMatch.Success && posMatch.Groups.Count == 3)
                    {
                        coreError = App.LoadString("LorviRel_ExecErr_JoinMax_Details", posMatch.Groups[1], posMatch.Groups[2]);
                    }
                    else
                    {
                        coreError = App.LoadString("LorviRel_ExecErr_JoinMax");
                    }
                }
                else if (lowCoreError == "center sing.")
                {
                    coreError = App.LoadString("LorviRel_ExecErr_CenterSing");
                }
                else if (lowCoreError == "wrist singularity")
                {
                    coreError = App.LoadString("LorviRel_ExecErr_WristSing");
                }
                else if (lowCoreError == "out of reach")
                {
                    coreError = App.LoadString("LorviRel_ExecErr_OOR");
                }
                else if (lowCoreError == "variable not found")
                {
                    coreError = App.LoadString("LorviRel_ExecErr_Variable");
                }
                else if (lowCoreError == "estop")
                {
                    coreError = App.LoadString("LorviRel_ExecErr_Estop");
                }
                else if (lowCoreError == "brake active")
                {
                    coreError = App.LoadString("LorviRel_ExecErr_BrakeActive");
                }
                else if(lowCoreError.StartsWith("virtual box violated in"))
                {
                    if (lowCoreError.Contains("x+")) coreError = App.LoadString("RobotMasterKinErrVirtualBoxX+");
                    else if (lowCoreError.Contains("x-")) coreError = App.LoadString("RobotMasterKinErrVirtualBoxX-");
                    else if (lowCoreError.Contains("y+")) coreError = App.LoadString("RobotMasterKinErrVirtualBoxY+");
                    else if (lowCoreError.Contains("y-")) coreError = App.LoadString("RobotMasterKinErrVirtualBoxY-");
                    else if (lowCoreError.Contains("z+")) coreError = App.LoadString("RobotMasterKinErrVirtualBoxZ+");
                    else if (lowCoreError.Contains("z-")) coreError = App.LoadString("RobotMasterKinErrVirtualBoxZ-");
                }
                else if (lowCoreError.StartsWith("variable name")&& lowCoreError.EndsWith("not defined!"))
                {
                    var posMatch = System.Text.RegularExpressions.Regex.Match(coreError, @".*""([^""]+)"".*");
                    if (posMatch.Success && posMatch.Groups.Count >= 2)
                    {
                        coreError = App.LoadString("LorviRel_ExecErr_VariableName", posMatch.Groups[1]);
                    }
                }
                else if (lowCoreError.StartsWith("unknown error"))
                {
                    var pre = coreError.Length > "unknown error".Length ? coreError.Substring("unknown error".Length + 1) : "";
                    coreError = App.LoadString("LorviRel_ExecErr_UnknownErr",  pre);
                }
                #endregion

                #region part 1 (outer part, context of inner error)
                string outerError = null;
                var lowPart1 = part1.ToLower();
                if (lowPart1.StartsWith("ipo error"))
                {
                    outerError = App.LoadString("LorviRel_ExecErr_Ipo", programName, cmdNr+1);
                }
                else if (lowPart1.StartsWith("logic ipo error"))
                {
                    outerError = App.LoadString("LorviRel_ExecErr_LogicIpo", programName, cmdNr+1);
                }
                else if (lowPart1.StartsWith("pathgen error in command"))
                {
                    outerError = App.LoadString("LorviRel_ExecErr_PathGen", programName, cmdNr+1);
                }
                else if (lowPart1 == "pathgen error" || lowPart1 == "pglinear exception")
                {
                    // sometimes there seems to be a generic error message. If we can't say in which command & which program
                    // it happend, oftentimes we can infer this by it missing.
                    if (progNr == 0 && cmdNr == 0)
                    {
                        outerError = App.LoadString("LorviRel_ExecErr_PathGen_NoInfo", programName, cmdNr + 1);
                    }
                    else
                    {
                        if ((coreError == App.LoadString("LorviRel_ExecErr_JoinMax") || coreError == App.LoadString("LorviRel_ExecErr_JoinMin"))
                            && lowCoreError.Split().Length > 8)
                        {
                            // show exactly which axis & what values the limit value was on
                            var split = lowCoreError.Split();
                            int axisNr = int.Parse(split[5][1].ToString());
                            char[] chars = { '(', ')', '<', '>'};
                            float min = float.Parse(split[6].Trim(chars), CultureInfo.InvariantCulture);
                            float max = float.Parse(split[8].Trim(chars), CultureInfo.InvariantCulture);
                            coreError = App.LoadString("LorviRel_ExecErr_JoinLimitAxisInfo", axisNr, max.ToString("N2"), min.ToString("N2"));
                        }
                        outerError = App.LoadString("LorviRel_ExecErr_PathGen", programName, cmdNr + 1);
                    }
                }
                else if (lowPart1.StartsWith("kinematic error"))
                {
                    outerError = App.LoadString("LorviRel_ExecErr_KinError", programName, cmdNr + 1);
                }
                else if (lowPart1.StartsWith("could not parse program"))
                {
                    programName = part1.Substring("could not parse program".Length + 1);
                    outerError = App.LoadString("LorviRel_ExecErr_ParseProgram", programName);

                    coreError = part2;
                    if (coreError.Contains("Version check failed:") && coreError.Contains("older version"))
                    {
                        // program was created for a new version of Core
                        string reqVersion = null;
                        int needVIndex = coreError.IndexOf("need V");
                        if (needVIndex > 0 && coreError.Length >= needVIndex + 5 + 7)
                        {
                            reqVersion = coreError.Substring(needVIndex + 5, 7);
                        }
                        coreError = App.LoadString("LorviRel_ExecErr_CoreTooOld", App.LoadString("SWNameShort"), reqVersion) + "\r\n\r\n"
                            + App.LoadString("LorviRel_ExecErr_ProgramCompatUpdateHint", App.LoadString("SWNameShort"), reqVersion);
                        return coreError;
                    }
                    if (coreError.StartsWith("Version check failed:") && coreError.Contains("newer version"))
                    {
                        // program was created for an older version of Core
                        string reqVersion = null;
                        int needVIndex = coreError.IndexOf("need V");
                        if (needVIndex > 0 && coreError.Length >= needVIndex + 5 + 7)
                        {
                            reqVersion = coreError.Substring(needVIndex + 5, 7);
                        }
                        coreError = App.LoadString("LorviRel_ExecErr_CoreTooNew", App.LoadString("SWNameShort"), reqVersion) + "\r\n\r\n"
                            + App.LoadString("LorviRel_ExecErr_ProgramCompatUpdateHint", App.LoadString("SWNameShort"), reqVersion);
                        return coreError;
                    }
                    if (coreError.Contains("created for a different gripper type"))
                    {
                        coreError = App.LoadString("LorviRel_ExecErr_GripperType") + "\r\n\r\n"
                            + App.LoadString("LorviRel_ExecErr_ProgramCompatUpdateHint");
                        return coreError;
                    }
                    if (coreError.Contains("created for a different robot type"))
                    {
                        coreError = App.LoadString("LorviRel_ExecErr_RobotType") + "\r\n\r\n"
                            + App.LoadString("LorviRel_ExecErr_ProgramCompatUpdateHint");
                        return coreError;
                    }
                    if (coreError.Contains("created for a different velocity"))
                    {
                        coreError = App.LoadString("LorviRel_ExecErr_VelocitySetting") + "\r\n\r\n"
                            + App.LoadString("LorviRel_ExecErr_ProgramCompatUpdateHint");
                        return coreError;
                    }
                }
                #endregion

                if (outerError != null)
                {
                    return outerError + ":\r\n" + coreError;
                }
                return errorMsg;
            }
        #endregion

        private void ParseKinematic(string subMsg)
        {
            var splitMsg = subMsg.Split();

            if (splitMsg[3] == "Translate")
            {
                if (splitMsg[4] == "Result" && splitMsg.Length > 20)
                {
                    TranslateKinematicResult result = new TranslateKinematicResult();
                    try
                    {
                        result.MessageID = int.Parse(splitMsg[1]);
                        result.CartPosition.x = float.Parse(splitMsg[5], CultureInfo.InvariantCulture);
                        result.CartPosition.y = float.Parse(splitMsg[6], CultureInfo.InvariantCulture);
                        result.CartPosition.z = float.Parse(splitMsg[7], CultureInfo.InvariantCulture);
                        result.CartOrientation.x = float.Parse(splitMsg[8], CultureInfo.InvariantCulture);
                        result.CartOrientation.y = float.Parse(splitMsg[9], CultureInfo.InvariantCulture);
                        result.CartOrientation.z = float.Parse(splitMsg[10], CultureInfo.InvariantCulture);
                        result.Joints[0] = float.Parse(splitMsg[11], CultureInfo.InvariantCulture);
                        result.Joints[1] = float.Parse(splitMsg[12], CultureInfo.InvariantCulture);
                        result.Joints[2] = float.Parse(splitMsg[13], CultureInfo.InvariantCulture);
                        result.Joints[3] = float.Parse(splitMsg[14], CultureInfo.InvariantCulture);
                        result.Joints[4] = float.Parse(splitMsg[15], CultureInfo.InvariantCulture);
                        result.Joints[5] = float.Parse(splitMsg[16], CultureInfo.InvariantCulture);
                        result.Joints[6] = float.Parse(splitMsg[17], CultureInfo.InvariantCulture);
                        result.Joints[7] = float.Parse(splitMsg[18], CultureInfo.InvariantCulture);
                        result.Joints[8] = float.Parse(splitMsg[19], CultureInfo.InvariantCulture);
                        result.Success = true;
                    }
                    catch (Exception e)
                    {
                        result.Success = false;
                        result.ErrorMessage = e.Message;
                    }
                    m_TranslateKinResult = result;
                }
                else if (splitMsg[4] == "Error")
                {
                    TranslateKinematicResult result = new TranslateKinematicResult();
                    result.Success = false;
                    result.MessageID = int.Parse(splitMsg[1]);
                    int startIndex = subMsg.IndexOf("Error");
                    int endTokenStart = subMsg.LastIndexOf(TOKEN_CRIEND);
                    result.ErrorMessage = subMsg.Substring(startIndex + "Error".Length + 1, endTokenStart - startIndex - "Error".Length - 2).Trim();
                    m_TranslateKinResult = result;
                }
            }
        }

        /// <summary>
        /// Manager function for establishing a TCP connection to localhost, i.e. CYVIREL_Server.
        /// Simple function wrapper for Connect() with IP = on 127.0.0.1
        /// </summary>
        /// <param name="silent">True: No false error dialog will appear if the connection fails.</param>
        /// <param name="port">integer</param>
        public void ConnectLocalhost(bool silent, int port = 3920)
        {
            ConnectNoChecks("127.0.0.1", silent, port);
        }

        /// <summary>
        /// Manager function for establishing a TCP connection to remote robot hardware (incl. RPi).
        /// </summary>
        /// <param name="address">remote address</param>
        public void ConnectRemote(string address, bool silent, bool testConnection = true, int port = 3920)
        {
            ConnectNoChecks(address, silent, port);
            if (rServices.GetBoardType() == BoardType.Raspberry)
            {
                //logging function to protocol the assigned IP
                rServices.LogRemoteIPAddressesAsync();
            }
        }

        private void ResetValues()
        {
            ServerVersion = "";
            ServerVersionMajor = 0;
            ServerVersionMinor = 0;
            RemoteDataDirectory = "";
            RemoteProjectFile = "";
            RemotePlatformType = "";
            BrakeConfig = null;
            m_ModbusConfig = null;
            m_CloudConfig = null;
            m_pathGenConfiguration = null;
            OperationStats = null;
            RefState = null;
            RefConfig = null;
            AppStatusList = null;
            deviceID = null;
            License = new LicenseData();
            OperationMode = RobotMaster.OpMode.NotUsed;
            CycleTimeMax = 0f;
            Workload = 0f;
        }

        /// <summary>
        /// Helper function for Connect functions.
        /// </summary>
        private void ConnectNoChecks(string address, bool silent, int port = 3920)
        {
            IpAddress = address;
            Port = port;

            Disconnect(true);
            ResetValues();
            IsStopRequested = false;
            try
            {
                // CYVIREL_Server should be running, TCP-Stream on port 3920 with 50ms read timeout
                clientSocket = new TcpClient();
                clientSocket.NoDelay = true;
                clientSocket.Connect(IpAddress, port);
                serverStream = clientSocket.GetStream();
                serverStream.ReadTimeout = 50;

                m_ReadLoopThread = new Thread(ReadLoop);
                m_WriteLoopThread = new Thread(WriteLoop);
                m_ReadLoopThread.Name = "LorviRel_Read";
                m_WriteLoopThread.Name = "LorviRel_Write";
                m_ReadLoopThread.Start();
                m_WriteLoopThread.Start();
            }
            catch (Exception e)
            {
                if (e is SocketException && ((SocketException)e).SocketErrorCode == SocketError.ConnectionRefused)
                {
                    log.ErrorFormat("Could not connect to CYVIREL server at address \"{0}\", port \"{1}\": Connection refused!",
                                    address, port);
                }
                else
                {
                    log.ErrorFormat("Could not connect to CYVIREL server at address \"{0}\", port \"{1}\": {2}",
                                    address, port, e.Message);
                }
                IsConnected = false;
                IsStopRequested = true;
                clientSocket?.Close();

                m_ReadLoopThread = null;
                m_WriteLoopThread = null;

                if (silent == false)
                {
                    if (e is SocketException && ((SocketException)e).SocketErrorCode == SocketError.ConnectionRefused)
                    {
                        string msg = App.LoadString("LorviRel_ConnectionRefused", IpAddress);
                        MessageDialog.ShowError(msg, App.LoadString("LorviRel_ErrorTitle"), true);
                    }
                }
            }

        }

        /// <summary>
        /// Manager function for sending #QUIT, i.e. CYVIREL_Server.
        /// </summary>
        private void SendQuit()
        {
            SendCommand("QUIT");
        }

        /// <summary>
        /// Public visible entry point for disconnection.
        /// </summary>
        public override void Disconnect(bool bJoin)
        {
            if (IsConnected)
            {
                log.Info("Disconnecting CYVIREL");
            }
            SendQuit();

            IsStopRequested = true;
            IsConnected = false;

            // ask own thread to end, wait for its end
            if (m_ReadLoopThread != null && Thread.CurrentThread != m_ReadLoopThread)
            {
                m_ReadLoopThread.Join();    // the Thread.Join seem not to allow IsAlive to be used after it!
                m_ReadLoopThread = null;
            }
            if (m_WriteLoopThread != null && Thread.CurrentThread != m_WriteLoopThread)
            {
                m_WriteLoopThread.Join();
                m_WriteLoopThread = null;
            }

            ProtocolVersion = 0;
        }


        #region license
        /// <summary>
        /// To get the license data to product with the connected CYVIREL board
        /// </summary>
        public void RequestLicenseDeviceID()
        {
            SendCommand("LICENSE GetDeviceID");
        }

        /// <summary>
        /// Gets the device ID of the remote system asynchronously
        /// </summary>
        /// <param name="timeout">timeout after which the task fails</param>
        /// <returns>device ID</returns>
        public Task<string> GetDeviceIDAsync(TimeSpan timeout)
        {
            if (!IsConnected)
            {
                return Task.FromException<string>(new NotConnectedException());
            }
            return Task.Factory.StartNew(() =>
            {
                RequestLicenseDeviceID();
                DateTime now = DateTime.Now;
                DateTime startTime = now;
                while (string.IsNullOrEmpty(deviceID) && now - startTime < timeout)
                {
                    Thread.Sleep(20);
                    if (!IsConnected)
                    {
                        throw new ConnectionLostException();
                    }
                    now = DateTime.Now;
                }
                if (string.IsNullOrEmpty(deviceID) || now - startTime >= timeout)
                {
                    throw new RequestTimedOutException("GetDeviceID");
                }
                return DeviceID;
            });
        }

        /// <summary>
        /// To get the license data to product with the connected CYVIREL board
        /// </summary>
        public void RequestLicenseInfo()
        {
            SendCommand("LICENSE GetInfo");
        }

        /// <summary>
        /// To get a list of all activated license features. Extended license
        /// information should be requested after issuing this command
        /// </summary>
        public void RequestLicenseFeatures()
        {
            SendCommand("LICENSE GetFeatures");
        }

        /// <summary>
        /// Gets the license query response asynchronously
        /// </summary>
        /// <param name="timeout">timeout after which the task fails</param>
        /// <returns>license data</returns>
        public Task<LicenseData> GetLicenseAsync(TimeSpan timeout)
        {
            if (!IsConnected)
            {
                return Task.FromException<LicenseData>(new NotConnectedException());
            }
            return Task.Factory.StartNew(() =>
            {
                m_licenseLock.EnterWriteLock();
                try
                {
                    License = null;
                }
                finally
                {
                    m_licenseLock.ExitWriteLock();
                }

                RequestLicenseInfo();
                // also fetch additional feature info for license
                // its versions might differ
                RequestLicenseFeatures();

                DateTime now = DateTime.Now;
                DateTime startTime = now;
                while ((License == null || License.features == null) && now - startTime < timeout)
                {
                    Thread.Sleep(100);
                    if (!IsConnected)
                    {
                        throw new ConnectionLostException();
                    }
                    now = DateTime.Now;
                }
                m_licenseLock.EnterWriteLock();
                try
                {
                    if (License == null)
                    {
                        throw new RequestTimedOutException("License GetInfo");
                    }
                    if (License.features == null)
                    {
                        throw new RequestTimedOutException("License GetFeatures");
                    }
                }
                catch (RequestTimedOutException)
                {
                    m_LicenseFeatures?.Clear();
                    throw;
                }
                finally
                {
                    m_licenseLock.ExitWriteLock();
                }
                return License;
            });
        }
        #endregion

        /// <summary>
        /// Instance function for sending #SYSTEM GetPlatform#,
        /// to the connected client CYVIREL_Server.
        /// </summary>
        public void RequestPlatformType()
        {
            SendCommand("SYSTEM GetPlatform");
        }

        /// <summary>
        /// Gets the platform type of the remote system asynchronously
        /// </summary>
        /// <param name="timeout">timeout after which the task fails</param>
        /// <returns>platform type</returns>
        public Task<string> GetPlatformTypeAsync(TimeSpan timeout)
        {
            if (!IsConnected)
            {
                return Task.FromException<string>(new NotConnectedException());
            }
            return Task.Factory.StartNew(() =>
            {
                RequestPlatformType();
                DateTime now = DateTime.Now;
                DateTime startTime = now;
                while (string.IsNullOrEmpty(RemotePlatformType) && now - startTime < timeout)
                {
                    Thread.Sleep(50);
                    if (!IsConnected)
                    {
                        throw new ConnectionLostException();
                    }
                    now = DateTime.Now;
                }
                if (string.IsNullOrEmpty(RemotePlatformType) || now - startTime >= timeout)
                {
                    throw new RequestTimedOutException("GetPlatformType");
                }
                return RemotePlatformType;
            });
        }

        /// <summary>
        /// Instance function for sending #SYSTEM GetDataDirectory#,
        /// to the connected client CYVIREL_Server.
        /// </summary>
        public void RequestDataDirectory()
        {
            SendCommand("SYSTEM GetDataDirectory");
        }

        /// <summary>
        /// Gets the data directory of the remote system asynchronously
        /// </summary>
        /// <param name="timeout">timeout after which the task fails</param>
        /// <returns>data directory</returns>
        public Task<string> GetDataDirectoryAsync(TimeSpan timeout)
        {
            if (!IsConnected)
            {
                return Task.FromException<string>(new NotConnectedException());
            }
            return Task.Factory.StartNew(() =>
            {
                RequestDataDirectory();
                DateTime now = DateTime.Now;
                DateTime startTime = now;
                while (string.IsNullOrEmpty(RemoteDataDirectory) && now - startTime < timeout)
                {
                    Thread.Sleep(20);
                    if (!IsConnected)
                    {
                        throw new ConnectionLostException();
                    }
                    now = DateTime.Now;
                }
                if (string.IsNullOrEmpty(RemoteDataDirectory) || now - startTime >= timeout)
                {
                    throw new RequestTimedOutException("GetDataDirectory");
                }
                return RemoteDataDirectory;
            });
        }

        /// <summary>
        /// Instance function for sending #SYSTEM GetProjectFile#,
        /// to the connected client CYVIREL_Server.
        /// </summary>
        public void RequestProjectFile()
        {
            SendCommand("SYSTEM GetProjectFile");
        }

        /// <summary>
        /// Gets the project file of the remote system asynchronously
        /// </summary>
        /// <param name="timeout">timeout after which the task fails</param>
        /// <returns>project file</returns>
        public Task<string> GetProjectFileAsync(TimeSpan timeout)
        {
            if (!IsConnected)
            {
                return Task.FromException<string>(new NotConnectedException());
            }
            if (!string.IsNullOrEmpty(RemoteProjectFile))
            {
                return Task.FromResult(RemoteProjectFile);
            }
            return Task.Factory.StartNew(() =>
            {
                RequestProjectFile();
                DateTime now = DateTime.Now;
                DateTime startTime = now;
                while (string.IsNullOrEmpty(RemoteProjectFile) && now - startTime < timeout)
                {
                    Thread.Sleep(20);
                    if (!IsConnected)
                    {
                        throw new ConnectionLostException();
                    }
                    now = DateTime.Now;
                }
                if (string.IsNullOrEmpty(RemoteProjectFile) || now - startTime >= timeout)
                {
                    throw new RequestTimedOutException("GetProjectFile");
                }
                return RemoteProjectFile;
            });
        }

        /// <summary>
        /// Send command UPDATE to project xml file
        /// </summary>
        /// <param name="parentPath">path in xml file to parent element</param>
        /// <param name="xml">xml content of the element</param>
        public void UpdateProjectXMLElement(string parentPath, string xml)
        {
            if (string.IsNullOrEmpty(xml))
            {
                throw new ArgumentException("invalid xml");
            }
            SendCommand("CONFIG PROJECT_XML UPDATE " + parentPath + " \"" + StringUtils.EscapeBackslash(xml) + "\"");
        }

        /// <summary>
        /// Send REMOVE command for element in project xml file
        /// </summary>
        /// <param name="elementPath">path in xml file to element</param>
        /// <remarks><paramref name="elementPath"/> must not be empty</remarks>
        public void RemoveProjectXMLElement(string elementPath)
        {
            SendCommand("CONFIG PROJECT_XML REMOVE " + elementPath);
        }

        /// <summary>
        /// Instance function for sending #CONFIG GetVBox#.
        /// </summary>
        public void RequestVirtualBox()
        {
            SendCommand("CONFIG GetVBox");
        }

        /// <summary>
        /// Requests status of continuous Zero-Torque mode
        /// </summary>
        public void RequestZeroTorqueState()
        {
            SendCommand("CMD ZeroTorque");
        }

        /// <summary>
        /// Sends status of continuous Zero-Torque mode
        /// </summary>
        public void SendZeroTorqueMode(bool enabled)
        {
            var value = enabled ? "True" : "False";
            SendCommand("CMD ZeroTorque " + value);
        }

        #region board / motor diagnostics
        /// <summary>
        /// Request motor board temperatures from Core (asynchronously sends response "SYSTEM BoardTemp")
        /// </summary>
        private void RequestBoardTemperatures()
        {
            SendCommand("SYSTEM GetBoardTemp");
        }

        /// <summary>
        /// Request motor temperatures from Core (asynchronously sends response "SYSTEM MotorTemp")
        /// </summary>
        private void RequestMotorTemperatures()
        {
            SendCommand("SYSTEM GetMotorTemp");
        }
        #endregion

        /// <summary>
        /// Instance function for sending #CMD GetReferencingInfo#.
        /// </summary>
        private void RequestReferencingInfo()
        {
            SendCommand("CMD GetReferencingInfo");
        }

        /// <summary>
        /// Get the current referencing status from the robot
        /// </summary>
        /// <param name="timeout">timeout after which the call should return null</param>
        /// <returns>reference class instance or null</returns>
        public Task<ReferencingState> GetReferencingInfoAsync(TimeSpan timeout)
        {
            if (!IsConnected)
            {
                return Task.FromException<ReferencingState>(new NotConnectedException());
            }
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    RefState = null;
                    RequestReferencingInfo();
                    DateTime now = DateTime.Now;
                    DateTime startTime = now;
                    // Waiting for an answer
                    while (RefState == null && now - startTime < timeout)
                    {
                        Thread.Sleep(20);
                        if (!IsConnected)
                        {
                            throw new ConnectionLostException();
                        }
                        now = DateTime.Now;
                    }
                    if (RefState == null || now - startTime >= timeout)
                    {
                        throw new RequestTimedOutException("GetReferencingInfo");
                    }
                    return RefState;
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message);
                    return null;
                }
            });
        }

        /// <summary>
        /// Send command for getting the current referencing program string from the core
        /// </summary>
        private void RequestReferencingConfig()
        {
            SendCommand("CONFIG GetReferencingProgram");
        }

        /// <summary>
        /// Gets the referencing configuration
        /// </summary>
        /// <param name="timeout">timeout after which the call should return null</param>
        /// <returns>reference configuration or null</returns>
        public Task<ReferencingConfiguration> GetReferencingConfigAsync(TimeSpan timeout)
        {
            if (!IsConnected)
            {
                return Task.FromException<ReferencingConfiguration>(new NotConnectedException());
            }
            return Task.Factory.StartNew(() =>
            {
                try
                {
                    RefConfig = null;
                    RequestReferencingConfig();
                    DateTime now = DateTime.Now;
                    DateTime startTime = now;
                    // Waiting for an answer
                    while (RefConfig == null && now - startTime < timeout)
                    {
                        Thread.Sleep(20);
                        if (!IsConnected)
                        {
                            throw new ConnectionLostException();
                        }
                        now = DateTime.Now;
                    }
                    if (RefConfig == null || now - startTime >= timeout)
                    {
                        throw new RequestTimedOutException("GetReferencingProgram");
                    }
                    return RefConfig;
                }
                catch (Exception ex)
                {
                    log.Error(ex.Message);
                    return null;
                }
            });
        }

        /// <summary>
        /// Instance function to sending #CONFIG SetReferencingProgramm <filename>#.
        /// In case the filename is invalid, the command will not be sent.
        /// </summary>
        /// <param name="program">File name which includes the program for referencing or "n/a".If empty "n/a" will be used.</param>
        /// <param name="runAfterRefAll">Should this program run after RefAll?</param>
        public void SetReferencingProgram(string program, bool runAfterRefAll)
        {
            if (string.IsNullOrEmpty(program))
            {
                program = "n/a";
            }
            if (ComCentral.CheckIfStringIsValidFilenameLinux(program) || program == "n/a")
            {
                SendCommand($"CONFIG SetReferencingProgram {program} {runAfterRefAll}");
            }
            else
            {
                log.Error("Tried to send referencing program but file name is invalid");
            }
        }

        /// <summary>
        /// Triggers execution of referencing program, i.e. CYVIREL server sets KeyDown Event.
        /// </summary>
        public void RunReferencingProgram()
        {
            SendCommand("CMD ReferenceWithProg");
        }


        #region joint axis configuration
        /// <summary>
        /// Instance function for sending #CONFIG GetAxes#.
        /// </summary>
        public void RequestAxesConfig()
        {
            SendCommand("CONFIG GetAxes");
        }
        #endregion


        #region modbus configuration
        /// <summary>
        /// Instance function for sending #CONFIG GetDIOModules#.
        /// </summary>
        public void RequestDIOModules()
        {
            SendCommand("CONFIG GetDIOModules");
        }

        /// <summary>
        /// Instance function for sending #CONFIG SetDIOModules#.
        /// </summary>
        public void SendDIOModules(List<int> messageIDs)
        {
            int count = System.Math.Min(10, messageIDs.Count);  // There is a limit of 10 modules 
            string cmd = "CONFIG SetDIOModules";
            for (int i = 0; i < count; i++)
            {
                cmd += " " + messageIDs[i].ToString();
            }

            SendCommand(cmd);
        }
        #endregion

        /// <summary>
        /// Sends command to start program at specific command index, i.e. StartIndex
        /// </summary>
        /// <param name="programName">name of the program to start</param>
        /// <param name="commandIdx">index of the command to start at</param>
        public void SendStartProgramAt(string programName, int commandIdx)
        {
            if (programName.Length > 0 && programName.Length < 512 && !programName.Contains(" ") && commandIdx >= 0)
            {
                SendCommand("CMD StartAt " + programName + " " + commandIdx.ToString());
            }
            else
            {
                log.Error("Could not set remote start program, invalid program name or command index");
            }
        }

        /// <summary>
        /// Sets default states of controller DIOs, in case of program reset (stop,finish) and
        /// in case of error. 
        /// </summary>
        /// <param name="resetStates">two bits per DO</param>
        /// <param name="errorStates">two bits per DO</param>
        public void SetDIODefaultStates(DOutTargetState[] resetStates, DOutTargetState[] errorStates)
        {
            ulong resetFirst32 = 0;
            ulong resetLast32 = 0;
            ulong errorFirst32 = 0;
            ulong errorLast32 = 0;
            for (int i = 0; i < 32; i++)
            {
                if (i < resetStates.Length && i < errorStates.Length)
                {
                    resetFirst32 |= (ulong)resetStates[i].ToUInt() << 2 * i;
                    errorFirst32 |= (ulong)errorStates[i].ToUInt() << 2 * i;
                }
                else
                {
                    resetFirst32 |= (ulong)DOutTargetState.NO_CHANGE.ToUInt() << 2 * i;
                    errorFirst32 |= (ulong)DOutTargetState.NO_CHANGE.ToUInt() << 2 * i;
                }

                if (i + 32 < resetStates.Length && i + 32 < errorStates.Length)
                {
                    resetLast32 |= (ulong)resetStates[i + 32].ToUInt() << 2 * i;
                    errorLast32 |= (ulong)errorStates[i + 32].ToUInt() << 2 * i;
                }
                else
                {
                    resetLast32 |= (ulong)DOutTargetState.NO_CHANGE.ToUInt() << 2 * i;
                    errorLast32 |= (ulong)DOutTargetState.NO_CHANGE.ToUInt() << 2 * i;
                }
            }

            SendCommand(string.Format("CONFIG SetDOutDefaults {0:x} {1:x} {2:x} {3:x}",
                                      resetFirst32, resetLast32, errorFirst32, errorLast32));
        }

        /// <summary>
        /// Requests default states of controller DIOs, in case of program reset (stop,finish) and
        /// in case of error. 
        /// </summary>
        private void RequestDOutDefaults()
        {
            SendCommand("CONFIG GetDOutDefaults");
        }
    }
}
