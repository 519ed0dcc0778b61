/*
 * Holds a platform rotation by an angle at an angular velocity and maps it to and from a Rotate
 * element in the program XML. ReadXML parses Nr, Angle and Velocity with the invariant culture. It
 * marks the command valid only once all three have parsed; otherwise it logs the error and
 * rethrows it. WriteToXml always writes Type as "Time" and formats the angle and velocity with two
 * decimals.
 */
using log4net;
using RobotControl.DataTypes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace RobotControl.Programs
{
    public class CommandPltfRotate : Command
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The angle in degrees, as logged by ReadXML and stored in the Angle attribute.
        /// </summary>
        private float mAngle;
        private string mType;

        public float Angle
        {
            get { return mAngle; }
            set { mAngle = value; }
        }
        public string Type
        {
            get { return mType; }
            set { mType = value; }
        }

        /// <summary>
        /// Sets no angle or velocity, so both keep the values the field and the base class start
        /// with.
        /// </summary>
        public CommandPltfRotate()
        {
            cmdType = CommandType.cmdTypePltf;
        }
        public CommandPltfRotate(float angle)
        {
            cmdType = CommandType.cmdTypePltf;
            this.mAngle = angle;
            // This constructor sets the velocity to the fixed value 0.1.
            this.velDegree = 0.1;
        }
        public CommandPltfRotate(RobotState dp, double vel)
        {
            cmdType = CommandType.cmdTypePltf;
            this.velDegree = vel;
        }
        public CommandPltfRotate(XmlTextReader reader, bool silent)
        {
            cmdType = CommandType.cmdTypePltf;
            ReadXML(reader, silent);
        }
        /// <summary>
        /// Expects the reader to be on a Rotate element. Angle and Velocity are required; a missing
        /// one throws inside float.Parse and ends in the catch.
        /// </summary>
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;

            try
            {
                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);

                this.mAngle = float.Parse(reader.GetAttribute("Angle"), CultureInfo.InvariantCulture);


                this.velDegree = float.Parse(reader.GetAttribute("Velocity"), CultureInfo.InvariantCulture);

                string type = reader.GetAttribute("Type");

                Description = reader.GetAttribute("Descr");
                // Reached only after Nr, Angle and Velocity have all parsed, so a failed read
                // leaves valid false before the exception is rethrown.
                valid = true;
                // When silent is true, the per-command info line is skipped. Otherwise the angle
                // and velocity are logged with the reader's current line.
                if (!silent)
                {
                    log.InfoFormat("line {0} - Rotate {1}deg {2}deg/s", reader.LineNumber, this.mAngle, (this.velDegree));
                }
            }
            catch
            {
                // The failure is logged and rethrown as a plain Exception, the same as in the
                // MoveTo command.
                string errMsg = "Could not read Rotate command correctly (line ";
                errMsg += (reader.LineNumber - 4).ToString();
                errMsg += ")";
                log.ErrorFormat(errMsg);
                throw new Exception(errMsg);
            }
            // Normalizing a null description to "" keeps Description.ToString in WriteToXml from
            // throwing.
            if (Description == null)
            {
                Description = "";
            }
        }
        /// <summary>
        /// Writes the constant "Time" as Type, whatever mType holds. A 90-degree turn is saved as
        /// "90.00". Unlike MoveTo, a writer exception is swallowed without logging and reported
        /// only as false.
        /// </summary>
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("Rotate");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Type", "Time");
                writer.WriteAttributeString("Angle", this.mAngle.ToString("0.00", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Velocity", this.velDegree.ToString("0.00", CultureInfo.InvariantCulture));

                writer.WriteAttributeString("Descr", Description.ToString(CultureInfo.InvariantCulture));

                writer.WriteEndElement();
            }
            catch (System.Exception)
            {
                return false;
            }
            return true;
        }
        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            int command_count = 0;

            String line = " <Rotate Nr=\"" + cmdNr.ToString(CultureInfo.InvariantCulture) +
                         "\" Type=\"Time\"" +
                         " Velocity=\"" + this.velDegree.ToString("0.00", CultureInfo.InvariantCulture) +

                         "\" Angle=\"" + this.mAngle.ToString("0.00", CultureInfo.InvariantCulture) +
                         "\" Descr=\"" + this.Description + "\"" +
                         "/>";

            return command_count;
        }

        public override string ToString()
        {
            return "--- " + cmdNr.ToString() + " Rot:   " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
        }
    }
}
