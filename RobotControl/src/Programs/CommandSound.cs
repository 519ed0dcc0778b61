/*
 * Holds a logic command that plays a named sound with a volume, a pan, a speed and an async flag,
 * and converts it to and from a Sound element. ReadXML requires only Nr and fills in defaults for
 * the other attributes: volume 1.0, pan 0.0, speed 10.0 and not async. There are two writers.
 * WriteToXml emits one element through an XmlTextWriter. WriteXML writes a raw line to a
 * StreamWriter and then recurses into the successor command to write the rest of the chain,
 * returning how many commands it wrote.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace RobotControl.Programs
{
    public class CommandSound : Command
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private string m_SoundName;
        private float m_Volume;
        private float m_Pan;
        private float m_Speed;
        private bool m_IsAsync;

        public bool IsAsync
        {
            get { return m_IsAsync; }
            set { m_IsAsync = value; }
        }

        public float Volume
        {
            get { return m_Volume; }
            set { m_Volume = value; }
        }

        public float Pan
        {
            get { return m_Pan; }
            set { m_Pan = value; }
        }

        public float Speed
        {
            get { return m_Speed; }
            set { m_Speed = value; }
        }

        public string SoundName
        {
            get { return m_SoundName; }
            set { m_SoundName = value; }
        }

        public CommandSound()
        {
            cmdType = CommandType.cmdTypeLogic;
        }

        /// <summary>
        /// Sets only the name and a volume of 1. Pan, speed and IsAsync keep their field defaults
        /// of 0, 0 and false, so the speed differs from the 10.0 that ReadXML uses when the
        /// attribute is missing.
        /// </summary>
        public CommandSound(string soundName)
        {
            this.m_SoundName = soundName;
            this.m_Volume = 1;
        }

        public CommandSound(XmlTextReader reader, bool silent)
        {
            cmdType = CommandType.cmdTypeLogic;
            ReadXML(reader, silent);
        }

        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;

            try
            {
                // Nr is the only required attribute; a missing or non-numeric value throws and is
                // rethrown from the catch below.
                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                Description = reader.GetAttribute("Descr");

                m_SoundName = reader.GetAttribute("SoundName") ?? "";
                // The ?? supplies the default text before parsing, so a missing Volume parses as
                // "1.0" instead of failing. A value that is present but malformed, such as "loud",
                // still throws.
                m_Volume = float.Parse(reader.GetAttribute("Volume") ?? "1.0", CultureInfo.InvariantCulture);
                m_Pan = float.Parse(reader.GetAttribute("Pan") ?? "0.0", CultureInfo.InvariantCulture);
                m_Speed = float.Parse(reader.GetAttribute("Speed") ?? "10.0", CultureInfo.InvariantCulture);
                // bool.Parse ignores case, so both the "True" written by bool.ToString and a
                // hand-written "true" are accepted.
                m_IsAsync = bool.Parse(reader.GetAttribute("IsAsync") ?? "false");
                valid = true;
            }
            catch
            {
                string errMsg = "Could not read Sound command correctly (line ";
                errMsg += (reader.LineNumber - 4).ToString();
                errMsg += ")";
                log.ErrorFormat(errMsg);
                throw new Exception(errMsg);
            }
            if (Description == null)
            {
                Description = "";
            }
        }

        /// <summary>
        /// WriteAttributeString escapes the attribute values. The floats use the invariant default
        /// format, so 0.5 is written as "0.5", not "0.50".
        /// </summary>
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("Sound");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("SoundName", m_SoundName);
                writer.WriteAttributeString("Volume", m_Volume.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Pan", m_Pan.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Speed", m_Speed.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Descr", Description);
                writer.WriteAttributeString("IsAsync", m_IsAsync.ToString(CultureInfo.InvariantCulture));

                writer.WriteEndElement();
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Writes this command as one tab-indented line, then follows Successor as an index into
        /// cmdList. A Successor of 0 or less ends the chain, so cmdList[0] is never reached from
        /// here.
        /// </summary>
        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            int command_count = 0;

            String line = "\t<Sound Nr=\"" + cmdNr.ToString() + "\"";
            line += " SoundName=\"" + System.Security.SecurityElement.Escape(m_SoundName) + "\"";
            line += " Volume=\"" + this.m_Volume.ToString(CultureInfo.InvariantCulture) + "\"";
            line += " Pan=\"" + this.m_Pan.ToString(CultureInfo.InvariantCulture) + "\"";
            line += " Speed=\"" + this.m_Speed.ToString(CultureInfo.InvariantCulture) + "\"";
            line += " Descr=\"" + System.Security.SecurityElement.Escape(this.Description) + "\"";
            line += " IsAsync=\"" + this.m_IsAsync.ToString(CultureInfo.InvariantCulture) + "\"";

            // The debug flag adds the three successor indices as one space-separated Successor
            // attribute, for example "4 0 0".
            if (flagDebugSuccessor)
            {
                line += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
            }

            line += "/>";
            sw.WriteLine(line);

            // The recursion goes one level deeper for each command in the chain, and the
            // successor's count becomes the base of this one's.
            if (Successor > 0)
            {
                command_count = cmdList[Successor].WriteXML(cmdList, sw);
            }

            // Adds one for this command. The last command in a chain returns 1, the one before it
            // returns 2, and so on.
            command_count += 1;
            return command_count;
        }

        public override string ToString()
        {
            return "--- " + cmdNr.ToString() + " Sound:  " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
        }
    }
}
