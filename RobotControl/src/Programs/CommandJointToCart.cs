/*
 * Describes a joint, or point-to-point, move whose target is given in Cartesian terms. The target
 * holds position x, y, z, orientation A, B, C and three extra axes e1 to e3, which are stored in
 * axis[6] to axis[8] of a RobotState. The target comes either from numeric attributes or, when
 * coordSource is "Variable", from a named variable; then only the name is kept and targetPos is a
 * default state. ReadXML clamps the velocity percentage, falls back to the base frame, and throws
 * after logging when a required attribute is bad. Before writing coordinates, the writers pass
 * targetPos by reference through EliminateNonexistentJoints. WriteXML then continues along the
 * Successor chain.
 */
using log4net;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

namespace RobotControl.Programs
{
    /// <summary>
    /// Implement a command to move to a joint- position ('point to point') using cartesian coordinates.
    /// </summary>
    public class CommandJointToCart : Command
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public RobotState startPos;
        public RobotState targetPos;//target point
        public string frameOfReference; // coordinate frame for motion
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
        /// Kept as text. ReadXML replaces it only with an attribute longer than two characters, so
        /// a missing or very short attribute keeps the current value.
        /// </summary>
        public string abortCondition = "false";

        /// <summary>
        /// Constructor to construct a joint point to point movement
        /// </summary>
        public CommandJointToCart()
        {
            // All nine axes of the target start at zero, and the velocity starts at 50 percent.
            cmdType = CommandType.cmdTypeMotionJoint;           
            targetPos = new RobotState();
            targetPos.axis[0] = 0.0;
            targetPos.axis[1] = 0.0;
            targetPos.axis[2] = 0.0;
            targetPos.axis[3] = 0.0;
            targetPos.axis[4] = 0.0;
            targetPos.axis[5] = 0.0;
            targetPos.axis[6] = 0.0;
            targetPos.axis[7] = 0.0;
            targetPos.axis[8] = 0.0;
            velPercent = 50;
        }

        /// <summary>
        /// Construct a joint to point command.
        /// </summary>
        /// <param name="dp"></param>
        /// <param name="vel"></param>
        public CommandJointToCart(RobotState dp, double vel, string frameOfReference)
        {
            // The command is valid at once because the pose is supplied directly, with no parsing.
            cmdType = CommandType.cmdTypeMotionJoint;

            this.targetPos = new RobotState();
            // Requires dp to have at least nine axes; a shorter array throws
            // IndexOutOfRangeException here.
            for (int i = 0; i < 9; i++)
                this.targetPos.axis[i] = dp.axis[i];
            this.velPercent = vel;
            valid = true;
            this.frameOfReference = frameOfReference;

            this.targetPos = new RobotState(dp);
        }

        /// <summary>
        /// Construct a command from an xml file
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="silent"></param>
        public CommandJointToCart(XmlTextReader reader, bool silent)
        {
            cmdType = CommandType.cmdTypeMotionJoint;
            // ReadXML runs first. If it throws, the constructor throws and the velocity limits
            // below are never set.
            ReadXML(reader, silent);

            // Commands loaded from XML get a limit of 90 for each of the nine joints; the other
            // constructors leave jointMaxVelocities as inherited.
            jointMaxVelocities = new double[9];
            jointMaxVelocities[0] = 90;
            jointMaxVelocities[1] = 90;
            jointMaxVelocities[2] = 90;
            jointMaxVelocities[3] = 90;
            jointMaxVelocities[4] = 90;
            jointMaxVelocities[5] = 90;
            jointMaxVelocities[6] = 90;
            jointMaxVelocities[7] = 90;
            jointMaxVelocities[8] = 90;
        }

        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;
            // Read outside the try, so a missing Source attribute gives null rather than an error,
            // and the target is then read as numeric.
            coordSource = reader.GetAttribute("Source");

            string abortSt = reader.GetAttribute("AbortCondition");
            if (abortSt != null && abortSt.Length > 2)
                abortCondition = abortSt;

            try {
                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);

                // Clamped to 0 to 100; for example, 150 becomes 100 and -5 becomes 0.
                velPercent = double.Parse(reader.GetAttribute("velPercent"), CultureInfo.InvariantCulture);
                if (velPercent < 0) velPercent = 0;
                else if (velPercent > 100) velPercent = 100;

