/*
 * Turns the space-separated text messages received from the remote core into client state:
 * information replies, operation statistics, program run state, variables, license data, CAN
 * frames and log lines. Each parser splits the message on single spaces and picks a branch from a
 * fixed token, mostly fields[3] (fields[2] for variable messages), then writes properties, shared
 * collections or singletons and raises change events. Collections shared with other threads are
 * changed only under their own locks (m_modulesLock, m_ListFilesMutex, m_VariableNamesLock,
 * m_licenseLock, m_logLock, or a lock on canMsgBuffer). ParseCANMessage fills the per-ID buffer
 * that GetLastCANMessage reads, and SendCANMessage builds the outgoing frame command.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Media.Media3D;
using log4net;
using RobotControl.DataTypes;
using RobotControl.Navigation;
using RobotControl.PkgHardware;
using RobotControl.PkgUserInterface.Message;
using RobotControl.Programs;
using RobotControl.Sensors;

namespace RobotControl.Hardware
{
    public partial class LorviRel : HardwareProtocol, IDisposable
    {
        #region message parsing

        /// <summary>
        /// Parses CRIINFORMATION message that is sent from core.
        /// </summary>
        /// <param name="msg">Received message.</param>
        private void ParseInformation(string msg)
        {
            string[] fields = msg.Split(' ');
            int requestId;
            // A request ID that does not parse leaves requestId at 0, so a FileList reply then
            // looks up entry 0.
            int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out requestId);

            // Every branch indexes fields directly, so a message with fewer than four tokens
            // throws IndexOutOfRangeException before any branch runs.
            if (fields[3] == "BoardTemp")
            {
                // Only the read lock is taken: the axis lists are read, not resized, and the
                // temperatures are written into the existing axis objects.
                m_modulesLock.EnterReadLock();
                try
                {
                    // Up to 16 temperatures fill robot axes first, then external axes. With 6
                    // robot and 3 external axes, i = 0..5 go to robot axes, i = 6..8 go to
                    // external axes 0..2, and i = 9 leaves the loop.
                    for (int i = 0; i < 16; ++i)
                    {
                        if (i < RobotAxesUnsafe.Count)
                        {
                            // double.Parse throws on a token that is not a number, and the read
                            // lock is still released by the finally block.
                            RobotAxesUnsafe[i].TemperatureBoard = double.Parse(fields[4 + i], CultureInfo.InvariantCulture);
                        }
                        else if (i - RobotAxesUnsafe.Count < ExternalAxesUnsafe.Count)
                        {
                            ExternalAxesUnsafe[i - RobotAxesUnsafe.Count].TemperatureBoard = double.Parse(fields[4 + i], CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                finally
                {
                    m_modulesLock.ExitReadLock();
                }
            }
            else if (fields[3] == "FileList")
            {
                // The upgradeable read lock lets the dictionary be searched while other writers
                // and upgraders wait, and it is upgraded to a write lock only when the result is
                // stored.
                m_ListFilesMutex.EnterUpgradeableReadLock();
                try
                {
                    ListFilesData list_files_data;
                    if (m_ListFilesData.TryGetValue(requestId, out list_files_data))
                    {
                        // e.g. for nc-programs of type SVM, save them for display ...
                        var res = new List<string>();
                        string s = "";
                        // The file names are the tokens from index 5 up to, but not including, the
                        // last token. A reply with 6 tokens or fewer gives an empty list.
                        for (int i = 5; i < fields.Length - 1; i++)
                        {
                            res.Add(fields[i]);
                            s += fields[i] + " ";
                        }
                        // Acquiring the write lock here is allowed because the thread already
                        // holds the upgradeable read lock. The write lock is released before the
                        // upgradeable lock in the outer finally.
                        m_ListFilesMutex.EnterWriteLock();
                        try
                        {
                            // The result is stored on the entry found in m_ListFilesData and is
                            // not added as a new entry.
                            list_files_data.Data = res;
                        }
                        finally
                        {
                            m_ListFilesMutex.ExitWriteLock();
                        }
                    }
                    else
                    {
                        // A reply whose request ID is not registered is logged and dropped.
                        log.Warn("Received unexpected response for FileList request");
                    }
                }
                finally
                {
                    m_ListFilesMutex.ExitUpgradeableReadLock();
                }
            }
            else if (fields[3] == "Version")
            {
                log.Info("Remote system runs " + fields[4] + " and implements CYVIREL protocol version " + fields[5] + ".");
                // int.Parse throws if the version token is not an integer, so RemoteSoftwareName
                // is then left unchanged.
                ProtocolVersion = int.Parse(fields[5], CultureInfo.InvariantCulture);
                RemoteSoftwareName = fields[4];
            }
            else if (fields[3] == "ReferencingInfo")
            {
                // The struct has no constructor, so a new instance gives us the default state to edit.
                var newRefState = new ReferencingState();
                // Fields 6..17 hold 12 per-axis states. Indexes below RobotAxes.Length go to robot
                // axes, and indexes from 6 go to external axes (i - 6). With 6 robot axes, i =
                // 0..5 fill RobotAxes[0..5] and i = 6..11 fill ExternalAxes[0..5]. With 4 robot
                // axes, i = 4 and 5 are dropped.
                for (int i = 0; i < 12; i++)
                {
                    ReferencingState.State currentState = ReferencingState.ToState(fields[6 + i]);
                    if (i < newRefState.RobotAxes.Length)
                        newRefState.RobotAxes[i] = currentState;
                    else if (i >= 6 && i - 6 < newRefState.ExternalAxes.Length)
                        newRefState.ExternalAxes[i - 6] = currentState;
                }
                // Field 4 holds the combined state of all axes.
                newRefState.AllAxes = ReferencingState.ToState(fields[4]);

                // read referencing program values
                // we need to search for the respective index because these values are optional
                int idxMandatory = -1;
                // The search stops one token before the end so that fields[idxMandatory + 1] is
                // always in range.
                for (int i = 0; i < fields.Length - 1; ++i)
                {
                    if (fields[i] == "Mandatory")
                    {
                        idxMandatory = i;
                        break;
                    }
                }
                if (idxMandatory >= 0)
                {
                    // Only the exact token "1" counts as true. Any other value after "Mandatory"
                    // sets false.
                    ReferencingIsMandatory = fields[idxMandatory + 1] == "1";
                }
                else
                {
                    // The referencing setting is not always supplied. Ignoring the missing field would not reset
                    // the displayed value back to its 'proper' state, so we must compensate here.
                    ReferencingIsMandatory = true;
                }
                int idxRefWithProg = -1;
                // The search stops two tokens before the end so that both values after
                // "RefWithProg" are in range.
                for (int i = 0; i < fields.Length - 2; ++i)
                {
                    if (fields[i] == "RefWithProg")
                    {
                        idxRefWithProg = i;
                        break;
                    }
                }
                if (idxRefWithProg >= 0)
                {
                    // The first value after the marker sets IsReferencingProgramRunAfterRefAll and
                    // the second sets IsReferencingProgramRunning, each true only for "1".
                    newRefState.IsReferencingProgramRunAfterRefAll = fields[idxRefWithProg + 1] == "1";
                    newRefState.IsReferencingProgramRunning = fields[idxRefWithProg + 2] == "1";
                }
                else
                {
                    // See note above
                    newRefState.IsReferencingProgramRunning = false;
                    newRefState.IsReferencingProgramRunAfterRefAll = false;
                }

                // The finished state is assigned in one step, so RefState never holds a
                // half-filled value from this message.
                RefState = newRefState;
            }
            else if (fields[3] == "DataDirectory")
            {
                // The value is cut from the raw message rather than from fields, so a path with
                // spaces keeps them.
                int pos = msg.IndexOf("DataDirectory");

                if (pos >= 0)
                {
                    // The + 1 skips the space after the keyword. For "... DataDirectory /data/my
                    // robot CRIEND" the substring runs from "/data" up to the space before the end
                    // token, giving "/data/my robot".
                    pos += "DataDirectory".Length + 1;
                    RemoteDataDirectory = msg.Substring(pos, msg.Length - pos - " CRIEND".Length).Trim();
                }
            }
            else if (fields[3] == "ProjectFile")
            {
                int pos = msg.IndexOf("ProjectFile");

                if (pos >= 0)
                {
                    pos += "ProjectFile".Length + 1;
                    // The path is taken the same way as DataDirectory, keeping spaces, and it
                    // assumes the message ends with " CRIEND".
                    RemoteProjectFile = msg.Substring(pos, msg.Length - pos - " CRIEND".Length).Trim();
                    // The event is raised on every ProjectFile message, even when the path is the
                    // same as before.
                    ProjectFileChanged?.Invoke();
                }
            }
            else if (fields[3] == "Platform")
            {
                string platformModName = "";
                // Tokens 4 up to the last one, excluding it, are joined again with single spaces.
                // For "Platform A B <end>", RemotePlatformType becomes "A B".
                for (int i = 4; i < fields.Length - 1; ++i)
                {
                    if (platformModName.Length > 0)
                    {
                        platformModName += " ";
                    }
                    platformModName += fields[i];
                }
                RemotePlatformType = platformModName;
            }
            else if (fields[3] == "ProjectInfo")
            {
                // The quoted values are taken from the whole message. The first is the robot name
                // and the second the author.
                var values = StringUtils.SplitIgnoreEscaped(msg, '"', true);
                var projectInfo = new GeneralProjectConfigInfo();
                // A missing value leaves the default of the new GeneralProjectConfigInfo.
                if (values.Length >= 1) projectInfo.RobotName = values[0];
                if (values.Length >= 2) projectInfo.ConfigAuthor = values[1];
                // A new object replaces the old one every time, so values from an earlier message
                // do not carry over.
                m_ProjectConfigInfo = projectInfo;
            }
            else if (fields[3] == "SensorList")
            {
                bool iscontours = false;
                bool istracksensor = false;
                bool ispointcloud = false;
                // Only the three known tokens are recognised and any other token is ignored. A
                // sensor type that is not listed is switched off below, so each message gives the
                // complete sensor set.
                for (int i = 4; i < fields.Length - 1; i++)
                {
                    if (fields[i] == "contour")
                    {
                        iscontours = true;
                    }
                    else if (fields[i] == "tracksensor")
                    {
                        istracksensor = true;
                    }
                    else if (fields[i] == "pointcloud")
                    {
                        ispointcloud = true;
                    }
                }

                // update state of sensors
                SensorMaster.Instance.ContourSensor = iscontours;
                SensorMaster.Instance.MagTrackSensor = istracksensor;
                SensorMaster.Instance.PointcloudSensor = ispointcloud;
            }
            else if (fields[3] == "SLAMState")
            {
                // Only the value 1 switches SLAM on. Any other integer switches it off, and a
                // token that is not an integer throws.
                int slam_info = int.Parse(fields[4]);
                NavigationMaster.Instance.SLAMactive = slam_info == 1 ? true : false;
            }
            else if (fields[3] == "ShowDialog")
            {
                // expected quoted values: sender, title and message
                var values = StringUtils.SplitIgnoreEscaped(msg, '"', true);
                // Both checks are needed: the dialog type comes from fields[4], and sender, title
                // and message come from the quoted values.
                if (fields.Length >= 6 && values.Length >= 3)
                {
                    string dialogType = fields[4];
                    string sender = values[0];
                    string title = values[1];
                    string message = values[2];

                    // An empty sender leaves the title unprefixed. Otherwise the app's label is
                    // used if AppManager knows the sender, else the raw sender string. For sender
                    // "x" with no matching app and title "T", the title becomes "[x] T".
                    if (sender.Length > 0)
                    {
                        var app = RobotControl.Apps.AppManager.Instance.Get(sender);
                        if (app != null)
                        {
                            title = "[" + app.Label + "] " + title;
                        }
                        else
                        {
                            title = "[" + sender + "] " + title;
                        }
                    }

                    switch (dialogType)
                    {
                        case "INFO": MessageDialog.ShowInfo(message, title); break;
                        case "WARNING": MessageDialog.ShowWarning(message, title); break;
                        case "ERROR": MessageDialog.ShowError(message, title); break;
                        // An unknown dialog type is logged and still shown, as an info dialog.
                        default:
                            log.WarnFormat("CYVIREL-Client: Received unknown ShowDialog type '{0}'", dialogType);
                            MessageDialog.ShowInfo(message, title);
                            break;
                    }
                }
                else
                {
                    log.ErrorFormat("CYVIREL-Client: Received incomplete ShowDialog request: '{0}'", msg);
                }
            }
        }

        /// <summary>
        /// Parses operation information message that is sent by core.
        /// </summary>
        /// <param name="msg">Received command.</param>
        private void ParseOpInfoMessage(string msg)
        {
            string[] fields = msg.Split(' ');
            // An existing statistics object is reused, so fields missing from this message keep
            // their previous values.
            var stats = OperationStats ?? new OperationStatistics();

            int nrOfProgramStarts;

            // Each field is optional. It is applied only if the message is long enough and the
            // token parses, otherwise the old value is kept.
            if ((fields.Length > 3) && int.TryParse(fields[3], out nrOfProgramStarts))
                stats.ProgramStartsTotal = nrOfProgramStarts;

            int totalTime;

            // Fields 4 to 7 are counts of minutes. For example "90" becomes a TimeSpan of 1 h 30
            // min.
            if ((fields.Length > 4) && int.TryParse(fields[4], out totalTime))
                stats.UpTimeComplete = TimeSpan.FromMinutes(totalTime);

            int onTimeTime;

            if ((fields.Length > 5) && int.TryParse(fields[5], out onTimeTime))
                stats.UpTimeEnabled = TimeSpan.FromMinutes(onTimeTime);

            int moveTime;

            if ((fields.Length > 6) && int.TryParse(fields[6], out moveTime))
                stats.UpTimeMotion = TimeSpan.FromMinutes(moveTime);

            int lastTime;

            if ((fields.Length > 7) && int.TryParse(fields[7], out lastTime))
                stats.UpTimeLast = TimeSpan.FromMinutes(lastTime);

            long lastProgTime;

            // Field 8 is in milliseconds and is parsed as long. For example "2500" becomes 2.5 s.
            if ((fields.Length > 8) && long.TryParse(fields[8], out lastProgTime))
                stats.LastProgramDuration = TimeSpan.FromMilliseconds(lastProgTime);


            int nrOfProgramStartsSinceStartup;

            if ((fields.Length > 9) && int.TryParse(fields[9], out nrOfProgramStartsSinceStartup))
                stats.ProgramStartsSinceStartup = nrOfProgramStartsSinceStartup;

            // The summary is logged and the statistics stored only when OperationStats is still
            // null, which is on the first message that arrives.
            if (OperationStats == null)
            {
                log.InfoFormat("");
                log.InfoFormat("Operation times on remote control:");
                log.InfoFormat("Statistics: UpTimeComplete   {0}", stats.UpTimeComplete);
                log.InfoFormat("Statistics: UpTimeLast       {0}", stats.UpTimeLast);
                log.InfoFormat("Statistics: UpTimeEnabled    {0}", stats.UpTimeEnabled);
                log.InfoFormat("Statistics: UpTimeMotion     {0}", stats.UpTimeMotion);
                log.InfoFormat("Statistics: ProgramStarts    {0}", stats.ProgramStartsTotal);
                log.InfoFormat("Statistics: Last program duration {0}s", stats.LastProgramDuration);
                log.InfoFormat("");

                OperationStats = stats;
            }
        }

        /// <summary>
        /// Parses message delivered by the core about program activity.
        /// </summary>
        /// <param name="msg">Received message.</param>
        private void ParseRunState(string msg)
        {
            string[] fields = msg.Split(' ');
            // The check needs at least 10 tokens because fields[9] is read below. A shorter
            // message throws to the caller.
            if (fields.Length < 10)
            {
                throw new Exception("Incomplete RunState message");
            }

            string what = fields[3];
            string currentProgram = fields[4];
            // Both an empty token and "none" are stored as "", so the comparisons below treat "no
            // program" the same in both forms.
            if (string.IsNullOrEmpty(currentProgram) || currentProgram == "none")
            {
                currentProgram = "";
            }

            string activeProgram = fields[5];
            if (string.IsNullOrEmpty(activeProgram) || activeProgram == "none")
            {
                activeProgram = "";
            }

            int nrOfCmds;
            // A count or state that does not parse stays 0. That gives 0 commands, NotRunning and
            // Single.
            int.TryParse(fields[6], out nrOfCmds);
            int curCmd;
            int.TryParse(fields[7], out curCmd);

            int iRunState;
            int.TryParse(fields[8], out iRunState);
            int iReplayMode;
            int.TryParse(fields[9], out iReplayMode);

            // decipher RunMode
            RunState runState;
            // Any code other than 0, 1 or 2 falls back to NotRunning.
            switch (iRunState)
            {
                case 0: runState = RunState.NotRunning; break;
                case 1: runState = RunState.Paused; break;
                case 2: runState = RunState.Running; break;
                default: runState = RunState.NotRunning; break;
            }
            // decipher ReplayMode
            ReplayMode replayMode;
            // Any code other than 0 to 3 falls back to Single.
            switch (iReplayMode)
            {
                case 0: replayMode = ReplayMode.Single; break;
                case 1: replayMode = ReplayMode.Repeat; break;
                case 2: replayMode = ReplayMode.Step; break;
                case 3: replayMode = ReplayMode.Fast; break;
                default: replayMode = ReplayMode.Single; break;
            }

            if (what == "MAIN")
            {
                // Properties are written and events raised only when at least one value differs
                // from the stored state. A repeat of the same message changes nothing.
                if (RobotProgramFile != currentProgram || RobotProgramFileActive != activeProgram || RobotProgramCommandCount != nrOfCmds || RobotProgramCurrentCmd != curCmd || MotionProgramReplayMode != replayMode || MotionProgramRunState != runState)
                {
                    // This is computed before the assignments, because afterwards RobotProgramFile
                    // already equals currentProgram.
                    bool bChangeMainProgram = RobotProgramFile != currentProgram;

                    RobotProgramFile = currentProgram;
                    RobotProgramFileActive = activeProgram;
                    RobotProgramCommandCount = nrOfCmds;
                    RobotProgramCurrentCmd = curCmd;
                    MotionProgramReplayMode = replayMode;
                    MotionProgramRunState = runState;

                    // MainMotionProgramChanged fires only when the file name changes.
                    // ActiveMotionProgramInfoChanged fires on any change. If only the current
                    // command moves from 3 to 4, only the second event is raised.
                    if (bChangeMainProgram) MainMotionProgramChanged?.Invoke();
                    ActiveMotionProgramInfoChanged?.Invoke();
                }
            }
            else if (what == "LOGIC")
            {
                // This follows the same change-detection pattern as MAIN, on the logic program
                // properties and events.
                if (LogicProgramFile != currentProgram || LogicProgramFileActive != activeProgram || LogicProgramCommandCount != nrOfCmds || LogicProgramCurrentCmd != curCmd || LogicProgramReplayMode != replayMode || LogicProgramRunState != runState)
                {
                    bool bChangeMainProgram = LogicProgramFile != currentProgram;

                    LogicProgramFile = currentProgram;
                    LogicProgramFileActive = activeProgram;
                    LogicProgramCommandCount = nrOfCmds;
                    LogicProgramCurrentCmd = curCmd;
                    LogicProgramReplayMode = replayMode;
                    LogicProgramRunState = runState;

                    if (bChangeMainProgram) MainLogicProgramChanged?.Invoke();
                    ActiveLogicProgramInfoChanged?.Invoke();
                }
            }
            else if (what == "MISSION")
            {
                // Mission state has no active-program property, so activeProgram is not compared
                // or stored here.
                if (MissionFile != currentProgram || MissionCommandCount != nrOfCmds || MissionCurrentCmd != curCmd || MissionReplayMode != replayMode || MissionRunState != runState)
                {
                    bool bChangeMainProgram = MissionFile != currentProgram;

                    MissionFile = currentProgram;
                    MissionCommandCount = nrOfCmds;
                    MissionCurrentCmd = curCmd;
                    MissionReplayMode = replayMode;
                    MissionRunState = runState;

                    if (bChangeMainProgram) MainMissionChanged?.Invoke();
                    ActiveMissionInfoChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Parses variable informations.
        /// </summary>
        /// <param name="msg">Command to parse.</param>
        private void ParseVarInformation(string msg)
        {
            string[] fields = msg.Split(' ');
            // These messages are dispatched on fields[2], unlike the other parsers, which use
            // fields[3].
            string variableInformationType = fields[2];

            if (variableInformationType == "VARERROR")
            {
                return;
            }
            else if (variableInformationType == "VARLIST")
            {
                if (fields.Length > 3)
                {
                    // The names are the tokens from index 4 up to, but not including, the last
                    // token, which is fields.Length - 5 names. With 8 tokens, fields[4..6] become
                    // the three names.
                    if (fields[3] == "NR")
                    {
                        m_VariableNamesLock.EnterWriteLock();
                        try
                        {
                            // A new array replaces m_VariableNames under the write lock, so
                            // readers see either the old list or the complete new one.
                            m_VariableNames = new string[fields.Length - 5];
                            Array.Copy(fields, 4, m_VariableNames, 0, fields.Length - 5);
                        }
                        finally
                        {
                            m_VariableNamesLock.ExitWriteLock();
                        }
                        return;
                    }
                    else if (fields[3] == "POS")
                    {
                        // A POS list is stored the same way as an NR list, into m_VariableNames.
                        m_VariableNamesLock.EnterWriteLock();
                        try
                        {
                            m_VariableNames = new string[fields.Length - 5];
                            Array.Copy(fields, 4, m_VariableNames, 0, fields.Length - 5);
                        }
                        finally
                        {
                            m_VariableNamesLock.ExitWriteLock();
                        }
                        return;
                    }
                }
            }
            else if (variableInformationType == "VARIABLES")
            {
                int i = 3;
                var numberVariableNames = new List<string>();
                var positionVariableNames = new List<string>();

                // A token-driven walk: a number entry takes 3 tokens (marker, name, value) and a
                // position entry takes 17 (marker, name, 15 values). Any other token is skipped
                // one at a time.
                while (i < fields.Length)
                {
                    if (fields[i] == "ValueNrVariable")
                    {
                        i++; // skip this token
                        // Number variable names are lowercased both when they are stored and when
                        // they are recorded for the removal pass below.
                        string name = fields[i++].ToLower(); // note that even though key is lower-case, name might not be!
                        numberVariableNames.Add(name);
                        // A truncated entry makes fields[i++] throw IndexOutOfRangeException, and
                        // an unparsable value makes double.Parse throw FormatException.
                        double value = double.Parse(fields[i++], CultureInfo.InvariantCulture);
                        Variables.SetNumberVariable(name, value);
                    }
                    else if (fields[i] == "ValuePosVariable")
                    {
                        i++; // skip this token
                        // Position variable names are kept exactly as received.
                        string name = fields[i++];
                        positionVariableNames.Add(name);
                        // A position variable always carries 15 values, read in order.
                        var posValues = new double[15];
                        for (int j = 0; j < 15; j++)
                        {
                            posValues[j] = double.Parse(fields[i++], CultureInfo.InvariantCulture);
                        }
                        var value = new PositionVariable(posValues);
                        Variables.SetPositionVariable(name, value);
                    }
                    else
                    {
                        i++; // skip token & do nothing with it.
                    }
                }

                // tackle removed variables (we don't get an incremental update)
                var numberVariablesToRemove = new HashSet<string>();
                // Names to delete are gathered first and removed afterwards, so no removal happens
                // while NumberVariableNames is being enumerated.
                foreach (string name in Variables.NumberVariableNames)
                {
                    if (!numberVariableNames.Contains(name))
                    {
                        numberVariablesToRemove.Add(name);
                    }
                }
                foreach (string name in numberVariablesToRemove)
                {
                    Variables.RemoveNumberVariable(name);
                }

                // The same two-pass removal is applied to position variables.
                var positionVariablesToRemove = new HashSet<string>();
                foreach (string name in Variables.PositionVariableNames)
                {
                    if (!positionVariableNames.Contains(name))
                    {
                        positionVariablesToRemove.Add(name);
                    }
                }
                foreach (string name in positionVariablesToRemove)
                {
                    Variables.RemovePositionVariable(name);
                }
            }

            // only eval if singular values are flying in.
            else if (fields[3] == "ValueNrVariable")
            {
                string name = fields[4];
                double value = double.Parse(fields[5], CultureInfo.InvariantCulture);
                // Unlike the VARIABLES snapshot, a single update only sets the one value and
                // removes nothing.
                Variables.SetNumberVariable(name, value);
            }
            else if (fields[3] == "ValuePosVariable")
            {
                string name = fields[4];
                double[] posValues = new double[15];
                for (int i = 0; i < 15; i++)
                {
                    // The 15 position values follow the name, at fields 5..19.
                    posValues[i] = double.Parse(fields[5 + i], CultureInfo.InvariantCulture);
                }
                var value = new PositionVariable(posValues);
                Variables.SetPositionVariable(name, value);
            }
            else if (fields[3] == "ValueSystemVariable")
            {
                // fields[4] selects the system variable and fields[6] holds its value. fields[5]
                // is not read.
                int value = int.Parse(fields[4]);
                int fvalue = int.Parse(fields[6]);
                switch (value)
                {
                    case 0:
                        {
                            // --- next: UpTimeComplete
                            int tpdays, tphours, tpminutes;
                            // DecodeTime splits fvalue into the day, hour and minute parts that
                            // are logged.
                            DecodeTime(fvalue, out tpdays, out tphours, out tpminutes);
                            // The "###0" and "#0" formats print at least one digit, so zero is
                            // logged as "0".
                            log.InfoFormat("SystemVar UpTimeComplete: {0} days, {1} hours, {2} min",
                                            tpdays.ToString("###0"),
                                            tphours.ToString("#0"),
                                            tpminutes.ToString("#0"));
                        }
                        break;
                    case 1:
                        {
                            // --- next: UpTimeLast
                            int tpdays, tphours, tpminutes;
                            DecodeTime(fvalue, out tpdays, out tphours, out tpminutes);
                            log.InfoFormat("SystemVar UpTimeLast:     {0} days, {1} hours, {2} min",
                                            tpdays.ToString("###0"),
                                            tphours.ToString("#0"),
                                            tpminutes.ToString("#0"));
                        }
                        break;
                    case 2:
                        {
                            // --- next: UpTimeEnabled
                            int tpdays, tphours, tpminutes;
                            DecodeTime(fvalue, out tpdays, out tphours, out tpminutes);
                            log.InfoFormat("SystemVar UpTimeEnabled:     {0} days, {1} hours, {2} min",
                                            tpdays.ToString("###0"),
                                            tphours.ToString("#0"),
                                            tpminutes.ToString("#0"));
                        }
                        break;
                    case 3:
                        {
                            // --- next: UpTimeMotion
                            int tpdays, tphours, tpminutes;
                            DecodeTime(fvalue, out tpdays, out tphours, out tpminutes);
                            log.InfoFormat("SystemVar UpTimeMotion:     {0} days, {1} hours, {2} min",
                                            tpdays.ToString("###0"),
                                            tphours.ToString("#0"),
                                            tpminutes.ToString("#0"));
                        }
                        break;
                    case 4:
                        log.InfoFormat("SystemVar ProgramStarts:     {0}", fvalue);
                        break;
                    // Selectors 10 to 18 are direction-change counters for joints 1 to 9. Any
                    // selector not listed is ignored without a log entry.
                    case 10:
                        log.InfoFormat("SystemVar DirChanges Joint1: {0}", fvalue);
                        break;
                    case 11:
                        log.InfoFormat("SystemVar DirChanges Joint2: {0}", fvalue);
                        break;
                    case 12:
                        log.InfoFormat("SystemVar DirChanges Joint3: {0}", fvalue);
                        break;
                    case 13:
                        log.InfoFormat("SystemVar DirChanges Joint4: {0}", fvalue);
                        break;
                    case 14:
                        log.InfoFormat("SystemVar DirChanges Joint5: {0}", fvalue);
                        break;
                    case 15:
                        log.InfoFormat("SystemVar DirChanges Joint6: {0}", fvalue);
                        break;
                    case 16:
                        log.InfoFormat("SystemVar DirChanges Joint7: {0}", fvalue);
                        break;
                    case 17:
                        log.InfoFormat("SystemVar DirChanges Joint8: {0}", fvalue);
                        break;
                    case 18:
                        log.InfoFormat("SystemVar DirChanges Joint9: {0}", fvalue);
                        break;
                }
            }
            else
            {
                // This branch is reached only when fields[3] matched none of the single-value
                // markers.
                log.ErrorFormat("Parsing Error: {0}", msg);
            }

        }

        /// <summary>
        /// Reads the license information from core and updates our license object.
        /// </summary>
        /// <param name="msg">Message from core about the current connection.</param>
        private void ParseLicenseMessage(string msg)
        {
            string[] fields = msg.Split(' ');

            if (fields[3] == "DeviceID")
            {
                // Information about the Hardware this license is intended for.
                deviceID = fields[4];
                // The device ID is stored by itself. ParseLogMessage waits for it, among other
                // values, before starting the remote log file.
                return;
            }
            else if (fields[3] == "Info")
            {
                // Create a new license object every time this message is sent.
                License = new LicenseData();

                License.lastUpdated = DateTime.Now;

                // The comparison is case-insensitive, so "Valid" and "VALID" also count as valid.
                License.valid = fields[4].ToLower() == "valid";
                if (License.valid)
                {
                    License.remainingTestDuration = int.Parse(fields[5]);
                    License.date = fields[6];
                    // Read license owner. 
                    int send_date_index = msg.IndexOf(fields[6]) + fields[6].Length + 1;
                    int license_token_index = msg.LastIndexOf(TOKEN_CRIEND) - 1;
                    string license_owner = msg.Substring(send_date_index, license_token_index - send_date_index);
                    License.owner = license_owner;

                }
                else
                {
                    // An invalid license still reports the remaining test duration in field 5, and
                    // date and owner are set to "n/a".
                    License.remainingTestDuration = int.Parse(fields[5]);
                    License.date = "n/a";
                    License.owner = "n/a";
                }
            }
            else if (fields[3] == "Features")
            {
                // 16 is the length of "LICENSE Features", so the list starts right after that
                // text. It runs up to the space before the last end token.
                int feature_index = msg.IndexOf("LICENSE Features") + 16;
                int license_token_index = msg.LastIndexOf(TOKEN_CRIEND) - 1;
                string str_features = msg.Substring(feature_index, license_token_index - feature_index);
                // The features are separated by ';' and each entry is trimmed. For "A; B" the set
                // is {"A", "B"}.
                string[] features = str_features.Split(';');
                HashSet<string> newFeatureSet = new HashSet<string>();
                foreach (string f in features)
                {
                    string ft = f.Trim();
                    if (ft == "none")
                    {
                        // A "none" entry stops the loop, and entries after it are not added.
                        break; // no features have been passed (debug cores)
                    }
                    newFeatureSet.Add(ft);
                }

                // The log shows the raw split list, including any "none" entry or untrimmed text.
                log.InfoFormat("Got license info from robot control: {0}", string.Join(";", features));
                m_licenseLock.EnterWriteLock();
                try
                {
                    // License can still be null if no Info message has arrived yet.
                    // m_LicenseFeatures is set either way.
                    if (License != null)
                        License.features = newFeatureSet;
                    m_LicenseFeatures = newFeatureSet;
                }
                finally
                {
                    m_licenseLock.ExitWriteLock();
                }
            }
        }

        /// <summary>
        /// Parses CAN Messages from core; fills CAN Msg Buffer.
        /// </summary>
        /// <param name="msg">Received message.</param>
        private void ParseCANMessage(string msg)
        {
            string[] fields = msg.Split(' ');

            if (fields[3] == "Msg")
            {
                // The frame has fixed token positions: ID at 5, length at 7, eight data bytes at
                // 9..16, and receive and system time at 18 and 20. int.Parse or long.Parse throws
                // on any token that is not a number.
                int canId = int.Parse(fields[5]);
                int length = int.Parse(fields[7]);

                byte[] data = new byte[8];
                // All eight data tokens are read whatever the length value is.
                for (int i = 0; i < 8; i++)
                {
                    data[i] = (byte)int.Parse(fields[9 + i]);
                }

                long rcv_time = long.Parse(fields[18]);
                long sys_time = long.Parse(fields[20]);

                // The buffer is updated only for IDs in range. Its fields are changed under the
                // same lock that GetLastCANMessage takes, so a reader never sees a half-written
                // entry.
                if (canId >= 0 && canId < canMsgBuffer.Length)
                {
                    lock (canMsgBuffer)
                    {
                        canMsgBuffer[canId].length = length;
                        for (int i = 0; i < 8; i++)
                        {
                            canMsgBuffer[canId].data[i] = data[i];
                        }

                        canMsgBuffer[canId].time = rcv_time;
                        canMsgBuffer[canId].systemTime = sys_time;
                        canMsgBuffer[canId].winTime = DateTime.Now; // time in windows GUI
                        // The entry is marked as holding new data and stamped with the local clock
                        // as well as both remote times.
                        canMsgBuffer[canId].flagNewData = true;
                    }
                }

                // Subscribers are notified outside the lock, even for an ID outside the buffer
                // range.
                OnCanMessageReceived(canId, length, data, rcv_time);
            }
            else
            {
                log.ErrorFormat("LorviRel: unknown CAN object: {0}", msg);
            }
        }

        /// <summary>
        /// Sends a CAN Message to core.
        /// </summary>
        /// <param name="id">CAN Identifier</param>
        /// <param name="data">Data to send</param>
        /// <param name="length">Length of data field</param>
        public override void SendCANMessage(int id, byte[] data, int length)
        {
            // The command always lists eight data bytes, whatever length says, so data must have
            // at least 8 elements. For ID 5, length 2 and bytes 1, 2 followed by zeros, it sends
            // "CANBridge Msg ID 5 Len 2 Data 1 2 0 0 0 0 0 0".
            string cmd = "CANBridge"
                + " Msg"
                + " ID " + id.ToString()
                + " Len " + length.ToString() + " Data "
                + data[0] + " "
                + data[1] + " "
                + data[2] + " "
                + data[3] + " "
                + data[4] + " "
                + data[5] + " "
                + data[6] + " "
                + data[7];
            SendCommand(cmd);
        }

        /// <summary>
        /// Access the last CAN Message buffer inside the CYVIREL Client; read from core.
        /// </summary>
        /// <param name="id">CAN Identifier</param>
        /// <param name="data">Data to get</param>
        /// <param name="nrOfBytes">Length of data field</param>
        public override void GetLastCANMessage(int id, ref byte[] data, ref int nrOfBytes, ref long time)
        {

            // This is the same lock that ParseCANMessage holds while writing, so length, bytes and
            // time are read from one consistent update.
            lock (canMsgBuffer)
            {
                if ((id >= 0) && (id < canMsgBuffer.Length))
                {
                    nrOfBytes = canMsgBuffer[id].length;
                    // The caller's array is zeroed first, so bytes beyond nrOfBytes never keep old
                    // content. It must hold at least the stored length, or Array.Copy throws.
                    Array.Clear(data, 0, data.Length);
                    Array.Copy(canMsgBuffer[id].data, data, nrOfBytes);
                    // The system time is returned, not the receive time that is also stored.
                    time = canMsgBuffer[id].systemTime;
                }
                else
                {
                    // For an ID outside the buffer, the ref arguments are left unchanged.
                    log.ErrorFormat("Tried to access CAN message but CAN ID is outsider buffer range");
                }
            }
        }

        /// <summary>
        /// Starts the remote-core log file once on the first log line that arrives after deviceID,
        /// RobotType, RobotName and ServerVersion are all known. It then, if anyone has subscribed
        /// to LogCYVIREL, parses the line into severity, timestamp and text, appends it to the
        /// bounded m_log and passes it to the subscribers.
        /// </summary>
        private void ParseLogMessage(string msg)
        {
            if (m_loggerStarted == false)
            {
                if (!String.IsNullOrEmpty(deviceID) &&
                    !String.IsNullOrEmpty(RobotType) &&
                    !String.IsNullOrEmpty(RobotName) &&
                    !String.IsNullOrEmpty(ServerVersion)
                )
                {
                    // The flag is set before the attempt, so a start that throws is logged once
                    // and not retried on later messages.
                    m_loggerStarted = true;
                    try
                    {
                        // When the core runs locally and this client started it, the remote file
                        // logger is detached from LogCYVIREL and disposed instead of being
                        // started.
                        if (IsLocalHost && ConnectionSingleton.Instance.IsCoreStartedByUs)
                        {
                            LogCYVIREL -= m_remoteCoreFileLogger.OnLogMessageReceived;
                            m_remoteCoreFileLogger.Dispose();
                        }
                        else
                        {
                            m_remoteCoreFileLogger.WriteHeader(IpAddress, RobotType, RobotName, ServerVersion);

                            m_remoteCoreFileLogger.Start(deviceID, RobotName);
                        }
                    }
                    catch (Exception err)
                    {
                        log.Error(err.Message);
                    }
                }
            }
            // Lines are parsed and stored in m_log only while at least one handler is subscribed.
            if (LogCYVIREL != null)
            {
                int num = msg.Length;
                // The start and end tokens are cut off. For example "12 LOGMSG WARN 1500 Axis
                // slow" remains, and the steps below drop "12" and "LOGMSG ", leaving "WARN 1500
                // Axis slow".
                string rbt_msg = msg.Substring(TOKEN_CRISTART.Length, num - TOKEN_CRISTART.Length - TOKEN_CRIEND.Length).Trim();
                string[] rbt_fields = rbt_msg.Split(' ');
                if (rbt_fields.Length > 0)
                {
                    rbt_msg = rbt_msg.Substring(rbt_fields[0].Length).Trim().Substring("LOGMSG ".Length).Trim();
                    rbt_fields = rbt_msg.Split(' ');
                    // At least a severity and a timestamp are needed. Otherwise control falls
                    // through to the error log below.
                    if (rbt_fields.Length > 1)
                    {
                        // The timestamp is in milliseconds, so 1500 is passed to handlers as 1.5
                        // s. A token that is not a number throws.
                        long timestamp = long.Parse(rbt_fields[1].Trim(), CultureInfo.InvariantCulture);

                        string sev = rbt_fields[0].ToUpper().Trim();
                        // An unrecognised severity token keeps NONE, and the line is still stored
                        // and forwarded.
                        CoreProcessController.LogEntry.Severity level = CoreProcessController.LogEntry.Severity.NONE;
                        if (sev == "DEBUG")
                        {
                            level = CoreProcessController.LogEntry.Severity.DEBUG;
                        }
                        else if (sev == "APP_INFO")
                        {
                            level = CoreProcessController.LogEntry.Severity.APP_INFO;
                        }
                        else if (sev == "APP_ERROR")
                        {
                            level = CoreProcessController.LogEntry.Severity.APP_ERROR;
                        }
                        else if (sev == "INFO")
                        {
                            level = CoreProcessController.LogEntry.Severity.INFO;
                        }
                        else if (sev == "WARN")
                        {
                            level = CoreProcessController.LogEntry.Severity.WARN;
                        }
                        else if (sev == "ERROR")
                        {
                            level = CoreProcessController.LogEntry.Severity.ERROR;
                        }
                        else if (sev == "FATAL")
                        {
                            level = CoreProcessController.LogEntry.Severity.FATAL;
                        }

                        // The text is what follows the severity and timestamp tokens, keeping its
                        // inner spaces. In the example it is "Axis slow".
                        string text = rbt_msg.Substring(rbt_fields[0].Length).Trim().Substring(rbt_fields[1].Length).Trim();
                        m_logLock.EnterWriteLock();
                        try
                        {
                            m_log.AddLast(new CoreProcessController.LogEntry(level, text));
                            // The log is kept at MaxLogEntryCount entries by dropping the oldest
                            // entry once it is exceeded.
                            if (m_log.Count > MaxLogEntryCount)
                            {
                                m_log.RemoveFirst();
                            }
                        }
                        finally
                        {
                            m_logLock.ExitWriteLock();
                        }
                        // The delegate is copied to a local before the null check, so a handler
                        // removed between the check and the call cannot cause a null invocation.
                        LogCYVIRELHandler logCYVIREL = LogCYVIREL;
                        if (logCYVIREL != null)
                        {
                            logCYVIREL(TimeSpan.FromMilliseconds(timestamp), level, text);
                        }
                        return;
                    }
                }
                // Reached when fewer than two tokens follow "LOGMSG".
                log.Error("Failed to parse log-message from CYVIREL.");
            }
        }

        #endregion message parsing
    }
}
