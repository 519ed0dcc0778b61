/*
 * A comment line of a robot program. It does nothing when run and carries only its number and its
 * text, which is the Description, in a Comment element.
 */
using log4net;
using System;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace RobotControl.Programs
{
    /// <summary>
    /// Command holding only a comment text
    /// </summary>
    public class CommandComment : Command
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// A new comment has nothing to fill in, so it is valid at once.
        /// </summary>
        public CommandComment()
        {
            cmdType = CommandType.cmdTypeLogic;
            valid = true;
        }

        public CommandComment(XmlTextReader reader, bool silent)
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
                Description = reader.GetAttribute("Descr");

                if (!silent)
                {
                    log.InfoFormat("line {0} - Comment {1}", reader.LineNumber, Description);
                }
                valid = true;
            }
            catch
            {
                string s = "Could not read Comment command correctly (line ";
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
                writer.WriteStartElement("Comment");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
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
