/*
 * Describes a joint, or point-to-point, move whose target is given in joint coordinates: robot
 * axes a1 to a6 in axis[0] to axis[5] and the extra axes e1 to e3 in axis[6] to axis[8] of a
 * RobotState. The target comes either from numeric attributes or, when coordSource is "Variable",
 * from a named variable; then only the name is kept and targetPos is a default state. ReadXML
 * clamps the velocity percentage and throws after logging when a required attribute is bad.
 */
using log4net;
using RobotControl.DataTypes;
using System;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace RobotControl.Programs
{
    /// <summary>
    /// Implement a command to move to a joint position ('point to point') given in joint coordinates.
    /// </summary>
    public class CommandJoint : Command
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public RobotState targetPos;//target joints
        /// <summary>
        /// Any value other than exactly "Variable", including null, is treated as numeric
        /// coordinates by both reading and writing.
        /// </summary>
        public string coordSource = "Numerical"; // source type for coordinates - "Numerical" or "Variable"
        /// <summary>
        /// Used only when coordSource is "Variable"; it is lowercased when read from XML.
        /// </summary>
        public string varName = "testVar";
        /// <summary>
        /// Kept as text. ReadXML replaces it only with an attribute longer than two characters.
        /// </summary>
        public string abortCondition = "false";

        /// <summary>
        /// Constructor of a joint move to the zero position.
        /// </summary>
        public CommandJoint()
        {
            cmdType = CommandType.cmdTypeMotionJoint;
            targetPos = new RobotState();
        }

        /// <summary>
        /// Construct a command from an xml file
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="silent"></param>
        public CommandJoint(XmlTextReader reader, bool silent)
        {
            cmdType = CommandType.cmdTypeMotionJoint;
            targetPos = new RobotState();
            ReadXML(reader, silent);
        }

        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;
            coordSource = reader.GetAttribute("Source");

            string abortSt = reader.GetAttribute("AbortCondition");
            if (abortSt != null && abortSt.Length > 2)
                abortCondition = abortSt;

            try
            {
                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);

                // Clamped to 0 to 100.
                velPercent = double.Parse(reader.GetAttribute("velPercent"), CultureInfo.InvariantCulture);
                if (velPercent < 0) velPercent = 0;
                else if (velPercent > 100) velPercent = 100;

                accelerationPercent = float.Parse(reader.GetAttribute("acc"), CultureInfo.InvariantCulture);
                smoothness = float.Parse(reader.GetAttribute("smooth"), CultureInfo.InvariantCulture);

                if (coordSource == "Variable")
                {
                    // A missing VariableName makes ToLower throw, which reaches the error path below.
                    varName = reader.GetAttribute("VariableName").ToLower();
                    targetPos = new RobotState();

                    if (!silent)
                    {
                        log.InfoFormat("line {0} - Joint {1} vel {2}", reader.LineNumber, varName, velPercent);
                    }
                }
                else
                {
                    RobotState rs = new RobotState();
                    rs.axis[0] = double.Parse(reader.GetAttribute("a1"), CultureInfo.InvariantCulture);
                    rs.axis[1] = double.Parse(reader.GetAttribute("a2"), CultureInfo.InvariantCulture);
                    rs.axis[2] = double.Parse(reader.GetAttribute("a3"), CultureInfo.InvariantCulture);
                    rs.axis[3] = double.Parse(reader.GetAttribute("a4"), CultureInfo.InvariantCulture);
                    rs.axis[4] = double.Parse(reader.GetAttribute("a5"), CultureInfo.InvariantCulture);
                    rs.axis[5] = double.Parse(reader.GetAttribute("a6"), CultureInfo.InvariantCulture);

                    // The extra axes are optional as a group: if any of them is missing or bad, all
                    // three become 0.
                    try
                    {
                        double e1 = double.Parse(reader.GetAttribute("e1"), CultureInfo.InvariantCulture);
                        double e2 = double.Parse(reader.GetAttribute("e2"), CultureInfo.InvariantCulture);
                        double e3 = double.Parse(reader.GetAttribute("e3"), CultureInfo.InvariantCulture);
                        rs.axis[6] = e1;
                        rs.axis[7] = e2;
                        rs.axis[8] = e3;
                    }
                    catch
                    {
                        rs.axis[6] = rs.axis[7] = rs.axis[8] = 0;
                    }
                    targetPos = rs;

                    if (!silent)
                    {
                        log.InfoFormat("line {0} - Joint {1} {2} {3} {4} {5} {6} vel {7}", reader.LineNumber,
                            rs.axis[0], rs.axis[1], rs.axis[2], rs.axis[3], rs.axis[4], rs.axis[5], velPercent);
                    }
                }

                Description = reader.GetAttribute("Descr");

                valid = true;
            }
            catch
            {
                string error = "Could not read Joint command correctly (line ";
                error += (reader.LineNumber - 4).ToString();
                error += ")";

                log.ErrorFormat(error);
                throw new System.Exception(error);
            }

            if (Description == null)
                Description = "";
        }

        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                EliminateNonexistentJoints(ref targetPos);

                writer.WriteStartElement("Joint");
                writer.WriteAttributeString("AbortCondition", abortCondition);
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Source", coordSource);
                writer.WriteAttributeString("velPercent", velPercent.ToString("0.#", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("acc", accelerationPercent.ToString("0.#", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("smooth", smoothness.ToString("0.#", CultureInfo.InvariantCulture));
                if (coordSource == "Variable")
                {
                    writer.WriteAttributeString("VariableName", varName);
                }
                else
                {
                    // Every joint value is rounded to two decimals.
                    writer.WriteAttributeString("a1", targetPos.axis[0].ToString("0.##", CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("a2", targetPos.axis[1].ToString("0.##", CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("a3", targetPos.axis[2].ToString("0.##", CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("a4", targetPos.axis[3].ToString("0.##", CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("a5", targetPos.axis[4].ToString("0.##", CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("a6", targetPos.axis[5].ToString("0.##", CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("e1", targetPos.axis[6].ToString("0.##", CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("e2", targetPos.axis[7].ToString("0.##", CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("e3", targetPos.axis[8].ToString("0.##", CultureInfo.InvariantCulture));
                }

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
