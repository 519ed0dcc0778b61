/*
 * Holds a camera command that names a camera and two program variables, one for a target position
 * and one for a model class, stored in a Camera element. ReadXML lower-cases both variable names,
 * so "MyPosVar" in the file is held as, and written back as, "myposvar". Like CameraTrigger, a
 * failed read is logged instead of thrown, and valid is set only on success.
 */
using log4net;
using System;
using System.Xml;

namespace RobotControl.Programs
{
    public class CommandCamera : Command
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public string CameraName = "MyCamera";
        public string VariableTargetPosName = "myPosVar";
        public string VariableModelClassName = "myNrVar";

        public CommandCamera()
        {
            // A command built in code is valid at once with the default names. The XML constructor
            // becomes valid only if ReadXML succeeds.
            valid = true;
        }

        public CommandCamera(XmlTextReader reader, bool silent)
        {
            ReadXML(reader, silent);
        }

        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            try
            {
                cmdNr = int.Parse(reader.GetAttribute("Nr"));
                CameraName = reader.GetAttribute("CameraName");
                // VarTargetPos and VarModelClass are required: if one is missing, ToLower on null
                // throws and the read ends in the catch. By then the fields before it may already
                // have been overwritten.
                VariableTargetPosName = reader.GetAttribute("VarTargetPos").ToLower();
                VariableModelClassName = reader.GetAttribute("VarModelClass").ToLower();

                Description = reader.GetAttribute("Descr");
                if (!silent)
                {
                    log.InfoFormat("line {0} - Camera: {1} position: {2} model: {3}", reader.LineNumber, CameraName, VariableTargetPosName, VariableModelClassName);
                }
                valid = true;
            }
            catch
            {
                log.ErrorFormat("Could not read Camera command correctly (line {0})", reader.LineNumber - 4);
            }
            if (Description == null)
            {
                Description = "";
            }
        }

        /// <summary>
        /// Writes the names as they are held, so lower-cased names read from a file go back out in
        /// lower case.
        /// </summary>
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("Camera");
                writer.WriteAttributeString("Nr", cmdNr.ToString());
                writer.WriteAttributeString("CameraName", CameraName);
                writer.WriteAttributeString("VarTargetPos", VariableTargetPosName);
                writer.WriteAttributeString("VarModelClass", VariableModelClassName);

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
