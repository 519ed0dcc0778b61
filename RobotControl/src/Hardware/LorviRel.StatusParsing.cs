/*
 * Turns the space-separated text messages from the robot controller into this class's state.
 * ParseStatusString reads a status message by fixed word positions and updates the jog mode and
 * the per-module setpoints, positions, currents and error codes (under m_modulesLock), then the
 * platform and tool poses, the I/O states, the kinematic and operation state, GSig and the active
 * user frame (under m_ProtectUserFrames). It raises ErrorCodesChanged and ActiveFrameChanged only
 * after the matching lock is released. ParseCmdMessage dispatches on the word at index 3, either
 * to the download handlers or to the zero-torque and connection flags. ParseCmdAckMessage and
 * ParseCmdErrorMessage store a CmdAck in CmdAcknowledgements keyed by request ID, and the error
 * variant also copies the error text to a pending download or list-files request with that ID.
 */
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using log4net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;

namespace RobotControl.Hardware
{
    public partial class LorviRel : HardwareProtocol, IDisposable
    {
        /// <summary>
        /// Fields are assigned in order as they are parsed. If an exception stops parsing partway,
        /// the fields before the failure keep their new values and the rest keep their old ones,
        /// because both catch blocks only log.
        /// </summary>
        private void ParseStatusString(string msg)
        {
            try
            {
                String[] words = msg.Split(' ');
                // An unrecognised word at index 4 leaves JogMode unchanged.
                switch (words[4])
                {
                    case "joint":
                        JogMode = MotionType.Joint;
                        break;
                    case "cartbase":
                        JogMode = MotionType.CartBase;
                        break;
                    case "carttool":
                        JogMode = MotionType.CartTool;
                        break;
                    case "platform":
                        JogMode = MotionType.Platform;
                        break;
                }

                // Collected while the read lock is held so that ErrorCodesChanged can be raised
                // after the lock is released, and at most once per message.
                bool anyErrorCodeChanged = false;
                { // Entering m_modulesLock
                    // Only properties of the existing modules are assigned here and the lists
                    // themselves are not changed, so a read lock is enough.
                    m_modulesLock.EnterReadLock();
                    try
                    {
                        // axis position and current
                        for (int num = 0; num < 16; num++)
                        {
                            AxisModule module;

                            // The 16 slots are numbered through the robot, external, tool and
                            // platform groups in that order, and slot num is mapped to one module
                            // in one group.
                            if (num < RobotAxesUnsafe.Count)
                            {
                                module = RobotAxesUnsafe[num];
                                // Only the first 9 global slots get setpoint, position and
                                // current, from words 6+num, 23+num and 63+num. For example, slot
                                // 2 reads words 8, 25 and 65.
                                if (num < 9)
                                {
                                    module.SetPointPosition = double.Parse(words[6 + num], CultureInfo.InvariantCulture);
                                    module.Position = double.Parse(words[23 + num], CultureInfo.InvariantCulture);
                                    module.Current = double.Parse(words[63 + num], CultureInfo.InvariantCulture);
                                }
                            }
                            else if (num - RobotAxesUnsafe.Count < ExternalAxesUnsafe.Count)
                            {
                                // External axes follow the robot axes and use the same global-slot
                                // word layout. With 6 robot axes, external axis 0 is slot 6 and
                                // reads words 12, 29 and 69.
                                module = ExternalAxesUnsafe[num - RobotAxesUnsafe.Count];
                                if (num < 9)
                                {
                                    module.SetPointPosition = double.Parse(words[6 + num], CultureInfo.InvariantCulture);
                                    module.Position = double.Parse(words[23 + num], CultureInfo.InvariantCulture);
                                    module.Current = double.Parse(words[63 + num], CultureInfo.InvariantCulture);
                                }
                            }
                            else if (num - RobotAxesUnsafe.Count - ExternalAxesUnsafe.Count < ToolAxesUnsafe.Count)
                            {
                                // Tool axes are indexed within their own group, so tool axis 0
                                // always reads words 15 and 32, whatever slot it occupies. No
                                // current is read for them.
                                int toolAxesNum = num - RobotAxesUnsafe.Count - ExternalAxesUnsafe.Count;
                                module = ToolAxesUnsafe[toolAxesNum];
                                module.SetPointPosition = double.Parse(words[15 + toolAxesNum], CultureInfo.InvariantCulture);
                                module.Position = double.Parse(words[32 + toolAxesNum], CultureInfo.InvariantCulture);
                            }
                            else if (num - RobotAxesUnsafe.Count - ExternalAxesUnsafe.Count - ToolAxesUnsafe.Count < PlatformAxesUnsafe.Count)
                            {
                                // Platform axes start at words 18 and 35, also indexed within
                                // their group, with no current value.
                                int platformAxesNum = num - RobotAxesUnsafe.Count - ExternalAxesUnsafe.Count - ToolAxesUnsafe.Count;
                                module = PlatformAxesUnsafe[platformAxesNum];
                                module.SetPointPosition = double.Parse(words[18 + platformAxesNum], CultureInfo.InvariantCulture);
                                module.Position = double.Parse(words[35 + platformAxesNum], CultureInfo.InvariantCulture);
                            }
                            else
                                break;

                            // Each module found gets its error code from word 81 plus its global
                            // slot. With 6 robot, 1 external and 2 tool axes, tool axis 1 is slot
                            // 8 and reads word 89.
                            int errorCode = int.Parse(words[81 + num], CultureInfo.InvariantCulture);
                            if (errorCode != module.ErrorCode)
                            {
                                module.ErrorCode = errorCode;
                                anyErrorCodeChanged = true;
                            }
                        }

                        // Digital I/O error codes follow directly after all axis error codes. With
                        // 9 axes in total, I/O module 0 reads word 90.
                        int axesTotal = RobotAxesUnsafe.Count + ExternalAxesUnsafe.Count + ToolAxesUnsafe.Count + PlatformAxesUnsafe.Count;
                        for (int num = 0; num < DigitalIOModuleUnsafe.Count; num++)
                        {
                            DigitalIOModule module = DigitalIOModuleUnsafe[num];
                            int errorCode = int.Parse(words[81 + axesTotal + num], CultureInfo.InvariantCulture);
                            if (errorCode != module.ErrorCode)
                            {
                                module.ErrorCode = errorCode;
                                anyErrorCodeChanged = true;
                            }

                        }
                    }
                    finally
                    {
                        m_modulesLock.ExitReadLock();
                    }
                } // Exit m_modulesLock

                // Raised outside m_modulesLock, so handlers can take the lock themselves.
                if (anyErrorCodeChanged)
                    ErrorCodesChanged?.Invoke();

                // platform position and heading
                platformPosition.x = float.Parse(words[47], CultureInfo.InvariantCulture);
                // X comes from word 47 and Y from word 48. Z is always set to 0, and the heading
                // comes from word 49.
                platformPosition.y = float.Parse(words[48], CultureInfo.InvariantCulture);
                platformPosition.z = 0;
                platformHeading = double.Parse(words[49], CultureInfo.InvariantCulture);


                // cartesian position of robot tool
                float[] posElems = new float[6];
                // Words 40 to 45 hold X, Y and Z followed by the A, B and C angles in degrees. The
                // position goes into the last column of pos with pos[3,3] = 1, and the angles set
                // its rotation.
                posElems[0] = float.Parse(words[40], CultureInfo.InvariantCulture);
                posElems[1] = float.Parse(words[41], CultureInfo.InvariantCulture);
                posElems[2] = float.Parse(words[42], CultureInfo.InvariantCulture);
                posElems[3] = float.Parse(words[43], CultureInfo.InvariantCulture);
                posElems[4] = float.Parse(words[44], CultureInfo.InvariantCulture);
                posElems[5] = float.Parse(words[45], CultureInfo.InvariantCulture);
                pos[0, 3] = posElems[0];
                pos[1, 3] = posElems[1];
                pos[2, 3] = posElems[2];
                pos[3, 3] = 1;
                pos.SetRotationABCDeg(posElems[3], posElems[4], posElems[5]);

                // cartesian Position of robot tool in user frame
                float[] posUserElems = new float[6];
                // Backwards compatibility
                if (words.Length > 113)
                {
                    // The user-frame pose at words 107 to 112 is read only when the message has
                    // more than 113 words.
                    posUserElems[0] = float.Parse(words[107], CultureInfo.InvariantCulture);
                    posUserElems[1] = float.Parse(words[108], CultureInfo.InvariantCulture);
                    posUserElems[2] = float.Parse(words[109], CultureInfo.InvariantCulture);
                    posUserElems[3] = float.Parse(words[110], CultureInfo.InvariantCulture);
                    posUserElems[4] = float.Parse(words[111], CultureInfo.InvariantCulture);
                    posUserElems[5] = float.Parse(words[112], CultureInfo.InvariantCulture);
                }
                // On shorter messages posUserElems stays all zeros, so posUser gets zero
                // translation and rotation angles of 0.
                posUser[0, 3] = posUserElems[0];
                posUser[1, 3] = posUserElems[1];
                posUser[2, 3] = posUserElems[2];
                posUser[3, 3] = 1;
                posUser.SetRotationABCDeg(posUserElems[3], posUserElems[4], posUserElems[5]);

                // The velocity override is read from word 51.
                VelocityOverride = float.Parse(words[51], CultureInfo.InvariantCulture);
                // Words 53 and 55 are hexadecimal bit masks, so "1F" gives 31. TryParse yields 0
                // on invalid text, which clears every input or output bit instead of throwing.
                UInt64.TryParse(words[53], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out UInt64 digIn);
                UInt64.TryParse(words[55], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out UInt64 digOut);
                DigitalInStates = digIn;
                DigitalOutStates = digOut;
                int.Parse(words[57], CultureInfo.InvariantCulture);
                // Word 59 is scaled by 0.001, so 24000 becomes 24.0.
                SupplyVoltage = 0.001 * int.Parse(words[59], CultureInfo.InvariantCulture);



                // Word 80 is stored with every "NotConnected" substring replaced.
                ErrorShort = words[80].Replace("NotConnected", "Remote_disconnected");

                // Word 98 is cast straight to KinematicState, with no check that the value is a
                // defined member.
                int kinInt = int.Parse(words[98], CultureInfo.InvariantCulture);
                kinState = (KinematicState)kinInt;

                // operation mode
                if (words.Length > 100)
                {
                    // Messages with 100 words or fewer leave OperationMode unchanged. Unknown
                    // numbers and numbers that fail to parse both map to NotUsed. This parse uses
                    // the current culture rather than InvariantCulture.
                    bool valid = int.TryParse(words[100], out int kinMode);
                    if (valid)
                    {
                        switch (kinMode)
                        {
                            case (int)KinematicMode.NoLimit:
                                OperationMode = RobotMaster.OpMode.NoLimit;
                                break;
                            case (int)KinematicMode.Limited:
                                OperationMode = RobotMaster.OpMode.VelocityLimited;
                                break;
                            case (int)KinematicMode.NoMotion:
                                OperationMode = RobotMaster.OpMode.NoMotion;
                                break;
                            case (int)KinematicMode.NotUsed:
                            default:
                                OperationMode = RobotMaster.OpMode.NotUsed;
                                break;
                        }
                    }
                    else
                    {
                        OperationMode = RobotMaster.OpMode.NotUsed;
                    }
                }

                // cartesian velocity
                if (words.Length > 102)
                {
                    // Reset to 0 when the message is too short to contain word 102.
                    CartVelocity = double.Parse(words[102], CultureInfo.InvariantCulture);
                }
                else
                {
                    CartVelocity = 0;
                }

                // GSig
                if (words.Length > 104)
                {
                    try
                    {
                        // The parsed list fills the lower and upper values in order, and elements
                        // beyond the second are ignored. A FormatException is logged and keeps the
                        // previous GSig values. Any other exception reaches the outer catch and
                        // skips the user-frame update.
                        var parsed = StringUtils.ParseLongUnsignedHexString(words[104]);
                        if (parsed.Count >= 2)
                        {
                            GsigLower = parsed[0];
                            GsigUpper = parsed[1];
                        }
                        else if (parsed.Count == 1)
                        {
                            GsigLower = parsed[0];
                            GsigUpper = 0;
                        }
                        else
                        {
                            GsigLower = 0;
                            GsigUpper = 0;
                        }
                    }
                    catch (FormatException e)
                    {
                        log.ErrorFormat("Failed to parse GSig message '{0}': {1}", words[104], e.Message);
                    }
                }

                // Active user frame

                bool frameChanged = false;

                { // Start m_properUserFrames lock scope;
                    // The frame name at word 106 is compared and stored only when the message has
                    // more than 107 words, and a write lock guards m_ActiveUserFrame while that
                    // happens.
                    m_ProtectUserFrames.EnterWriteLock();
                    try
                    {
                        if (words.Length > 107 && words[106] != m_ActiveUserFrame)
                        {
                            m_ActiveUserFrame = words[106];
                            frameChanged = true;
                        }
                    }
                    finally
                    {
                        m_ProtectUserFrames.ExitWriteLock();
                    }
                } // End of m_properUserFrames lock scope

                if (frameChanged)
                {
                    // Raised after the write lock is released and only when the name actually
                    // changed, so repeated status messages do not fire the event.
                    ActiveFrameChanged?.Invoke();
                }
            }

            catch (IndexOutOfRangeException e)
            {
                // index out of range exception would otherwise break read thread
                log.ErrorFormat("Error parsing status answer: {0}, '{1}', {2}", e.Message, msg, e.StackTrace);
            }
            catch (Exception e)
            {
                // Unlike the index case above, only the exception message is logged, not the raw
                // text or the stack trace.
                log.ErrorFormat("Error parsing status answer: {0}", e.Message);
            }
        }

