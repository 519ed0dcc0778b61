/*
 * Holds a platform move to a target pose (X, Y and heading) with a linear and an angular velocity,
 * and converts it to and from a MoveTo element in the program XML. Every constructor first takes
 * its velocities from the Blackboard defaults. The XML constructor then lets ReadXML overwrite
 * them, along with the pose, from the element the reader is on. ReadXML parses every number with
 * the invariant culture and turns any parse failure into a logged, rethrown Exception. WriteToXml
 * writes the same attribute names with two decimals, so a saved command reads back equal up to
 * that rounding.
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
    public class CommandPltfMoveTo : Command
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// ReadXML assigns x, y and HeadingDeg on this pose field by field, so every constructor
        /// must create a Pose before ReadXML can run.
        /// </summary>
        private Pose m_targetPose;
        /// <summary>
        /// Neither the active subgoal nor the intermediate poses are part of the XML form; they
        /// exist only on the object.
        /// </summary>
        private int m_activeSubgoal;
        private List<Vector3> m_IntermediatePoses = new List<Vector3>();

        public CommandPltfMoveTo()
        {
            // Starts at the origin with heading 0 and the default velocities.
            m_targetPose = new Pose(0, 0, 0);
            this.velMms = Blackboard.Instance.DefaultVelFwd;
            this.velDegree = Blackboard.Instance.DefaultVelRot;
        }
        public CommandPltfMoveTo(RobotState dp)
        {
            cmdType = CommandType.cmdTypePltf;
            m_targetPose = new Pose();
            this.velMms = Blackboard.Instance.DefaultVelFwd;
            this.velDegree = Blackboard.Instance.DefaultVelRot;
        }
        public CommandPltfMoveTo(Pose target)
        {
            cmdType = CommandType.cmdTypePltf;
            // Takes the caller's pose as the target; the velocities still come from the Blackboard
            // defaults.
            m_targetPose = target;
            this.velMms = Blackboard.Instance.DefaultVelFwd;
            this.velDegree = Blackboard.Instance.DefaultVelRot;
        }
        public CommandPltfMoveTo(XmlTextReader reader, bool silent)
        {
            cmdType = CommandType.cmdTypePltf;
            // The Pose must exist before ReadXML assigns its fields in the next step.
            m_targetPose = new Pose();
            this.velMms = Blackboard.Instance.DefaultVelFwd;
            this.velDegree = Blackboard.Instance.DefaultVelRot;
            ReadXML(reader, silent);
        }

        public Pose TargetPose
        {
            get { return m_targetPose; }
            set { m_targetPose = value; }
        }
        public List<Vector3> IntermediatePoses
        {
            get { return m_IntermediatePoses; }
            set { m_IntermediatePoses = value; }
        }
        public int ActiveSubgoal
        {
            get { return m_activeSubgoal; }
            set { m_activeSubgoal = value; }
        }
        /// <summary>
        /// Expects the reader to be on a MoveTo element. Nr, Velocity_lin, Velocity_ang, X, Y and
        /// Heading are all required: a missing attribute hands null to Parse, which throws and ends
        /// in the catch.
        /// </summary>
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;

            try
            {
                // The invariant culture makes "1.5" parse the same under every system locale,
                // matching the invariant format the writers use.
                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);

                velMms = float.Parse(reader.GetAttribute("Velocity_lin"), CultureInfo.InvariantCulture);

                velDegree = float.Parse(reader.GetAttribute("Velocity_ang"), CultureInfo.InvariantCulture);

                float posX = float.Parse(reader.GetAttribute("X"), CultureInfo.InvariantCulture);
                float posY = float.Parse(reader.GetAttribute("Y"), CultureInfo.InvariantCulture);
                float posAngle = float.Parse(reader.GetAttribute("Heading"), CultureInfo.InvariantCulture);

                m_targetPose.x = posX;
                m_targetPose.y = posY;
                // The heading is stored through HeadingDeg, so the Heading attribute is in
                // degrees.
                m_targetPose.HeadingDeg = posAngle;

                // Descr is optional; a missing one is turned into an empty string below.
                Description = reader.GetAttribute("Descr");
                valid = true;
            }
            catch
            {
                // The reported line number comes from the reader's current position. The message
                // is logged and then rethrown as a plain Exception, so whatever loads the program
                // must catch it.
                string errMsg = "Could not read MoveTo command correctly (line ";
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
        /// Writes a self-closed MoveTo element with the attribute names ReadXML expects. Numbers
        /// use the format "0.00", so 1.5 is saved as "1.50" and -3 as "-3.00". Any writer exception
        /// is logged and reported as false.
        /// </summary>
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("MoveTo");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Velocity_lin", this.velMms.ToString("0.00", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Velocity_ang", this.velDegree.ToString("0.00", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("X", this.m_targetPose.x.ToString("0.00", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Y", this.m_targetPose.y.ToString("0.00", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Heading", this.m_targetPose.HeadingDeg.ToString("0.00", CultureInfo.InvariantCulture));

                writer.WriteAttributeString("Descr", Description.ToString(CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }
            catch (System.Exception ex)
            {
                log.ErrorFormat(ex.Message);
                return false;
            }

            return true;
        }

        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            int command_count = 0;

            String line =   "<MoveTo Nr=\"" + cmdNr.ToString(CultureInfo.InvariantCulture) +
                            "\" Velocity_lin=\"" + this.velMms.ToString("0.00", CultureInfo.InvariantCulture) +
                            "\" Velocity_ang=\"" + this.velDegree.ToString("0.00", CultureInfo.InvariantCulture) +
                            "\" X=\"" + this.m_targetPose.x.ToString("0.00", CultureInfo.InvariantCulture) +
                            "\" Y=\"" + this.m_targetPose.y.ToString("0.00", CultureInfo.InvariantCulture) +
                            "\" Heading=\"" + this.m_targetPose.HeadingDeg.ToString("0.00", CultureInfo.InvariantCulture) +
                            "\" Descr=\"\"/>";

            return command_count;
        }

        public override string ToString()
        {
            // Builds a short debug text from the command number, predecessor and successor. The
            // format "##0" prints at least one digit, so 0 appears as "0".
            return "--- " + cmdNr.ToString() + " MoevTo:   " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
        }

    }
}
