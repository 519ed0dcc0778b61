/*
 * Configures a pick-and-blow tool driven by two digital outputs, suction and blow-off. Init
 * repeats the base steps for the transform, inverse and kinematic. It then reads the INTERFACE
 * element, turns the one-based channel numbers from the file into zero-based output indices, and
 * registers a label for each valid one. State tracking works as in the base class.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using System.Globalization;
using log4net;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Kinematic.Tools.ToolKinematic;
using System.Xml;

namespace RobotControl.Kinematic.Tools
{
    /// <summary>
    /// A tool with two digital outputs used for pneumatic or bernoulli pick and blow.
    /// </summary>
    public class ToolCobotPump : Tool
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

            m_digitalOutputNames.Clear();
            try
            {
                string baseDir = Path.GetDirectoryName(filename);

                // load kinematic
                this.m_kinematic = ToolKinematicFactory.Load(xmlBase, baseDir);

                XmlNode offsetNode = xmlBase.SelectSingleNode("OFFSET");
                if (offsetNode != null)
                {
                    // Transformation
                    double x = double.Parse(offsetNode.Attributes["OffsetX"]?.InnerText, CultureInfo.InvariantCulture);
                    // For a missing attribute the null-conditional passes null to double.Parse,
                    // which throws ArgumentNullException. A partial OFFSET therefore aborts the
                    // rest of Init, including the channel reading below.
                    double y = double.Parse(offsetNode.Attributes["OffsetY"]?.InnerText, CultureInfo.InvariantCulture);
                    double z = double.Parse(offsetNode.Attributes["OffsetZ"]?.InnerText, CultureInfo.InvariantCulture);

                    double a = double.Parse(offsetNode.Attributes["OffsetA"]?.InnerText, CultureInfo.InvariantCulture);
                    double b = double.Parse(offsetNode.Attributes["OffsetB"]?.InnerText, CultureInfo.InvariantCulture);
                    double c = double.Parse(offsetNode.Attributes["OffsetC"]?.InnerText, CultureInfo.InvariantCulture);

                    Vector3 offset = new Vector3(x, y, z);
                    Vector3 rotations = new Vector3(a, b, c);

                    this.m_transformation.SetRotationABCDeg(rotations);
                    this.m_transformation.SetColumnVector(3, offset);

                    // Inverse transformation
                    this.m_transformationInverse = this.m_transformation.Inverse();
                }

                // Reached only if the kinematic and offset were read without error. Without an
                // INTERFACE element both channel fields keep their current values (-1 on a new
                // instance) and no labels are registered.
                XmlNode interfaceNode = xmlBase.SelectSingleNode("INTERFACE");
                if (interfaceNode != null)
                {
                    // Suction ################################################################################
                    if (int.TryParse(interfaceNode.Attributes["ChannelSuction"]?.InnerText, out var channel))
                    {
                        // Channels are one-based in the file and bounded by
                        // RobotMaster.DigitalOutputCountMax. Zero, negative numbers or anything
                        // above the maximum mark the output unused with -1 and add no label.
                        if (channel < 1 || channel > RobotMaster.DigitalOutputCountMax)
                        {
                            this.m_dOutSuction = -1;
                        }
                        else
                        {
                            // Converted to a zero-based index: ChannelSuction="3" gives index 2,
                            // and that key gets the ToolSuction label.
                            this.m_dOutSuction = channel - 1;
                            m_digitalOutputNames[this.m_dOutSuction] = App.LoadString("ToolSuction");
                        }
                    }
                    // Blowoff ################################################################################
                    if (int.TryParse(interfaceNode.Attributes["ChannelBlowoff"]?.InnerText, out channel))
                    {
                        // A missing or non-numeric ChannelBlowoff fails TryParse before this
                        // point, and m_dOutBlowoff keeps its current value.
                        if (channel < 1 || channel > RobotMaster.DigitalOutputCountMax)
                        {
                            this.m_dOutBlowoff = -1;
                        }
                        else
                        {
                            this.m_dOutBlowoff = channel - 1;
                            // If blow-off uses the same channel as suction, this overwrites the
                            // suction label under the same key.
                            m_digitalOutputNames[this.m_dOutBlowoff] = App.LoadString("ToolBlowoff");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not read tool file ({0})", e.Message);
            }
        }

        public override void UpdateState(RobotState robotState, List<AxisModule> toolAxes)
        {
            // As in the base class, the state goes through State, so StateChanged fires only on a
            // real change.
            State = robotState.toolState;
        }

        /// <summary>
        /// -1 means no output is assigned; any other value is a zero-based output index.
        /// </summary>
        private int m_dOutSuction = -1;
        private int m_dOutBlowoff = -1;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
