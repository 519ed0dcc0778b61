/*
 * Configures a tool switched by two digital outputs, an enable channel and one open/close channel.
 * Init builds the flange-to-tip transform, its inverse and the kinematic the same way the base
 * does. It then maps the one-based channel numbers from INTERFACE to zero-based output indices and
 * stores a label for each. State and IsOpen behave as in the base class.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Globalization;
using log4net;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using System.Xml;
using RobotControl.Kinematic.Tools.ToolKinematic;

namespace RobotControl.Kinematic.Tools
{
    /// <summary>
    /// A tool with one digital output. If output is one the tool is open, if zero it
    /// is closed.
    /// </summary>
    public class ToolOneChannelDigital : Tool
    {
        /// <summary>
        /// Configure a tool.
        /// </summary>
        /// <param name="filename">path to the tool file</param>
        /// <param name="xmlBase">the tool base element</param>
        public override void Init(string filename, XmlElement xmlBase)
        {
            this.m_transformation = new Matrix44();
            this.m_transformationInverse = new Matrix44();

            // Labels from a previous configuration are dropped, but m_dOutEnable and m_dOutClose
            // are not reset here.
            m_digitalOutputNames.Clear();
            try
            {
                string baseDir = Path.GetDirectoryName(filename);

                // load kinematic
                this.m_kinematic = ToolKinematicFactory.Load(xmlBase, baseDir);

                // If the kinematic load throws, control jumps to the catch, and neither the offset
                // nor the channels are read.
                XmlNode offsetNode = xmlBase.SelectSingleNode("OFFSET");
                if (offsetNode != null)
                {
                    // Transformation
                    double x = double.Parse(offsetNode.Attributes["OffsetX"]?.InnerText, CultureInfo.InvariantCulture);
                    // A missing offset attribute leads to double.Parse(null) and an
                    // ArgumentNullException; non-numeric text gives a FormatException. Either one
                    // ends Init here. InvariantCulture requires a dot as the decimal separator, so
                    // "12.5" parses under any system locale.
                    double y = double.Parse(offsetNode.Attributes["OffsetY"]?.InnerText, CultureInfo.InvariantCulture);
                    double z = double.Parse(offsetNode.Attributes["OffsetZ"]?.InnerText, CultureInfo.InvariantCulture);

                    double a = double.Parse(offsetNode.Attributes["OffsetA"]?.InnerText, CultureInfo.InvariantCulture);
                    double b = double.Parse(offsetNode.Attributes["OffsetB"]?.InnerText, CultureInfo.InvariantCulture);
                    double c = double.Parse(offsetNode.Attributes["OffsetC"]?.InnerText, CultureInfo.InvariantCulture);

                    Vector3 offset = new Vector3(x, y, z);
                    Vector3 rotations = new Vector3(a, b, c);

                    // Rotation first, then translation; the inverse below relies on both being
                    // set.
                    this.m_transformation.SetRotationABCDeg(rotations);
                    this.m_transformation.SetColumnVector(3, offset);

                    // Inverse transformation
                    this.m_transformationInverse = this.m_transformation.Inverse();
                }

                XmlNode interfaceNode = xmlBase.SelectSingleNode("INTERFACE");
                if (interfaceNode != null)
                {
                    // ToolEnableMask ###########################################################################
                    if (int.TryParse(interfaceNode.Attributes["ChannelEnable"]?.InnerText, out var channel))
                    {
                        // The valid range is 1 to RobotMaster.DigitalOutputCountMax inclusive;
                        // e.g. ChannelEnable="0" disables the enable output with -1.
                        if (channel < 1 || channel > RobotMaster.DigitalOutputCountMax)
                        {
                            this.m_dOutEnable = -1;
                        }
                        else
                        {
                            // ChannelEnable="1" becomes index 0, the dictionary key under which
                            // the ToolEnable label is stored.
                            this.m_dOutEnable = channel - 1;
                            m_digitalOutputNames[this.m_dOutEnable] = App.LoadString("ToolEnable");
                        }
                    }
                    // ToolCloseMask ##########################################################################
                    if (int.TryParse(interfaceNode.Attributes["ChannelOpenClose"]?.InnerText, out channel))
                    {
                        // ChannelOpenClose is read into m_dOutClose. A missing or non-numeric
                        // value fails TryParse and leaves the field as it was.
                        if (channel < 1 || channel > RobotMaster.DigitalOutputCountMax)
                        {
                            this.m_dOutClose = -1;
                        }
                        else
                        {
                            this.m_dOutClose = channel - 1;
                            // If enable and open/close share a channel, only the ToolClose label
                            // remains for that index.
                            m_digitalOutputNames[this.m_dOutClose] = App.LoadString("ToolClose");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The error is logged instead of thrown, so a bad file gives a partly configured
                // tool rather than an error for the caller.
                log.ErrorFormat("Could not read tool file ({0})", e.Message);
            }
        }

        public override void UpdateState(RobotState robotState, List<AxisModule> toolAxes)
        {
            State = robotState.toolState;
        }

        /// <summary>
        /// -1 marks an unassigned output; otherwise the value is a zero-based index.
        /// </summary>
        private int m_dOutEnable = -1;
        private int m_dOutClose = -1;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