                // Acceleration and smoothness are required but not range-checked.
                accelerationPercent = float.Parse(reader.GetAttribute("acc"), CultureInfo.InvariantCulture);
                smoothness = float.Parse(reader.GetAttribute("smooth"), CultureInfo.InvariantCulture);

                // A missing or empty UserFrame falls back to LorviRel.BaseFrame, so
                // frameOfReference is never empty after a successful read.
                frameOfReference = reader.GetAttribute("UserFrame");
                if (string.IsNullOrEmpty(frameOfReference))
                    frameOfReference = LorviRel.BaseFrame;

                if (coordSource == "Variable")
                {
                    // A missing VariableName makes ToLower throw, which reaches the error path
                    // below.
                    varName = reader.GetAttribute("VariableName").ToLower();
                    // Resets the target so a pose from an earlier read is not carried over into a
                    // variable-based command.
                    targetPos = new RobotState();

                    if (!silent)
                    {
                        log.InfoFormat("line {0} - Lin {1} vel {2}", reader.LineNumber, varName, velMms);
                    }
                }
                else
                {
                    double x = double.Parse(reader.GetAttribute("x"), CultureInfo.InvariantCulture);
                    double y = double.Parse(reader.GetAttribute("y"), CultureInfo.InvariantCulture);
                    double z = double.Parse(reader.GetAttribute("z"), CultureInfo.InvariantCulture);
                    double A = double.Parse(reader.GetAttribute("a"), CultureInfo.InvariantCulture);
                    double B = double.Parse(reader.GetAttribute("b"), CultureInfo.InvariantCulture);
                    double C = double.Parse(reader.GetAttribute("c"), CultureInfo.InvariantCulture);
                    // The RobotState is built from the six Cartesian values; the extra axes are
                    // filled in afterwards.
                    targetPos = new RobotState(x, y, z, A, B, C);

                    // The extra axes are optional as a group. All three are assigned only after
                    // all three parse, so if e1="5" is present but e2 is missing, all three become
                    // 0.
                    try
                    {
                        double e1 = double.Parse(reader.GetAttribute("e1"), CultureInfo.InvariantCulture);
                        double e2 = double.Parse(reader.GetAttribute("e2"), CultureInfo.InvariantCulture);
                        double e3 = double.Parse(reader.GetAttribute("e3"), CultureInfo.InvariantCulture);
                        targetPos.axis[6] = e1;
                        targetPos.axis[7] = e2;
                        targetPos.axis[8] = e3;

                    }
                    catch
                    {
                        targetPos.axis[6] = targetPos.axis[7] = targetPos.axis[8] = 0;
                    }


                    if (!silent)
                    {
                        log.InfoFormat("line {0} - JointToCart {1} {2} {3} {4} {5} {6} vel {7}", reader.LineNumber, x, y, z, A, B, C, velMms);
                    }
                }

                Description = reader.GetAttribute("Descr");

