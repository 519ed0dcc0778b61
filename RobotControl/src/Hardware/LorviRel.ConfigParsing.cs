/*
 * Turns one whitespace-separated CONFIG message into client-side state. The fourth token picks the
 * kind of setting, and the tokens from the fifth onward carry its values in a layout fixed for
 * each kind. Each case parses its own layout and then does one of three things: it replaces a
 * stored configuration object, rebuilds shared lists while holding m_modulesLock or
 * m_plcProgramTriggersLock, or pushes values into the active robot model, scene visualizations or
 * camera manager. Axis and digital I/O lists are rebuilt completely under the write lock, and
 * their change events are raised only after the lock is released. A selector that matches no case
 * has no effect, and cases that use Parse throw out of the method on malformed numbers.
 */
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.Programs;
using log4net;
using Renci.SshNet;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RobotControl.Hardware.Camera;
using RobotControl.Scene;

namespace RobotControl.Hardware
{
	public partial class LorviRel : HardwareProtocol, IDisposable
	{
        // handle CONFIG messages
        private void ParseConfigurationMessage(string subMsg)
        {
            // Split() with no arguments splits on any whitespace and keeps an empty entry for each
            // extra separator, so every fixed index below assumes single separators. msgParts[3]
            // is the selector and parameters start at index 4.
            string[] msgParts = subMsg.Split();
            switch (msgParts[3])
            {
                case "Axes":
                    {
                        // These local lists collect this message's axes by group letter. The
                        // shared lists are only touched later, under the lock, so a half-parsed
                        // message never shows up in them.
                        List<AxisModule> newRobotAxes = new List<AxisModule>();
                        List<AxisModule> newExternalAxes = new List<AxisModule>();
                        List<AxisModule> newToolAxes = new List<AxisModule>();
                        List<AxisModule> newPlatformAxes = new List<AxisModule>();
                        // This is the state of the axis block currently being read. A block starts
                        // with a two-character marker such as A1, followed by its values at fixed
                        // offsets from the marker: offset 1 is the message ID, 2 and 3 the
                        // position limits, and 4 the velocity limit. Later tokens are ignored
                        // until the next marker.
                        char curAxisDescChar = '\0';
                        const int curAxisOffsetIdx = 0;
                        const int curAxisIDIdx = 1;
                        const int curAxisMotionMinIdx = 2;
                        const int curAxisMotionMaxIdx = 3;
                        const int curAxisMotionVelocityMaxIdx = 4;
                        // curAxisNum stays -1 until the first marker, so tokens before it are
                        // skipped. Its only use is as an open-block flag.
                        int curAxisNum = -1;
                        int curAxisStartIdx = -1;
                        int curAxisMessageID = -1;
                        // Limits default to unbounded, so an axis whose block ends after the ID
                        // gets infinite position and velocity limits. A value that is present but
                        // fails to parse becomes 0 instead, because TryParse writes 0 on failure.
                        double curAxisMotionMin = double.NegativeInfinity, curAxisMotionMax = double.PositiveInfinity;
                        double curAxisMotionVelocityMax = double.PositiveInfinity;
                        int firstAxisStartIdx = 4;
                        // A token opens a new block only when it is exactly an uppercase letter
                        // followed by a digit, such as E2. Negative numbers and decimals never
                        // match because their first character is not an uppercase letter. For
                        // example, A1 12 -170 170 90 gives a robot-list axis with ID 12, limits
                        // -170 to 170 and velocity limit 90.
                        for (int i = firstAxisStartIdx; i < msgParts.Length; ++i)
                        {
                            // new axis description starting?
                            if (msgParts[i].Length == 2 && Char.IsUpper(msgParts[i][0]) && Char.IsNumber(msgParts[i][1]))
                            {
                                // we already detected a previous axis?
                                if (curAxisNum >= 0)
                                {
                                    // axis ID configured?
                                    if (curAxisMessageID > 0)
                                    {
                                        // This runs when the next marker closes the previous
                                        // block. The block is kept only with a positive ID, so a
                                        // missing ID, or one that fails to parse and becomes 0,
                                        // drops the axis and logs an error.
                                        var newAxis = new AxisModule();
                                        newAxis.MessageID = curAxisMessageID;
                                        // Limits sent in the wrong order are swapped rather than
                                        // rejected: a min of 170 and a max of -170 are stored as
                                        // -170 and 170.
                                        if (curAxisMotionMin > curAxisMotionMax)
                                        {
                                            double tmp = curAxisMotionMax;
                                            curAxisMotionMax = curAxisMotionMin;
                                            curAxisMotionMin = tmp;
                                        }
                                        newAxis.PositionMin = curAxisMotionMin;
                                        newAxis.PositionMax = curAxisMotionMax;
                                        newAxis.VelocityMax = curAxisMotionVelocityMax;
                                        // The block's letter picks the group list. Any other
                                        // uppercase letter, such as X1, still forms a block, but
                                        // its axis is added to no list.
                                        switch (curAxisDescChar)
                                        {
                                            case 'A':
                                                newRobotAxes.Add(newAxis);
                                                break;
                                            case 'E':
                                                newExternalAxes.Add(newAxis);
                                                break;
                                            case 'T':
                                                newToolAxes.Add(newAxis);
                                                break;
                                            case 'P':  // refers to the big xyz-axes
                                                newPlatformAxes.Add(newAxis);
                                                break;
                                        }
                                    }
                                    else
                                    {
                                        log.ErrorFormat("Got robot axis configuration but parameters are invalid: ID {0} ({1})", curAxisMessageID, subMsg);
                                    }
                                    // reset detected flags
                                    curAxisMessageID = -1;
                                    // The values are reset for each block so that an axis which
                                    // omits its limits does not inherit those of the axis before
                                    // it.
                                    curAxisMotionMin = double.NegativeInfinity;
                                    curAxisMotionMax = double.PositiveInfinity;
                                    curAxisMotionVelocityMax = double.PositiveInfinity;
                                }
                                // The marker's position is the reference for the relative offsets
                                // computed below.
                                curAxisStartIdx = i;
                                curAxisDescChar = msgParts[i][0];
                                ++curAxisNum;
                            }
                            else if (curAxisNum >= 0)
                            {
                                // Offset 0 is the marker itself, which the branch above handles.
                                // Offsets above 4 match no case and are skipped.
                                int relMsgIdx = i - curAxisStartIdx;
                                switch (relMsgIdx)
                                {
                                    case curAxisOffsetIdx:  // Offset, nothing to do here
                                        break;
                                    case curAxisIDIdx:
                                        // A failed parse writes 0 into the ID, which the
                                        // positive-ID check later rejects.
                                        int.TryParse(msgParts[i], out curAxisMessageID);
                                        break;
                                    case curAxisMotionMinIdx:
                                        double.TryParse(msgParts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out curAxisMotionMin);
                                        break;
                                    case curAxisMotionMaxIdx:
                                        double.TryParse(msgParts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out curAxisMotionMax);
                                        break;
                                    case curAxisMotionVelocityMaxIdx:
                                        double.TryParse(msgParts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out curAxisMotionVelocityMax);
                                        break;
                                }
                            }
                        }
                        // set last if still open
                        if (curAxisNum >= 0)
                        {
                            // axis ID configured?
                            if (curAxisMessageID > 0)
                            {
                                // The final block has no following marker to close it, so the same
                                // build-and-sort steps run once more after the loop. Any change to
                                // the block handling above must be mirrored here.
                                var newAxis = new AxisModule();
                                newAxis.MessageID = curAxisMessageID;
                                if (curAxisMotionMin > curAxisMotionMax)
                                {
                                    double tmp = curAxisMotionMax;
                                    curAxisMotionMax = curAxisMotionMin;
                                    curAxisMotionMin = tmp;
                                }
                                newAxis.PositionMin = curAxisMotionMin;
                                newAxis.PositionMax = curAxisMotionMax;
                                newAxis.VelocityMax = curAxisMotionVelocityMax;
                                switch (curAxisDescChar)
                                {
                                    case 'A':
                                        newRobotAxes.Add(newAxis);
                                        break;
                                    case 'E':
                                        newExternalAxes.Add(newAxis);
                                        break;
                                    case 'T':
                                        newToolAxes.Add(newAxis);
                                        break;
                                    case 'P':  // refers to the big xyz-axes
                                        newPlatformAxes.Add(newAxis);
                                        break;
                                }
                            }
                            else
                            {
                                log.ErrorFormat("Got robot axis configuration but parameters are invalid: ID {0} ({1})", curAxisMessageID, subMsg);
                            }
                        }
                        // Update axis configuration
                        m_modulesLock.EnterWriteLock();
                        try 
                        {
                            // Live readings of existing axes with the same message ID are copied
                            // onto the new objects. Replacing the lists therefore changes only
                            // limits and group membership, not measured current, position, set
                            // points, error code, temperatures or voltage. An ID not seen before
                            // starts from a fresh AxisModule.
                            foreach (AxisModule newAxis in newRobotAxes)
                            {
                                // If several existing axes share an ID, only the first one
                                // supplies the carried-over readings.
                                var elements = RobotAxesUnsafe.Where(x => x.MessageID == newAxis.MessageID);
                                if (elements.Count() > 0)
                                {
                                    AxisModule curAxis = elements.First();
                                    // also keep current status values etc.
                                    newAxis.Current = curAxis.Current;
                                    newAxis.Momentum = curAxis.Momentum;
                                    newAxis.Position = curAxis.Position;
                                    newAxis.SetPointPosition = curAxis.SetPointPosition;
                                    newAxis.SetPointVelocity = curAxis.SetPointVelocity;
                                    newAxis.ErrorCode = curAxis.ErrorCode;
                                    newAxis.TemperatureBoard = curAxis.TemperatureBoard;
                                    newAxis.TemperatureMotor = curAxis.TemperatureMotor;
                                    newAxis.VoltagePower = curAxis.VoltagePower;
                                }
                            }
                            // Same carry-over for external axes, matched only against the old
                            // external list. An ID that moves from one group to another does not
                            // keep its readings.
                            foreach (AxisModule newAxis in newExternalAxes)
                            {
                                var elements = ExternalAxesUnsafe.Where(x => x.MessageID == newAxis.MessageID);
                                if (elements.Count() > 0)
                                {
                                    AxisModule curAxis = elements.First();
                                    // also keep current status values etc.
                                    newAxis.Current = curAxis.Current;
                                    newAxis.Momentum = curAxis.Momentum;
                                    newAxis.Position = curAxis.Position;
                                    newAxis.SetPointPosition = curAxis.SetPointPosition;
                                    newAxis.SetPointVelocity = curAxis.SetPointVelocity;
                                    newAxis.ErrorCode = curAxis.ErrorCode;
                                    newAxis.TemperatureBoard = curAxis.TemperatureBoard;
                                    newAxis.TemperatureMotor = curAxis.TemperatureMotor;
                                    newAxis.VoltagePower = curAxis.VoltagePower;
                                }
                            }
                            // Same carry-over for tool axes, matched only against the old tool
                            // list.
                            foreach (AxisModule newAxis in newToolAxes)
                            {
                                var elements = ToolAxesUnsafe.Where(x => x.MessageID == newAxis.MessageID);
                                if (elements.Count() > 0)
                                {
                                    AxisModule curAxis = elements.First();
                                    // also keep current status values etc.
                                    newAxis.Current = curAxis.Current;
                                    newAxis.Momentum = curAxis.Momentum;
                                    newAxis.Position = curAxis.Position;
                                    newAxis.SetPointPosition = curAxis.SetPointPosition;
                                    newAxis.SetPointVelocity = curAxis.SetPointVelocity;
                                    newAxis.ErrorCode = curAxis.ErrorCode;
                                    newAxis.TemperatureBoard = curAxis.TemperatureBoard;
                                    newAxis.TemperatureMotor = curAxis.TemperatureMotor;
                                    newAxis.VoltagePower = curAxis.VoltagePower;
                                }
                            }
                            // Same carry-over for platform axes, matched only against the old
                            // platform list.
                            foreach (AxisModule newAxis in newPlatformAxes)
                            {
                                var elements = PlatformAxesUnsafe.Where(x => x.MessageID == newAxis.MessageID);
                                if (elements.Count() > 0)
                                {
                                    AxisModule curAxis = elements.First();
                                    // also keep current status values etc.
                                    newAxis.Current = curAxis.Current;
                                    newAxis.Momentum = curAxis.Momentum;
                                    newAxis.Position = curAxis.Position;
                                    newAxis.SetPointPosition = curAxis.SetPointPosition;
                                    newAxis.SetPointVelocity = curAxis.SetPointVelocity;
                                    newAxis.ErrorCode = curAxis.ErrorCode;
                                    newAxis.TemperatureBoard = curAxis.TemperatureBoard;
                                    newAxis.TemperatureMotor = curAxis.TemperatureMotor;
                                    newAxis.VoltagePower = curAxis.VoltagePower;
                                }
                            }

                            // set new configuration
                            RobotAxesUnsafe.Clear();
                            // The lists are cleared and refilled in place rather than replaced, so
                            // other holders of these list objects see the new content.
                            RobotAxesUnsafe.AddRange(newRobotAxes);
                            // When neither robot nor platform axes arrived, one default AxisModule
                            // is added so the robot list keeps at least one entry. An xyz system
                            // with platform axes may have an empty robot list.
                            if (RobotAxesUnsafe.Count == 0 && newPlatformAxes.Count == 0)  // if we are an xyz system, this is ok of course
                            {
                                RobotAxesUnsafe.Add(new AxisModule()); // dummy axis
                            }
                            ExternalAxesUnsafe.Clear();
                            ExternalAxesUnsafe.AddRange(newExternalAxes);
                            ToolAxesUnsafe.Clear();
                            ToolAxesUnsafe.AddRange(newToolAxes);
                            PlatformAxesUnsafe.Clear();
                            PlatformAxesUnsafe.AddRange(newPlatformAxes);

                        }
                        catch (Exception e)
                        {
                            // An exception during the update is logged and not rethrown, and the
                            // event below is still raised.
                            log.ErrorFormat("Exception while updating axis configuration: {0}", e.Message);
                        }
                        finally
                        {
                            // The lock is released before the event so that handlers run without
                            // the write lock held.
                            m_modulesLock.ExitWriteLock();
                        }
                        try
                        {
                            // Exceptions from handlers are logged and do not leave this method.
                            AxisConfigurationUpdated?.Invoke();
                        }
                        catch (Exception e)
                        {
                            log.ErrorFormat("Exception during axis configuration event: {0}", e.Message);
                        }
                    }
                    break;

                case "ProjectFile":
                    // Only the single token at index 4 is stored, so the stored value ends at the
                    // first whitespace. Subscribers are notified afterwards.
                    RemoteProjectFile = msgParts[4];
                    ProjectFileChanged?.Invoke();
                    break;

                case "Brake":
                    {
                        // All four brake values, at indexes 4 to 7, must be present. A shorter
                        // message clears the brake configuration to null instead of keeping the
                        // old one.
                        if (msgParts.Length > 7)
                        {
                            var newBrake = new BrakeConfiguration();
                            // Values are written straight into the fields of the new object, and
                            // any that fail to parse stay 0. BrakeDelay is unsigned, so a negative
                            // delay fails to parse and stays 0.
                            int.TryParse(msgParts[4], out newBrake.BrakeDOut);
                            uint.TryParse(msgParts[5], out newBrake.BrakeDelay);
                            int.TryParse(msgParts[6], out newBrake.EStopMonitoringDIn);
                            int.TryParse(msgParts[7], out newBrake.EStopMonitoringDelayMS);
                            BrakeConfig = newBrake;
                            
                            // update DIOs as they may include EStop monitoring which is excluded in the layout configured in KinematicStructureVisualization
                            RobotControl.Kinematic.KinematicsManager.Instance.Robot?.UpdateIONameOverlays();
                        }
                        else
                            BrakeConfig = null;
                    } 
                    break;

                case "ExternalAxis":
                    {
                        // Token 4 is the total number of external axes. int.Parse throws on a
                        // non-number.
                        int externalAxesCount = int.Parse(msgParts[4]);

                        if (externalAxesCount > 0)
                        {
                            // On first use the list is sized to the announced count with null
                            // slots. The slots are then filled one axis per message.
                            if (ExternalAxesConfig == null)
                            {
                                var newConfig = new List<ExternalAxis>(externalAxesCount);

                                for (int i = 0; i < externalAxesCount; ++i)
                                {
                                    newConfig.Add(null);
                                }

                                ExternalAxesConfig = newConfig;
                            }
                            else if (externalAxesCount != ExternalAxesConfig.Count)
                            {
                                // When the count changes, entries up to the smaller of the two
                                // counts are kept and any new slots are null. Old count 3 with new
                                // count 5 keeps slots 0 to 2 and leaves 3 and 4 null; old 5 with
                                // new 2 keeps slots 0 and 1.
                                var newConfig = new List<ExternalAxis>(externalAxesCount);

                                for (int i = 0; i < externalAxesCount; ++i)
                                {
                                    newConfig.Add(null);
                                }
                                for (int i = 0; i < ExternalAxesConfig.Count && i < externalAxesCount; ++i)
                                {
                                    newConfig[i] = ExternalAxesConfig[i];
                                }

                                ExternalAxesConfig = newConfig;
                            }

                            // Each message carries one axis, starting at token 5. Its number is at
                            // 5, motion mode at 8 and ID at 9; tokens 6 and 7 are not read. Gear
                            // scale, min, max, max velocity, acceleration and acceleration
                            // increment follow at 10 to 15. These use Parse, with invariant
                            // culture for the doubles, so a missing or malformed value throws.
                            int firstIdx = 5;
                            var curExAxis = new ExternalAxis();
                            curExAxis.Number = int.Parse(msgParts[firstIdx]);
                            curExAxis.MotionMode = ExternalAxis.MotionModeFromString(msgParts[firstIdx + 3]);
                            curExAxis.ID = int.Parse(msgParts[firstIdx + 4]);
                            curExAxis.GearScale = double.Parse(msgParts[firstIdx + 5], CultureInfo.InvariantCulture);
                            curExAxis.Min = double.Parse(msgParts[firstIdx + 6], CultureInfo.InvariantCulture);
                            curExAxis.Max = double.Parse(msgParts[firstIdx + 7], CultureInfo.InvariantCulture);
                            curExAxis.VelMax = double.Parse(msgParts[firstIdx + 8], CultureInfo.InvariantCulture);
                            curExAxis.Acc = double.Parse(msgParts[firstIdx + 9], CultureInfo.InvariantCulture);
                            curExAxis.AccInc = double.Parse(msgParts[firstIdx + 10], CultureInfo.InvariantCulture);
                            // note: msgParts[+11] // PowerFactorSetPoint
                            // note: msgParts[+12] // DimmingFactor
                            // note: msgParts[+13] // BrakeTriggered
                            // note: msgParts[+14] // Zero flag
                            if (msgParts.Length > (firstIdx + 15 + 1))
                                curExAxis.TemperatureScale = double.Parse(msgParts[firstIdx + 15], CultureInfo.InvariantCulture);
                            // Each optional trailing value is read only when the message reaches
                            // at least one token past it. The temperature scale at token 20 needs
                            // 22 or more tokens, and the temperature zero at token 21 needs 23 or
                            // more.
                            if (msgParts.Length > (firstIdx + 16 + 1))
                                curExAxis.TemperatureZero = double.Parse(msgParts[firstIdx + 16], CultureInfo.InvariantCulture);
                            if (msgParts.Length > (firstIdx + 17 + 1))
                                curExAxis.CurrentScale = double.Parse(msgParts[firstIdx + 17], CultureInfo.InvariantCulture);
                            if (msgParts.Length > (firstIdx + 18 + 1))
                                curExAxis.CurrentZero = double.Parse(msgParts[firstIdx + 18], CultureInfo.InvariantCulture);
                            // Without an explicit controller token, DetectControllerType is called
                            // on the axis instead.
                            if (msgParts.Length > (firstIdx + 19 + 1))
                                curExAxis.Controller = ExternalAxis.ControllerTypeFromString(msgParts[firstIdx + 19]);
                            else
                                curExAxis.DetectControllerType();

                            // The axis is stored at the slot given by its own number, not its ID.
                            // A number outside the resized list is logged and the axis is
                            // discarded.
                            if (curExAxis.Number >= 0 && curExAxis.Number < ExternalAxesConfig.Count)
                                ExternalAxesConfig[curExAxis.Number] = curExAxis;
                            else
                                log.ErrorFormat("Got external axis configuration with invalid number {0} (count {1})", curExAxis.Number, ExternalAxesConfig.Count);
                        }
                        else
                        {
                            // A count of 0 replaces the configuration with an empty list and reads
                            // no axis values.
                            ExternalAxesConfig = new List<ExternalAxis>(externalAxesCount);
                        }
                    }
                    break;
                
                case "DIOModules":
                    // Token 4 is the announced module count, which is checked against
                    // MaxDigitalIOModulesCount. The module list itself is built from the MODULE
                    // blocks that follow.
                    if (int.TryParse(msgParts[4], out int digitalIOModulesCount))
                    {
                        if (digitalIOModulesCount > MaxDigitalIOModulesCount)
                        {
                            log.WarnFormat("CYVIREL-Client: Received more digital IO modules than allowed: {0} > {1}", digitalIOModulesCount, MaxDigitalIOModulesCount);

                            digitalIOModulesCount = MaxDigitalIOModulesCount;
                        }
                        else if (digitalIOModulesCount < 0)
                        {
                            log.ErrorFormat("CYVIREL-Client: Received invalid digital IO module count: {0}", digitalIOModulesCount);

                            // A negative count leaves the module list unchanged and raises no
                            // event.
                            return;
                        }

                        m_modulesLock.EnterWriteLock();
                        try
                        {
                            // The shared list is cleared and rebuilt while the write lock is held.
                            // A message with no MODULE block therefore leaves the list empty.
                            DigitalIOModuleUnsafe.Clear();

                            int curModuleNum = -1;

                            int curModuleStartIdx = -1;

                            int curMsgId = -1;
                            int curInputsCount = 0;

                            int curOutputsCount = 0;

                            int curFirstInput = 0;

                            int curFirstOutput = 0;

                            // Blocks start at token 5 with the literal word MODULE, followed by
                            // ID, input count, output count, first input and first output at
                            // offsets 1 to 5. For example, MODULE 3 16 8 0 16 yields ID 3 with 16
                            // inputs, 8 outputs, first input 0 and first output 16.
                            for (int i = 5; i < msgParts.Length; ++i)
                            {
                                if (msgParts[i] == "MODULE")
                                {
                                    if (curModuleNum >= 0)
                                    {
                                        // A module is valid with a positive ID, non-negative
                                        // counts and start indexes, and at least one input or
                                        // output. Zero inputs with zero outputs is rejected.
                                        if (curMsgId > 0 && curInputsCount >= 0 && curOutputsCount >= 0 && curInputsCount + curOutputsCount > 0 && curFirstInput >= 0 && curFirstOutput >= 0)
                                        {
                                            DigitalIOModuleUnsafe.Add(new DigitalIOModule(curMsgId, curInputsCount, curOutputsCount, curFirstInput, curFirstOutput));
                                        }
                                        else
                                        {
                                            log.ErrorFormat("Got DIO configuration but parameters are invalid: ID {0}, inputs {1}, first input {2}, outputs {3}, first output {4}", curMsgId, curInputsCount, curFirstInput, curOutputsCount, curFirstOutput);

                                            // An invalid block still adds an all-zero module, so
                                            // each MODULE block takes exactly one list position
                                            // and later modules keep their order.
                                            DigitalIOModuleUnsafe.Add(new DigitalIOModule(0, 0, 0, 0, 0));
                                        }

                                        // The values are reset so that a block which omits one
                                        // does not reuse the previous module's value. The ID
                                        // resets to -1, which fails validation, while the counts
                                        // reset to 0.
                                        curMsgId = -1;
                                        curInputsCount = 0;
                                        curOutputsCount = 0;
                                        curFirstInput = 0;
                                        curFirstOutput = 0;
                                    }

                                    curModuleStartIdx = i;

                                    ++curModuleNum;
                                }
                                else
                                {
                                    if (curModuleNum >= 0)  // wait till the first module description starts
                                    {
                                        // Offset 0 is the MODULE token itself, and offsets beyond
                                        // 5 match no case and are ignored.
                                        int relMsgIdx = i - curModuleStartIdx;

                                        switch (relMsgIdx)
                                        {
                                            case 1:
                                                int.TryParse(msgParts[i], out curMsgId); 
                                                break;

                                            case 2:
                                                int.TryParse(msgParts[i], out curInputsCount); 
                                                break;

                                            case 3:
                                                int.TryParse(msgParts[i], out curOutputsCount); 
                                                break;

                                            case 4:
                                                int.TryParse(msgParts[i], out curFirstInput); 
                                                break;

                                            case 5:
                                                int.TryParse(msgParts[i], out curFirstOutput); 
                                                break;
                                        }
                                    }
                                    // else ignore up to the first module description
                                }
                            }
                            // add last
                            if (curModuleNum >= 0)
                            {
                                // This closes the last block, which has no following MODULE token.
                                // Its check and placeholder must match the block handling above.
                                if (curMsgId > 0 && curInputsCount >= 0 && curOutputsCount >= 0 && curInputsCount + curOutputsCount > 0 && curFirstInput >= 0 && curFirstOutput >= 0)
                                {
                                    DigitalIOModuleUnsafe.Add(new DigitalIOModule(curMsgId, curInputsCount, curOutputsCount, curFirstInput, curFirstOutput));
                                }
                                else
                                {
                                    log.ErrorFormat("Got DIO configuration but parameters are invalid: ID {0}, inputs {1}, first input {2}, outputs {3}, first output {4}", curMsgId, curInputsCount, curFirstInput, curOutputsCount, curFirstOutput);

                                    DigitalIOModuleUnsafe.Add(new DigitalIOModule(0, 0, 0, 0, 0));
                                }
                            }
                        }
                        finally
                        {
                            m_modulesLock.ExitWriteLock();
                        }

                        // Raised after the lock is released, and only when the module count
                        // parsed.
                        DigitalIOModulesChanged?.Invoke();
                    }
                    else
                    {
                        log.Error("Failed to parse DIOModules message");
                    }
                    break;

                case "InputNames":
                    {
                        string[] inputNames = StringUtils.SplitIgnoreEscaped(subMsg, '"', true); // we could just use the msgParts but this makes sure the '"' are removed
                        // index 0 is the command substring
                        for (int i = 0; i < DInNames.Length; ++i)
                        {
                            // The name array keeps its fixed length. A message with fewer names
                            // blanks the remaining entries, and names beyond the array length are
                            // dropped.
                            DInNames[i] = (i < inputNames.Length) ? inputNames[i] : "";
                        }
                        // Name overlays are refreshed on the active robot, or skipped when there
                        // is none.
                        RobotControl.Kinematic.KinematicsManager.Instance.Robot?.UpdateIONameOverlays();
                    }
                    break;

                case "OutputNames":
                    {
                        string[] outputNames = StringUtils.SplitIgnoreEscaped(subMsg, '"', true); // we could just use the msgParts but this makes sure the '"' are removed
                        // index 0 is the command substring
                        for (int i = 0; i < DOutNames.Length; ++i)
                        {
                            // Same fixed-length fill as for the input names.
                            DOutNames[i] = (i < outputNames.Length) ? outputNames[i] : "";
                        }
                        RobotControl.Kinematic.KinematicsManager.Instance.Robot?.UpdateIONameOverlays();
                    }
                    break;

                case "GSigNames":
                    {
                        string[] gsigNames = StringUtils.SplitIgnoreEscaped(subMsg, '"', true); // we could just use the msgParts but this makes sure the '"' are removed
                        // index 0 is the command substring
                        for (int i = 0; i < GSigNames.Length; ++i)
                        {
                            // Same fixed-length fill for GSigNames.
                            GSigNames[i] = (i < gsigNames.Length) ? gsigNames[i] : "";
                        }
                        RobotControl.Kinematic.KinematicsManager.Instance.Robot?.UpdateIONameOverlays();
                    }
                    break;


                case "DIOVisibility":
                    {
                        // This splits on single spaces only. The four masks are at indexes 4 to 7,
                        // so at least eight parts are required.
                        string[] visibility = subMsg.Split(' ');
                        if (visibility.Length >= 8)
                        {
                            string digitalInVisibilityString = visibility[4];
                            string digitalOutVisibilityString = visibility[5];
                            string gsigUpperVisibilityString = visibility[6];
                            string gsigLowerVisibilityString = visibility[7];
                            // Each mask is parsed on its own as a hexadecimal 64-bit value, so FF
                            // gives 255; a 0x prefix is not accepted. A mask that fails to parse
                            // keeps its previous value while the others still update.
                            if (ulong.TryParse(digitalInVisibilityString, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var digitalInVisibilityVal))
                                DigitalInVisibility = digitalInVisibilityVal;
                            if (ulong.TryParse(digitalOutVisibilityString, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var digitalOutVisibilityVal))
                                DigitalOutVisibility = digitalOutVisibilityVal;
                            if (ulong.TryParse(gsigUpperVisibilityString, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var gsigUpperVisibilityVal))
                                GsigUpperVisibility = gsigUpperVisibilityVal;
                            if (ulong.TryParse(gsigLowerVisibilityString, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var gsigLowerVisibilityVal))
                                GsigLowerVisibility = gsigLowerVisibilityVal;
                        }
                    }
                    break;

                case "DOutDefaults":
                    {
                        if (msgParts.Length > 8)
                        {
                            // Each output has a two-bit state, packed 32 per 64-bit word. The low
                            // words cover outputs 0 to 31 and the high words outputs 32 to 63.
                            DOutTargetState[] resetStates = new DOutTargetState[64];
                            DOutTargetState[] errorStates = new DOutTargetState[64];

                            // get bitcoded states as masked uint64s
                            ulong.TryParse(msgParts[4], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong resetLow);
                            // A word that fails to parse becomes 0, so all 32 of its outputs get
                            // the state for value 0.
                            ulong.TryParse(msgParts[5], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong resetHigh);
                            ulong.TryParse(msgParts[6], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong errorLow);
                            ulong.TryParse(msgParts[7], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out ulong errorHigh);

                            // convert to array of states per DOut
                            for (int i = 0; i < 32; ++i)
                            {
                                // Output i uses bits 2i and 2i+1 of its word. For a reset low word
                                // of 0x9, binary 1001, output 0 gets value 1 and output 1 gets
                                // value 2, and DOutTargetStateHelper.FromUInt converts each value
                                // to a state.
                                resetStates[i] = DOutTargetStateHelper.FromUInt((uint)((resetLow >> (i * 2)) & 0x3u));
                                resetStates[i + 32] = DOutTargetStateHelper.FromUInt((uint)((resetHigh >> (i * 2)) & 0x3u));

                                errorStates[i] = DOutTargetStateHelper.FromUInt((uint)((errorLow >> (i * 2)) & 0x3u));
                                errorStates[i + 32] = DOutTargetStateHelper.FromUInt((uint)((errorHigh >> (i * 2)) & 0x3u));
                            }

                            // Both properties receive new arrays; the previous arrays are not
                            // modified.
                            DOutResetStates = resetStates;
                            DOutErrorStates = errorStates;
                        }
                        else
                        {
                            log.Error("Could not parse DOut defaults config, missing parameters");
                        }
                    }
                    break;

                case "VBox":
                    // The message needs the active flag at index 4 and six coordinates at 5 to 10,
                    // ordered min x, max x, min y, max y, min z, max z.
                    if (msgParts.Length > 11)
                    {
                        var minPosition = new Vector3();
                        var maxPosition = new Vector3();
                        // All seven values must parse. They are parsed into local vectors first,
                        // so a failure part-way leaves the stored box and active flag untouched.
                        if (bool.TryParse(msgParts[4], out var virtualBoxState) &&
                            float.TryParse(msgParts[5], NumberStyles.Any, CultureInfo.InvariantCulture, out minPosition.x) && float.TryParse(msgParts[6], NumberStyles.Any, CultureInfo.InvariantCulture, out maxPosition.x) &&
                            float.TryParse(msgParts[7], NumberStyles.Any, CultureInfo.InvariantCulture, out minPosition.y) && float.TryParse(msgParts[8], NumberStyles.Any, CultureInfo.InvariantCulture, out maxPosition.y) &&
                            float.TryParse(msgParts[9], NumberStyles.Any, CultureInfo.InvariantCulture, out minPosition.z) && float.TryParse(msgParts[10], NumberStyles.Any, CultureInfo.InvariantCulture, out maxPosition.z))
                        {
                            VirtualBoxMin = minPosition;
                            VirtualBoxMax = maxPosition;
                            IsVirtualBoxActive = virtualBoxState;

                            // Subscribers receive the new active flag and both corners.
                            VirtualBoxChanged?.Invoke(virtualBoxState, minPosition, maxPosition);
                        }
                        else
                        {
                            log.Error("Could not parse virtual box config, incorrect format");
                        }
                    }
                    else
                    {
                        log.Error("Could not parse virtual box config, missing parameters");
                    }
                    break;

                case "Modbus":
                    // Enabled flag, port and connection limit are at indexes 4 to 6, and the
                    // logging flag at 7 is optional. Values that fail to parse become false or 0,
                    // and the new object replaces the previous one whole.
                    if (msgParts.Length > 6)
                    {
                        var newCfg = new ModbusConfiguration();
                        bool.TryParse(msgParts[4], out newCfg.IsEnabled);
                        int.TryParse(msgParts[5], out newCfg.Port);
                        int.TryParse(msgParts[6], out newCfg.MaxConnections);
                        if (msgParts.Length > 7)
                        {
                            bool.TryParse(msgParts[7], out newCfg.IsLoggingEnabled);
                        }
                        m_ModbusConfig = newCfg;
                    }
                    else
                    {
                        log.Error("Received CONFIG Modbus response but parameters are incomplete");

                    }
                    break;

                case "Cloud":
                    // The quote-aware split supplies the free-text values, while the flags come
                    // from the whitespace tokens.
                    string[] subMsgParts = StringUtils.SplitIgnoreEscaped(subMsg, '"', false); // we could use other methods of splitting given this is a case in handling out. but we want to be consistent with the string[] parsing
                    // Requires the three flags at indexes 4 to 6 and, among the quoted parts, at
                    // least client ID, name and owner.
                    if (msgParts.Length > 6 && subMsgParts.Length > 5)
                    {
                        var newCloudConfig = new CloudConfiguration();
                        bool.TryParse(msgParts[4], out newCloudConfig.IsEnabled);
                        bool.TryParse(msgParts[5], out newCloudConfig.IsCredentialsSet);
                        bool.TryParse(msgParts[6], out newCloudConfig.IsConnected);
                        // Only odd indexes of the quoted split are read: 1, 3 and 5 here, and 7
                        // and 9 below.
                        newCloudConfig.ClientID = subMsgParts[1]; // remember the 1st one is the remainder of the command
                        newCloudConfig.RobotName = subMsgParts[3];
                        newCloudConfig.RobotOwner = subMsgParts[5];
                        // We're using index for backwards compatability when Camera Environment and Workarea keys did not exist
                        if(subMsgParts.Length > 9)
                        { 
                            // Environment and work area names are set only when the quoted split
                            // has more than nine parts; otherwise they keep the new object's
                            // initial values.
                            newCloudConfig.CameraEnvironmentName = subMsgParts[7];
                            newCloudConfig.CameraWorkareaName = subMsgParts[9];
                        }
                        // The configuration is replaced whole, so any field not set above takes
                        // the new object's initial value.
                        m_CloudConfig = newCloudConfig;
                    }
                    else
                    {
                        log.Error("Received CONFIG Cloud response but parameters are incomplete");

                    }
                    break;

                // config referencing program
                case "ReferencingProgram":
                    // get given parameters
                    if (msgParts.Length > 5)
                    {
                        var refConfig = new ReferencingConfiguration();
                        // The literal n/a means no referencing program and is stored as an empty
                        // string.
                        if (msgParts[4] == "n/a")
                            refConfig.ReferencingProgram = "";
                        else
                            refConfig.ReferencingProgram = msgParts[4];
                        // Boolean.Parse throws unless the token reads true or false in any letter
                        // case. A message of five or fewer tokens leaves RefConfig unchanged.
                        refConfig.IsReferencingProgramRunAfterRefAll = Boolean.Parse(msgParts[5]);
                        RefConfig = refConfig;
                    }
                    break;

                case "ProgramDefaultState":
                    // get given parameters
                    if (int.TryParse(msgParts[4], out int progDefaultState))
                    {
                        // 0 means Stopped and any other integer means Running, so 2 or -1 also
                        // give Running.
                        ProgramDefaultState = progDefaultState == 0 ? RobotControl.Programs.RunState.Stopped : RobotControl.Programs.RunState.Running;
                    }
                    else
                    {
                        log.Error("Received CONFIG ProgramDefaultState message but could not parse parameters");
                    }
                    break;

                case "Tool":
                    {
                        // The literal none clears the tool to null; any other token is stored as
                        // the tool name.
                        if (msgParts[4] == "none")
                        {
                            Tool = null;
                        }
                        else
                        {
                            Tool = msgParts[4];
                        }
                        break;
                    }

                case "KinematicLimits":
                    {
                        // These limits go into the active robot's kinematic model, not into the
                        // AxisModule lists. Nothing happens when no robot is active.
                        Kinematic.RobotMaster robot = KinematicsManager.Instance.Robot;
                        if(robot != null)
                        {
                            for (int i = 0; i < robot.KinematicInfo.RobotAxes.Count; ++i)
                            {
                                // Axis i reads its min from token 2i+4 and its max from 2i+5, so
                                // axis 2 uses tokens 8 and 9. An axis whose values do not parse
                                // keeps its current limits. NumberStyles.Number rejects exponent
                                // notation such as 1e3.
                                if (((2 * i + 4) < msgParts.Length) && double.TryParse(msgParts[2 * i + 4], NumberStyles.Number, CultureInfo.InvariantCulture, out var posMin) && double.TryParse(msgParts[2 * i + 4 + 1], NumberStyles.Number, CultureInfo.InvariantCulture, out var posMax))
                                {
                                    robot.KinematicInfo.RobotAxes[i].PositionMin = posMin;
                                    robot.KinematicInfo.RobotAxes[i].PositionMax = posMax;
                                }
                            }
                        }
                    }
                    break;

                case "GantryLength":
                    {
                        // get given parameters
                        bool parse0 = float.TryParse(msgParts[4], NumberStyles.Number, CultureInfo.InvariantCulture, out float newLengthX);
                        // Each length parses on its own. A failed one is skipped below while the
                        // others still apply.
                        bool parse1 = float.TryParse(msgParts[5], NumberStyles.Number, CultureInfo.InvariantCulture, out float newLengthY);
                        bool parse2 = float.TryParse(msgParts[6], NumberStyles.Number, CultureInfo.InvariantCulture, out float newLengthZ);

                        // Lengths are written by index into GantryAxisLength: 0 for X, 1 for Y, 2
                        // for Z. Nothing is written when no robot is active, but the scene update
                        // below still runs.
                        Kinematic.RobotMaster activeRobot = KinematicsManager.Instance.Robot;
                        if (activeRobot != null)
                        {
                            if (parse0)
                            {
                                activeRobot.KinematicInfo.GantryAxisLength[0] = newLengthX;
                            }
                            if (parse1)
                            {
                                activeRobot.KinematicInfo.GantryAxisLength[1] = newLengthY;
                            }
                            if (parse2)
                            {
                                activeRobot.KinematicInfo.GantryAxisLength[2] = newLengthZ;
                            }
                        }

                        // update the first matching scene element (NOTE: up to know it's only cartesian robots that are affected, but in the future this could be untrue, also a rotating robot might have to update ..)
                        for (int i = 0; i < SceneManager.Instance.SceneElementsCount; i++)
                        {
                            // Only the first scene element whose visualization is one of the four
                            // cartesian types and whose needed lengths parsed is updated; the
                            // break ends the search. The two-axis line uses X and Z, the two-axis
                            // plane X and Y. When a matching element's lengths did not parse, the
                            // search goes on to later elements.
                            var sceneElem = SceneManager.Instance.GetSceneElement(i);
                            if (sceneElem.Vis is RobotControl.Visualization.VisualizationRobotCartesian1Axis vis1 && parse0)
                            {
                                vis1.SetAxisLengths(newLengthX);
                                break;
                            }
                            else if(sceneElem.Vis is RobotControl.Visualization.VisualizationRobotCartesian2AxisLine vis2Line && parse0 && parse2)
                            {
                                vis2Line.SetAxisLengths(newLengthX, newLengthZ);
                                break;
                            }
                            else if (sceneElem.Vis is RobotControl.Visualization.VisualizationRobotCartesian2AxisPlane vis2Plane && parse0 && parse1)
                            {
                                vis2Plane.SetAxisLengths(newLengthX, newLengthY);
                                break;
                            }
                            else if (sceneElem.Vis is RobotControl.Visualization.VisualizationRobotCartesian3Axis vis3 && parse0 && parse1 && parse2)
                            {
                                vis3.SetAxisLengths(newLengthX, newLengthY, newLengthZ);
                                break;
                            }
                        }
                    }
                    break;

                case "Camera":
                    // The whole token array is passed on, so the camera manager sees the same
                    // indexes, with the selector at 3.
                    CameraManager.Instance.ParseCYVIRELConfigMessage(msgParts);
                    break;
                
                case "PLCInterface":
                    // Each pin index is optional. A missing trailing one keeps the new object's
                    // initial value, and one that fails to parse becomes 0. Indexes 4 to 14 hold
                    // the base signals, 15 and 16 the add-command inputs, and 17 to 19 the extra
                    // feedback outputs.
                    var newPLCIntConfig = new PLCInterfaceConfig();

                    if (msgParts.Length > 4) int.TryParse(msgParts[4], out newPLCIntConfig.InEnable);
                    if (msgParts.Length > 5) int.TryParse(msgParts[5], out newPLCIntConfig.InRequestReference);
                    if (msgParts.Length > 6) int.TryParse(msgParts[6], out newPLCIntConfig.InPlay);
                    if (msgParts.Length > 7) int.TryParse(msgParts[7], out newPLCIntConfig.OutNoError);
                    if (msgParts.Length > 8) int.TryParse(msgParts[8], out newPLCIntConfig.OutProgramRunning);
                    if (msgParts.Length > 9) int.TryParse(msgParts[9], out newPLCIntConfig.OutRobotIsReferenced);
                    if (msgParts.Length > 10) int.TryParse(msgParts[10], out newPLCIntConfig.InPause);
                    if (msgParts.Length > 11) int.TryParse(msgParts[11], out newPLCIntConfig.InAltStart);
                    if (msgParts.Length > 12) int.TryParse(msgParts[12], out newPLCIntConfig.InAltStop);
                    if (msgParts.Length > 13) int.TryParse(msgParts[13], out newPLCIntConfig.InStartPlatformMission);
                    if (msgParts.Length > 14) int.TryParse(msgParts[14], out newPLCIntConfig.InShutdown);
                    // add commands
                    if (msgParts.Length > 15) int.TryParse(msgParts[15], out newPLCIntConfig.InAddJointCommand);
                    if (msgParts.Length > 16) int.TryParse(msgParts[16], out newPLCIntConfig.InAddLinearCommand);
                    // add feedbacks
                    if (msgParts.Length > 17) int.TryParse(msgParts[17], out newPLCIntConfig.OutError);
                    if (msgParts.Length > 18) int.TryParse(msgParts[18], out newPLCIntConfig.OutProgramNotRunning);
                    if (msgParts.Length > 19) int.TryParse(msgParts[19], out newPLCIntConfig.OutPlatformMissionRunning);

                    // Fields are copied one by one into the existing m_plcInterfaceConfig rather
                    // than replacing it. flagActive, which PLCInterfaceEnabled sets, is therefore
                    // kept across this update.
                    m_plcInterfaceConfig.InEnable = newPLCIntConfig.InEnable;
                    m_plcInterfaceConfig.InRequestReference = newPLCIntConfig.InRequestReference;
                    m_plcInterfaceConfig.InPlay = newPLCIntConfig.InPlay;
                    m_plcInterfaceConfig.OutNoError = newPLCIntConfig.OutNoError;
                    m_plcInterfaceConfig.OutProgramRunning = newPLCIntConfig.OutProgramRunning;
                    m_plcInterfaceConfig.OutRobotIsReferenced = newPLCIntConfig.OutRobotIsReferenced;
                    m_plcInterfaceConfig.InPause = newPLCIntConfig.InPause;
                    m_plcInterfaceConfig.InAltStart = newPLCIntConfig.InAltStart;
                    m_plcInterfaceConfig.InAltStop = newPLCIntConfig.InAltStop;
                    m_plcInterfaceConfig.InStartPlatformMission = newPLCIntConfig.InStartPlatformMission;
                    m_plcInterfaceConfig.InShutdown = newPLCIntConfig.InShutdown;
                    // add commands
                    m_plcInterfaceConfig.InAddJointCommand = newPLCIntConfig.InAddJointCommand;
                    m_plcInterfaceConfig.InAddLinearCommand = newPLCIntConfig.InAddLinearCommand;
                    // add feedbacks
                    m_plcInterfaceConfig.OutError = newPLCIntConfig.OutError;
                    m_plcInterfaceConfig.OutProgramNotRunning = newPLCIntConfig.OutProgramNotRunning;
                    m_plcInterfaceConfig.OutPlatformMissionRunning = newPLCIntConfig.OutPlatformMissionRunning;
                    // The time of this message, recorded separately from the time of the
                    // enabled-flag message.
                    m_plcInterfaceLastReceived = DateTime.Now;

                    PlcConfigChanged?.Invoke();
                    break;
                
                case "PLCInterfaceEnabled":
                    // A missing token, or one that is not true or false, sets the flag to false,
                    // because TryParse writes false on failure.
                    if (msgParts.Length > 4) bool.TryParse(msgParts[4], out m_plcInterfaceConfig.flagActive);
                    else m_plcInterfaceConfig.flagActive = false;

                    m_plcInterfaceEnabledLastReceived = DateTime.Now;

                    PlcConfigChanged?.Invoke();
                    break;

                case "PLCTrigger":
                    if (msgParts.Length > 5)
                    {
                        // Token 4 is the index of the trigger this message describes and token 5
                        // the total trigger count. Both use int.Parse and throw on bad input.
                        int triggerNum = int.Parse(msgParts[4]);
                        int maxTriggerCount = int.Parse(msgParts[5]);

                        bool updatedTrigger = false;

                        // A count of 0 clears all triggers and always raises the change event.
                        if (maxTriggerCount == 0)
                        {
                            m_plcProgramTriggersLock.EnterWriteLock();
                            try
                            {
                                m_plcProgramTriggers.Clear();
                            }
                            finally
                            {
                                m_plcProgramTriggersLock.ExitWriteLock();
                            }
                            updatedTrigger = true;
                        }
                        else
                        {
                            m_plcProgramTriggersLock.EnterWriteLock();
                            try
                            {
                                // The list is padded with default triggers or trimmed from the end
                                // to match the total count. A negative count matches neither loop
                                // and leaves the list size unchanged.
                                while (maxTriggerCount > m_plcProgramTriggers.Count)
                                {
                                    m_plcProgramTriggers.Add(new PLCInterfaceTrigger());
                                }

                                while (maxTriggerCount > 0 && maxTriggerCount < m_plcProgramTriggers.Count)
                                {
                                    m_plcProgramTriggers.RemoveAt(m_plcProgramTriggers.Count - 1);
                                }

                                // The trigger fields are at indexes 6 to 10: active flag, signal
                                // kind, signal ID, target kind and target name. Without them only
                                // the resize happens and no event is raised.
                                if (msgParts.Length > 10)
                                {
                                    bool active = Boolean.Parse(msgParts[6]);
                                    // The kind tests ignore case. Anything other than din becomes
                                    // GSignal, and anything other than program becomes Command.
                                    PLCInterfaceTrigger.SignalType signalType = msgParts[7].ToLower() == "din" ? PLCInterfaceTrigger.SignalType.DigitalIn : PLCInterfaceTrigger.SignalType.GSignal;
                                    int signalTypeID = int.Parse(msgParts[8]);
                                    PLCInterfaceTrigger.TargetType targetType = msgParts[9].ToLower() == "program" ? PLCInterfaceTrigger.TargetType.Program : PLCInterfaceTrigger.TargetType.Command;
                                    string targetName = msgParts[10];

                                    // The literal none means no target and is stored as an empty
                                    // name.
                                    if (targetName == "none")
                                        targetName = "";

                                    if (triggerNum >= 0 && triggerNum < m_plcProgramTriggers.Count)
                                    {
                                        m_plcProgramTriggers[triggerNum] = new PLCInterfaceTrigger(active, signalType, signalTypeID, targetType, targetName);

                                        // The event is raised only when the last trigger, at index
                                        // count-1, is stored. With a count of 4, triggers 0 to 2
                                        // update silently and trigger 3 raises it.
                                        updatedTrigger = triggerNum + 1 == maxTriggerCount;
                                    }
                                    else
                                    {
                                        log.ErrorFormat("Got PLC trigger configuration with invalid number {0} (count {1})", triggerNum, m_plcProgramTriggers.Count);
                                    }
                                }
                            }
                            finally
                            {
                                m_plcProgramTriggersLock.ExitWriteLock();
                            }
                        }

                        if (updatedTrigger)
                        {
                            PlcTriggersChanged?.Invoke();
                        }
                    }
                    break;

                case "PathGeneration":
                    if (msgParts.Length > 4)
                    {
                        var newPathGen = new PathGenerationConfiguration();                        
                        // int.Parse throws on a non-number; on success the new object replaces the
                        // old one.
                        newPathGen.LookAhead = int.Parse(msgParts[4]);
                        m_pathGenConfiguration = newPathGen;
                    }
                    break;

                case "EmbeddedConfigurator":
                    if (msgParts.Length > 6)
                    {
                        m_embeddedConfiguratorFound = bool.Parse(msgParts[4]);
                        // A version such as 2.7 gives major 2 and minor 7. A version without a
                        // dot, such as 3, sets only the major and leaves the minor as it was. A
                        // non-numeric part makes int.Parse throw after the found flag is already
                        // stored.
                        string[] splitVersion = msgParts[5].Split('.');
                        if (splitVersion.Count() >= 1)
                            m_embeddedConfiguratorVersionMajor = int.Parse(splitVersion[0]);
                        if (splitVersion.Count() >= 2)
                            m_embeddedConfiguratorVersionMinor = int.Parse(splitVersion[1]);
                    }
                    break;

                case "IsEthernetConfigSupported":
                    if (msgParts.Length > 4)
                    {
                        // The error text is whatever lies between the first pair of double quotes:
                        // for false "no driver" it is no driver, and with no quote it is empty.
                        // The flag at index 4 uses bool.Parse and throws unless it reads true or
                        // false.
                        string[] subStrings = subMsg.Split('\"');
                        if(subStrings.Length > 1)
                            m_isEthernetConfigSupportedErrorMsg = subStrings[1];
                        else
                            m_isEthernetConfigSupportedErrorMsg = "";

                        m_isEthernetConfigSupported = bool.Parse(msgParts[4]);
                    }
                    break;

                case "IsWiFiConfigSupported":
                    if (msgParts.Length > 4)
                    {
                        // Same quoted error text and bool.Parse flag handling as for the Ethernet
                        // check.
                        string[] subStrings = subMsg.Split('\"');
                        if (subStrings.Length > 1)
                            m_isWiFiConfigSupportedErrorMsg = subStrings[1];
                        else
                            m_isWiFiConfigSupportedErrorMsg = "";

                        m_isWiFiConfigSupported = bool.Parse(msgParts[4]);
                    }
                    break;

                case "WiFiStatus":
                    if (msgParts.Length > 7)
                    {
                        WiFiStatus newStatus = new WiFiStatus();

                        // The mode name is at index 5, and any name outside the three listed maps
                        // to Unknown.
                        switch (msgParts[5])
                        {
                            case "Disabled":
                                newStatus.Mode = RemoteServices.WiFiModeIwconfig.Disabled;
                                break;
                            case "Master":
                                newStatus.Mode = RemoteServices.WiFiModeIwconfig.Master;
                                break;
                            case "Managed":
                                newStatus.Mode = RemoteServices.WiFiModeIwconfig.Managed;
                                break;
                            default:
                                newStatus.Mode = RemoteServices.WiFiModeIwconfig.Unknown;
                                break;
                        }

                        // Enabled flag, link quality and bit rate use Parse and throw on bad
                        // values. WiFiState is assigned only after all of them succeed.
                        newStatus.IsEnabled = bool.Parse(msgParts[4]);
                        newStatus.LinkQuality = double.Parse(msgParts[6], CultureInfo.InvariantCulture);
                        newStatus.BitRate = double.Parse(msgParts[7], CultureInfo.InvariantCulture);

                        // The SSID is taken from the first quoted text, so an SSID containing
                        // spaces stays whole. Without quotes it is empty.
                        string[] subStrings = subMsg.Split('\"');
                        if (subStrings.Length > 1)
                            newStatus.SSID = subStrings[1];
                        else
                            newStatus.SSID = "";

                        WiFiState = newStatus;
                    }
                    break;

                case "StaticIPConfig":
                    {
                        // The sets drop duplicate entries, so an address repeated in the message
                        // is stored once.
                        StaticIPConfig ipConfig = new StaticIPConfig();
                        ipConfig.EthernetIPAddresses = new HashSet<string>();
                        ipConfig.EthernetRouterIPAddresses = new HashSet<string>();
                        ipConfig.WiFiIPAddresses = new HashSet<string>();
                        ipConfig.WiFiRouterIPAddresses = new HashSet<string>();

                        bool isEthConf = false;
                        bool isWiFiConf = false;

                        bool isAddressSection = false;
                        bool isRouterSection = false;

                        // Every token, the header included, passes through a small state machine.
                        // eth0 or wlan0 picks the interface, Addresses or Routers picks the
                        // section, and any other token goes into the set for the current pair.
                        // Tokens before both an interface and a section have been seen are
                        // dropped. Switching interface keeps the section, so eth0 Addresses a
                        // wlan0 b puts a in the Ethernet addresses and b in the WiFi addresses.
                        foreach (var part in msgParts)
                        {
                            switch (part)
                            {
                                case "eth0":
                                    isEthConf = true;
                                    isWiFiConf = false;
                                    break;
                                case "wlan0":
                                    isWiFiConf = true;
                                    isEthConf = false;
                                    break;
                                case "Addresses":
                                    isAddressSection = true;
                                    isRouterSection = false;
                                    break;
                                case "Routers":
                                    isAddressSection = false;
                                    isRouterSection = true;
                                    break;
                                default:
                                    if (isEthConf && isAddressSection)
                                        ipConfig.EthernetIPAddresses.Add(part);
                                    else if (isEthConf && isRouterSection)
                                        ipConfig.EthernetRouterIPAddresses.Add(part);
                                    else if (isWiFiConf && isAddressSection)
                                        ipConfig.WiFiIPAddresses.Add(part);
                                    else if (isWiFiConf && isRouterSection)
                                        ipConfig.WiFiRouterIPAddresses.Add(part);
                                    break;
                            }
                        }

                        // The previous static IP configuration is replaced whole, so an interface
                        // missing from the message ends up with empty sets.
                        StaticIPConfiguration = ipConfig;

                        break;
                    }
            }
        }

	}
}
