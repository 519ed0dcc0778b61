/*
 * Sets or resets one digital output of a robot program: a local output (DOut) or a global signal
 * (GSig). The channel is zero-based here and in the file; the editor shows it one-based. The
 * Output element carries the kind as the channel's prefix, "DOut3" or "GSig3", as Path does, and
 * the state as "true" or "false".
 */
using log4net;
using System;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace RobotControl.Programs
{
    /// <summary>
    /// Command to switch a digital output or a global signal
    /// </summary>
    public class CommandDIO : Command
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// True for a local digital output (DOut), false for a global signal (GSig).
        /// </summary>
        public bool local = true;
        /// <summary>
        /// True switches the output on, false off.
        /// </summary>
        public bool state = true;
        /// <summary>
        /// Zero-based channel number.
        /// </summary>
        public int channel;

        public CommandDIO()
        {
            cmdType = CommandType.cmdTypeLogic;
        }

        public CommandDIO(XmlTextReader reader, bool silent)
        {
            cmdType = CommandType.cmdTypeLogic;
            ReadXML(reader, silent);
        }

        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;
            try
            {
                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);

                // The four-letter prefix sets local and the rest is the number; any other prefix
                // or a missing attribute ends in the error below.
                string ch = reader.GetAttribute("Channel");
                if (ch.StartsWith("DOut"))
                {
                    local = true;
                }
                else if (ch.StartsWith("GSig"))
                {
                    local = false;
                }
                else
                {
                    throw new Exception("unknown output type");
                }
                channel = int.Parse(ch.Substring(4), CultureInfo.InvariantCulture);
                state = bool.Parse(reader.GetAttribute("State"));
                Description = reader.GetAttribute("Descr");

                if (!silent)
                {
                    log.InfoFormat("line {0} - Output {1} {2}", reader.LineNumber, ch, state);
                }
                valid = true;
            }
            catch
            {
                string s = "Could not read Output command correctly (line ";
                s += (reader.LineNumber - 4).ToString();
                s += ")";
                log.ErrorFormat(s);
                throw new Exception(s);
            }

            if (Description == null)
                Description = "";
        }

        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("Output");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Channel", (local ? "DOut" : "GSig") + channel.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("State", state ? "true" : "false");
                writer.WriteAttributeString("Descr", Description);
                writer.WriteEndElement();

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