        /// <summary>
        /// Split with no arguments splits on any whitespace. The command name is word 3, and
        /// unknown commands are ignored.
        /// </summary>
        private void ParseCmdMessage(string subMsg) {
            // Split message
            string[] words = subMsg.Split();

            switch (words[3])
            {
                case "DownloadFileInit":
                    ParseDownloadFileInit(subMsg);
                    return;
                case "DownloadFileChunk":
                    ParseDownloadFileChunk(subMsg);
                    return;
                case "DownloadFileFinished":
                    ParseDownloadFileFinished();
                    return;
                case "ZeroTorque":
                    // Words 4 and 5 hold the allowed and enabled flags, and the words from 6
                    // onward hold the per-axis flags. More than 6 words are required, so axes is
                    // at least 1 inside this block.
                    if (words.Length > 6)
                    {
                        int axes = words.Length - 6;

                        bool parsed1 = bool.TryParse(words[4], out bool isZeroTorqueAllowed1);
                        bool parsed2 = bool.TryParse(words[5], out bool isZeroTorqueEnabled);
                        if (axes > 0)
                        {
                            List<bool> axesZeroTorqueAllowed = new List<bool>();
                            for (int i = 6; i < 6 + axes; i++)
                            {
                                // Words that are not "true" or "false" are skipped, so the list
                                // can be shorter than axes and its entries can shift. For example,
                                // 9 words give 3 candidates, words 6 to 8.
                                bool parsed3 = bool.TryParse(words[i], out bool result);
                                if (parsed3)
                                {
                                    axesZeroTorqueAllowed.Add(result);
                                }
                            }
                            ZeroTorqueAllowedAxes = axesZeroTorqueAllowed;
                        }

                        // A flag that fails to parse counts as false rather than keeping its
                        // previous value.
                        IsZeroTorqueAllowed = parsed1 && isZeroTorqueAllowed1;
                        IsZeroTorqueEnabled = parsed2 && isZeroTorqueEnabled;
                    }
                    return;
                case "Active":
                    if (words.Length > 5)
                    {
                        // Requires more than 5 words. A non-boolean word 4 leaves
                        // IsConnectionActive unchanged.
                        bool valid = bool.TryParse(words[4], out bool isConnectionActive);
                        if (valid)
                            IsConnectionActive = isConnectionActive;
                    }
                    break;
                default:
                    return;
            }
        }

