/*
 * Configures a tool driven by three digital outputs: enable, open and close. Init resets and
 * rebuilds the transform pair and the kinematic. It then reads the INTERFACE attributes
 * ChannelEnable, ChannelOpen and ChannelClose. Each is one-based in the file and stored as a
 * zero-based index, or -1 if out of range. The labels stored alongside are what
 * GetDigitalOutputNames returns, and State and IsOpen are inherited from the base class.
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
    /// A tool with two digital outputs, one to open the pneumatics. One to close the tool.
    /// </summary>
    public class ToolTwoChannelDigital : Tool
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

            // Only the label dictionary is emptied; the three channel fields keep values from any
            // earlier Init until they are reassigned below.
            m_digitalOutputNames.Clear();
            try
            {
                string baseDir = Path.GetDirectoryName(filename);

                // load kinematic
                this.m_kinematic = ToolKinematicFactory.Load(xmlBase, baseDir);

                // OFFSET is optional: without it both matrices stay freshly constructed and Init
                // moves on to INTERFACE.
                XmlNode offsetNode = xmlBase.SelectSingleNode("OFFSET");
                if (offsetNode != null)
                {
                    // Transformation
                    double x = double.Parse(offsetNode.Attributes["OffsetX"]?.InnerText, CultureInfo.InvariantCulture);
                    // All six offset attributes must exist and parse with InvariantCulture. If one
                    // fails, the inverse and the whole INTERFACE section are skipped via the
                    // catch.
                    double y = double.Parse(offsetNode.Attributes["OffsetY"]?.InnerText, CultureInfo.InvariantCulture);
                    double z = double.Parse(offsetNode.Attributes["OffsetZ"]?.InnerText, CultureInfo.InvariantCulture);

                    double a = double.Parse(offsetNode.Attributes["OffsetA"]?.InnerText, CultureInfo.InvariantCulture);
                    double b = double.Parse(offsetNode.Attributes["OffsetB"]?.InnerText, CultureInfo.InvariantCulture);
                    double c = double.Parse(offsetNode.Attributes["OffsetC"]?.InnerText, CultureInfo.InvariantCulture);

                    Vector3 offset = new Vector3(x, y, z);
                    Vector3 rotations = new Vector3(a, b, c);

                    // The order matters: rotation and translation are set before inverting, so
                    // m_transformationInverse undoes the complete m_transformation.
                    this.m_transformation.SetRotationABCDeg(rotations);
                    this.m_transformation.SetColumnVector(3, offset);

                    // Inverse transformation
                    this.m_transformationInverse = this.m_transformation.Inverse();
                }

                // Each of the three channels is parsed on its own, so one bad attribute does not
                // stop the others from being read.
                XmlNode interfaceNode = xmlBase.SelectSingleNode("INTERFACE");
                if (interfaceNode != null)
                {
                    // ToolEnableMask ###########################################################################
                    if (int.TryParse(interfaceNode.Attributes["ChannelEnable"]?.InnerText, out var channel))
                    {
                        // Outside 1 to RobotMaster.DigitalOutputCountMax the output is marked -1
                        // and no label is added.
                        if (channel < 1 || channel > RobotMaster.DigitalOutputCountMax)
                        {
                            this.m_dOutEnable = -1;
                        }
                        else
                        {
                            this.m_dOutEnable = channel - 1;
                            m_digitalOutputNames[this.m_dOutEnable] = App.LoadString("ToolEnable");
                        }
                    }
                    // ToolOpenMask #############################################################################
                    if (int.TryParse(interfaceNode.Attributes["ChannelOpen"]?.InnerText, out channel))
                    {
                        if (channel < 1 || channel > RobotMaster.DigitalOutputCountMax)
                        {
                            this.m_dOutOpen = -1;
                        }
                        else
                        {
                            // Zero-based conversion: ChannelOpen="5" becomes index 4.
                            this.m_dOutOpen = channel - 1;
                            m_digitalOutputNames[this.m_dOutOpen] = App.LoadString("ToolOpen");
                        }
                    }
                    // ToolCloseMask ############################################################################
                    if (int.TryParse(interfaceNode.Attributes["ChannelClose"]?.InnerText, out channel))
                    {
                        // Read last, so if ChannelClose repeats the channel of ChannelOpen or
                        // ChannelEnable, its label replaces theirs under that index.
                        if (channel < 1 || channel > RobotMaster.DigitalOutputCountMax)
                        {
                            this.m_dOutClose = -1;
                        }
                        else
                        {
                            // Zero-based like the others: ChannelClose="2" gives 1.
                            this.m_dOutClose = channel - 1;
                            m_digitalOutputNames[this.m_dOutClose] = App.LoadString("ToolClose");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Init never throws; read failures show up only in the log.
                log.ErrorFormat("Could not read tool file ({0})", e.Message);
            }
        }

        public override void UpdateState(RobotState robotState, List<AxisModule> toolAxes)
        {
            // Goes through State, so subscribers are notified only of actual changes.
            State = robotState.toolState;
        }

        /// <summary>
        /// -1 in any of these fields means that output is not configured.
        /// </summary>
        private int m_dOutEnable = -1;
        private int m_dOutClose = -1;
        private int m_dOutOpen = -1;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
