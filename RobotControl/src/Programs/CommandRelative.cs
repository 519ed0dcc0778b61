/*
 * Represents a relative-move program step and moves it to and from the program's XML. The offset
 * is either per joint, or a Cartesian translation plus A/B/C rotation in the base or tool frame.
 * Constructors fill speed defaults from the Blackboard, and the reader constructor then lets
 * ReadXML overwrite whatever attributes the element carries. On read, percent speed is clamped to
 * 0..100 and mm/s speed is capped to the robot's Cartesian maximum. WriteToXml emits the element
 * through an XmlTextWriter, while WriteXML builds the same element as a text line, then recurses
 * along the Successor chain and returns how many commands it wrote.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using log4net;

using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Kinematic;

namespace RobotControl.Programs
{
    /// <summary>
    /// The move type decides which parts of deltaPos matter: joint moves use axis[0..5] and
    /// velPercent, Cartesian moves use the translation column mat[0..2,3] plus A, B, C and velMms,
    /// and axis[6..8] carry the external joints for every type.
    /// </summary>
    public class CommandRelative : Command
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        public enum RelMoType : int { Joint = 0, CartBase = 1, CartTool = 2 };

        public RobotState deltaPos;
        public RobotState targetPos;
        /// <summary>
        /// Written as the UserFrame attribute; ReadXML replaces a null or empty value with
        /// LorviRel.BaseFrame, and joint moves built by the four-argument constructor always get
        /// the base frame.
        /// </summary>
        public string FrameOfReference;
        /// <summary>
        /// Stays CartBase when a read element has no MoType or one that matches none of the three
        /// names.
        /// </summary>
        public RelMoType moType = RelMoType.CartBase;
        /// <summary>
        /// Written verbatim into both XML outputs; ReadXML only replaces it when the attribute is
        /// longer than two characters.
        /// </summary>
        public string abortCondition = "false";

        /// <summary>
        /// Creates a Cartesian step with a default RobotState offset; velMms and velPercent are not
        /// set here.
        /// </summary>
        public CommandRelative(string frameOfReference)
        {
            cmdType = CommandType.cmdTypeMotionCartesian;
            FrameOfReference = frameOfReference;

            deltaPos = new RobotState();
            // All nine joint limits, six robot axes plus three external joints, are set to 90; the
            // float literals are widened to double.
            jointMaxVelocities = new double[9] { 90.0f, 90.0f, 90.0f, 90.0f, 90.0f, 90.0f, 90.00f, 90.00f, 90.00f };
        }

        /// <summary>
        /// The meaning of vel depends on type: for Joint it is the percent speed and velMms takes
        /// the Blackboard default, otherwise it is mm/s and velPercent takes the default. Example:
        /// (dp, 25, Joint, "X") gives velPercent 25 and FrameOfReference BaseFrame, ignoring "X".
        /// </summary>
        public CommandRelative(RobotState dp, double vel, RelMoType type, string frameOfReference)
        {
            deltaPos = new RobotState(dp);
            moType = type;

            if (type == RelMoType.Joint)
            {
                velPercent = vel;
                velMms = Blackboard.Instance.DefaultVelMms;
                cmdType = CommandType.cmdTypeMotionJoint;
                FrameOfReference = LorviRel.BaseFrame;
            }
            else
            {
                cmdType = CommandType.cmdTypeMotionCartesian;
                velMms = vel;
                velPercent = Blackboard.Instance.DefaultVelPercent;
                FrameOfReference = frameOfReference;
            }
            jointMaxVelocities = new double[9] { 90.0f, 90.0f, 90.0f, 90.0f, 90.0f, 90.0f, 90.00f, 90.00f, 90.00f };
        }

        /// <summary>
        /// Defaults are set before ReadXML so attributes missing from the element keep them; if
        /// ReadXML throws, the exception leaves this constructor and jointMaxVelocities is never
        /// set.
        /// </summary>
        public CommandRelative(XmlTextReader reader, bool silent)
        {
            cmdType = CommandType.cmdTypeMotionCartesian;
            deltaPos = new RobotState();
            velPercent = Blackboard.Instance.DefaultVelPercent;
            velMms = Blackboard.Instance.DefaultVelMms;
            ReadXML(reader, silent);
            jointMaxVelocities = new double[9] { 90.0f, 90.0f, 90.0f, 90.0f, 90.0f, 90.0f, 90.00f, 90.00f, 90.00f };
        }

        /// <summary>
        /// Reads in three guarded stages: identity and frame, then optional tuning attributes, then
        /// the move itself, and only the last stage is allowed to fail loudly. valid is cleared
        /// first and set again only after a complete move was parsed.
        /// </summary>
        public unsafe override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;
            // Preset because the first try block may stop before UserFrame is read.
            FrameOfReference = LorviRel.BaseFrame;

            try
            { // Try to get moType info from the reader
                // A missing Nr or MoType throws into the empty catch below, which skips the rest
                // of this block including UserFrame; moType then keeps its current value.
                cmdNr = Int32.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                // Lowercasing accepts both "CartBase" as written by WriteXML and "cartbase" as
                // written by WriteToXml.
                string s = reader.GetAttribute("MoType").ToLower();
                if (s == "cartbase")
                {
                    moType = RelMoType.CartBase;
                }
                else if (s == "carttool")
                {
                    moType = RelMoType.CartTool;
                }
                else if (s == "joint")
                {
                    moType = RelMoType.Joint;
                }

                FrameOfReference = reader.GetAttribute("UserFrame");
            }
            catch (Exception)
            {
            }
            // Also covers elements written by WriteXML for CartTool or Joint moves, which carry no
            // UserFrame attribute.
            if (string.IsNullOrEmpty(FrameOfReference))
            {
                FrameOfReference = LorviRel.BaseFrame;
            }

            try
            {
                // These three are optional as a group: if acc is missing or unparsable, smooth and
                // AbortCondition are not read either and keep their previous values.
                accelerationPercent = float.Parse(reader.GetAttribute("acc"), CultureInfo.InvariantCulture);
                smoothness = float.Parse(reader.GetAttribute("smooth"), CultureInfo.InvariantCulture);

                string ac = reader.GetAttribute("AbortCondition");
                // Two characters or fewer keeps the previous value ("false" for a new command); a
                // null attribute throws and is swallowed by the catch.
                if (ac.Length > 2)
                {
                    abortCondition = ac;
                }
            }
            catch (Exception) { }

            try
            {
                // The move type read above decides which attribute set is required; any missing
                // required attribute throws to the outer catch.
                if (moType == RelMoType.Joint)
                {
                    cmdType = CommandType.cmdTypeMotionJoint;
                    double a1 = double.Parse(reader.GetAttribute("a1"), CultureInfo.InvariantCulture);
                    double a2 = double.Parse(reader.GetAttribute("a2"), CultureInfo.InvariantCulture);
                    double a3 = double.Parse(reader.GetAttribute("a3"), CultureInfo.InvariantCulture);
                    double a4 = double.Parse(reader.GetAttribute("a4"), CultureInfo.InvariantCulture);
                    double a5 = double.Parse(reader.GetAttribute("a5"), CultureInfo.InvariantCulture);
                    double a6 = double.Parse(reader.GetAttribute("a6"), CultureInfo.InvariantCulture);
                    double e1, e2, e3;
                    // The external joints are all or nothing: if any of e1, e2, e3 is missing or
                    // bad, all three become 0.
                    try
                    {
                        e1 = double.Parse(reader.GetAttribute("e1"), CultureInfo.InvariantCulture);
                        e2 = double.Parse(reader.GetAttribute("e2"), CultureInfo.InvariantCulture);
                        e3 = double.Parse(reader.GetAttribute("e3"), CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                        e1 = e2 = e3 = 0.0f;
                    }
                    double velPer = double.Parse(reader.GetAttribute("velPercent"), CultureInfo.InvariantCulture);

                    // Clamped to 0..100, e.g. 130 becomes 100 and -5 becomes 0.
                    if (velPer < 0.0f) velPer = 0.0f;
                    else if (velPer > 100.0f) velPer = 100.0f;

                    // Falls back to an empty string when Descr is absent.
                    Description = reader.GetAttribute("Descr") ?? "";
                    
                    // A fresh state replaces the constructor's one, so no value from an earlier
                    // read survives.
                    deltaPos = new RobotState();
                    deltaPos.axis[0] = a1;
                    deltaPos.axis[1] = a2;
                    deltaPos.axis[2] = a3;
                    deltaPos.axis[3] = a4;
                    deltaPos.axis[4] = a5;
                    deltaPos.axis[5] = a6;
                    deltaPos.axis[6] = e1;
                    deltaPos.axis[7] = e2;
                    deltaPos.axis[8] = e3;
                    velPercent = velPer;
                    if (!silent)
                    {
                        log.InfoFormat("line {0} - Rel Joint {1} {2} {3} {4} {5} {6} ExtJoints {7} {8} {9} velPer {10}",
                            reader.LineNumber, a1, a2, a3, a4, a5, a6, e1, e2, e3, velPer);
                    }
                    valid = true;
                }
                else
                {
                    cmdType = CommandType.cmdTypeMotionCartesian;
                    double x = double.Parse(reader.GetAttribute("x"), CultureInfo.InvariantCulture);
                    double y = double.Parse(reader.GetAttribute("y"), CultureInfo.InvariantCulture);
                    double z = double.Parse(reader.GetAttribute("z"), CultureInfo.InvariantCulture);
                    // A, B and C are optional: TryParse leaves them 0 when the attribute is
                    // missing or not a number, while x, y and z must be present.
                    double.TryParse(reader.GetAttribute("A"), NumberStyles.Any, CultureInfo.InvariantCulture, out double A);
                    double.TryParse(reader.GetAttribute("B"), NumberStyles.Any, CultureInfo.InvariantCulture, out double B);
                    double.TryParse(reader.GetAttribute("C"), NumberStyles.Any, CultureInfo.InvariantCulture, out double C);
                    
                    // Optional external joint values
                    double e1 = 0.0f, e2 = 0.0f, e3 = 0.0f;
                    // Read only when all three are present; a parse failure in any of them resets
                    // all three to 0.
                    if (reader.GetAttribute("e1") != null && reader.GetAttribute("e2") != null && reader.GetAttribute("e3") != null)
                    {
                        try
                        {
                            e1 = double.Parse(reader.GetAttribute("e1"), CultureInfo.InvariantCulture);
                            e2 = double.Parse(reader.GetAttribute("e2"), CultureInfo.InvariantCulture);
                            e3 = double.Parse(reader.GetAttribute("e3"), CultureInfo.InvariantCulture);
                        }
                        catch
                        {
                            e1 = e2 = e3 = 0.0f;
                        }
                    }

                    double velMms = double.Parse(reader.GetAttribute("vel"), CultureInfo.InvariantCulture);

                    // With no robot loaded the cap is infinite; otherwise e.g. vel 500 against a
                    // maximum of 250 gives 250. The maximum is cast to float, so it is compared at
                    // float precision.
                    double maxCartVel = KinematicsManager.Instance.Robot?.KinematicInfo?.VelocityMaxCart ?? double.PositiveInfinity;
                    velMms = Math.Min(velMms, (float)maxCartVel);
                    
                    Description = reader.GetAttribute("Descr");

                    // WriteToXml later reads these back from mat[0..2,3] and the A, B, C members.
                    deltaPos = new RobotState(x, y, z, A, B, C);
                    
                    // Assign the optional joint parameters
                    deltaPos.axis[6] = e1;   // Extra joint 1
                    deltaPos.axis[7] = e2;   // Extra joint 2
                    deltaPos.axis[8] = e3;   // Extra joint 3

                    // Assigns the field; the local of the same name shadows it in this branch.
                    this.velMms = velMms;
                    if (!silent)
                    {
                        if (moType == RelMoType.CartBase)
                        {
                            log.InfoFormat("line {0} - Rel CartBase {1} {2} {3} {4} {5} {6} vel {7}",
                            reader.LineNumber, x, y, z, A, B, C, velMms);
                        }
                        else if (moType == RelMoType.CartTool)
                        {
                            log.InfoFormat("line {0} - Rel CartTool {1} {2} {3} {4} {5} {6} vel {7}",
                            reader.LineNumber, x, y, z, A, B, C, velMms);
                        }
                    }
                    valid = true;
                }
            }
            catch (Exception excep)
            {
                // Reports the reader's line number minus four and wraps the original exception;
                // valid stays false and the caller receives the throw.
                string err = string.Format("Could not read Relative command correctly (line {0})", reader.LineNumber - 4);
                log.Error(err + ": " + excep.Message);
                throw new Exception(err, excep);
            }
        }

        /// <summary>
        /// Writes the move as a Relative element and returns false instead of throwing on any
        /// error. Attributes common to all types come first, then the type-specific ones, then
        /// e1..e3 and Descr. Values use the "0.##" pattern, so 3.14159 is written as 3.14 and 2.0
        /// as 2.
        /// </summary>
        public unsafe override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                // deltaPos is passed by ref, so whatever this call changes stays in the command
                // after the write, not only in the output.
                EliminateNonexistentJoints(ref deltaPos);

                writer.WriteStartElement("Relative");
                writer.WriteAttributeString("AbortCondition", abortCondition);
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));

                writer.WriteAttributeString("acc", accelerationPercent.ToString("0.#", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("smooth", smoothness.ToString("0.#", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("UserFrame", FrameOfReference);
                
                switch (moType)
                {
                    case RelMoType.CartBase:
                        writer.WriteAttributeString("MoType", "cartbase");

                        writer.WriteAttributeString("vel", velMms.ToString("0.##", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("x", deltaPos.mat[0, 3].ToString("0.##", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("y", deltaPos.mat[1, 3].ToString("0.##", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("z", deltaPos.mat[2, 3].ToString("0.##", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("A", deltaPos.A.ToString("0.##", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("B", deltaPos.B.ToString("0.##", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("C", deltaPos.C.ToString("0.##", CultureInfo.InvariantCulture));
                        break;

                    case RelMoType.CartTool:
                        writer.WriteAttributeString("MoType", "carttool");

                        writer.WriteAttributeString("vel", velMms.ToString("0.##", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("x", deltaPos.mat[0, 3].ToString("0.##", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("y", deltaPos.mat[1, 3].ToString("0.##", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("z", deltaPos.mat[2, 3].ToString("0.##", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("A", deltaPos.A.ToString("0.##", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("B", deltaPos.B.ToString("0.##", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("C", deltaPos.C.ToString("0.##", CultureInfo.InvariantCulture));
                        break;

                    case RelMoType.Joint:
                        writer.WriteAttributeString("MoType", "joint");

                        writer.WriteAttributeString("velPercent", velPercent.ToString("0.##", CultureInfo.InvariantCulture));

                        writer.WriteAttributeString("a1", deltaPos.axis[0].ToString("0.##", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("a2", deltaPos.axis[1].ToString("0.##", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("a3", deltaPos.axis[2].ToString("0.##", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("a4", deltaPos.axis[3].ToString("0.##", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("a5", deltaPos.axis[4].ToString("0.##", CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("a6", deltaPos.axis[5].ToString("0.##", CultureInfo.InvariantCulture));
                        break;

                    default:
                        return false;
                }

                // Written for every move type, so joint and Cartesian moves both round-trip their
                // external joints.
                writer.WriteAttributeString("e1", deltaPos.axis[6].ToString("0.##", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("e2", deltaPos.axis[7].ToString("0.##", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("e3", deltaPos.axis[8].ToString("0.##", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Descr", Description);
                writer.WriteEndElement();

                return true;
            }
            catch (System.Exception)
            {
                return false;
            }
        }


        /// <summary>
        /// Writes the element as one hand-built text line, then follows the Successor index into
        /// cmdList and writes that command the same way, so a whole chain is saved by one call. The
        /// return counts this command plus all written after it: a chain of three returns 3. Unlike
        /// WriteToXml, vel, velPercent, acc and smooth use "0.#", e.g. 12.34 becomes 12.3.
        /// </summary>
        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            int cnt = 0;

            // Commandline for each motion command
            string CMDline = "";
            // MoType is written capitalised here; ReadXML lowercases it before comparing.
            if (moType == RelMoType.CartBase)
            {
                CMDline = "\t<Relative Nr=\"" + cmdNr.ToString() + "\" MoType=\"CartBase\" x=\"" + deltaPos.mat[0, 3].ToString("0.##", CultureInfo.InvariantCulture) +
                    "\" y=\"" + deltaPos.mat[1, 3].ToString("0.##", CultureInfo.InvariantCulture) + "\" z=\"" + deltaPos.mat[2, 3].ToString("0.##", CultureInfo.InvariantCulture) +
                    "\" A=\"" + deltaPos.A.ToString("0.##", CultureInfo.InvariantCulture) + "\" B=\"" + deltaPos.B.ToString("0.##", CultureInfo.InvariantCulture) + "\" C=\"" + deltaPos.C.ToString("0.##", CultureInfo.InvariantCulture) +
                    "\" e1=\"" + deltaPos.axis[6].ToString("0.##", CultureInfo.InvariantCulture) + "\" e2=\"" + deltaPos.axis[7].ToString("0.##", CultureInfo.InvariantCulture) + "\" e3=\"" + deltaPos.axis[8].ToString("0.##", CultureInfo.InvariantCulture) +
                    "\" vel=\"" + velMms.ToString("0.#", CultureInfo.InvariantCulture) + "\" acc=\"" + accelerationPercent.ToString("0.#", CultureInfo.InvariantCulture) + "\" smooth=\"" + smoothness.ToString("0.#", CultureInfo.InvariantCulture) + "\" AbortCondition=\"" + System.Security.SecurityElement.Escape(abortCondition) + "\" UserFrame=\"" + System.Security.SecurityElement.Escape(FrameOfReference) + "\" Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\"";
                // The debug attribute lists all three successor indices, but only Successor is
                // followed below.
                if (flagDebugSuccessor)
                    CMDline += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
                CMDline += "/>";
            }
            else if (moType == RelMoType.CartTool)
            {
                CMDline = "\t<Relative Nr=\"" + cmdNr.ToString() + "\" MoType=\"CartTool\" x=\"" + deltaPos.mat[0, 3].ToString("0.##", CultureInfo.InvariantCulture) +
                    "\" y=\"" + deltaPos.mat[1, 3].ToString("0.##", CultureInfo.InvariantCulture) + "\" z=\"" + deltaPos.mat[2, 3].ToString("0.##", CultureInfo.InvariantCulture) +
                    "\" A=\"" + deltaPos.A.ToString("0.##", CultureInfo.InvariantCulture) + "\" B=\"" + deltaPos.B.ToString("0.##", CultureInfo.InvariantCulture) + "\" C=\"" + deltaPos.C.ToString("0.##", CultureInfo.InvariantCulture) +
                    "\" e1=\"" + deltaPos.axis[6].ToString("0.##", CultureInfo.InvariantCulture) + "\" e2=\"" + deltaPos.axis[7].ToString("0.##", CultureInfo.InvariantCulture) + "\" e3=\"" + deltaPos.axis[8].ToString("0.##", CultureInfo.InvariantCulture) +
                    "\" vel=\"" + velMms.ToString("0.#", CultureInfo.InvariantCulture) + "\" acc=\"" + accelerationPercent.ToString("0.#", CultureInfo.InvariantCulture) + "\" smooth=\"" + smoothness.ToString("0.#", CultureInfo.InvariantCulture) + "\" AbortCondition=\"" + System.Security.SecurityElement.Escape(abortCondition) + "\" Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\"";
                if (flagDebugSuccessor)
                    CMDline += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
                CMDline += "/>";
            }
            else
            {
                // Only the joint branch calls this before writing; the Cartesian branches write
                // deltaPos.axis[6..8] as they are.
                EliminateNonexistentJoints(ref deltaPos);
                CMDline = "\t<Relative Nr=\"" + cmdNr.ToString() + "\" MoType=\"Joint\" a1=\"" + deltaPos.axis[0].ToString("0.##", CultureInfo.InvariantCulture) + "\" a2=\"" + deltaPos.axis[1].ToString("0.##", CultureInfo.InvariantCulture) +
                    "\" a3=\"" + deltaPos.axis[2].ToString("0.##", CultureInfo.InvariantCulture) + "\" a4=\"" + deltaPos.axis[3].ToString("0.##", CultureInfo.InvariantCulture) + "\" a5=\"" + deltaPos.axis[4].ToString("0.##", CultureInfo.InvariantCulture) +
                    "\" a6=\"" + deltaPos.axis[5].ToString("0.##", CultureInfo.InvariantCulture) +
                    "\" e1=\"" + deltaPos.axis[6].ToString("0.##", CultureInfo.InvariantCulture) + "\" e2=\"" + deltaPos.axis[7].ToString("0.##", CultureInfo.InvariantCulture) + "\" e3=\"" + deltaPos.axis[8].ToString("0.##", CultureInfo.InvariantCulture) +
                    "\" velPercent=\"" + velPercent.ToString("0.#", CultureInfo.InvariantCulture) + "\" acc=\"" + accelerationPercent.ToString("0.#", CultureInfo.InvariantCulture) + "\" smooth=\"" + smoothness.ToString("0.#", CultureInfo.InvariantCulture) + "\" AbortCondition=\"" + System.Security.SecurityElement.Escape(abortCondition) + "\" Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\"";
                if (flagDebugSuccessor)
                    CMDline += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
                CMDline += "/>";
            }

            sw.WriteLine(CMDline);

            // Write all successor commands if there are any
            if (Successor > 0)
            {
                // Here is the Recursion
                cnt = cmdList[Successor].WriteXML(cmdList, sw);
            }
            // Successor 0 ends the chain, so the last command returns 1 and each caller adds one
            // on the way back.
            cnt++;
            return cnt;
        }

        public override string ToString()
        {
            // "##0" always prints at least one digit, so index 0 shows as 0.
            return "--- " + cmdNr.ToString() + " Rela:  " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
        }

    }
}
