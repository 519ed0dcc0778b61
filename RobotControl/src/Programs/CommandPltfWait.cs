/*
 * Represents a timed pause of the platform for a number of seconds. ReadXML takes the number,
 * seconds and description from a Wait element and marks the command valid. WriteToXml writes them
 * back with the constant type Time and the attribute Platform, by which Command.FromXML tells it
 * apart from a logic wait. Every constructor sets the platform command type, and the reader
 * constructor parses the element immediately.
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
    public class CommandPltfWait : Command
    {
        #region private properties
        /// <summary>
        /// the loggging interface
        /// </summary>
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The wait duration in seconds, read from and written to the Seconds attribute.
        /// </summary>
        float mTime;
        #endregion

        #region properties
        public float Time
        {
            get { return mTime; }
            set { mTime = value; }
        }
        #endregion
        
        public CommandPltfWait()
        {
            cmdType = CommandType.cmdTypePltf;
        }
        public CommandPltfWait(float time)
        {
            cmdType = CommandType.cmdTypePltf;
            mTime = time;
        }
        /// <summary>
        /// The state argument is not used, so Time stays 0.
        /// </summary>
        public CommandPltfWait(RobotState dp)
        {
            cmdType = CommandType.cmdTypePltf;
        }
        public CommandPltfWait(XmlTextReader reader, bool silent)
        {
            cmdType = CommandType.cmdTypePltf;
            // A malformed element makes construction throw.
            ReadXML(reader, silent);
        }

        #region XML Write Section
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;
            try
            {
                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                // A missing Seconds attribute makes float.Parse throw, so the command is rejected
                // rather than left with a zero time.
                mTime = float.Parse(reader.GetAttribute("Seconds"), CultureInfo.InvariantCulture);
                Description = reader.GetAttribute("Descr");
                valid = true;
                // The info log shows the reader's line, whereas the error path reports that line
                // minus 4.
                if (!silent) log.InfoFormat("line {0} - Wait for {1} seconds", reader.LineNumber, mTime);
            }
            catch
            {
                string errStr = "Could not read Wait command correctly (line ";
                errStr += (reader.LineNumber - 4).ToString();
                errStr += ")";
                log.ErrorFormat(errStr);
                throw new Exception(errStr);
            }
            // Descr is optional; null becomes empty so that writing does not dereference null.
            if (Description == null) Description = "";
        }

        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("Wait");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Type", "Time");
                writer.WriteAttributeString("Platform", "true");
                // Seconds uses the default float format rather than two decimals, so 1.5 is
                // written as "1.5".
                writer.WriteAttributeString("Seconds", mTime.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Descr", Description.ToString(CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }
            catch (Exception)
            {
                // Failures return false without logging.
                return false;
            }
            return true;
        }

        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            int result = 0;

            string str = " <Wait Nr=\"" + cmdNr.ToString(CultureInfo.InvariantCulture) +
                "\" Type=\"Time\" Seconds=\"" + mTime.ToString(CultureInfo.InvariantCulture) + "\" Descr=\"" + Description +
                "\"/>";
            return result;
        }
        #endregion

        public override string ToString()
        {
            return "--- " + cmdNr.ToString() + " Wait:   " + Predecessor.ToString("##0") + "  " +
                                                                Successor.ToString("##0");
        }
    }

}
