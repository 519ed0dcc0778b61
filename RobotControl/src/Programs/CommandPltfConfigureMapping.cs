/*
 * Holds a mapping-configuration program step: a map file name, an initial pose offset and a freeze
 * flag, all exposed as properties for editing. Serialization writes all three to a
 * ConfigureMapping XML element with invariant-culture numbers, and ReadXML reads them back.
 * Display goes through ToString and the base Draw.
 */
using RobotControl.DataTypes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Windows.Controls;
using System.Xml;

namespace RobotControl.Programs
{
    public class CommandPltfConfigureMapping : Command
    {
        #region private properties
        /// <summary>
        /// the loggging interface
        /// </summary>
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Defaults to a zero offset with heading 0.0, and is written as InitX, InitY and
        /// InitHeading.
        /// </summary>
        Pose m_initialPoseOffset = new DataTypes.Pose(0, 0, 0.0);
        string m_Filename = "";
        /// <summary>
        /// Written as FreezeMapping; bool formatting gives "True" or "False".
        /// </summary>
        bool m_bFreeze = false;
        #endregion

        #region Properties
        public DataTypes.Pose ResetPose
        {
            get { return m_initialPoseOffset;  }
            set { m_initialPoseOffset = value; }
        }

        public string MapName
        {
            get { return m_Filename; }
            set { m_Filename = value; }
        }
        public bool Freeze
        {
            get { return m_bFreeze; }
            set { m_bFreeze = value; }
        }
        #endregion

        public CommandPltfConfigureMapping() : base()
        { }
        /// <summary>
        /// Freeze stays false with this constructor.
        /// </summary>
        public CommandPltfConfigureMapping(DataTypes.Pose initialPoseOffset, string filename)
        {
            m_initialPoseOffset = initialPoseOffset;
            m_Filename = filename;
        }
        public CommandPltfConfigureMapping(XmlTextReader reader, bool silent)
        {
            ReadXML(reader, silent);
        }

        #region XML Write Section
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;
            try
            {
                // A missing or bad attribute makes Parse throw; the catch turns any failure into a
                // logged error and a new Exception that names the command.
                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                m_Filename = reader.GetAttribute("Filename") ?? "";
                Pose initialPoseOffset = new Pose();
                initialPoseOffset.x = double.Parse(reader.GetAttribute("InitX"), CultureInfo.InvariantCulture);
                initialPoseOffset.y = double.Parse(reader.GetAttribute("InitY"), CultureInfo.InvariantCulture);
                initialPoseOffset.HeadingDeg = double.Parse(reader.GetAttribute("InitHeading"), CultureInfo.InvariantCulture);
                m_initialPoseOffset = initialPoseOffset;
                m_bFreeze = bool.Parse(reader.GetAttribute("FreezeMapping"));
                Description = reader.GetAttribute("Descr");
                valid = true;
            }
            catch
            {
                string errStr = "Could not read ConfigureMapping command correctly (line ";
                // The reported line is the reader's current line minus 4.
                errStr += (reader.LineNumber - 4).ToString();
                errStr += ")";
                log.ErrorFormat(errStr);
                throw new Exception(errStr);
            }
            // Descr is optional; null becomes empty so that WriteToXml can call ToString on it.
            if (Description == null) Description = "";
        }

        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("ConfigureMapping");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Filename", m_Filename);
                writer.WriteAttributeString("InitX", m_initialPoseOffset.x.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("InitY", m_initialPoseOffset.y.ToString(CultureInfo.InvariantCulture));
                // The heading is written in degrees, taken from HeadingDeg.
                writer.WriteAttributeString("InitHeading", m_initialPoseOffset.HeadingDeg.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("FreezeMapping", m_bFreeze.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Descr", Description.ToString(CultureInfo.InvariantCulture));
                writer.WriteEndElement();
            }
            catch (Exception ex)
            {
                // Any writer failure is logged and reported as false instead of being thrown.
                log.ErrorFormat(ex.Message);
                return false;
            }
            return true;
        }

        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            int result = 0;

            string str = "<ConfigureMapping Nr=\"" + cmdNr.ToString("0", CultureInfo.InvariantCulture)
                + "\" Filename=\"" + m_Filename
                + "\" FreezeMapping=\"" + m_bFreeze.ToString(CultureInfo.InvariantCulture)
                + "\" InitX=\"" + m_initialPoseOffset.x.ToString(CultureInfo.InvariantCulture)
             + "\" InitY=\"" + m_initialPoseOffset.y.ToString(CultureInfo.InvariantCulture)
                + "\" InitHeading=\"" + m_initialPoseOffset.HeadingDeg.ToString(CultureInfo.InvariantCulture)
                + "\" Descr=\"" + "" + "\"/>";
            return result;
        }

        #endregion

        public override string ToString()
        {
            // Predecessor and Successor are formatted with "##0", so 7 prints as "7" and 0 as "0".
            return "--- " + cmdNr.ToString() + " ConfigureMapping:   " + Predecessor.ToString("##0") + "  " +
                                                                           Successor.ToString("##0");
        }
        public override Pose Draw(Canvas canvas, Pose pose, int activeCmd, bool last)
        {
            return base.Draw(canvas, pose, activeCmd, last);
        }
    }
}
