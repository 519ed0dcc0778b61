/*
 * The kinematic model of a robot as the robot configuration file describes it: the kinematic
 * type, the maximum cartesian velocity and the axes with unit, limits, maximum velocity and the
 * scales of their modules. The axes are the Axis elements of the file, sorted by the letter of
 * their name as the controller names them: A robot, E external, T tool, P platform axes. The
 * controller later updates the robot axis limits (CONFIG KinematicLimits) and the gantry lengths
 * (CONFIG GantryLength) in place.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml;

namespace RobotControl.Kinematic
{
    /// <summary>
    /// Kinematic model of a robot: kinematic type, velocity limit and axes.
    /// </summary>
    public class KinematicInfo
    {
        /// <summary>
        /// Kinematic types with their own handling; every other type of the configuration file is Other.
        /// </summary>
        public enum KinematicType
        {
            Other,
            Cartesian1Axis,
            Cartesian2AxisLine,
            Cartesian2AxisPlane,
            Cartesian3Axis
        }

        /// <summary>
        /// One axis: unit, position limits, maximum velocity and the scales of its module.
        /// </summary>
        public class AxisInfo
        {
            /// <summary>
            /// Unit of the axis position.
            /// </summary>
            public enum Unit
            {
                Units,
                Degrees,
                Millimeter
            }

            /// <summary>
            /// Name as the controller uses it, e.g. "A1" or "E2".
            /// </summary>
            public string Name { get; set; } = "";

            public Unit PositionUnit { get; set; } = Unit.Units;

            public double PositionMin { get; set; } = double.NegativeInfinity;

            public double PositionMax { get; set; } = double.PositiveInfinity;

            /// <summary>
            /// Maximum velocity in position units per second.
            /// </summary>
            public double VelocityMax { get; set; } = double.PositiveInfinity;

            public double GearScale { get; set; } = 1.0;

            /// <summary>
            /// Conversion of the raw current reading: value = raw * CurrentScale + CurrentOffset.
            /// </summary>
            public double CurrentScale { get; set; } = 1.0;

            public double CurrentOffset { get; set; } = 0.0;
        }

        /// <summary>
        /// Kinematic types without cartesian motion (joint motion only).
        /// </summary>
        private static readonly HashSet<string> s_jointOnlyTypes = new HashSet<string> { "RebelKid", "Special001" };

        public List<AxisInfo> RobotAxes { get; } = new List<AxisInfo>();

        public List<AxisInfo> ExternalAxes { get; } = new List<AxisInfo>();

        public List<AxisInfo> ToolAxes { get; } = new List<AxisInfo>();

        public List<AxisInfo> PlatformAxes { get; } = new List<AxisInfo>();

        public KinematicType KinType { get; private set; } = KinematicType.Other;

        /// <summary>
        /// Maximum cartesian velocity in mm/s; unlimited if the file names none.
        /// </summary>
        public double VelocityMaxCart { get; private set; } = double.PositiveInfinity;

        /// <summary>
        /// Lengths of the gantry axes X, Y, Z in mm, as the controller reports them.
        /// </summary>
        public double[] GantryAxisLength { get; } = new double[3];

        public bool IsCartesianMotionSupported { get; private set; } = true;

        /// <summary>
        /// Empty model: no axes, no velocity limit.
        /// </summary>
        public KinematicInfo()
        {
        }

        /// <summary>
        /// Reads the model from the root element of a robot configuration file: the first Kinematic
        /// element (Type, VelocityMaxCart) and all Axis elements.
        /// </summary>
        internal KinematicInfo(XmlElement robot)
        {
            XmlElement kinematic = robot.GetElementsByTagName("Kinematic")[0] as XmlElement;
            if (kinematic != null)
            {
                string type = kinematic.GetAttribute("Type");
                KinType = type == "Cartesian" ? KinematicType.Cartesian3Axis
                    : Enum.TryParse(type, out KinematicType kinType) ? kinType : KinematicType.Other;
                IsCartesianMotionSupported = !s_jointOnlyTypes.Contains(type);
                VelocityMaxCart = ReadDouble(kinematic, "VelocityMaxCart", double.PositiveInfinity);
            }

            foreach (XmlElement axis in robot.GetElementsByTagName("Axis"))
            {
                AxisInfo info = new AxisInfo
                {
                    Name = axis.GetAttribute("Name"),
                    PositionUnit = Enum.TryParse(axis.GetAttribute("PositionUnit"), out AxisInfo.Unit unit) ? unit : AxisInfo.Unit.Units,
                    PositionMin = ReadDouble(axis, "PositionMin", double.NegativeInfinity),
                    PositionMax = ReadDouble(axis, "PositionMax", double.PositiveInfinity),
                    VelocityMax = ReadDouble(axis, "VelocityMax", double.PositiveInfinity),
                    GearScale = ReadDouble(axis, "GearScale", 1.0),
                    CurrentScale = ReadDouble(axis, "CurrentScale", 1.0),
                    CurrentOffset = ReadDouble(axis, "CurrentOffset", 0.0)
                };
                switch (info.Name.Length > 0 ? info.Name[0] : ' ')
                {
                    case 'A':
                        RobotAxes.Add(info);
                        break;
                    case 'E':
                        ExternalAxes.Add(info);
                        break;
                    case 'T':
                        ToolAxes.Add(info);
                        break;
                    case 'P':
                        PlatformAxes.Add(info);
                        break;
                    default:
                        throw new FormatException(string.Format("Axis name \"{0}\" does not start with A, E, T or P", info.Name));
                }
            }
        }

        /// <summary>
        /// Reads a number attribute (invariant culture); a missing attribute gives defaultValue.
        /// </summary>
        internal static double ReadDouble(XmlElement element, string attribute, double defaultValue)
        {
            string value = element.GetAttribute(attribute);
            return value.Length == 0 ? defaultValue : double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
