/*
 * Holds a platform command that drives forward a given distance at velocity velMms, with a drive
 * type kept in mType. ReadXML reads Nr, Distance, Velocity and Descr, using the invariant culture
 * for the numbers. It sets valid and logs the distance in mm and the speed in mm/s unless silent,
 * and rethrows failures after logging. WriteToXml writes a Forward element with Type always
 * "Time", whatever mType holds, and both numbers at two decimals. WriteXML returns 0 and does not
 * follow the successor chain.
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
    /// <summary>
    /// Command for driving the platform forward
    /// </summary>
    public class CommandPltfForward : Command
    {
        // distance to drive
        private float mDistance;
        // drive type to apply 
        private String mType;

        /// <summary>
        /// Distance to drive; ReadXML logs it in millimetres.
        /// </summary>
        public float Distance
        {
            get { return mDistance; }
            set { mDistance = value; }
        }

        /// <summary>
        /// Exposed as a property only; neither reading nor writing XML uses mType.
        /// </summary>
        public String Type
        {
            get { return mType; }
            set { mType = value; }
        }

        /// <summary>
        /// Starts at 0.1 mm/s, with distance 0 and valid left unset.
        /// </summary>
        public CommandPltfForward()
        {
            cmdType = CommandType.cmdTypePltf;
            velMms = 0.1;
        }

        public CommandPltfForward(RobotState state, double vel)
        {
            cmdType = CommandType.cmdTypePltf;
            velMms = vel;
        }


        /// <summary>
        /// Takes the distance directly with the default 0.1 velocity; valid is not set here.
        /// </summary>
        public CommandPltfForward(float distance)
        {
            cmdType = CommandType.cmdTypePltf;
            mDistance = distance;
            velMms = 0.1;
        }

        public CommandPltfForward(XmlTextReader reader, bool silent)
        {
            cmdType = CommandType.cmdTypePltf;
            // The default velocity applies only until ReadXML parses the Velocity attribute.
            velMms = 0.1;
            ReadXML(reader, silent);
        }

        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;

            try
            {
                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                // Distance and Velocity are both required. A missing attribute makes float.Parse
                // throw on null, which reaches the catch below.
                mDistance = float.Parse(reader.GetAttribute("Distance"), CultureInfo.InvariantCulture);
                velMms = float.Parse(reader.GetAttribute("Velocity"), CultureInfo.InvariantCulture);


                Description = reader.GetAttribute("Descr");

                // valid is set only after all required numbers parsed.
                valid = true;

                if (!silent)
                {
                    log.InfoFormat("line {0} - Forward {1}mm {2}mm/s", reader.LineNumber, mDistance, velMms);
                }
            }
            catch
            {
                string error = "Could not read Forward command correctly (line ";
                // The reported line is the reader's current line minus 4.
                error += (reader.LineNumber - 4).ToString();
                error += ")";

                log.ErrorFormat(error);
                throw new System.Exception(error);
            }

            // Guarantees a non-null Description, which WriteToXml calls ToString on.
            if (Description == null)
                Description = "";
        }
        #region WriteXML

        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("Forward");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                // Written as "Time" regardless of mType; ReadXML does not read Type back.
                writer.WriteAttributeString("Type", "Time");
                // The "0.00" format pads or rounds to two decimals, so 1.5 is written as "1.50".
                writer.WriteAttributeString("Distance", mDistance.ToString("0.00", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Velocity", velMms.ToString("0.00", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Descr", Description.ToString(CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }
            catch (Exception)
            {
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
            string str = " <Forward Nr=\"" + cmdNr.ToString(CultureInfo.InvariantCulture)
                + "\" Type=\"Time\""
                + " Velocity=\"" + velMms.ToString("0.00", CultureInfo.InvariantCulture)
                + "\" Distance=\"" + mDistance.ToString("0.00", CultureInfo.InvariantCulture)
                + "\" Descr=\"" + Description + "\"/>";

            // Reports no written entries to the caller.
            return numEntries;
        }
        public override string ToString()
        {
            // Shows the command number with its predecessor and successor links.
            return "--- " + cmdNr.ToString() + " Fwd:   " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
        }
    }
}
