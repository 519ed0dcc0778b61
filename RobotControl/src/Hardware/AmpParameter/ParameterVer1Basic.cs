/*
 * Moves stepper-axis parameter sets between controller modules on the CAN bus and a text file of
 * Joint elements. Reading runs ReadFromJoints → ReadFromJoint → four Get methods. Each Get method
 * flushes the CAN device, sends request frames on the module's id, takes the reply from id + 1 and
 * unpacks big-endian fields into the ref fields of an AmpParameterSet. Writing runs WriteToJoints
 * → five Set methods, which pack one value per frame and call UnlockEEPROM before every send.
 * WriteParameterSet emits one Joint element per set, and ReadFromFile checks the Configuration
 * element's ModuleType before handing each other element to ReadJointFromXml. Bus timing rests
 * only on fixed WaitMS delays, and the Set methods never read a reply.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using log4net;
using System.Text.RegularExpressions;


namespace RobotControl.Hardware.AmpParameter
{

    /// <summary>
    /// Implements the read and write hooks of ParameterInterface for modules that answer this set
    /// of request and write commands. Its only state is the logger and the debug flag, so one
    /// instance can serve any number of CAN ids.
    /// </summary>
    class ParameterVer1Basic : ParameterInterface
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// When true, the Get methods log every raw reply frame byte by byte and note which request
        /// failed.
        /// </summary>
        private readonly bool flagReadAllDebug;

        /// <summary>
        /// The protocol goes straight to the base class; the methods here reach the bus only
        /// through m_Protocol.
        /// </summary>
        public ParameterVer1Basic(HardwareProtocol protocol) : base(protocol)
        {
        }

        /// <summary>
        /// Fills par in place for par.canId. A failed identifier query returns false at once and
        /// leaves every other field untouched. After that, all four group reads run even if an
        /// earlier one failed, so one bad reply costs only its own fields. The result is false if
        /// any group failed.
        /// </summary>
        protected override bool ReadFromJoint(ref AmpParameterSet par)
        {
            bool returnBool = true;
            int id = par.canId;
            HardwareProtocol.ModuleIdentifier identifier = new HardwareProtocol.ModuleIdentifier();

            if (!m_Protocol.GetModuleIdentifier(id, ref identifier))
            {
                return false;
            }
            // The firmware version comes from the identifier reply, so it is refreshed even when
            // later group reads fail.
            par.fw_versionV1 = identifier.FirmwareVersion;

            if (!GetErrorConfig(id, ref par.comTimeOut, ref par.maxLag, ref par.maxCurrent, ref par.minSupplyVoltage, ref par.maxTemp, ref par.encErrorDetection))
            {
                returnBool = false;
            }

            if (!GetPosCtrlConfig(id, ref par.posP, ref par.posI, ref par.posD, ref par.posAWU))
            {
                returnBool = false;
            }

            if (!GetStepperFlags(id, ref par.encoder, ref par.swapEncDir, ref par.endSwitchRising, ref par.stopOnEndSwitch, ref par.useIndexAsRef,
                ref par.useIniAndIndexAsRef, ref par.refStraight, ref par.refSinus, ref par.refHalf, ref par.refFromBothSides,
                ref par.microstepping, ref par.sgThreshold, ref par.csLoad, ref par.csStart, ref par.csRef, ref par.csIdle, ref par.startArea, ref par.slowMotionConfig))
            {
                returnBool = false;
            }

            if (!GetStepperRefConfig(id, ref par.sinusRefTics, ref par.sinusRefMaxCycles, ref par.offset, ref par.refSpeed, ref par.refSpeedSlow))
            {
                returnBool = false;
            }

            return returnBool;
        }

        /// <summary>
        /// Reads every axis in order. An axis whose identifier query fails is skipped entirely, so
        /// the returned array can be shorter than axes and is not index-aligned with it. An axis
        /// whose group reads partly fail is still returned with whatever fields were read. Both
        /// cases set errorIncomplete to true.
        /// </summary>
        protected override AmpParameterSet[] ReadFromJoints(AxisModule[] axes, out bool errorIncomplete)
        {
            errorIncomplete = false;
            List<AmpParameterSet> returnList = new List<AmpParameterSet>();

            foreach (AxisModule axisModule in axes)
            {
                HardwareProtocol.ModuleIdentifier identifier = new HardwareProtocol.ModuleIdentifier();
                int id = axisModule.MessageID;
                // The identifier query doubles as the presence check for the axis.
                if (!(m_Protocol.GetModuleIdentifier(id, ref identifier)))
                {
                    errorIncomplete = true;
                    continue;
                }

                // The set is added to the list before it is filled. This works because
                // ReadFromJoint changes the fields of this same object and never replaces it, so
                // the list entry carries the read values.
                AmpParameterSet parSetV1 = AmpParameterSet.CreateParametersV1Set(id, identifier);
                returnList.Add(parSetV1);

                if (!ReadFromJoint(ref parSetV1))
                {
                    errorIncomplete = true;
                }
            }
            return returnList.ToArray();
        }

        /// <summary>
        /// Writes each set to its module in array order, one group after another: flags, error
        /// limits, position gains, reference settings, motor settings. The result is always true,
        /// as no Set method reports a status and nothing is read back.
        /// </summary>
        protected override bool WriteToJoints(AmpParameterSet[] par, bool changedOnly = false)
        {
            // Flushing, with a pause on either side, discards frames that were queued before the
            // write sequence starts.
            WaitMS(100);
            m_Protocol.FlushCANDevice();
            WaitMS(100);

            int count;
            count = par.Length;
            for(int i =0; i < count; i++)
            {
                SetStepperFlags(par[i].canId, par[i].encoder, par[i].swapEncDir, par[i].endSwitchRising, par[i].stopOnEndSwitch,
                    par[i].refStraight, par[i].refSinus, par[i].refHalf, par[i].refFromBothSides, par[i].microstepping);
                SetErrorConfig(par[i].canId, par[i].comTimeOut, par[i].maxCurrent, par[i].maxLag, par[i].minSupplyVoltage, par[i].maxTemp, 
                    par[i].encErrorDetection);
                // An out-of-range gain makes SetPosCtrlConfig stop at that gain, so the later
                // gains of this joint keep their old module values. The reference and motor groups
                // after it are still written.
                SetPosCtrlConfig(par[i].canId, par[i].posP, par[i].posI, par[i].posD, par[i].posAWU);
                // The two index-reference options are written with the reference group, although
                // GetStepperFlags is the method that reads them back.
                SetStepperRefConfig(par[i].canId, par[i].sinusRefTics, par[i].sinusRefMaxCycles, 
                    par[i].offset, par[i].refSpeed, par[i].refSpeedSlow, par[i].useIndexAsRef, par[i].useIniAndIndexAsRef);
                SetStepperMotorConfig(par[i].canId, par[i].sgThreshold, par[i].csLoad, par[i].csStart, par[i].csIdle,
                    par[i].csRef, par[i].startArea, par[i].slowMotionConfig);
            }
            return true;
        }

        /// <summary>
        /// Writes one Joint element with nrOfSet appended to its name, for example Joint0 or
        /// Joint1, which is the name pattern ReadJointFromXml accepts. The attribute names here
        /// must stay in step with the GetAttribute calls there. Any exception, for example from the
        /// stream, is logged and turned into false.
        /// </summary>
        public static bool WriteParameterSet(int nrOfSet, AmpParameterSet set, StreamWriter stream)
        {
            try
            {
                var fwVersionList = set.fw_versionV1;
                // An Item3 of -1 means there is no third part: (0, 6, -1) gives "v00.06" and (1,
                // 2, 3) gives "v01.02.03".
                string fwString = $"v{fwVersionList.Item1:D2}.{fwVersionList.Item2:D2}{((fwVersionList.Item3 != -1) ? $".{fwVersionList.Item3:D2}" : "")}";

                string s;
                // Gains use the invariant culture, so the decimal point survives any system locale
                // and matches the invariant float.Parse on reading. PosP and PosD keep three
                // decimals and PosI four, the same resolution the module stores, and PosAWU is
                // rounded to a whole number. Booleans are written as True or False, which
                // bool.Parse reads back.
                s = "    <Joint"
                    + nrOfSet.ToString() + " ID=\"" + set.canId.ToString()
                    + "\" Version=\"" + fwString + "\""  + Environment.NewLine
                    + "         ComTimeOut=\"" + set.comTimeOut.ToString()
                    + "\" MaxCurrent=\"" + set.maxCurrent.ToString()
                    + "\" MaxLag=\"" + set.maxLag.ToString()
                    + "\" EncoderErrorDetection=\"" + set.encErrorDetection.ToString() + "\""
                    + " PosP=\"" + set.posP.ToString("0.000", CultureInfo.InvariantCulture)
                    + "\" PosI=\"" + set.posI.ToString("0.0000", CultureInfo.InvariantCulture)
                    + "\" PosD=\"" + set.posD.ToString("0.000", CultureInfo.InvariantCulture)
                    + "\" PosAWU=\"" + set.posAWU.ToString("0", CultureInfo.InvariantCulture) + "\"" + Environment.NewLine
                    + "         Encoder=\"" + set.encoder.ToString()
                    + "\" SwapEncoderDirection=\"" + set.swapEncDir.ToString()
                    + "\" EndSwitchRising=\"" + set.endSwitchRising.ToString()
                    + "\" StopOnEndSwitch=\"" + set.stopOnEndSwitch.ToString()
                    + "\" UseIndexAsRef=\"" + set.useIndexAsRef.ToString()
                    + "\" UseIniAndIndexAsRef=\"" + set.useIniAndIndexAsRef.ToString() + "\"" + Environment.NewLine
                    + "         RefStraight=\"" + set.refStraight.ToString()
                    + "\" RefSinus=\"" + set.refSinus.ToString()
                    + "\" RefHalf=\"" + set.refHalf.ToString()
                    + "\" SinusRefTics=\"" + set.sinusRefTics.ToString()
                    + "\" SinusRefMaxCycles=\"" + set.sinusRefMaxCycles.ToString() + "\"" + Environment.NewLine
                    + "         Offset=\"" + set.offset.ToString()
                    + "\" RefSpeed=\"" + set.refSpeed.ToString()
                    + "\" RefSpeedSlow=\"" + set.refSpeedSlow.ToString()
                    + "\" RefFromBothSides=\"" + set.refFromBothSides.ToString() + "\"" + Environment.NewLine
                    + "         SGThreshold=\"" + set.sgThreshold.ToString()
                    + "\" CSLoad=\"" + set.csLoad.ToString()
                    + "\" CSStart=\"" + set.csStart.ToString()
                    + "\" CSIdle=\"" + set.csIdle.ToString()
                    + "\" CSRef=\"" + set.csRef.ToString()
                    + "\" StartArea=\"" + set.startArea.ToString() + "\"" + Environment.NewLine
                    + "         MinSupplyVoltage=\"" + set.minSupplyVoltage.ToString()
                    + "\" MaxTemperature=\"" + set.maxTemp.ToString()
                    + "\" Microstepping=\"" + set.microstepping.ToString()
                    + "\" SlowMotionConfig=\"" + set.slowMotionConfig.ToString() + "\"" + Environment.NewLine
                    + "        />" + Environment.NewLine;
                // WriteLine adds one more newline after the element's own trailing newline, so
                // consecutive elements are separated by a blank line.
                stream.WriteLine(s);
            }
            catch (Exception e)
            {
                log.ErrorFormat(App.LoadString("HardwareProtocol_SetWriteError"), nrOfSet, e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Scans the whole file once. The Configuration element sizes par from NrOfJoints and must
        /// carry ModuleType "RailStepperV02", or an exception is thrown; every other element goes
        /// to ReadJointFromXml. Malformed files also surface as exceptions rather than as a return
        /// value. The return value is NrOfJoints, or 0 when no Configuration element was found.
        /// </summary>
        public static int ReadFromFile(string filename, out AmpParameterSet[] par)
        {
            par = new AmpParameterSet[0];
            int nrOfSets = 0;
            int readSets = 0;
            string correctType = "RailStepperV02";

            XmlTextReader reader = new XmlTextReader(filename);
            // Clearing XmlResolver keeps the reader from fetching external resources, such as a
            // DTD, that the file refers to.
            reader.XmlResolver = null;
            // MoveToContent places the reader on the root element, and the loop's first Read moves
            // past it. The root element is therefore never tested by name, so Configuration is
            // only found when it is nested below the root.
            reader.MoveToContent();
            while (reader.Read())
            {
                if (reader.NodeType == XmlNodeType.Element)
                {
                    if (reader.Name == "Configuration")
                    {
                        // int.Parse throws when NrOfJoints is missing or is not a number.
                        nrOfSets = int.Parse(reader.GetAttribute("NrOfJoints"));
                        par = new AmpParameterSet[nrOfSets];
                        string readType = reader.GetAttribute("ModuleType");
                        if (readType != correctType)
                        {
                            throw new Exception(App.LoadString("HardwareProtocol_ModuleTypeMismatch"));
                        }
                    }
                    else
                    {
                        // Elements whose names do not match the Joint pattern return null there
                        // and have no effect.
                        AmpParameterSet set = ReadJointFromXml(reader);
                        if (set != null && readSets < par.Length)
                            par[readSets++] = set;
                    }
                }
            }
            reader.Close();
            log.InfoFormat(App.LoadString("HardwareProtocol_ParametersRead"), nrOfSets);
 
            return nrOfSets;
        }

   
        /// <summary>
        /// Builds one set from the attributes of the current element when its name contains Joint
        /// followed by digits, and returns null for any other element. Required attributes go
        /// through Parse, so a missing or malformed one throws. Only Version,
        /// EncoderErrorDetection, UseIndexAsRef, UseIniAndIndexAsRef and SlowMotionConfig may be
        /// absent. The last four then default to 1000, false, false and 0.
        /// </summary>
        public static AmpParameterSet ReadJointFromXml(System.Xml.XmlTextReader reader)
        {

            AmpParameterSet set = null;

            // IsMatch searches anywhere in the name, so Joint3 qualifies and so does a longer name
            // that merely contains it.
            if (Regex.IsMatch(reader.Name, @"Joint\d+"))
            {
                int canID = int.Parse(reader.GetAttribute("ID"));

                

                // A missing Version is passed on as an empty string rather than as null.
                string fwVersion = reader.GetAttribute("Version") ?? "";

                // The set comes from the same factory a bus read uses, so a set loaded from the
                // file has the same shape as one read from a module.
                set = AmpParameterSet.CreateParametersV1Set(canID, GetModulIdentifierFromXML(canID, fwVersion));

                set.comTimeOut = int.Parse(reader.GetAttribute("ComTimeOut"));
                set.maxCurrent = int.Parse(reader.GetAttribute("MaxCurrent"));
                set.maxLag = int.Parse(reader.GetAttribute("MaxLag"));


                if (int.TryParse(reader.GetAttribute("EncoderErrorDetection"), out var tmpEncErrorDetection))
                {
                    set.encErrorDetection = tmpEncErrorDetection;
                }
                else 
                {
                    set.encErrorDetection =  1000;
                }

                set.posP = float.Parse(reader.GetAttribute("PosP"), CultureInfo.InvariantCulture);
                set.posI = float.Parse(reader.GetAttribute("PosI"), CultureInfo.InvariantCulture);
                set.posD = float.Parse(reader.GetAttribute("PosD"), CultureInfo.InvariantCulture);
                set.posAWU = float.Parse(reader.GetAttribute("PosAWU"), CultureInfo.InvariantCulture);
                set.encoder = bool.Parse(reader.GetAttribute("Encoder"));
                set.swapEncDir = bool.Parse(reader.GetAttribute("SwapEncoderDirection"));
                set.endSwitchRising = bool.Parse(reader.GetAttribute("EndSwitchRising"));
                set.stopOnEndSwitch = bool.Parse(reader.GetAttribute("StopOnEndSwitch"));


                try
                {
                    // The field is reset before parsing because bool.Parse throws on a missing
                    // attribute (ArgumentNullException) or on unreadable text. The catch then
                    // leaves it false instead of whatever the factory set.
                    set.useIndexAsRef = false;
                    set.useIndexAsRef = bool.Parse(reader.GetAttribute("UseIndexAsRef"));
                }
                catch (Exception)
                {
                }

 
                try
                {
                    set.useIniAndIndexAsRef = false;
                    // Same pattern: a missing or unreadable attribute leaves this option false.
                    set.useIniAndIndexAsRef = bool.Parse(reader.GetAttribute("UseIniAndIndexAsRef"));
                }
                catch (Exception)
                {
                }

                // These booleans need the text True or False (in any letter case); anything else
                // throws and aborts the load.
                set.refStraight = bool.Parse(reader.GetAttribute("RefStraight"));
                set.refSinus = bool.Parse(reader.GetAttribute("RefSinus"));
                set.refHalf = bool.Parse(reader.GetAttribute("RefHalf"));
                set.sinusRefTics = int.Parse(reader.GetAttribute("SinusRefTics"));
                set.sinusRefMaxCycles = int.Parse(reader.GetAttribute("SinusRefMaxCycles"));
                set.offset = int.Parse(reader.GetAttribute("Offset"));
                set.refSpeed = int.Parse(reader.GetAttribute("RefSpeed"));
                set.refSpeedSlow = int.Parse(reader.GetAttribute("RefSpeedSlow"));
                set.refFromBothSides = bool.Parse(reader.GetAttribute("RefFromBothSides"));

                // special case, as values are one less from version v00.06
                if (set.refSpeed == -1)
                {
                    // Example: a file value of -1 is loaded as -2, while every other value,
                    // including -2 itself, is kept as it is.
                    set.refSpeed--; 
                    log.Warn($"FwParameterV1: Parameter 'RefSpeed' is set to -1, this can cause issues. Forcing value -2!");
                }
                if (set.refSpeedSlow == -1)
                {
                    set.refSpeedSlow--;
                    log.Warn($"FwParameterV1: Parameter 'RefSpeedSlow' is set to -1, this can cause issues. Forcing value -2!");
                }

                set.sgThreshold = int.Parse(reader.GetAttribute("SGThreshold"));
                set.csLoad = int.Parse(reader.GetAttribute("CSLoad"));
                set.csStart = int.Parse(reader.GetAttribute("CSStart"));
                set.csIdle = int.Parse(reader.GetAttribute("CSIdle"));
                set.csRef = int.Parse(reader.GetAttribute("CSRef"));
                set.startArea = int.Parse(reader.GetAttribute("StartArea"));
                set.minSupplyVoltage = int.Parse(reader.GetAttribute("MinSupplyVoltage"));
                set.maxTemp = int.Parse(reader.GetAttribute("MaxTemperature"));
                set.microstepping = int.Parse(reader.GetAttribute("Microstepping"));
                // TryParse writes 0 into slowMotionConfig when the attribute is missing or is not
                // a number.
                int.TryParse(reader.GetAttribute("SlowMotionConfig"), out set.slowMotionConfig);
            }
            return set;
        }


        /// <summary>
        /// Reads the error limits with two request and reply exchanges, 0x50 and then 0x55, on the
        /// same id, with answers arriving on id + 1. Each reply is accepted only if its first byte
        /// echoes the request command. A rejected reply leaves its ref parameters unchanged and
        /// makes the result false, but the second request is still sent. The waits add up to 625 ms
        /// per call.
        /// </summary>
        private bool GetErrorConfig(int id, ref int maxCom, ref int maxLag, ref int maxCurrent, ref int minSupply, ref int maxTemp, ref int encErrorDetection)
        {
            byte[] buffer = new byte[8];

            int dataLength = 0;
            long timestamp = 0;
            bool returnBool = true;

            // Without a connection nothing is sent and no ref parameter changes.
            if (!m_Protocol.IsConnected)
            {

                log.ErrorFormat("--> No Connection while trying to GetPosCtrlConfig for id {0}", id);
                return false;
            }


            //request config and read answer
            WaitMS(100);
            // The flush before the first request discards older frames from id + 1, so a stale
            // reply cannot pass the command check.
            m_Protocol.FlushCANDevice();
            WaitMS(25);

            if (flagReadAllDebug)
            {
                log.DebugFormat("GetErrorConfig1 on CAN ID {0}: ", id);
            }

            buffer[0] = 0x03; // message length
            buffer[1] = 0x50; //Command (does not require unlocking)
            dataLength = 2;   //message length
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(200);
            // The 200 ms wait is the only synchronisation: the reply is taken as whatever last
            // arrived on id + 1, with no timeout loop or retry.
            m_Protocol.GetLastCANMessage(id + 1, ref buffer, ref dataLength, ref timestamp);

            if (flagReadAllDebug)
            {
                log.DebugFormat("GetErrorConfig1 Data on ID 0x{0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", (id + 1).ToString("X2"), dataLength, buffer[0], buffer[1], buffer[2], buffer[3], buffer[4], buffer[5], buffer[6], buffer[7]);
            }

            if (buffer[0] == 0x50)
            {
                // Fields are big-endian unsigned 16-bit: bytes 0x01, 0xF4 give 1 * 256 + 244 =
                // 500. The current comes as one byte in steps of 4, so a byte of 250 reads as
                // 1000; SetErrorConfig divides by 4 on the way back.
                maxCom = buffer[1] * 256 + buffer[2];
                maxLag = buffer[3] * 256 + buffer[4];
                maxCurrent = buffer[5] * 4;
                encErrorDetection = buffer[6] * 256 + buffer[7];
                log.InfoFormat("GetConfig: Com {0} Lag {1} Current{2} EncErrorDetection {3}", maxCom, maxLag, maxCurrent, encErrorDetection);
            }
            else
            {
                if (flagReadAllDebug)
                {
                    log.DebugFormat("GetErrorConfig1 FAIL!");
                }
                returnBool = false;
                log.Error("GetConfiguration: wrong message ID or content in answer");
            }

            // The buffer is replaced before the second exchange. No flush happens here, so the
            // 0x55 check on the first byte is what tells this reply apart from the earlier 0x50
            // one.
            buffer = new byte[8];
            WaitMS(100);
            if (flagReadAllDebug)
            {
                log.DebugFormat("GetErrorConfig2 on CAN ID 0x{0}: ", id.ToString("X2"));
            }
            buffer[0] = 0x03; // message length
            buffer[1] = 0x55; //Command (does not require unlocking)
            dataLength = 2;     //message length

            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(200);

            m_Protocol.GetLastCANMessage(id + 1, ref buffer, ref dataLength, ref timestamp);

            if (flagReadAllDebug)
            {
                log.DebugFormat("GetErrorConfig2 Data on ID 0x{0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", (id + 1).ToString("X2"), dataLength, buffer[0], buffer[1], buffer[2], buffer[3], buffer[4], buffer[5], buffer[6], buffer[7]);
            }

            if (buffer[0] == 0x55)
            {
                // Bytes 1 to 4 hold two big-endian 16-bit values; the remaining bytes of this
                // reply are not used.
                minSupply = buffer[1] * 256 + buffer[2];
                maxTemp = buffer[3] * 256 + buffer[4];
                log.InfoFormat("GetConfig: MinSupply {0} MaxTemp {1}", minSupply, maxTemp);
            }
            else
            {
                returnBool = false;
                log.Error("GetConfiguration: wrong message ID or content in answer");
            }
            buffer = new byte[8];
            return returnBool;
        }


        /// <summary>
        /// Reads the four position-control values with a single 0x51 exchange and converts the
        /// fixed-point integers back to floats. On any other first byte the ref parameters keep
        /// their values and the result is false. The waits total 325 ms.
        /// </summary>
        private bool GetPosCtrlConfig(int id, ref float P, ref float I, ref float D, ref float AntiWindUp)
        {
            byte[] buffer = new byte[8];

            int dataLength = 0;
            long timestamp = 0;
            bool returnBool = true;

            if (!m_Protocol.IsConnected)
            {

                log.ErrorFormat("--> No Connection while trying to GetPosCtrlConfig for ID 0x{0}", id.ToString("X2"));
                return false;
            }              


            //request config and read answer 
            WaitMS(100);
            m_Protocol.FlushCANDevice();
            WaitMS(25);
            buffer[0] = 0x03; // message length                       
            buffer[1] = 0x51; //Command (does not require unlocking)
            dataLength = 3;   //message length                      
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(200);

            m_Protocol.GetLastCANMessage(id + 1, ref buffer, ref dataLength, ref timestamp);

            if (flagReadAllDebug)
            {
                log.DebugFormat("GetPosCtrl1 Data on ID 0x{0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", (id + 1).ToString("X2"), dataLength, buffer[0], buffer[1], buffer[2], buffer[3], buffer[4], buffer[5], buffer[6], buffer[7]);
            }
            //data check
            if (buffer[0] == 0x51)
            {
                P = 0.001f * (buffer[1] * 256 + buffer[2]);
                I = 0.0001f * (buffer[3] * 256 + buffer[4]);
                D = 0.001f * (buffer[5] * 256 + buffer[6]);
                // Anti-windup is a single unsigned byte, 0 to 255.
                AntiWindUp = buffer[7];
                log.InfoFormat("GetConfig PosCtrl: P {0}, I {1}, D {2}, AntiWindUp {3}", P, I, D, AntiWindUp);
            }
            else
            {
                returnBool = false;
                log.Error("GetConfig PosCtrl: wrong message ID or content in answer");
            }
            buffer = new byte[8];
            return returnBool;
        }

        /// <summary>
        /// Reads the flag word and current scales with 0x62, then the start settings and
        /// index-reference options with 0x67. Both exchanges always run, and the result is false if
        /// either reply fails its command check. Outputs of a failed reply keep their previous
        /// values, with the exception noted before the 0x67 check.
        /// </summary>
        private bool GetStepperFlags(int id, ref bool enc, ref bool swapEnc, ref bool ESRising, ref bool stopOnES, ref bool useIndexAsRef, ref bool useIniAndIndexAsRef, ref bool refStraight, ref bool refSinus, ref bool refHalf, ref bool bothSides, ref int microstepping,
            ref int sgThreshold, ref int csLoad, ref int csStart, ref int csRef, ref int csIdle, ref int startArea, ref int slowMotionConfig)
        {
            byte[] buffer = new byte[8];
            int dataLength = 0;
            long timestamp = 0;
            bool returnBool = true;

            if (!m_Protocol.IsConnected)
            {

                log.ErrorFormat("--> No Connection while trying to GetStepperFlags for ID 0x{0}", id.ToString("X2"));
                return false;
            }            
            //request config and read answer 
            WaitMS(100);
            m_Protocol.FlushCANDevice();
            WaitMS(25);
            

            buffer[0] = 0x03; // message length
            buffer[1] = 0x62; //Command (does not require unlocking)
            dataLength = 2;     //message length
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(200);
            m_Protocol.GetLastCANMessage(id + 1, ref buffer, ref dataLength, ref timestamp);
            if (flagReadAllDebug)
            {
                log.DebugFormat("GetStepperFlags1 Data on ID 0x{0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", (id + 1).ToString("X2"), dataLength, buffer[0], buffer[1], buffer[2], buffer[3], buffer[4], buffer[5], buffer[6], buffer[7]);
            }
            //data check
            if (buffer[0] == 0x62)
            {

                // The current scales are single unsigned bytes; SetStepperMotorConfig writes each
                // of them back as one byte.
                csRef = buffer[1];
                csIdle = buffer[2];
                csLoad = buffer[3];
                // Flag word layout, big-endian in bytes 4 and 5: bit 15 encoder, 14 swapped
                // encoder direction, 13 stop on end switch, 12 end switch rising, bits 11 to 8
                // microstepping, bit 3 both sides, 2 half, 1 sinus, 0 straight. SetStepperFlags
                // builds the same layout.
                int flag = buffer[4] * 256 + buffer[5];
                sgThreshold = buffer[6] * 256 + buffer[7];
                // Values above 63 are folded into the negative range, treating the threshold as a
                // signed 7-bit number: a raw 120 gives 120 - 128 = -8, while 63 stays 63.
                if (sgThreshold > 63)
                {
                    sgThreshold = sgThreshold - 128;
                }
                log.InfoFormat("GetConfigStepper 0x62: currentScaleRest {0}, currentScale {1}, currentScaleRef {2}, flags {3}, sgThreshold {4}", csIdle, csLoad, csRef, flag, sgThreshold);
                if ((flag & 32768) > 0)
                {
                    enc = true;
                }
                else
                {
                    enc = false;
                }
                if ((flag & 16384) > 0)
                {
                    swapEnc = true;
                }
                else
                {
                    swapEnc = false;
                }
                if ((flag & 8192) > 0)
                {
                    stopOnES = true;
                }
                else
                {
                    stopOnES = false;
                }
                if ((flag & 4096) > 0)
                {
                    ESRising = true;
                }
                else
                {
                    ESRising = false;
                }
                if ((flag & 8) > 0)
                {
                    bothSides = true;
                }
                else
                {
                    bothSides = false;
                }
                if ((flag & 4) > 0)
                {
                    refHalf = true;
                }
                else
                {
                    refHalf = false;
                }
                if ((flag & 2) > 0)
                {
                    refSinus = true;
                }
                else
                {
                    refSinus = false;
                }
                if ((flag & 1) > 0)
                {
                    refStraight = true;
                }
                else
                {
                    refStraight = false;
                }
                // Example: flag 0x8801 gives (0x8801 >> 8) & 15 = 0x88 & 15 = 8.
                int tmpMicrostepping = (flag >> 8) & 15; //[11:8]
                microstepping = tmpMicrostepping;

            }
            else
            {
                returnBool = false;
                log.Error("GetConfigStepper 0x62: wrong message ID or content in answer");
            }

            buffer = new byte[8];

            //0x67
            WaitMS(100);
            // No flush precedes this second request; the 0x67 check below is what separates its
            // reply from the 0x62 one.
            buffer[0] = 0x03; // message length
            buffer[1] = 0x67; //Command (does not require unlocking)
            dataLength = 2;     //message length
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(200);
            m_Protocol.GetLastCANMessage(id + 1, ref buffer, ref dataLength, ref timestamp);

            if (flagReadAllDebug)
            {
                log.DebugFormat("GetStepperFlags2 Data on ID 0x{0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", (id + 1).ToString("X2"), dataLength, buffer[0], buffer[1], buffer[2], buffer[3], buffer[4], buffer[5], buffer[6], buffer[7]);
            }

            // These are cleared before the check, so a failed 0x67 reply reports both index
            // options as off instead of keeping their earlier values.
            useIndexAsRef = false;
            useIniAndIndexAsRef = false;
            //data check
            if (buffer[0] == 0x67)
            {
                csStart = buffer[1];
                // startArea is big-endian 16-bit. Only a byte of exactly 1 turns an index option
                // on, and any other value reads as false. slowMotionConfig comes back as a single
                // byte.
                startArea = 256 * buffer[2] + buffer[3];
                useIndexAsRef = buffer[4] == 1 ? true : false;
                useIniAndIndexAsRef = buffer[5] == 1 ? true : false;
                slowMotionConfig = buffer[6];
                log.InfoFormat("StepperFlags loaded: csStart={0}, startArea={1}, useIndexAsRef={2}, useIniAndIndexAsRef={3}", csStart, startArea, useIndexAsRef, useIniAndIndexAsRef);
            }
            else
            {
                returnBool = false;
                log.Error("GetConfigStepper 0x67: wrong message ID or content in answer");
            }

            buffer = new byte[8];
            return returnBool;

        }


        /// <summary>
        /// Reads the reference settings with three exchanges, 0x63, 0x64 and 0x65, with one flush
        /// before the first and only waits between them; the waits total 925 ms. Each reply carries
        /// a 32-bit big-endian value in bytes 1 to 4 and a 16-bit value in bytes 6 and 7; byte 5 is
        /// not read. A failing reply leaves its own outputs unchanged and makes the result false
        /// without stopping the later requests.
        /// </summary>
        private bool GetStepperRefConfig(int id, ref int sinusRefTics, ref int sinusRefMaxCycles, ref int refOffset, ref int refSpeed, ref int refSpeedSlow)
        {
            byte[] buffer = new byte[8];
            int dataLength = 0;
            long timestamp = 0;
            bool returnBool = true;

            if (!m_Protocol.IsConnected)
            {

                log.ErrorFormat("--> No Connection while trying to GetStepperRefConfig for ID 0x{0}", id.ToString("X2"));
                return false;
            }


            //request config and read answer 
            WaitMS(100);
            m_Protocol.FlushCANDevice();
            WaitMS(25);
            
            buffer[0] = 0x03; // message length
            buffer[1] = 0x63; //Command (does not require unlocking)
            dataLength = 2;     //message length
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(200);
            m_Protocol.GetLastCANMessage(id + 1, ref buffer, ref dataLength, ref timestamp);

            if (flagReadAllDebug)
            {
                log.DebugFormat("GetStepperRef1 Data on ID 0x{0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", (id + 1).ToString("X2"), dataLength, buffer[0], buffer[1], buffer[2], buffer[3], buffer[4], buffer[5], buffer[6], buffer[7]);
            }
            //data check
            if (buffer[0] == 0x63)
            {
                // The four bytes are shifted in big-endian order, so the top byte lands in the
                // sign bit and negative offsets come back signed: FF FF FF FE gives -2.
                int tmp = 0;
                tmp |= buffer[1]; tmp <<= 8;
                tmp |= buffer[2]; tmp <<= 8;
                tmp |= buffer[3]; tmp <<= 8;
                tmp |= buffer[4];
                refOffset = tmp;
                // Int16 keeps the speed signed because the shifted short wraps: bytes 0xFF, 0xFE
                // give -2 and bytes 0x00, 0x64 give 100.
                Int16 stmp = 0;
                stmp |= buffer[6]; stmp <<= 8;
                stmp |= buffer[7];
                refSpeed = stmp;
                log.InfoFormat("GetConfigStepper 0x63: refOffset {0}, refSpeed {1}", refOffset, refSpeed);
            }
            else
            {
                returnBool = false;
                log.Error("GetConfigStepper 0x63: wrong message ID or content in answer");
            }

            buffer = new byte[8];

            buffer[0] = 0x03; // message length
            buffer[1] = 0x64; //Command (does not require unlocking)
            dataLength = 2;     //message length  
            WaitMS(100);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(200);
            m_Protocol.GetLastCANMessage(id + 1, ref buffer, ref dataLength, ref timestamp);
            if (flagReadAllDebug)
            {
                log.DebugFormat("GetStepperRef2 Data on ID 0x{0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", (id + 1).ToString("X2"), dataLength, buffer[0], buffer[1], buffer[2], buffer[3], buffer[4], buffer[5], buffer[6], buffer[7]);
            }

            //data check
            if (buffer[0] == 0x64)
            {
                int tmp = 0;
                tmp |= buffer[1]; tmp <<= 8;
                tmp |= buffer[2]; tmp <<= 8;
                tmp |= buffer[3]; tmp <<= 8;
                tmp |= buffer[4];
                sinusRefTics = tmp;
                // An int is used here, so sinusRefMaxCycles is unsigned: bytes 0xFF, 0xFF give
                // 65535, not -1.
                int stmp = 0;
                stmp |= buffer[6]; stmp <<= 8;
                stmp |= buffer[7];
                sinusRefMaxCycles = stmp;
                log.InfoFormat("GetConfigStepper 0x64: refSinusTics {0}, refSinusMaxCycles {1}", sinusRefTics, sinusRefMaxCycles);
            }
            else
            {
                returnBool = false;
                log.Error("GetConfigStepper 0x64: wrong message ID or content in answer");
            }

            buffer = new byte[8];

            buffer[0] = 0x03; // message length
            buffer[1] = 0x65; //Command (does not require unlocking)
            dataLength = 2;     //message length
            WaitMS(100);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(200);
            m_Protocol.GetLastCANMessage(id + 1, ref buffer, ref dataLength, ref timestamp);

            if (flagReadAllDebug)
            {
                log.DebugFormat("GetStepperRef3 Data on ID 0x{0}, length {1}: {2} {3} {4} {5} {6} {7} {8} {9}", (id + 1).ToString("X2"), dataLength, buffer[0], buffer[1], buffer[2], buffer[3], buffer[4], buffer[5], buffer[6], buffer[7]);
            }

            //data check
            if (buffer[0] == 0x65)
            {
                int tmp = 0;
                tmp |= buffer[1]; tmp <<= 8;
                tmp |= buffer[2]; tmp <<= 8;
                tmp |= buffer[3]; tmp <<= 8;
                tmp |= buffer[4];
                // The 32-bit field of the 0x65 reply is only logged; no ref parameter receives it.
                int searchDist = tmp;
                // refSpeedSlow is decoded as signed 16-bit, the same way as refSpeed.
                Int16 stmp = 0;
                stmp |= buffer[6]; stmp <<= 8;
                stmp |= buffer[7];
                refSpeedSlow = stmp;
                log.InfoFormat("GetConfigStepper 0x65: searchDist {0}, refSpeedSlow {1}", searchDist, refSpeedSlow);

            }
            else
            {
                returnBool = false;
                log.Error("GetConfigStepper 0x65: wrong message ID or content in answer");
            }

            buffer = new byte[8];
            return returnBool;

        }

        /// <summary>
        /// Packs the booleans and microstepping into the 16-bit flag word that GetStepperFlags
        /// decodes and writes it in one frame. Example: encoder on, microstepping 8 and refStraight
        /// on give 0x8000 + 0x0800 + 1 = 0x8801, sent as bytes 0x88 and 0x01.
        /// </summary>
        private void SetStepperFlags(int id, bool enc, bool swapEnc, bool ESRising, bool stopOnES, bool refStraight, bool refSinus, bool refHalf, bool bothSides, int microstepping)
        {
            byte[] buffer = new byte[8];
            int dataLength = 0;
            // The mask keeps microstepping in bits 11 to 8, so only 0 to 15 survive: 16 becomes 0
            // and 17 becomes 1.
            int flags = (microstepping << 8 ) & 0x0F00;
            if (enc)
            {
                flags += 32768;
            }
            if (swapEnc)
            {
                flags += 16384;
            }
            if (stopOnES)
            {
                flags += 8192;
            }
            if (ESRising)
            {
                flags += 4096;
            }
            if (refStraight)
            {
                flags += 1;
            }
            if (refSinus)
            {
                flags += 2;
            }
            if (refHalf)
            {
                flags += 4;
            }
            if (bothSides)
            {
                flags += 8;
            }

            buffer[0] = 0x02;
            buffer[1] = 0x80;
            // The flag word is non-negative and at most 0xFF0F, so division and remainder by 256
            // split it cleanly into its high and low byte.
            buffer[2] = (byte)(flags / 256);
            buffer[3] = (byte)(flags % 256);
            buffer[4] = 0x90;
            dataLength = 5;
            // UnlockEEPROM comes directly before each write frame, and every Set method repeats it
            // for each frame it sends.
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            // The 30 ms wait is the only pacing between frames; no reply is read.
            WaitMS(30);
            log.InfoFormat(App.LoadString("HardwareProtocol_StepperFlag"), id, flags);
        }


        /// <summary>
        /// Writes six error limits as six separate frames, each preceded by UnlockEEPROM and
        /// followed by a 30 ms wait. The first three values are clamped before packing. The last
        /// three are cut to 16 bits by a short cast and are not clamped.
        /// </summary>
        private void SetErrorConfig(int id, int maxMissedCom, int maxCurrent, int maxLag, int minSupply, int maxTemp, int encErrorDetection)
        {
            byte[] buffer = new byte[8];
            int dataLength = 0;
            int intVal = 0;

            //max miscom
            buffer[0] = 0x02;
            buffer[1] = 0x30;

            // The value is clamped to 0 to 5000 and sent big-endian: 1500 becomes bytes 0x05,
            // 0xDC.
            intVal = Math.Max(0, Math.Min(5000, maxMissedCom));
            buffer[2] = (byte)((intVal) / 256);
            buffer[3] = (byte)((intVal) % 256);
            dataLength = 4;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);

            //max current
            buffer[0] = 0x02;
            buffer[1] = 0x32;

            // The value is clamped to 0 to 1023 and sent as one byte in steps of 4, matching the *
            // 4 in GetErrorConfig. 1000 sends 250 and reads back as 1000; 1001 also sends 250.
            intVal = Math.Max(0, Math.Min(1023, maxCurrent));
            buffer[2] = (byte)(intVal / 4);
            buffer[3] = 0;
            dataLength = 4;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);

            //max position lag
            buffer[0] = 0x02;
            buffer[1] = 0x31;

            // The clamp to 0 to 30000 keeps the lag inside an unsigned 16-bit field.
            intVal = Math.Max(0, Math.Min(30000, maxLag));
            buffer[2] = (byte)(intVal / 256);
            buffer[3] = (byte)(intVal % 256);
            dataLength = 4;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);

            //min supply voltage
            buffer[0] = 0x02;
            buffer[1] = 0x34;
            // There is no clamp here: the short cast keeps only the low 16 bits, so 70000 would go
            // out as 4464.
            short tmp16 = (short)minSupply;

            buffer[2] = (byte)((tmp16 >> 8) & 0xFF);
            buffer[3] = (byte)(tmp16 & 0xFF);
            dataLength = 4;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);

            //max temperature
            buffer[0] = 0x02;
            buffer[1] = 0x35;
            tmp16 = (short)maxTemp;
            buffer[2] = (byte)((tmp16 >> 8) & 0xFF);
            buffer[3] = (byte)(tmp16 & 0xFF);
            dataLength = 4;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);


            //Encoder Errror Detection
            buffer[0] = 0x02;
            buffer[1] = 0x9D;
            tmp16 = (short)encErrorDetection;
            buffer[2] = (byte)((tmp16 >> 8) & 0xFF);
            buffer[3] = (byte)(tmp16 & 0xFF);
            // This frame is five bytes long and ends with a constant byte, unlike the four-byte
            // frames above it.
            buffer[4] = 0xAD;
            dataLength = 5;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);

            
            log.InfoFormat("StepperErrorParameter set: CAN-ID: 0x{0} maxMissedCom: {1} maxCurrent: {2} maxLag: {3} minSupply: {4} maxTemp: {5} encoderErrorDetection: {6}", id.ToString("X2"), maxMissedCom, maxCurrent, maxLag, minSupply, maxTemp, encErrorDetection);

        }

        /// <summary>
        /// Converts each gain to fixed point and sends it in its own frame, in the order P, I, D,
        /// anti-windup. Each value is range-checked just before its own frame. The first
        /// out-of-range value logs an error and returns, so gains before it are already written and
        /// gains after it are not.
        /// </summary>
        private void SetPosCtrlConfig(int id, float posP, float posI, float posD, float posAWU)
        {
            byte[] buffer = new byte[8];
            int dataLength = 0;
            int val = 0;
            float fVal = 0;

            fVal = posP;
            buffer[0] = 0x02;
            buffer[1] = 0x40;
            if (fVal < 0 || fVal > 30)
            {
                log.ErrorFormat(App.LoadString("HardwareProtocol_InvalidParameter"));
                return;
            }

            val = (int)Math.Round(fVal * 1000);
            buffer[2] = (byte)(val / 256);
            buffer[3] = (byte)(val % 256);
            dataLength = 4;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);

            fVal = posI;
            buffer[0] = 0x02;
            buffer[1] = 0x41;
            if (fVal < 0 || fVal > 3)
            {
                log.ErrorFormat(App.LoadString("HardwareProtocol_InvalidParameter2"));
                return;
            }
            val = (int)Math.Round(fVal * 10000);
            buffer[2] = (byte)(val / 256);
            buffer[3] = (byte)(val % 256);
            dataLength = 4;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);

            fVal = posD;
            buffer[0] = 0x02;
            buffer[1] = 0x42;
            if (fVal < 0 || fVal > 30)
            {
                log.ErrorFormat(App.LoadString("HardwareProtocol_InvalidParameter3"));
                return;
            }
            val = (int)Math.Round(fVal * 1000);
            buffer[2] = (byte)(val / 256);
            buffer[3] = (byte)(val % 256);
            dataLength = 4;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);

            fVal = posAWU;
            buffer[0] = 0x02;
            buffer[1] = 0x43;
            if (fVal < 0 || fVal > 255)
            {
                log.ErrorFormat(App.LoadString("HardwareProtocol_InvalidParameter4"));
                return;
            }
            // Anti-windup is rounded to a whole number and sent as one byte, and 0 to 255 is
            // exactly the byte range. Math.Round rounds halves to even here and in the gains
            // above, so 2.5 sends 2.
            val = (int)Math.Round(fVal);
            buffer[2] = (byte)(val);
            buffer[3] = 0;
            dataLength = 4;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);

            log.InfoFormat("PosCtrl set: CAN-ID: 0x{0} PosP: {1} PosI: {2} PosD: {3} PosAWU: {4}", id.ToString("X2"), posP, posI, posD, posAWU);
        }

        /// <summary>
        /// Writes seven frames, each unlocked first. The two 32-bit values go big-endian in bytes 2
        /// to 5, the count and the two speeds in bytes 2 and 3, and each index option as a 0 or 1
        /// byte.
        /// </summary>
        private void SetStepperRefConfig(int id, int sinusRefTics, int sinusRefMaxCycles, int refOffset, int refSpeed, int refSpeedSlow, bool useIndexAsRef, bool useIniAndIndexAsRef)
        {
            byte[] buffer = new byte[8];
            int dataLength = 0;

            int val = sinusRefTics;
            buffer[0] = 0x02;
            buffer[1] = 0x83;
            // Shifting and masking give two's complement bytes, so negative values survive: -2 is
            // sent as FF FF FF FE, which GetStepperRefConfig turns back into -2.
            buffer[2] = (byte)((val >> 24) & 0xFF);
            buffer[3] = (byte)((val >> 16) & 0xFF);
            buffer[4] = (byte)((val >> 8) & 0xFF);
            buffer[5] = (byte)(val & 0xFF);
            buffer[6] = 0x93;
            dataLength = 7;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);

            buffer[0] = 0x02;
            buffer[1] = 0x84;
            // Division and remainder split the count into two bytes, which is exact for 0 to
            // 65535, the range GetStepperRefConfig can return.
            buffer[2] = (byte)((sinusRefMaxCycles) / 256);
            buffer[3] = (byte)((sinusRefMaxCycles) % 256);
            buffer[4] = 0x94;
            dataLength = 5;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);

            val = refOffset;
            buffer[0] = 0x02;
            buffer[1] = 0x82;
            buffer[2] = (byte)((val >> 24) & 0xFF);
            buffer[3] = (byte)((val >> 16) & 0xFF);
            buffer[4] = (byte)((val >> 8) & 0xFF);
            buffer[5] = (byte)(val & 0xFF);
            buffer[6] = 0x92;
            dataLength = 7;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);

            // The Int16 cast keeps the speed signed: -2 goes out as 0xFF, 0xFE, matching the Int16
            // decoding on reading.
            Int16 vals16 = (Int16)refSpeed;
            buffer[0] = 0x02;
            buffer[1] = 0x81;
            buffer[2] = (byte)((vals16 >> 8) & 0xFF);
            buffer[3] = (byte)(vals16 & 0xFF);
            buffer[4] = 0x91;
            dataLength = 5;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);

            vals16 = (Int16)refSpeedSlow;
            buffer[0] = 0x02;
            buffer[1] = 0x85;
            buffer[2] = (byte)((vals16 >> 8) & 0xFF);
            buffer[3] = (byte)(vals16 & 0xFF);
            buffer[4] = 0x95;
            dataLength = 5;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);


            buffer[0] = 0x02;
            buffer[1] = 0x9E;
            buffer[2] = (byte)(0); ; //no use
            buffer[3] = (byte)(0); ; //no use
            // The option travels as 1 or 0 in byte 3; GetStepperFlags treats only a 1 as on.
            buffer[3] = (byte)((useIndexAsRef) ? 1 : 0);
            buffer[4] = 0xAE;
            dataLength = 5;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);

            buffer[0] = 0x02;
            buffer[1] = 0x9F;
            buffer[2] = (byte)(0); ; //no use
            buffer[3] = (byte)(0); ; //no use
            buffer[3] = (byte)((useIniAndIndexAsRef) ? 1 : 0);
            buffer[4] = 0x4A;
            dataLength = 5;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            log.InfoFormat("Set AmpParameter Stepper: ID=0x{0}, sinusRefTics={1}, sinusRefMaxCycles={2}, refOffset={3}, refSpeed={4}, refSpeedSlow={5}, useIndexAsRef={6}, useIniAndIndexAsRef={7}"
                , id.ToString("X2"), sinusRefTics, sinusRefMaxCycles, refOffset, refSpeed, refSpeedSlow, useIndexAsRef, useIniAndIndexAsRef);
        }

        /// <summary>
        /// Writes the stall threshold, four current scales, the start area and slowMotionConfig as
        /// seven frames, each unlocked first and followed by 30 ms. The current scales are cast to
        /// one byte with no range check, so 300 goes out as 44.
        /// </summary>
        private void SetStepperMotorConfig(int id, int SGThreshold, int CurrentScale, int currentScaleStart, int currentScaleRest, int currentScaleRef, int startArea, int slowMotionConfig)
        {
            byte[] buffer = new byte[8];
            int dataLength = 0;

            buffer[0] = 0x02;
            buffer[1] = 0x89;
            buffer[2] = (byte)(SGThreshold / 256);
            buffer[3] = (byte)(SGThreshold % 256);
            buffer[4] = 0x99;
            dataLength = 5;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);


            buffer[0] = 0x02;
            buffer[1] = 0x88;
            // WriteToJoints passes csLoad as CurrentScale and csIdle as currentScaleRest, so these
            // names line up with the set's fields only through that call.
            buffer[2] = (byte)CurrentScale;
            buffer[3] = 0x98;
            dataLength = 4;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);

            buffer[0] = 0x02;
            buffer[1] = 0x8C;
            buffer[2] = (byte)currentScaleStart;
            buffer[3] = 0x9C;
            dataLength = 4;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);

            buffer[0] = 0x02;
            buffer[1] = 0x8A;
            buffer[2] = (byte)currentScaleRest;
            buffer[3] = 0x9A;
            dataLength = 4;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);

            buffer[0] = 0x02;
            buffer[1] = 0x8B;
            buffer[2] = (byte)currentScaleRef;
            buffer[3] = 0x9B;
            dataLength = 4;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);

            buffer[0] = 0x02;
            buffer[1] = 0x8D;
            // startArea is sent big-endian in 16 bits, the same layout GetStepperFlags reads from
            // the 0x67 reply.
            buffer[2] = (byte)(startArea / 256);
            buffer[3] = (byte)(startArea % 256);
            buffer[4] = 0x9D;
            dataLength = 5;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);

            buffer[0] = 0x02;
            buffer[1] = 0xA1;
            buffer[2] = (byte)((slowMotionConfig >> 8) & 0xFF);
            buffer[3] = (byte)(slowMotionConfig & 0xFF);
            buffer[4] = 0xB1;
            dataLength = 5;
            UnlockEEPROM(id);
            m_Protocol.SendCANMessage(id, buffer, dataLength);
            WaitMS(30);


            log.InfoFormat("StepperMotorConfig set: CAN-ID: 0x{0} SGThreshold: {1}, CurrentScale: {2} CurrentScaleRest: {3} CurrentScaleRef: {4} StartArea: {5}, slowMotionConfig={6}", id.ToString("X2"), SGThreshold, CurrentScale, currentScaleRest, currentScaleRef, startArea, slowMotionConfig);
        }
    }
}
