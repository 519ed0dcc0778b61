/*
 * Entry points for the amplifier (firmware) parameters of the motor modules: read them from the
 * modules over the CAN bridge, write them back, and keep them in a backup file. The bus work is
 * done by the implementation for the module's parameter version (ParameterVer1Basic, the only one
 * there is); this class holds the protocol and the helpers that implementation uses.
 *
 * Backup file (XML, UTF-8), one element per set in array order:
 *   <AmpParameters>
 *     <Configuration NrOfJoints="2" ModuleType="RailStepperV02" />
 *     <Joint0 ID="16" Version="v00.06" ComTimeOut="..." ... />       version 1 set, ParameterVer1Basic.WriteParameterSet
 *     <ParameterSetV2 ID="32" Version="v02.01.03">                    version 2 set
 *       <FWParameter Index="1" SubIndex="4" Name="..." Value="..." Unit="..." />   FwParameterV2.ToStringXML
 *     </ParameterSetV2>
 *   </AmpParameters>
 * The number after Joint is the set's position in the file; Version is "vMM.mm" or "vMM.mm.ff".
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using RobotControl.DataTypes;

namespace RobotControl.Hardware.AmpParameter
{
    /// <summary>
    /// Base of the per-version parameter implementations and the static entry points the robot
    /// client and the firmware parameter page call.
    /// </summary>
    public abstract class ParameterInterface
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Module type named in the backup file; a file with another type is refused.
        /// </summary>
        private const string FileModuleType = "RailStepperV02";

        /// <summary>
        /// Frame that unlocks the module's EEPROM for the next write frame (same layout as the
        /// write frames: 0x02, command, data).
        /// </summary>
        private static readonly byte[] UnlockEEPROMFrame = { 0x02, 0x20, 0x30 };

        /// <summary>
        /// The connection that carries the CAN frames to the modules.
        /// </summary>
        protected readonly HardwareProtocol m_Protocol;

        protected ParameterInterface(HardwareProtocol protocol)
        {
            m_Protocol = protocol;
        }

        /// <summary>
        /// Fills par (its canId is the module) from the module; false if any part failed.
        /// </summary>
        protected abstract bool ReadFromJoint(ref AmpParameterSet par);

        /// <summary>
        /// Reads the sets of all axes that answer; errorIncomplete tells whether any axis or part
        /// was missing.
        /// </summary>
        protected abstract AmpParameterSet[] ReadFromJoints(AxisModule[] axes, out bool errorIncomplete);

        /// <summary>
        /// Writes every set to the module at its canId.
        /// </summary>
        protected abstract bool WriteToJoints(AmpParameterSet[] par, bool changedOnly = false);

        protected static void WaitMS(int ms)
        {
            Thread.Sleep(ms);
        }

        /// <summary>
        /// Sends the unlock frame to the module at id; every write frame must directly follow one.
        /// </summary>
        protected void UnlockEEPROM(int id)
        {
            m_Protocol.SendCANMessage(id, UnlockEEPROMFrame, UnlockEEPROMFrame.Length);
        }

        /// <summary>
        /// The module identifier for canId with the firmware version of a file's Version text
        /// ("v00.06" or "v01.02.03"); an empty or unreadable text gives version (-1, -1, -1), a
        /// missing fix part gives -1 for it.
        /// </summary>
        protected static HardwareProtocol.ModuleIdentifier GetModulIdentifierFromXML(int canId, string fwVersion)
        {
            int[] version = { -1, -1, -1 };
            string[] parts = (fwVersion ?? "").Trim().TrimStart('v', 'V').Split('.');
            if (parts.Length >= 2 && parts.Length <= 3)
            {
                for (int i = 0; i < parts.Length; i++)
                {
                    if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out version[i]))
                    {
                        log.WarnFormat("Unreadable firmware version '{0}' for CAN ID 0x{1:X2}", fwVersion, canId);
                        version = new[] { -1, -1, -1 };
                        break;
                    }
                }
            }
            return new HardwareProtocol.ModuleIdentifier(canId, version[0], version[1], version[2]);
        }

        /// <summary>
        /// Reads the parameter sets of the given axes through protocol (the CAN bridge must be on).
        /// Axes that do not answer are left out and set errorIncomplete.
        /// </summary>
        public static AmpParameterSet[] ReadFromJoints(HardwareProtocol protocol, AxisModule[] axes, out bool errorIncomplete)
        {
            ParameterInterface parameters = new ParameterVer1Basic(protocol);
            return parameters.ReadFromJoints(axes, out errorIncomplete);
        }

        /// <summary>
        /// Writes the sets to their modules through protocol (the CAN bridge must be on). Only
        /// version 1 sets can be written; the result is false if any set was not written.
        /// </summary>
        public static bool WriteToJoints(HardwareProtocol protocol, AmpParameterSet[] par, bool changedOnly)
        {
            AmpParameterSet[] setsV1 = par.Where(p => p.IsParameterV1).ToArray();
            foreach (AmpParameterSet set in par.Where(p => !p.IsParameterV1))
            {
                log.ErrorFormat("Parameter set for CAN ID 0x{0:X2} is version 2, which cannot be written to the module", set.canId);
            }

            ParameterInterface parameters = new ParameterVer1Basic(protocol);
            return parameters.WriteToJoints(setsV1, changedOnly) && setsV1.Length == par.Length;
        }

        /// <summary>
        /// Writes the sets to a backup file and returns how many were written. With
        /// useGenericFileNaming the file gets a time-stamped name in the firmware parameter backup
        /// folder (marked "_incomplete" when incomplete), and filename returns that path;
        /// otherwise filename is the file to write.
        /// </summary>
        public static int WriteToFile(ref string filename, AmpParameterSet[] par, bool incomplete = false, bool useGenericFileNaming = true)
        {
            if (useGenericFileNaming)
            {
                string name = "AmpParameter_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture)
                    + (incomplete ? "_incomplete" : "") + ".xml";
                filename = Path.Combine(PathSingleton.Instance.FirmwareParameterBackupDir, name);
            }

            int written = 0;
            using (StreamWriter stream = new StreamWriter(filename, false, new UTF8Encoding(false)))
            {
                stream.WriteLine("<?xml version=\"1.0\" encoding=\"utf-8\"?>");
                stream.WriteLine("<AmpParameters>");
                stream.WriteLine("  <Configuration NrOfJoints=\"{0}\" ModuleType=\"{1}\" />", par.Length, FileModuleType);
                for (int i = 0; i < par.Length; i++)
                {
                    AmpParameterSet set = par[i];
                    if (set.IsParameterV1)
                    {
                        if (!ParameterVer1Basic.WriteParameterSet(i, set, stream))
                        {
                            continue;
                        }
                    }
                    else
                    {
                        var version = set.fw_versionV1;
                        string fwString = new HardwareProtocol.ModuleIdentifier(set.canId, version.Item1, version.Item2, version.Item3).FirmwareVersionString;
                        stream.WriteLine("  <ParameterSetV2 ID=\"{0}\" Version=\"{1}\">", set.canId, fwString);
                        foreach (FwParameterV2 parameter in set.objLibrary)
                        {
                            stream.WriteLine("    " + parameter.ToStringXML());
                        }
                        stream.WriteLine("  </ParameterSetV2>");
                    }
                    written++;
                }
                stream.WriteLine("</AmpParameters>");
            }
            log.InfoFormat("{0} of {1} parameter sets written to '{2}'", written, par.Length, filename);
            return written;
        }

        /// <summary>
        /// Reads the sets of a backup file in file order. A file of another module type throws, as
        /// does a malformed file or a set with a missing required attribute.
        /// </summary>
        public static AmpParameterSet[] ReadFromFile(string filename)
        {
            List<AmpParameterSet> sets = new List<AmpParameterSet>();
            AmpParameterSet currentSetV2 = null;

            using (XmlTextReader reader = new XmlTextReader(filename))
            {
                reader.XmlResolver = null;
                while (reader.Read())
                {
                    if (reader.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }

                    if (reader.Name == "Configuration")
                    {
                        if (reader.GetAttribute("ModuleType") != FileModuleType)
                        {
                            throw new Exception(App.LoadString("HardwareProtocol_ModuleTypeMismatch"));
                        }
                    }
                    else if (reader.Name == "ParameterSetV2")
                    {
                        int canId = int.Parse(reader.GetAttribute("ID"), CultureInfo.InvariantCulture);
                        currentSetV2 = new AmpParameterSet(canId, GetModulIdentifierFromXML(canId, reader.GetAttribute("Version")), new List<FwParameterV2>());
                        sets.Add(currentSetV2);
                    }
                    else if (reader.Name == "FWParameter" && currentSetV2 != null)
                    {
                        currentSetV2.objLibrary.Add(new FwParameterV2(reader));
                    }
                    else if (Regex.IsMatch(reader.Name, @"^Joint\d+$"))
                    {
                        sets.Add(ParameterVer1Basic.ReadJointFromXml(reader));
                    }
                }
            }
            log.InfoFormat("{0} parameter sets read from '{1}'", sets.Count, filename);
            return sets.ToArray();
        }
    }
}
