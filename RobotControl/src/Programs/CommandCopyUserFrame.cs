/*
 * Holds a command that copies one user frame to another, stored as a source and a destination
 * frame name. The command is built either from two names or from a program XML element. When read
 * from XML, both names are lowercased and the command is marked valid only if every required
 * attribute parsed. WriteToXml emits a CopyUserFrame element through an XmlTextWriter. WriteXML
 * formats the same element as a text line and then recurses into the command at index Successor of
 * the shared list, so one call writes a whole chain.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

namespace RobotControl.Programs
{
    // command for copying a user frame
    public class CommandCopyUserFrame : Command
    {
        // Logger
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        // Source and destination user frame
        private string m_Source;
        /// <summary>
        /// The first constructor stores both names as given, while ReadXML lowercases them, so code
        /// comparing frame names should expect either case.
        /// </summary>
        private string m_Destination;

        public CommandCopyUserFrame(string source, string destination )
        {
            m_Source = source;
            m_Destination = destination;
        }

        public string SourceFrame
        {
            get { return m_Source; }
            set { m_Source = value; }
        }

        public string DestinationFrame
        {
            get { return m_Destination; }
            set { m_Destination = value; }
        }

        public CommandCopyUserFrame(XmlTextReader reader, bool silent)
        {
            ReadXML(reader, silent);
        }

        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            // Starts false so that any parse failure below leaves the command marked invalid.
            valid = false;

            try
            {
                // A missing or non-numeric attribute throws here. Missing Source or Destination
                // attributes throw at ToLower on null. Both land in the catch, which logs and does
                // not rethrow.
                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                m_Source = reader.GetAttribute("Source").ToLower();
                m_Destination = reader.GetAttribute("Destination").ToLower();

                Description = reader.GetAttribute("Descr");

                if (!silent)
                {
                    log.InfoFormat("line {0} - CopyUserFrame: {1} to {2}", reader.LineNumber, m_Source, m_Destination);
                }

                valid = true;
            }
            catch
            {
                log.ErrorFormat("Could not read CopyUserFrame command.", reader.LineNumber);
            }

            // Guarantees a non-null Description, because both writers put it straight into an
            // attribute.
            if (Description == null)
                Description = "";
        }

        #region WriteXML

        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("CopyUserFrame");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Source", m_Source);
                writer.WriteAttributeString("Destination", m_Destination);

                writer.WriteAttributeString("Descr", Description);

                writer.WriteEndElement();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Returns how many elements were written: this one plus whatever the successor chain
        /// wrote. For example, A linked to B, with B's Successor 0, returns 1 + 1 = 2.
        /// </summary>
        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            int numEntries = 0;
            string str = "\t<CopyUserFrame Nr=\"" + cmdNr.ToString() + "\" "
                + "Source=\"" + System.Security.SecurityElement.Escape(m_Source) + "\" "
                + "Destination=\"" + System.Security.SecurityElement.Escape(m_Destination)
                + "\" Descr=\"" + System.Security.SecurityElement.Escape(Description);

            str += "\" />";
            sw.WriteLine(str);

            // A Successor of zero or less ends the chain; a positive value is an index into
            // cmdList.
            if (Successor > 0)
            {
                numEntries = cmdList[Successor].WriteXML(cmdList, sw);
            }

            numEntries += 1;
            return numEntries;
        }

        public override string ToString()
        {
            // The "##0" format shows at least one digit, so a link of 0 prints as "0".
            return "--- " + cmdNr.ToString() + " CopyUserFrame:  " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
        }
    }
}
