/*
 * Holds a command that triggers a named camera, stored in a CameraTrigger element with Nr,
 * CameraName and Descr. Unlike the platform and sound commands, a failed ReadXML does not throw.
 * It logs the error and returns with valid not set, because valid is assigned only after the
 * attributes have been read.
 */
using log4net;
using System;
using System.Xml;

namespace RobotControl.Programs
{
    public class CommandCameraTrigger : Command
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Keeps this default name until ReadXML runs; a missing CameraName attribute then sets it
        /// to null.
        /// </summary>
        public string CameraName = "MyCamera";

        public CommandCameraTrigger()
        {
        }

        public CommandCameraTrigger(XmlTextReader reader, bool silent)
        {
            ReadXML(reader, silent);
        }

        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            try
            {
                // Nr is the only attribute whose absence or bad format makes the read fail.
                cmdNr = int.Parse(reader.GetAttribute("Nr"));
                CameraName = reader.GetAttribute("CameraName");

                Description = reader.GetAttribute("Descr");
                if (!silent)
                {
                    log.InfoFormat("line {0} - Camera Trigger: {1} ", reader.LineNumber, CameraName);
                }
                valid = true;
            }
            catch
            {
                log.ErrorFormat("Could not read Camera Trigger command correctly (line {0})", reader.LineNumber - 4);
            }
            // Normalizing a null description to "" keeps WriteToXml from being handed a null Descr
            // after a read.
            if (Description == null)
            {
                Description = "";
            }
        }

        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("CameraTrigger");
                writer.WriteAttributeString("Nr", cmdNr.ToString());
                writer.WriteAttributeString("CameraName", CameraName);

                writer.WriteAttributeString("Descr", Description);
                writer.WriteEndElement();
                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }
    }
}