                valid = true;
            }
            catch
            {
                // The reported line is the reader's current line minus 4; the rethrow aborts
                // loading at this command.
                string error = "Could not read JointToCart command correctly (line ";
                error += (reader.LineNumber - 4).ToString();
                error += ")";

                log.ErrorFormat(error);
                throw new System.Exception(error);
            }

            // Guarantees a non-null Description for the writers.
            if (Description == null)
                Description = "";
        }

        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                // Passed by reference, so writing can change the command's stored target.
                EliminateNonexistentJoints(ref targetPos);

                writer.WriteStartElement("JointToCart");
                writer.WriteAttributeString("AbortCondition", abortCondition);
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Source", coordSource);
                // The "0.#" format keeps one decimal, so 33.33 is written as "33.3" and reloads as
                // 33.3.
                writer.WriteAttributeString("velPercent", velPercent.ToString("0.#", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("acc", accelerationPercent.ToString("0.#", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("smooth", smoothness.ToString("0.#", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("UserFrame", frameOfReference);
                if (coordSource == "Variable")
                {
                    writer.WriteAttributeString("VariableName", varName);
                }
                else
                {
                    // Position comes from column 3 of the first three rows of mat. Every pose
                    // value is rounded to two decimals, for example 100.126 becomes "100.13".
                    writer.WriteAttributeString("x", targetPos.mat[0, 3].ToString("0.##", CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("y", targetPos.mat[1, 3].ToString("0.##", CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("z", targetPos.mat[2, 3].ToString("0.##", CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("a", targetPos.A.ToString("0.##", CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("b", targetPos.B.ToString("0.##", CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("c", targetPos.C.ToString("0.##", CultureInfo.InvariantCulture));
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

        /// <summary>
        /// Writes a single text line, then the Successor chain, and returns the element count the
        /// same way CopyUserFrame does. The numeric branch omits Source, which ReadXML then reads
        /// as null and treats as numeric.
        /// </summary>
        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            int numEntries = 0;
            string str = "\t<JointToCart Nr=\"" + cmdNr.ToString() + "\"";
            if (coordSource == "Variable")
            {
                str += " Source=\"" + coordSource + "\" VariableName=\"" + varName + "\" "
                    + "velPercent=\"" + velPercent.ToString("0.#", CultureInfo.InvariantCulture) + "\" "
                    + "acc=\"" + accelerationPercent.ToString("0.#", CultureInfo.InvariantCulture) + "\" smooth=\"" + smoothness.ToString("0.#", CultureInfo.InvariantCulture) + "\" "
                    + "AbortCondition=\"" + System.Security.SecurityElement.Escape(abortCondition) + "\" "
                    + "UserFrame=\"" + frameOfReference
                    + "\" Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\"";

                // When set, a Successor attribute listing the three links is added; ReadXML does
                // not read it.
                if (flagDebugSuccessor)
                {
                    str += " Successor=\"" + Successor.ToString() + " "
                        + Successor2.ToString() + " "
                        + Successor3.ToString() + "\"";
                }

                str += "/>";
            }
            else
            {
                // Only numeric targets go through EliminateNonexistentJoints here, because the
                // variable branch writes no coordinates.
                EliminateNonexistentJoints(ref targetPos);

                str += " x=\"" + targetPos.mat[0, 3].ToString("0.##", CultureInfo.InvariantCulture) + "\" y=\"" + targetPos.mat[1, 3].ToString("0.##", CultureInfo.InvariantCulture) + "\" z=\"" + targetPos.mat[2, 3].ToString("0.##", CultureInfo.InvariantCulture) + "\" a=\"" + targetPos.A.ToString("0.##", CultureInfo.InvariantCulture) + "\" b=\"" + targetPos.B.ToString("0.##", CultureInfo.InvariantCulture) + "\" c=\"" + targetPos.C.ToString("0.##", CultureInfo.InvariantCulture) + "\""
                    + " e1=\"" + targetPos.axis[6].ToString("0.##", CultureInfo.InvariantCulture) + "\" e2=\"" + targetPos.axis[7].ToString("0.##", CultureInfo.InvariantCulture) + "\" e3=\"" + targetPos.axis[8].ToString("0.##", CultureInfo.InvariantCulture) + "\""
                    + " velPercent=\"" + velPercent.ToString("0.#", CultureInfo.InvariantCulture) + "\""
                    + " acc=\"" + accelerationPercent.ToString("0.#", CultureInfo.InvariantCulture) + "\" smooth=\"" + smoothness.ToString("0.#", CultureInfo.InvariantCulture) + "\""
                    + " AbortCondition=\"" + System.Security.SecurityElement.Escape(abortCondition) + "\" "
                    + "UserFrame=\"" + frameOfReference
                    + "\" Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\"";

                if (flagDebugSuccessor)
                {
                    str += " Successor=\"" + Successor.ToString() + " "
                        + Successor2.ToString() + " "
                        + Successor3.ToString() + "\"";
                }
                str += "/>";
            }
            sw.WriteLine(str);

            // Follows the chain only for a positive Successor index into cmdList.
            if (Successor > 0)
            {
                numEntries = cmdList[Successor].WriteXML(cmdList, sw);
            }

            numEntries += 1;
            return numEntries;
        }

        public override string ToString()
        {
            // Shows the command number with its predecessor and successor links.
            return "--- " + cmdNr.ToString() + " JTC:   " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
        }
    }
}
