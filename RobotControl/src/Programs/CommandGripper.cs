/*
 * Moves the gripper to a target position (aperture). The Gripper element carries it as the
 * whole-number Position attribute.
 */
using log4net;
using System;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace RobotControl.Programs
{
    /// <summary>
    /// Command to open or close the gripper to a position
    /// </summary>
    public class CommandGripper : Command
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Target aperture of the gripper.
        /// </summary>
        public int targetPos;

        public CommandGripper()
        {
            cmdType = CommandType.cmdTypeLogic;
        }

        public CommandGripper(XmlTextReader reader, bool silent)
        {
            cmdType = CommandType.cmdTypeLogic;
            ReadXML(reader, silent);
        }

        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            // Valid is cleared first, so a command whose read fails is left marked invalid when
            // the exception below propagates.
            valid = false;
            try
            {
                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                // A missing Position attribute or a non-integer value such as "12.5" makes
                // int.Parse throw and lands in the catch; the invariant culture keeps the number
                // format independent of the machine's locale.
                targetPos = int.Parse(reader.GetAttribute("Position"), CultureInfo.InvariantCulture);
                Description = reader.GetAttribute("Descr");

                if (!silent)
                {
                    log.InfoFormat("line {0} - Gripper {1}", reader.LineNumber, targetPos);
                }
                valid = true;
            }
            catch
            {
                string s = "Could not read Gripper command correctly (line ";
                s += (reader.LineNumber - 4).ToString();
                s += ")";
                log.ErrorFormat(s);
                // The caught exception is dropped; only this message reaches the caller.
                throw new Exception(s);
            }

            // Descr is optional; turning null into an empty string means WriteToXml always writes
            // the attribute.
            if (Description == null)
                Description = "";
        }

        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("Gripper");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Position", targetPos.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Descr", Description);
                writer.WriteEndElement();

                return true;
            }
            catch (Exception)
            {
                // Writer errors are reported to the caller as false instead of being thrown.
                return false;
            }
        }
    }
}
