// Stand-in for the robot controller (a device and its control core), not a rebuild of it.
// The state the stand-in keeps (joints, last commanded Cartesian pose, I/O, variables, a loaded
// program, a small configuration) and the commands that change it. Every reply has the layout the
// client's parsers read (the LorviRel.*Parsing.cs pieces). Moves jump to their target; there is no kinematic model,
// so joints and Cartesian pose are reported separately as last commanded. No licence is granted.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace RobotControllerStandIn
{
    /// <summary>
    /// Controller state and command handling. Everything here runs under m_lock (see Program.cs).
    /// </summary>
    internal partial class Controller
    {
        /// <summary>CYVIREL protocol version for INFO Version: the highest the client gates on (LorviRel.cs RequestInitialStatus).</summary>
        private const int ProtocolVersion = 15;
        private const string SoftwareName = "RobotControllerStandIn";
        private const string ServerVersion = "V14-11-0";
        private const int ProgramCommandCount = 5;
        private const int AxisCount = 6;
        private const int ChunkBytes = 65536;

        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly string[] DataFolders = { "Programs", "Logics", "Tools", "Projects", "Robots", "Maps", "Missions", "Audio" };

        /// <summary>The configuration at start: CONFIG reply name, then its arguments.</summary>
        private static readonly string[] DefaultConfig =
        {
            "Axes A1 16 -170 170 90 A2 32 -120 120 90 A3 48 -140 140 90 A4 64 -170 170 120 A5 80 -120 120 120 A6 96 -350 350 180",
            "KinematicLimits -170 170 -120 120 -140 140 -170 170 -120 120 -350 350",
            "DIOModules 1 MODULE 112 16 16 0 0",
            "DIOVisibility FFFFFFFFFFFFFFFF FFFFFFFFFFFFFFFF FFFFFFFFFFFFFFFF FFFFFFFFFFFFFFFF",
            "InputNames", "OutputNames", "GSigNames",
            "DOutDefaults 0 0 0 0",
            "Brake -1 0 -1 0",
            "VBox False -1000 1000 -1000 1000 -1000 1000",
            "Tool none",
            "GantryLength 0 0 0",
            "PLCInterface -1 -1 -1 -1 -1 -1 -1 -1 -1 -1 -1 -1 -1 -1 -1 -1",
            "PLCInterfaceEnabled False",
            "PathGeneration 10",
            "Modbus False 502 4 False",
            "Cloud False False False \"\" \"\" \"\" \"\" \"\"",
            "ExternalAxis 0 0",
            "ReferencingProgram n/a False",
            "ProgramDefaultState 1",
            "EmbeddedConfigurator False 0.0 none",
            "IsWiFiConfigSupported False \"not available on the robot controller stand-in\"",
            "IsEthernetConfigSupported False \"not available on the robot controller stand-in\"",
            "WiFiStatus False Disabled 0 0 \"\"",
            "StaticIPConfig",
        };

        /// <summary>CONFIG Get* names whose reply carries another name.</summary>
        private static readonly Dictionary<string, string> ReplyNames = new Dictionary<string, string>
        {
            { "EmbeddedConfiguratorVersion", "EmbeddedConfigurator" },
            { "ExternalAxes2", "ExternalAxis" },
            { "StaticIPConfiguration", "StaticIPConfig" },
        };

        private readonly System.Diagnostics.Stopwatch m_clock = System.Diagnostics.Stopwatch.StartNew();

        // Robot state
        private readonly double[] m_joints = new double[9];   // A1-A6, E1-E3
        private readonly double[] m_cart = new double[6];     // X Y Z A B C as last commanded
        private bool m_enabled;
        private double m_override = 50;
        private ulong m_din, m_dout, m_gsigLower, m_gsigUpper;
        private string m_jogMode = "joint";
        private bool m_muted;

        // Programs
        private string m_program = "";
        private string m_logicProgram = "";
        private int m_runState;     // 0 stopped, 1 paused, 2 running
        private int m_replayMode;   // 0 single, 1 repeat, 2 step, 3 fast
        private int m_currentCmd;
        private DateTime m_nextStep;

        /// <summary>Variables: a number is one value under a lower-case name (as the client keys it), a position 15 values.</summary>
        private readonly SortedDictionary<string, double[]> m_vars = new SortedDictionary<string, double[]>(StringComparer.Ordinal);

        // Configuration: CONFIG reply name -> its arguments
        private readonly Dictionary<string, string> m_config = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<string> m_cameras = new List<string>();
        private readonly List<string> m_plcTriggers = new List<string>();
        private string m_projectInfo = "\"StandIn\" \"\"";

        // File upload in progress
        private string m_uploadPath;
        private bool m_uploadBinary;
        private int m_uploadExpected;
        private readonly SortedDictionary<int, string> m_uploadChunks = new SortedDictionary<int, string>();

        public string DataDir { get; }

        public Controller(string dataDir)
        {
            DataDir = dataDir.TrimEnd(Path.DirectorySeparatorChar);
            foreach (string folder in DataFolders) Directory.CreateDirectory(Path.Combine(DataDir, folder));
            foreach (string entry in DefaultConfig)
            {
                string[] parts = entry.Split(new[] { ' ' }, 2);
                m_config[parts[0]] = parts.Length > 1 ? parts[1] : "";
            }
        }

        /// <summary>Runs one received command; w is cmd split at single spaces.</summary>
        private void Handle(int counter, string cmd, string[] w)
        {
            string sub = w.Length > 1 ? w[1] : "";
            switch (w[0] == "INFO" || w[0] == "SYSTEM" || w[0] == "LICENSE" ? w[0] + " " + sub : w[0])
            {
                case "ALIVEJOG": break;     // heartbeat; jogging is not simulated
                case "QUIT": m_quit = true; break;
                case "CMD": HandleCmd(counter, sub, cmd, w); break;
                case "CONFIG": HandleConfig(sub, w.Length > 2 ? cmd.Substring(w[0].Length + sub.Length + 2).Trim() : ""); break;
                case "INFO Hello":
                    Send("INFO Version " + SoftwareName + " " + ProtocolVersion.ToString(Inv));
                    SendVersionMessages();
                    Send("MESSAGE VelocitySetting: \"2\"");
                    Send("OPINFO 0 0 0 0 0 0 0");
                    Send(VariablesMessage());
                    SendStatus();
                    SendLog("INFO", "robot controller stand-in ready");
                    break;
                case "INFO SetProjectInfo":
                    m_projectInfo = cmd.Substring("INFO SetProjectInfo ".Length);
                    Send("INFO ProjectInfo " + m_projectInfo);
                    break;
                case "INFO GetProjectInfo": Send("INFO ProjectInfo " + m_projectInfo); break;
                case "SYSTEM GetBoardTemp": Send("INFO BoardTemp " + string.Join(" ", Enumerable.Repeat("35.0", 16))); break;
                case "SYSTEM GetMotorTemp": break;  // the client has no parser for a reply
                case "SYSTEM GetPlatform": Send("INFO Platform StandIn"); break;
                case "SYSTEM GetDataDirectory": Send("INFO DataDirectory " + DataDir); break;
                case "SYSTEM GetProjectFile":
                    Send("INFO ProjectFile Projects/" + (FileNames(Path.Combine(DataDir, "Projects")).FirstOrDefault() ?? "Project.xml"));
                    break;
                case "SYSTEM Shutdown": Program.Log("Ignored: the stand-in never shuts down or restarts the system"); break;
                // Every licence request is refused: no features, and the licence is reported invalid.
                case "LICENSE GetDeviceID": Send("LICENSE DeviceID StandIn0000"); break;
                case "LICENSE GetFeatures": Send("LICENSE Features none"); break;
                case "LICENSE GetInfo": Send("LICENSE Info invalid 0"); break;
                case "VAR":
                    bool numbers = sub == "GetNrVariableList";
                    if (numbers || sub == "GetPosVariableList")
                    {
                        Send(Join(numbers ? "VARLIST NR" : "VARLIST POS", m_vars.Where(v => (v.Value.Length == 1) == numbers).Select(v => v.Key)));
                        break;
                    }
                    ChangeVariables(sub, w);
                    Send(VariablesMessage());
                    break;
                case "AUDIO":   // no sound: a mute flag and the names of the .wav files in Data/Audio
                    if (sub == "SetMute" && w.Length > 2) m_muted = w[2] == "1";
                    if (sub == "Status" || sub == "SetMute") Send("AUDIO IsMuted " + (m_muted ? "1" : "0"));
                    if (sub == "Status" || sub == "ListWaves") Send(Join("AUDIO Waves", FileNames(Path.Combine(DataDir, "Audio")).Where(n => n.EndsWith(".wav"))));
                    break;
                case "APP":     // no apps run on the stand-in: an empty list (LorviRel.MessageAndAppParsing.cs ParseAppList)
                    if (sub == "List") Send("APP List");
                    else Program.Log("Not handled: APP {0}", sub);
                    break;
                case "KINEMATIC":
                    Send("KINEMATIC Translate Error the robot controller stand-in has no kinematic model", counter);
                    break;
                default:
                    if (w[0] == "LICENSE") Send("LICENSE Info invalid 0");
                    else Program.Log("Not handled: {0}", w[0] + " " + sub);
                    break;
            }
        }

        private void SendVersionMessages()
        {
            Send("MESSAGE RobotControl Version " + ServerVersion);
            Send("MESSAGE Configuration: \"" + SoftwareName + "\" type: \"Example6Axis\" Simulation: yes");
        }

        private void HandleCmd(int counter, string sub, string cmd, string[] w)
        {
            string rest = w.Length > 2 ? cmd.Substring(("CMD " + sub + " ").Length) : "";
            switch (sub)
            {
                case "GetVersion": SendVersionMessages(); break;
                case "Enable": m_enabled = true; break;
                case "Disable": m_enabled = false; break;
                case "Reset": SendLog("INFO", "errors reset"); break;
                case "SetJointsToZero": Array.Clear(m_joints, 0, m_joints.Length); break;
                case "Move": Move(w); break;
                case "Override": m_override = Math.Max(0, Math.Min(100, Num(w[2]))); break;
                case "Gripper": Send("GRIPPERSTATE " + F(Num(w[2]))); break;
                case "DOUT": m_dout = SetBit(m_dout, int.Parse(w[2], Inv), w[3] == "true"); break;
                case "DIN": m_din = SetBit(m_din, int.Parse(w[2], Inv), w[3] == "true"); break;
                case "GSIG":    // 128 signals; SetBit leaves the half that does not hold the channel unchanged
                    m_gsigLower = SetBit(m_gsigLower, int.Parse(w[2], Inv), w[3] == "true");
                    m_gsigUpper = SetBit(m_gsigUpper, int.Parse(w[2], Inv) - 64, w[3] == "true");
                    break;
                case "MotionTypeJoint":
                case "MotionTypeCartBase":
                case "MotionTypeCartTool":
                case "MotionTypePlatform":
                    m_jogMode = sub.Substring("MotionType".Length).ToLowerInvariant();
                    break;
                case "ReferenceAllJoints":      // the stand-in is always referenced: these only report it
                case "ReferenceSingleJoint":
                case "ReferenceWithProg":
                case "GetReferencingInfo":
                    // all axes, a free slot, 12 axis states (bit 0 = referenced), then the optional flags
                    Send("INFO ReferencingInfo 1 0 " + string.Join(" ", Enumerable.Repeat("1", 12)) + " Mandatory 0 RefWithProg 0 0");
                    break;
                case "ZeroTorque":  // not allowed on the stand-in, so a request to switch it on is refused
                    Send("CMD ZeroTorque False False " + string.Join(" ", Enumerable.Repeat("False", AxisCount)));
                    break;
                case "SetActive": Send("CMD Active " + (rest == "true" ? "true" : "false")); break;
                case "SaveConfig": Send("CMDACK " + counter.ToString(Inv)); break;
                case "LoadProgram":
                case "StartAt":
                    string program = ResolvePath("Programs/" + w[2]);
                    if (program == null || !File.Exists(program))
                    {
                        Send("CMDERROR " + counter.ToString(Inv) + " program not found: " + w[2]);
                        break;
                    }
                    m_program = w[2];
                    m_runState = 0;
                    m_currentCmd = 0;
                    if (sub == "StartAt") StartProgram(Math.Min(int.Parse(w[3], Inv), ProgramCommandCount - 1));
                    break;
                case "StartProgram":
                    if (m_program.Length == 0) SendLog("WARN", "no program loaded");
                    else if (m_runState == 0) StartProgram(0);
                    else m_runState = 2;
                    break;
                case "PauseProgram": m_runState = m_runState == 2 ? 1 : m_runState; break;
                case "StopProgram": m_runState = 0; m_currentCmd = 0; break;
                case "DeleteProgram": m_program = ""; m_runState = 0; m_currentCmd = 0; break;
                case "LoadLogicProgram": m_logicProgram = w[2]; break;
                case "DeleteLogicProgram": m_logicProgram = ""; break;
                case "ProgramReplayMode": m_replayMode = int.Parse(w[2], Inv); break;
                case "ListFiles": ListFiles(counter, rest); break;
                case "UploadFileInit":      // <path> <chunk count> [1 = base64 blocks, else text lines]
                    m_uploadPath = w[2];
                    m_uploadExpected = int.Parse(w[3], Inv);
                    m_uploadBinary = w.Length > 4 && w[4] == "1";
                    m_uploadChunks.Clear();
                    break;
                case "UploadFileChunk":     // <index> <text line with its blanks | base64>
                    string[] chunk = cmd.Split(new[] { ' ' }, 4);
                    m_uploadChunks[int.Parse(chunk[2], Inv)] = chunk.Length > 3 ? chunk[3] : "";
                    break;
                case "UploadFileFinish": FinishUpload(counter); break;
                case "DownloadFile": DownloadFile(counter, w[2], rest.Substring(w[2].Length).Trim()); break;
                case "DeleteFile":
                case "DeleteProgramFromFileSystem":
                    // DeleteProgramFromFileSystem names a file below Programs or, for missions and maps, below Data.
                    string inPrograms = sub == "DeleteProgramFromFileSystem" ? ResolvePath("Programs/" + rest) : null;
                    string path = inPrograms != null && File.Exists(inPrograms) ? inPrograms : ResolvePath(rest);
                    if (path != null && File.Exists(path)) File.Delete(path);
                    else SendLog("WARN", "could not delete " + rest);
                    break;
                case "CreateNewVariable":
                case "DeleteVariable":
                case "ChangeVariableName":
                case "ChangeNumVariable":
                case "ChangePosVariable":
                case "ResetUserVars":
                    ChangeVariables(sub, w);
                    Send(VariablesMessage());
                    break;
                case "RequestUserFrames": Send("USERFRAMES 0"); break;     // no user frames, only the base frame
                default: Program.Log("Not handled: CMD {0}", sub); break;
            }
        }

        /// <summary>CMD Move Joint|RelativeJoint a1..e3 v acc, Move Cart|RelativeBase x y z a b c e1 e2 e3 v frame acc, Move Stop.</summary>
        private void Move(string[] w)
        {
            string kind = w[2];
            if (kind == "Stop") return;     // moves jump to their target, nothing is ever under way
            if (!m_enabled)
            {
                SendLog("WARN", "move refused: motors not enabled");
                return;
            }
            double[] v = w.Skip(3).Take(9).Select(Num).ToArray();
            bool absolute = kind == "Joint" || kind == "Cart";
            bool cartesian = kind == "Cart" || kind == "RelativeBase";
            if (!cartesian && kind != "RelativeJoint" && !absolute)
            {
                Program.Log("Not handled: CMD Move {0}", kind);
                return;
            }
            // Joint moves set A1-E3; Cartesian moves set X-C and E1-E3.
            for (int i = 0; i < 9; i++)
            {
                if (cartesian && i < 6) m_cart[i] = absolute ? v[i] : m_cart[i] + v[i];
                else m_joints[i] = absolute ? v[i] : m_joints[i] + v[i];
            }
        }

        /// <summary>The variable commands of LorviRel.NavigationAndDispatch.cs and VAR SetVariablePosCart; the caller sends the new VARIABLES list.</summary>
        private void ChangeVariables(string sub, string[] w)
        {
            string name = w.Length > 2 ? w[2] : "";
            string key = m_vars.ContainsKey(name) ? name : name.ToLowerInvariant();
            switch (sub)
            {
                case "CreateNewVariable":   // Number|Position: a new name number1, position1, ...
                    int k = 1;
                    while (m_vars.ContainsKey(name.ToLowerInvariant() + k)) k++;
                    m_vars[name.ToLowerInvariant() + k] = new double[name == "Number" ? 1 : 15];
                    break;
                case "DeleteVariable": m_vars.Remove(key); break;
                case "ChangeVariableName":
                    if (m_vars.TryGetValue(key, out double[] value) && m_vars.Remove(key))
                    {
                        m_vars[value.Length == 1 ? w[3].ToLowerInvariant() : w[3]] = value;
                    }
                    break;
                case "ChangeNumVariable": m_vars[name.ToLowerInvariant()] = new[] { Num(w[3]) }; break;
                case "ChangePosVariable": m_vars[name] = w.Skip(3).Select(Num).Concat(new double[15]).Take(15).ToArray(); break;
                case "SetVariablePosCart":  // X Y Z A B C and E1-E3 from the request, A1-A6 from the current joints
                    double[] c = w.Skip(3).Take(9).Select(Num).ToArray();
                    m_vars[name] = c.Take(6).Concat(m_joints.Take(6)).Concat(c.Skip(6)).ToArray();
                    break;
                case "ResetUserVars":
                    foreach (string n in m_vars.Keys.ToList()) m_vars[n] = new double[m_vars[n].Length];
                    break;
            }
        }

        /// <summary>"VARIABLES ValueNrVariable name value ... ValuePosVariable name X Y Z A B C A1..A6 E1..E3 ...".</summary>
        private string VariablesMessage()
        {
            var sb = new StringBuilder("VARIABLES");
            foreach (var v in m_vars)
            {
                sb.Append(v.Value.Length == 1 ? " ValueNrVariable " : " ValuePosVariable ").Append(v.Key);
                sb.Append(' ').Append(string.Join(" ", v.Value.Select(F)));
            }
            return sb.ToString();
        }

        /// <summary>CONFIG Get* answers from m_config; Set* stores and, where the client asks that name back, answers like the Get.</summary>
        private void HandleConfig(string sub, string args)
        {
            if (sub.StartsWith("Get", StringComparison.Ordinal) || sub.StartsWith("Is", StringComparison.Ordinal))
            {
                string key = sub.StartsWith("Get", StringComparison.Ordinal) ? sub.Substring(3) : sub;
                key = ReplyNames.TryGetValue(key, out string reply) ? reply : key;
                // Cameras: "CONFIG Camera <count> <type> <name> ..." per camera;
                // PLC triggers: "CONFIG PLCTrigger <nr> <count> <active> DIn|GSig <channel> Program|Mission <path>" per trigger.
                if (key == "Cameras") SendEach("Camera", m_cameras.Select(c => m_cameras.Count + " " + c));
                else if (key == "PLCTriggers") SendEach("PLCTrigger", m_plcTriggers.Select((t, i) => i + " " + m_plcTriggers.Count + " " + t));
                else if (m_config.ContainsKey(key)) SendConfig(key);
                else Program.Log("Unknown configuration request: CONFIG {0}", sub);
                return;
            }

            string name = sub.StartsWith("Set", StringComparison.Ordinal) ? sub.Substring(3) : sub;
            if (!args.Contains('"')) args = args.Replace(',', '.');     // numbers the client formatted in its own culture
            string[] a = args.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (name)
            {
                case "DIOVisibility":   // <din> <dout>
                case "GSigVisibility":  // <upper> <lower>
                    string[] visibility = m_config["DIOVisibility"].Split(' ');
                    int first = name == "DIOVisibility" ? 0 : 2;
                    visibility[first] = a[0];
                    visibility[first + 1] = a[1];
                    m_config["DIOVisibility"] = string.Join(" ", visibility);
                    SendConfig("DIOVisibility");
                    break;
                case "DIOModules":      // <id> ...: 16 inputs and 16 outputs each
                    m_config[name] = a.Length.ToString(Inv) + string.Concat(a.Select((id, i) => " MODULE " + id + " 16 16 " + 16 * i + " " + 16 * i));
                    SendConfig(name);
                    break;
                case "Tool":                    // <name> <showButtons>
                case "PLCInterfaceEnabled":     // <enabled> <autoConnect>
                    m_config[name] = a[0];
                    SendConfig(name);
                    break;
                case "Camera": m_cameras.Add(args); break;
                case "ClearCameras": m_cameras.Clear(); break;
                case "AddPLCTrigger": m_plcTriggers.Add(args); break;
                case "ClearPLCTriggers": m_plcTriggers.Clear(); break;
                default:
                    // External axes come one message per axis; they, and names the client never asks back, are only logged.
                    if (name != "ExternalAxis" && m_config.ContainsKey(name))
                    {
                        m_config[name] = args;
                        SendConfig(name);
                    }
                    else
                    {
                        Program.Log("Ignored: CONFIG {0}", sub);
                    }
                    break;
            }
        }

        private void SendConfig(string key)
        {
            Send(("CONFIG " + key + " " + m_config[key]).TrimEnd());
        }

        /// <summary>One "CONFIG name entry" per entry, or "CONFIG name 0 0" for none.</summary>
        private void SendEach(string name, IEnumerable<string> entries)
        {
            foreach (string entry in entries.DefaultIfEmpty("0 0")) Send("CONFIG " + name + " " + entry);
        }

        private void StartProgram(int command)
        {
            m_runState = 2;
            m_currentCmd = command;
            m_nextStep = DateTime.Now.AddSeconds(1);
            Send("EXECACK " + m_currentCmd + " 0 " + m_program);
        }

        /// <summary>A running program moves to its next command each second and ends after the last (repeat mode starts again).</summary>
        private void StepProgram()
        {
            if (m_runState != 2 || DateTime.Now < m_nextStep) return;
            if (m_currentCmd + 1 >= ProgramCommandCount && m_replayMode != 1)
            {
                Send("EXECEND " + m_currentCmd + " 0 " + m_program);
                m_runState = 0;
                m_currentCmd = 0;
                return;
            }
            StartProgram((m_currentCmd + 1) % ProgramCommandCount);
        }

        /// <summary>
        /// STATUS with the positional fields LorviRel.StatusParsing.cs ParseStatusString reads ([0] CRISTART .. [112], then CRIEND),
        /// then RUNSTATE MAIN and LOGIC. Slots the client does not read carry a label or 0.
        /// </summary>
        private void SendStatus()
        {
            var f = new List<string> { "STATUS", "MODE", m_jogMode, "SETPOINT" };      // [2] .. [5]
            for (int pass = 0; pass < 2; pass++)    // [6..22] set-points, [23..39] actual: 9 joints, 3 tool, 5 platform
            {
                f.AddRange(m_joints.Select(F));
                f.AddRange(Enumerable.Repeat("0", 8));
            }
            f.AddRange(m_cart.Select(F));                                              // [40..45] X Y Z A B C
            f.AddRange(new[] { "PLATFORM", "0", "0", "0", "OVERRIDE", F(m_override) }); // [47..49], [51]
            f.AddRange(new[] { "DIN", m_din.ToString("X", Inv), "DOUT", m_dout.ToString("X", Inv) }); // [53], [55]
            f.AddRange(new[] { "ESTOP", "0", "SUPPLY", "48000", "CURRENT", "0", "CURRENTS" }); // [57], [59] mV
            f.AddRange(Enumerable.Repeat("0", 16));                                    // [63..78] currents
            f.AddRange(new[] { "ERROR", m_enabled ? "NoError" : "MNE" });              // [80]
            f.AddRange(Enumerable.Range(0, 16).Select(i => i < AxisCount && !m_enabled ? "4" : "0")); // [81..96] module codes, 4 = MNE
            f.AddRange(new[] { "0", "0", "0", "0", "CARTVEL", "0", "GSIG" });          // [98] kin. state, [100] kin. mode, [102]
            f.Add(m_gsigUpper.ToString("X16", Inv) + m_gsigLower.ToString("X16", Inv)); // [104]
            f.AddRange(new[] { "USERFRAME", "#base" });                                // [106] active user frame
            f.AddRange(m_cart.Select(F));                                              // [107..112] pose in that frame
            Send(string.Join(" ", f));

            string program = m_program.Length > 0 ? m_program : "none";
            string active = m_runState != 0 ? program : "none";
            int count = m_program.Length > 0 ? ProgramCommandCount : 0;
            Send("RUNSTATE MAIN " + program + " " + active + " " + count + " " + m_currentCmd + " " + m_runState + " " + m_replayMode);
            string logic = m_logicProgram.Length > 0 ? m_logicProgram : "none";
            Send("RUNSTATE LOGIC " + logic + " " + logic + " 0 0 " + (m_logicProgram.Length > 0 ? "2" : "0") + " 1");
        }

        /// <summary>"INFO FileList folder entries...", entries relative to Data, with the request's counter in field [1].</summary>
        private void ListFiles(int counter, string folder)
        {
            folder = folder.Replace('\\', '/').Trim('/');
            string path = ResolvePath(folder);
            if (path == null || !Directory.Exists(path))
            {
                Send("CMDERROR " + counter.ToString(Inv) + " folder not found: " + folder);
                return;
            }
            var entries = FileNames(path, true).Select(n => folder.Length > 0 ? folder + "/" + n : n);
            Send(Join("INFO FileList " + (folder.Length > 0 ? folder : "."), entries), counter);
        }

        /// <summary>Writes the uploaded chunks (text lines or base64 blocks); CMDACK or CMDERROR with the Finish request's counter.</summary>
        private void FinishUpload(int counter)
        {
            string path = m_uploadPath == null ? null : ResolvePath(m_uploadPath);
            string error = path == null ? "invalid target path " + m_uploadPath
                : m_uploadChunks.Count != m_uploadExpected ? "expected " + m_uploadExpected + " chunks, got " + m_uploadChunks.Count : null;
            if (error == null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (m_uploadBinary) File.WriteAllBytes(path, m_uploadChunks.Values.SelectMany(Convert.FromBase64String).ToArray());
                else File.WriteAllText(path, string.Concat(m_uploadChunks.Values.Select(line => line + "\n")));
                Program.Log("Stored {0}", path);
                Send("CMDACK " + counter.ToString(Inv));
            }
            else
            {
                Send("CMDERROR " + counter.ToString(Inv) + " upload failed: " + error);
            }
            m_uploadPath = null;
            m_uploadChunks.Clear();
        }

        /// <summary>CMD DownloadFileInit, DownloadFileChunk (lines, or 64 KiB base64 blocks numbered from 0), DownloadFileFinished; CMDERROR if missing.</summary>
        private void DownloadFile(int counter, string mode, string file)
        {
            string path = ResolvePath(file);
            if (path == null || !File.Exists(path))
            {
                Send("CMDERROR " + counter.ToString(Inv) + " file not found: " + file);
                return;
            }
            Send("CMD DownloadFileInit " + mode, counter);
            if (mode == "0")
            {
                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++) Send("CMD DownloadFileChunk " + i + " " + lines[i], counter);
            }
            else
            {
                byte[] data = File.ReadAllBytes(path);
                for (int i = 0; i * ChunkBytes < data.Length; i++)
                {
                    string base64 = Convert.ToBase64String(data, i * ChunkBytes, Math.Min(ChunkBytes, data.Length - i * ChunkBytes));
                    Send("CMD DownloadFileChunk " + i + " " + base64, counter);
                }
            }
            Send("CMD DownloadFileFinished", counter);
        }

        /// <summary>Full path of a path relative to the data folder, or null if it would leave the folder.</summary>
        private string ResolvePath(string relative)
        {
            relative = relative.Replace('\\', '/');
            if (relative.StartsWith("/", StringComparison.Ordinal) || relative.Contains(':')) return null;
            string full = Path.GetFullPath(Path.Combine(DataDir, relative.Replace('/', Path.DirectorySeparatorChar)));
            return full == DataDir || full.StartsWith(DataDir + Path.DirectorySeparatorChar, StringComparison.Ordinal) ? full : null;
        }

        /// <summary>Sorted names in a folder, without those with blanks (the protocol separates at blanks); folders too if asked.</summary>
        private static IEnumerable<string> FileNames(string folder, bool withFolders = false)
        {
            var entries = withFolders ? Directory.GetFileSystemEntries(folder) : Directory.GetFiles(folder);
            return entries.Select(Path.GetFileName).Where(n => !n.Contains(' ')).OrderBy(n => n, StringComparer.Ordinal);
        }

        private void SendLog(string severity, string text)
        {
            Send("LOGMSG " + severity + " " + m_clock.ElapsedMilliseconds.ToString(Inv) + " " + text);
        }

        private static string Join(string head, IEnumerable<string> items)
        {
            return string.Join(" ", new[] { head }.Concat(items));
        }

        private static ulong SetBit(ulong bits, int n, bool on)
        {
            return n < 0 || n > 63 ? bits : on ? bits | (1UL << n) : bits & ~(1UL << n);
        }

        /// <summary>Parses a number the client may have formatted with a decimal comma.</summary>
        private static double Num(string s)
        {
            return double.Parse(s.Replace(',', '.'), NumberStyles.Float, Inv);
        }

        private static string F(double d)
        {
            return d.ToString("0.###", Inv);
        }
    }
}
