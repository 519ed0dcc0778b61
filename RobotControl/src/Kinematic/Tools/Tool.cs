/*
 * Holds what every end-of-arm tool shares: a flange-to-tip transform and its inverse, a tool
 * kinematic, a map from digital output channels to labels, and a numeric state. Init reads these
 * from the tool's XML element and must run before the transforms are used. Init resets them first,
 * so calling it again replaces the earlier configuration. UpdateState copies the state reported by
 * the robot into State. The State setter raises StateChanged only when the value differs, and
 * IsOpen reads that same value.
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
    /// Tools. Not all robots have a tool (e.g. handling robot). They are
    /// mounted to the robot mechanical structure by the mechanical coupling.
    /// Tools can contain axes. With the robot integrated axis module it is
    /// possible to drive this axes simultaneously to the robot axes by using
    /// the orientation channels (A, B, C) of the robot.
    /// </summary>
    public abstract class Tool
    {
        /// <summary>
        /// Is invoked if the tool state has changed.
        /// </summary>
        public delegate void StateChange(Tool source);

        /// <summary>
        /// Event that the state has changed.
        /// </summary>
        public event StateChange StateChanged;

        /// <summary>
        /// The tool state (e.g. open/close for a gripper).
        /// </summary>
        public double State
        {
            get { return m_state; }
            set
            {
                // Exact comparison: setting the same value again raises nothing, while any change,
                // however small, raises the event. A NaN never equals itself, so setting NaN
                // raises the event every time.
                if (this.m_state != value)
                {
                    this.m_state = value;
                    StateChanged?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Updates the state of the tool. State can be eg. opened/closed of a gripper.
        /// </summary>
        public virtual void UpdateState(RobotState robotState, List<AxisModule> toolAxes)
        {
            // The value goes through the State property rather than the field, which is what makes
            // a robot update fire StateChanged.
            State = robotState.toolState;
        }

        /// <summary>
        /// Check if tool is open.
        /// </summary>
        public virtual bool IsOpen()
        {
            // The threshold is inclusive: a state of 50.0 counts as open and 49.9 as closed.
            return this.State >= 50.0;
        }

        /// <summary>
        /// Gets the tool transformation from robot flange to tcp.
        /// </summary>
        public Matrix44 GetTransformation()
        {
            return m_transformation;
        }

        /// <summary>
        /// Gets the inverse tool transformation. 
        /// </summary>
        public Matrix44 GetTransformationInverse()
        {
            return this.m_transformationInverse;
        }

        /// <summary>
        /// Gets the tool kinematic. The kinematic describes the behavior of the tip of the tool.
        /// </summary>
        public ToolKinematic.ToolKinematic GetKinematic()
        {
            return this.m_kinematic;
        }

        /// <summary>
        /// Configure a tool.
        /// </summary>
        /// <param name="filename">path to the tool file</param>
        /// <param name="xmlBase">the tool base element</param>
        public virtual void Init(string filename, XmlElement xmlBase)
        {
            // Both matrices are rebuilt before anything is parsed. A missing OFFSET element or a
            // failure below therefore leaves them as freshly constructed Matrix44 values, not the
            // ones from an earlier Init.
            this.m_transformation = new Matrix44();
            this.m_transformationInverse = new Matrix44();

            // Cleared so labels from an earlier configuration do not survive. The dictionary
            // instance itself is kept because GetDigitalOutputNames hands it out.
            m_digitalOutputNames.Clear();
            try
            {
                string baseDir = Path.GetDirectoryName(filename);

                // load kinematic
                this.m_kinematic = ToolKinematicFactory.Load(xmlBase, baseDir);

                // Reached only if the kinematic loaded without throwing. Once OFFSET exists, all
                // six attributes are required: a missing one makes the indexer return null, the
                // InnerText access throws, and the catch leaves both matrices unset.
                XmlNode offsetNode = xmlBase.SelectSingleNode("OFFSET");
                if (offsetNode != null)
                {
                    // Transformation
                    double x = double.Parse(offsetNode.Attributes["OffsetX"].InnerText, CultureInfo.InvariantCulture);
                    double y = double.Parse(offsetNode.Attributes["OffsetY"].InnerText, CultureInfo.InvariantCulture);
                    double z = double.Parse(offsetNode.Attributes["OffsetZ"].InnerText, CultureInfo.InvariantCulture);

                    // A, B and C are rotation angles in degrees, in the form SetRotationABCDeg
                    // takes them.
                    double a = double.Parse(offsetNode.Attributes["OffsetA"].InnerText, CultureInfo.InvariantCulture);
                    double b = double.Parse(offsetNode.Attributes["OffsetB"].InnerText, CultureInfo.InvariantCulture);
                    double c = double.Parse(offsetNode.Attributes["OffsetC"].InnerText, CultureInfo.InvariantCulture);

                    Vector3 offset = new Vector3(x, y, z);
                    Vector3 rotations = new Vector3(a, b, c);

                    // The rotation is written first, then the offset goes into column 3, the
                    // translation column of a 4x4 homogeneous matrix. For example, an offset of
                    // (0, 0, 120) with zero rotations puts the tool tip 120 units along the flange
                    // z axis.
                    this.m_transformation.SetRotationABCDeg(rotations);
                    // This must come before the Inverse call below, or the inverse would lack the
                    // translation.
                    this.m_transformation.SetColumnVector(3, offset);

                    // Inverse transformation
                    this.m_transformationInverse = this.m_transformation.Inverse();
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so Init never throws. The tool keeps whatever
                // was set before the failure, including the Static kinematic default if the first
                // kinematic load failed.
                log.ErrorFormat("Could not read tool file ({0})", e.Message);
            }
        }

        /// <summary>
        /// Get the mapping from channel number to string about the meaning of the digital output channel.
        /// </summary>
        public Dictionary<int, String> GetDigitalOutputNames()
        {
            // Returns the live dictionary, not a copy. Keys are zero-based output indices, and
            // callers see the clearing and refilling done by later Init calls.
            return this.m_digitalOutputNames;
        }

        private double m_state;
        protected Matrix44 m_transformation = new Matrix44();
        protected Matrix44 m_transformationInverse = new Matrix44();
        protected readonly Dictionary<int, String> m_digitalOutputNames = new Dictionary<int, String>();
        /// <summary>
        /// Default kinematic for a tool whose Init has not run or whose kinematic failed to load on
        /// the first Init.
        /// </summary>
        protected ToolKinematic.ToolKinematic m_kinematic = new Static();
        /// <summary>
        /// Private, so each subclass declares its own logger.
        /// </summary>
        private readonly static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
