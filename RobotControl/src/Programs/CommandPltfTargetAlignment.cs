/*
 * Describes an align-to-target platform step: a target pose offset, per-axis velocities and an
 * optional known marker pose, read from and written to a TargetAlignment XML element. Changing the
 * target offset, through the property or through ReadXML, recomputes a rectangle of x and y bounds
 * around it. ComputeAiOCorners then turns those bounds into four world-space corner points, using
 * the current platform pose from KinematicsManager. The marker pose carries a known flag, and its
 * attributes are written only while that flag is set, so reading the file back restores both.
 */
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Controls;
using System.Xml;

namespace RobotControl.Programs
{
    public class CommandPltfTargetAlignment : Command
    {
        #region private properties
        /// <summary>
        /// the loggging interface
        /// </summary>
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        string mProgName;
        /// <summary>
        /// Null until a constructor runs; every constructor replaces it with a zero pose before
        /// SetAiOCorners can use it.
        /// </summary>
        Pose m_targetPoseDiff = null;
        Pose m_knownMarkerPose = new Pose(0, 0, 0.0);
        /// <summary>
        /// Controls whether knownX, knownY and knownHeading are written; ReadXML sets it only when
        /// all three attributes are present.
        /// </summary>
        bool m_MarkerPoseKnown = false;

        double m_forwardVelocity;
        double m_lateralVelocity;
        double m_rotationalVelocity;

        /// <summary>
        /// Four world-space corners filled by ComputeAiOCorners; the entries start null and are
        /// created on first use.
        /// </summary>
        Vector3[] m_aIoCorners = new Vector3[4];

        // this should be set by the robot type
        float[] m_aIoCoords = new float[4];
        #endregion

        #region properties
        public string ProgramName { get { return mProgName; } set { mProgName = value; } }
        /// <summary>
        /// Assigning a marker pose always marks it as known.
        /// </summary>
        public Pose MarkerPose { get { return m_knownMarkerPose; }
            set
            {
                m_knownMarkerPose = value;
                m_MarkerPoseKnown = true;
            }
        }
        public bool MarkerPoseKnown
        {
            get { return m_MarkerPoseKnown; }
            set
            {
                // Switching from unknown to known replaces the pose with a fresh default Pose and
                // discards any earlier value. Setting true again while already known keeps the
                // pose, and setting false only clears the flag.
                if (m_MarkerPoseKnown != value && (value == true))
                {
                    m_knownMarkerPose = new Pose();
                    m_MarkerPoseKnown = true;
                }
                else m_MarkerPoseKnown = value;
            }
        }
        public DataTypes.Pose TargetPoseDiff
        {
            get { return m_targetPoseDiff; }
            set {
                // SetAiOCorners reads x and y of the new value, so assigning null throws here.
                m_targetPoseDiff = value;
                SetAiOCorners();
            }
        }
        public double ForwardVelocity
        {
            get { return m_forwardVelocity; }
            set { m_forwardVelocity = value; }
        }
        public double LateralVelocity
        { 
            get { return m_lateralVelocity; }
            set { m_lateralVelocity = value; }
        }
        public double RotationalVelocity
        {
            get { return m_rotationalVelocity; }
            set { m_rotationalVelocity = value; }
        }
        /// <summary>
        /// The AiO corner coordinates at the target position
        /// </summary>
        public Vector3[] AiOCorners
        {
            // Returns the live array; ComputeAiOCorners updates its vectors in place, so anyone
            // holding the array sees the new corners after each call.
            get { return m_aIoCorners; }
            set { m_aIoCorners = value; }
        }

        #endregion
            /// <summary>
            /// Constructors
            /// </summary>
        public CommandPltfTargetAlignment()
        {
            cmdType = CommandType.cmdTypePltf;
            m_targetPoseDiff = new Pose(0, 0, 0.0);
            // These default velocities are applied only by the parameterless constructor; ReadXML
            // overwrites them.
            m_forwardVelocity = 7.5;
            m_lateralVelocity = 15;
            m_rotationalVelocity = 7.5;
        }
        public CommandPltfTargetAlignment(RobotState dp)
        {
            cmdType = CommandType.cmdTypePltf;
            m_targetPoseDiff = new Pose(0, 0, 0.0);
        }
        public CommandPltfTargetAlignment(XmlTextReader reader, bool silent)
        {
            cmdType = CommandType.cmdTypePltf;
            m_targetPoseDiff = new Pose(0, 0, 0.0);
            ReadXML(reader, silent);
        }

