/*
 * Describes a platform command that follows a stored track, identified by a track file name, with
 * a translational velocity velMms and a rotational velocity velDegree. Every constructor starts
 * from an empty track name and 0.1 for both velocities, which ReadXML overwrites on a successful
 * read. ReadXML parses the velocities as floats with the invariant culture. On failure it logs a
 * line message and the underlying exception text, then throws. WriteToXml uses the same attribute
 * names, so its output reads back. WriteXML returns 0 and does not follow successors.
 */
using log4net;
using RobotControl.DataTypes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

namespace RobotControl.Programs
{
    // command to start track following
    public class CommandPltfFollowTrack : Command
    {
        // file which stores the track
        private string m_trackName;

        public CommandPltfFollowTrack()
        {
            cmdType = CommandType.cmdTypePltf;
            m_trackName = "";
            velDegree = 0.1;
            velMms = 0.1;
        }


        public CommandPltfFollowTrack(RobotState dp)
        {
            cmdType = CommandType.cmdTypePltf;
            m_trackName = "";
            velDegree = 0.1;
            velMms = 0.1;
        }

        /// <summary>
        /// Defaults are set before ReadXML; if it throws, the exception leaves this constructor.
        /// </summary>
        public CommandPltfFollowTrack(XmlTextReader reader, bool silent)
        {
            cmdType = CommandType.cmdTypePltf;
            m_trackName = "";
            velDegree = 0.1;
            velMms = 0.1;

            ReadXML(reader, silent);
        }

            // Name of track file
            public string TrackName
        {
            get { return m_trackName; }
            set { m_trackName = value; }
        }

        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;

            try
            {
                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);

                // Both velocities are parsed as float and widened to double. For example, "0.1"
                // becomes 0.100000001490116 rather than 0.1.
                velMms = float.Parse(reader.GetAttribute("Velocity"), CultureInfo.InvariantCulture);
                velDegree = float.Parse(reader.GetAttribute("VelocityRotation"), CultureInfo.InvariantCulture);
                // TrackFile is not checked. If it is missing, m_trackName becomes null, and
                // WriteToXml later fails on it and returns false.
                m_trackName = reader.GetAttribute("TrackFile");


                Description = reader.GetAttribute("Descr");
                valid = true;

            }
            catch(Exception ex)
            {
                string error = "Could not read FollowTrack command correctly (line ";
                error += (reader.LineNumber - 4).ToString();
                error += ")";

                log.ErrorFormat(error);
                log.ErrorFormat(ex.Message);
                throw new System.Exception(error);
            }

            // Guarantees a non-null Description for WriteToXml.
            if (Description == null)
                Description = "";
        }

        #region WriteXML

        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("TrackFollow");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                // Velocities are written with the invariant culture at full double precision.
                writer.WriteAttributeString("Velocity", velMms.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("VelocityRotation", velDegree.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("TrackFile", m_trackName.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Descr", Description.ToString(CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }
            catch (Exception ex)
            {
                // Writing errors are logged with the exception message before returning false.
                log.ErrorFormat(ex.Message);
                return false;
            }

            return true;
        }

        #endregion

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Writes the command info from the internal list to XML file
        /// </summary>
        /// <param name="cmdList">point list</param>
        /// <returns>number of movement fragments</returns>
        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            int numEntries = 0;

            string str = "<TrackFollow Nr=\"" + cmdNr.ToString(CultureInfo.InvariantCulture) + "\""
                + " Velocity=\"" + velMms.ToString(CultureInfo.InvariantCulture)
                + "\" VelocityRotation=\"" + velDegree.ToString(CultureInfo.InvariantCulture)
                + "\" TrackFile=\"" + m_trackName.ToString(CultureInfo.InvariantCulture)

                
                    + "\" Descr=\"" + "\"/>";
            // Reports no written entries to the caller.
            return numEntries;
        }

        public override string ToString()
        {
            // Shows the command number with its predecessor and successor links.
            return "--- " + cmdNr.ToString() + " FollowTrack:   " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
        }
    }
}
