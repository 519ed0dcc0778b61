/*
 * Holds a logic command that speaks a text with tone settings (volume, pan, speed, declination,
 * frequency and waveform) plus an async flag, and converts it to and from a Speak element. The
 * text constructor sets the same numeric defaults that ReadXML uses for missing attributes: volume
 * 1.0, pan 0.0, speed 10.0, declination 0.5, frequency 1330, waveform SIN (2) and not async. An element that carries
 * only Nr therefore loads with the same settings as a new command built from a text. In XML the
 * waveform is stored as its unsigned number and cast back to WaveForm when read. WriteXML writes
 * one line, then recurses along Successor and returns the number of commands written.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace RobotControl.Programs
{
    public class CommandSpeak : Command
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Starts as SIN even for the parameterless constructor. That constructor leaves every
        /// other field at zero, false or null.
        /// </summary>
        private WaveForm m_WaveForm = WaveForm.SIN;
        private string m_Text;
        private UInt32 m_Frequency;
        private float m_Volume;
        private float m_Pan;
        private float m_Speed;
        private float m_Declination;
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

        public float Declination
        {
            get { return m_Declination; }
            set { m_Declination = value; }
        }

        public UInt32 Frequency
        {
            get { return m_Frequency; }
            set { m_Frequency = value; }
        }

        public WaveForm WaveForm
        {
            get { return m_WaveForm; }
            set { m_WaveForm = value; }
        }

        public string Text
        {
            get { return m_Text; }
            set { m_Text = value; }
        }

        public CommandSpeak()
        {
            cmdType = CommandType.cmdTypeLogic;
        }

        /// <summary>
        /// Sets the full set of defaults, so a command built in code can be written out at once
        /// with sensible tone values.
        /// </summary>
        public CommandSpeak(string text)
        {
            this.m_WaveForm = WaveForm.SIN;
            this.m_Volume = 1.0f;
            this.m_Speed = 10.0f;
            this.m_Declination = 0.5f;
            this.m_Frequency = 1330;
            this.m_Pan = 0.0f;
            this.m_IsAsync = false;

            this.m_Text = text;
        }

        public CommandSpeak(XmlTextReader reader, bool silent)
        {
            cmdType = CommandType.cmdTypeLogic;
            ReadXML(reader, silent);
        }

        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;

            try
            {
                // Nr is required; all other attributes fall back to the defaults given after ??.
                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);

                Description = reader.GetAttribute("Descr");

                m_Text = reader.GetAttribute("Text") ?? "";
                m_Volume = float.Parse(reader.GetAttribute("Volume") ?? "1.0", CultureInfo.InvariantCulture);
                m_Pan = float.Parse(reader.GetAttribute("Pan") ?? "0.0", CultureInfo.InvariantCulture);
                m_Speed = float.Parse(reader.GetAttribute("Speed") ?? "10.0", CultureInfo.InvariantCulture);
                m_Declination = float.Parse(reader.GetAttribute("Declination") ?? "0.5", CultureInfo.InvariantCulture);
                // UInt32.Parse rejects text such as "-5" or "1330.0", and a rejected value fails
                // the whole read.
                m_Frequency = UInt32.Parse(reader.GetAttribute("Frequency") ?? "1330", CultureInfo.InvariantCulture);
                // The enum cast does not check the number, so an undefined value such as 99 is
                // kept as it is and written back unchanged.
                m_WaveForm = (WaveForm)UInt32.Parse(reader.GetAttribute("WaveForm") ?? "2", CultureInfo.InvariantCulture);
                m_IsAsync = bool.Parse(reader.GetAttribute("IsAsync") ?? "false");
                valid = true;
            }
            catch
            {
                // The failure is logged and rethrown as a plain Exception, like the other command
                // readers in this group.
                string errMsg = "Could not read Speak command correctly (line ";
                errMsg += (reader.LineNumber - 4).ToString();
                errMsg += ")";
                log.ErrorFormat(errMsg);
                throw new Exception(errMsg);
            }
            // Normalizing a null description to "" means the writers never get a null Descr from a
            // read.
            if (Description == null)
            {
                Description = "";
            }
        }

        /// <summary>
        /// Writes the waveform as its number, so ReadXML's cast restores it. The floats use the
        /// invariant default format, for example "0.5". Any writer exception is swallowed and
        /// returned as false.
        /// </summary>
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("Speak");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Text", m_Text);
                writer.WriteAttributeString("Volume", m_Volume.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Pan", m_Pan.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Speed", m_Speed.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Declination", m_Declination.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Frequency", m_Frequency.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("WaveForm", ((uint)m_WaveForm).ToString(CultureInfo.InvariantCulture));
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
        /// Walks the chain the same way as CommandSound: it writes this command's line, then its
        /// successor's lines, and counts itself last.
        /// </summary>
        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            int command_count = 0;

            String line = "\t<Speak Nr=\"" + cmdNr.ToString() + "\"";
            line += " Text=\"" + System.Security.SecurityElement.Escape(m_Text) + "\"";
            line += " Volume=\"" + this.m_Volume.ToString(CultureInfo.InvariantCulture) + "\"";
            line += " Pan=\"" + this.m_Pan.ToString(CultureInfo.InvariantCulture) + "\"";
            line += " Speed=\"" + this.m_Speed.ToString(CultureInfo.InvariantCulture) + "\"";
            line += " Declination=\"" + this.m_Declination.ToString(CultureInfo.InvariantCulture) + "\"";
            line += " Frequency=\"" + this.m_Frequency.ToString(CultureInfo.InvariantCulture) + "\"";
            // The waveform is cast to uint so the number is written, not the enum name, matching
            // what ReadXML parses.
            line += " WaveForm=\"" + ((uint)this.m_WaveForm).ToString(CultureInfo.InvariantCulture) + "\"";
            line += " Descr=\"" + System.Security.SecurityElement.Escape(this.Description) + "\"";
            line += " IsAsync=\"" + this.m_IsAsync.ToString(CultureInfo.InvariantCulture) + "\"";

            if (flagDebugSuccessor)
            {
                line += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
            }

            line += "/>";
            sw.WriteLine(line);

            // Only positive successor indices are followed; 0 or less ends the chain here.
            if (Successor > 0)
            {
                command_count = cmdList[Successor].WriteXML(cmdList, sw);
            }

            // Adds one for this command. A speak command followed by two more commands returns 3.
            command_count += 1;
            return command_count;
        }

        public override string ToString()
        {
            return "--- " + cmdNr.ToString() + " Speak:  " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
        }
    }
}