        private void SetAiOCorners()
        {
            // The rectangle is 0.5 wide in x (0.1 + 0.4) and 0.8 long in y (0.4 + 0.4), centred on
            // the target offset.
            float platformWidth = 0.4f;
            float frontLegWidth = 0.1f;
            float frontLegLength = 0.4f;
            float frontLegShieldLength = 0.4f;
            float frontLength = platformWidth + frontLegShieldLength;
            float frontWidth = frontLegWidth + frontLegLength;

            // x
            m_aIoCoords[0] = (float)m_targetPoseDiff.x - frontWidth / 2;
            // For example, dx = 1.0 gives x bounds of 0.75 and 1.25.
            m_aIoCoords[1] = (float)m_targetPoseDiff.x + frontWidth / 2;

            // y
            m_aIoCoords[2] = (float)m_targetPoseDiff.y - frontLength / 2;
            // For example, dy = 0 gives y bounds of -0.4 and 0.4; only x and y are used, so the
            // heading offset does not turn the rectangle.
            m_aIoCoords[3] = (float)m_targetPoseDiff.y + frontLength / 2;
        }

        public void ComputeAiOCorners()
        {
            // The bounds are refreshed first, so the corners always reflect the current
            // TargetPoseDiff.
            SetAiOCorners();
            RobotMaster rv = KinematicsManager.Instance.Robot;

            // Without a robot, the bounds are updated but the corner points keep their previous
            // values.
            if(rv == null)
                return;

            // shortcut
            Pose currPfPose = rv.RobotState.platformPositionSensor;

            int AiONo = 0;
            // Corners come out in the order (min x, min y), (min x, max y), (max x, min y), (max
            // x, max y).
            for (int x = 0; x < 2; x++)
            {
                for (int y = 2; y < 4; y++)
                {
                    if (m_aIoCorners[AiONo] == null)
                        m_aIoCorners[AiONo] = new Vector3(0, 0, 0);
                    
                    m_aIoCorners[AiONo].x = m_aIoCoords[x];
                    m_aIoCorners[AiONo].y = m_aIoCoords[y];
                    // Each corner is rotated by the platform heading and then shifted by the
                    // platform position, so the bounds act as offsets in the platform's frame.
                    m_aIoCorners[AiONo].RotateZRad(currPfPose.HeadingRad);
                    m_aIoCorners[AiONo] += currPfPose.Position;
                    AiONo++;
                }
            }
            
        }

