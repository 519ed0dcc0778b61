/*
 * Holds a platform command that starts a program by name, storing just the program name alongside
 * the common command fields. ReadXML reads Nr, ProgName and Descr and logs unless silent; on
 * failure it logs and throws. WriteToXml writes the same three fields as a RobotProg element.
 * WriteXML returns 0 and does not follow the successor chain.
 */
using log4net;
using RobotControl.DataTypes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

namespace RobotControl.Programs
{
    // command for starting a program on a interconnected external device (for example a driverless transport system)
    public class CommandPltfExecuteProgram : Command
    {
        // Name of Program to be started
        private string mProgName;

        public string ProgramName
        {
            get { return mProgName; }
            set { mProgName = value; }
        }

        public CommandPltfExecuteProgram()
        {
            cmdType = CommandType.cmdTypePltf;
        }

        public CommandPltfExecuteProgram(RobotState dp)
        {
            cmdType = CommandType.cmdTypePltf;
        }

        public CommandPltfExecuteProgram(XmlTextReader reader, bool silent)
        {
            cmdType = CommandType.cmdTypePltf;
            ReadXML(reader, silent);
        }

        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;

            try
            {
                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                // ProgName and Descr may be missing without error, since GetAttribute then returns
                // null. Only a missing or non-numeric Nr reaches the catch.
                mProgName = reader.GetAttribute("ProgName");
                Description = reader.GetAttribute("Descr");


                // valid is set before logging, so a successful parse stays valid even in silent
                // mode.
                valid = true;

                if (!silent)
                {
                    log.InfoFormat("line {0} - ExecuteProgram {1}", reader.LineNumber, mProgName);
                }
            }
            catch
            {
                string error = "Could not read ExecuteProgram command correctly (line ";
                // The reported line is the reader's current line minus 4.
                error += (reader.LineNumber - 4).ToString();
                error += ")";

                log.ErrorFormat(error);
                throw new System.Exception(error);
            }

            // Guarantees a non-null Description, which WriteToXml calls ToString on.
            if (Description == null)
                Description = "";
        }

        #region WriteXML

        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("RobotProg");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("ProgName", mProgName);
                // A null Description throws here, making the method return false; ReadXML never
                // leaves it null.
                writer.WriteAttributeString("Descr", Description.ToString(CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        #endregion

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            int numEntries = 0;

            string str = " <RobotProg Nr=\"" + cmdNr.ToString(CultureInfo.InvariantCulture)
                + "\" ProgName=\"" + mProgName
                + "\" Descr=\"" + Description + "\"/>";

            // Reports no written entries to the caller.
            return numEntries;
        }

        public override string ToString()
        {
            // Shows the command number with its predecessor and successor links.
            return "--- " + cmdNr.ToString() + " ExecProg:   " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
        }
    }
}