        private void ParseCmdAckMessage(string subMsg)
        {
            // Splitting into at most 5 parts keeps any trailing text in the last part. The request
            // ID is word 3, and a non-numeric ID records nothing.
            string[] words = subMsg.Split(new[] { ' ' }, 5);
            bool success = int.TryParse(words[3], out int ID);
            if (success)
            {
                // Overwrites any earlier acknowledgement stored for the same ID, stamped with
                // local time.
                CmdAcknowledgements[ID] = new CmdAck(DateTime.Now);
            }
        }

        private void ParseCmdErrorMessage(string subMsg)
        {
            string[] words = subMsg.Split(new[] { ' ' }, 5);
            if (words.Length > 3 && int.TryParse(words[3], out int ID))
            {
                // Offset skips the message type, the request ID and the spaces following each of them
                int errLen = words[2].Length + words[3].Length + 2;
                // As an example, a message type word of 6 characters and the ID "42" give errLen
                // 10, so the error text starts 10 characters after the type word. Its length
                // excludes the trailing " CRIEND", which is 7 characters.
                int msgStartIdx = subMsg.IndexOf(words[2]) + errLen;
                int msgLen = subMsg.Length - msgStartIdx - " CRIEND".Length;
                string error = subMsg.Substring(msgStartIdx, msgLen);
                CmdAcknowledgements[ID] = new CmdAck(DateTime.Now, error);

                // Only a property of the existing download object is set, so a read lock on
                // m_DownloadMutex is enough.
                m_DownloadMutex.EnterReadLock();
                try
                {
                    if (m_Download != null && m_Download.RequestID == ID)
                    {
                        m_Download.ErrorMessage = error;
                    }
                }
                finally
                {
                    m_DownloadMutex.ExitReadLock();
                }

                // An upgradeable read lock lets the ID lookup run alongside readers and upgrades
                // to a write lock only when a list-files entry with this request ID exists.
                m_ListFilesMutex.EnterUpgradeableReadLock();
                try
                {
                    if (m_ListFilesData.TryGetValue(ID, out ListFilesData data))
                    {
                        m_ListFilesMutex.EnterWriteLock();
                        try
                        {
                            data.ErrorMessage = error;
                        }
                        finally
                        {
                            m_ListFilesMutex.ExitWriteLock();
                        }
                    }
                }
                finally
                {
                    m_ListFilesMutex.ExitUpgradeableReadLock();
                }
            }
        }
    }// class

} // namespace