        #region XML Write Section
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;
            try
            {

                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                float dx = float.Parse(reader.GetAttribute("dx"), CultureInfo.InvariantCulture);
                float dy = float.Parse(reader.GetAttribute("dy"), CultureInfo.InvariantCulture);
                float dr = float.Parse(reader.GetAttribute("dr"), CultureInfo.InvariantCulture);
                // The Pose created by the constructor is filled in place, so this relies on
                // m_targetPoseDiff being non-null.
                m_targetPoseDiff.x = dx;
                m_targetPoseDiff.y = dy;
                m_targetPoseDiff.HeadingDeg = dr;
                // The bounds are recomputed right after the offset is set, so they match the
                // values from the file.
                SetAiOCorners();
                // The velocities are required attributes; a missing one throws and goes through
                // the catch.
                m_forwardVelocity = float.Parse(reader.GetAttribute("vel_forward"), CultureInfo.InvariantCulture);
                m_lateralVelocity = float.Parse(reader.GetAttribute("vel_lateral"), CultureInfo.InvariantCulture);
                m_rotationalVelocity = float.Parse(reader.GetAttribute("vel_rotational"), CultureInfo.InvariantCulture);

                string tmpKnownX = reader.GetAttribute("knownX");
                string tmpKnownY = reader.GetAttribute("knownY");
                string tmpKnownH = reader.GetAttribute("knownHeading");

                // The known marker is optional and is used only if all three attributes exist;
                // otherwise the flag and the pose keep their earlier values.
                if (tmpKnownX != null && tmpKnownY != null && tmpKnownH != null)
                {
                    float knownX = float.Parse(tmpKnownX, CultureInfo.InvariantCulture);
                    float knownY = float.Parse(tmpKnownY, CultureInfo.InvariantCulture);
                    float knownH = float.Parse(tmpKnownH, CultureInfo.InvariantCulture);
                    m_knownMarkerPose.x = knownX;
                    m_knownMarkerPose.y = knownY;
                    m_knownMarkerPose.HeadingDeg = knownH;
                    m_MarkerPoseKnown = true;
                }
                Description = reader.GetAttribute("Descr");
                valid = true;
            }
            catch
            {
                // All parse failures, including a missing dx, dy or dr, are logged and rethrown as
                // one Exception that names the command.
                string errStr = "Could not read TargetAlingment command correctly (line ";
                errStr += (reader.LineNumber - 4).ToString();
                errStr += ")";
                log.ErrorFormat(errStr);
                throw new Exception(errStr);
            }
            if (Description == null) Description = "";
        }

        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("TargetAlignment");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                // Values are rounded to two decimals, so 0.126 is written as "0.13".
                writer.WriteAttributeString("dx", m_targetPoseDiff.x.ToString("0.00", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("dy", m_targetPoseDiff.y.ToString("0.00", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("dr", m_targetPoseDiff.HeadingDeg.ToString("0.00", CultureInfo.InvariantCulture));
                // Marker attributes appear only while the flag is set, which matches the all-three
                // check in ReadXML.
                if (m_MarkerPoseKnown)
                {
                    writer.WriteAttributeString("knownX", m_knownMarkerPose.x.ToString("0.00", CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("knownY", m_knownMarkerPose.y.ToString("0.00", CultureInfo.InvariantCulture));
                    writer.WriteAttributeString("knownHeading", m_knownMarkerPose.HeadingDeg.ToString("0.00", CultureInfo.InvariantCulture));
                }
                writer.WriteAttributeString("vel_forward", m_forwardVelocity.ToString("0.00", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("vel_lateral", m_lateralVelocity.ToString("0.00", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("vel_rotational", m_rotationalVelocity.ToString("0.00", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Descr", Description.ToString(CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }
            catch (Exception ex)
            {
                // Writer errors are logged and reported as false.
                log.ErrorFormat(ex.Message);
                return false;
            }
            return true;
        }

        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            int result = 0;

            string str = "<TargetAlignment Nr=\"" + cmdNr.ToString("0", CultureInfo.InvariantCulture)
                + "\" dx=\"" + m_targetPoseDiff.x.ToString("0.00", CultureInfo.InvariantCulture)
                + "\" dy=\"" + m_targetPoseDiff.y.ToString("0.00", CultureInfo.InvariantCulture)
                + "\" dr=\"" + m_targetPoseDiff.HeadingDeg.ToString("0.00", CultureInfo.InvariantCulture);
            if (m_MarkerPoseKnown)
            {
                str += "\" knownX=\"" + m_knownMarkerPose.x.ToString("0.00", CultureInfo.InvariantCulture)
                    + "\" knownY=\"" + m_knownMarkerPose.y.ToString("0.00", CultureInfo.InvariantCulture)
                    + "\" knownHeading=\"" + m_knownMarkerPose.HeadingDeg.ToString("0.00", CultureInfo.InvariantCulture);
            }
            str += "\" vel_forward=\"" + m_forwardVelocity.ToString("0.00", CultureInfo.InvariantCulture)
                + "\" vel_lateral=\"" + m_lateralVelocity.ToString("0.00", CultureInfo.InvariantCulture)
                + "\" vel_rotational=\"" + m_rotationalVelocity.ToString("0.00", CultureInfo.InvariantCulture)
                + "\" Descr=\"" + "" + "\"/>";
            return result;
        }

        #endregion

        public override string ToString()
        {
            return "--- " + cmdNr.ToString() + " AlignToTarget:   " + Predecessor.ToString("##0") + "  " +
                                                                           Successor.ToString("##0");
        }
        public override Pose Draw(Canvas canvas, Pose pose, int activeCmd, bool last)
        {
            return base.Draw(canvas, pose, activeCmd, last);
        }

    }
}
