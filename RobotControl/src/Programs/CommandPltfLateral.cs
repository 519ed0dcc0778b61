/*
 * Represents a sideways platform move of a given distance at a given velocity. ReadXML fills the
 * distance, velocity, number and description from a Lateral element and marks the command valid.
 * WriteToXml writes these values back with two decimals in invariant culture. Constructors set the
 * platform command type, and all except the RobotState one also set a default velocity of 50.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using RobotControl.DataTypes;
using System.IO;
using System.Globalization;
using System.Xml;
using System.Reflection;

namespace RobotControl.Programs
{
    public class CommandPltfLateral : Command
    {
        #region private properties
        /// <summary>
        /// the loggging interface
        /// </summary>
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        float mDistance;
        string mType;
        #endregion

        #region properties
        public float Distance
        {
            get { return mDistance; }
            set { mDistance = value; }
        }
        public string Type
        {
            get { return mType; }
            set { mType = value; }
        }
        #endregion

        public CommandPltfLateral()
        {
            cmdType = CommandType.cmdTypePltf;
            // This default velocity applies until ReadXML or a caller replaces it; the log line
            // labels it in mm/s.
            velMms = 50;
        }
        public CommandPltfLateral(RobotState state, double vel)
        {
            cmdType = CommandType.cmdTypePltf;
            velMms = vel;
        }
        public CommandPltfLateral(float distance)
        {
            cmdType = CommandType.cmdTypePltf;
            mDistance = distance;
            velMms = 50;
        }
        public CommandPltfLateral(XmlTextReader reader, bool silent)
        {
            cmdType = CommandType.cmdTypePltf;
            velMms = 50;
            // Parsing happens inside the constructor, so a malformed element makes new throw.
            ReadXML(reader, silent);
        }

        #region XML Write Section
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;
            try
            {
                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                // Distance and Velocity are required; a missing attribute makes float.Parse throw,
                // and the failure is reported through the catch.
                mDistance = float.Parse(reader.GetAttribute("Distance"), CultureInfo.InvariantCulture);
                velMms = float.Parse(reader.GetAttribute("Velocity"), CultureInfo.InvariantCulture);
                Description = reader.GetAttribute("Descr");
                // valid is set only after all required attributes have parsed.
                valid = true;
                // silent suppresses only this info log; the error path logs regardless.
                if (!silent) log.InfoFormat("line {0} - Lateral {1}mm {2}mm/s", reader.LineNumber, mDistance, velMms);
            }
            catch
            {
                string errStr = "Could not read Lateral command correctly (line ";
                errStr += (reader.LineNumber - 4).ToString();
                errStr += ")";
                log.ErrorFormat(errStr);
                throw new Exception(errStr);
            }
            if (Description == null) Description = "";
        }

        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("Lateral");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                // Type is written as the fixed string "Time" rather than from the Type property.
                writer.WriteAttributeString("Type", "Time");
                // "0.00" rounds to two decimals, so 0.126 is written as "0.13" and 12.5 as
                // "12.50".
                writer.WriteAttributeString("Distance", mDistance.ToString("0.00", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Velocity", velMms.ToString("0.00", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Descr", Description.ToString(CultureInfo.InvariantCulture));
                writer.WriteEndElement(); // Lateral
            }
            catch (Exception)
            {
                // Failures are reported as false without logging.
                return false;
            }
            return true;
        }

        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            int result = 0;

            string str = " <Lateral Nr=\"" + cmdNr.ToString(CultureInfo.InvariantCulture) +
                "\" Type=\"Time\" Velocity=\"" + velMms.ToString("0.00", CultureInfo.InvariantCulture) +
                "\" Distance=\"" + mDistance.ToString("0.00", CultureInfo.InvariantCulture) + "\" Descr=\"" + Description +
                "\"/>";
            return result;
        }
        #endregion

        public override string ToString()
        {
            return "--- " + cmdNr.ToString() + " Fwd:   " + Predecessor.ToString("##0") + "  " +
                                                              Successor.ToString("##0");
        }
    }

}
