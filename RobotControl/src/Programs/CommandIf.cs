/*
 * Opens an If block of a robot program: the commands up to the matching Else or EndIf marker run
 * when the condition expression holds. The condition is kept as raw text and written to and read
 * from the Condition attribute of an If element; the Else and EndIf markers are elements of their own.
 */
using log4net;
using System;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace RobotControl.Programs
{
    /// <summary>
    /// Command to branch on a condition
    /// </summary>
    public class CommandIf : Command
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The condition as typed, not checked here.
        /// </summary>
        public string expression = "";

        public CommandIf()
        {
            cmdType = CommandType.cmdTypeLogic;
        }

        public CommandIf(XmlTextReader reader, bool silent)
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
                expression = reader.GetAttribute("Condition") ?? "";
                Description = reader.GetAttribute("Descr");

                if (!silent)
                {
                    log.InfoFormat("line {0} - If {1}", reader.LineNumber, expression);
                }
                valid = true;
            }
            catch
            {
                string s = "Could not read If command correctly (line ";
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
                writer.WriteStartElement("If");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Condition", expression);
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
