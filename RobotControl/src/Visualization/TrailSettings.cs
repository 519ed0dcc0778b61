/*
 * How a tool trail is recorded and coloured: whether it is shown, the distance between its points,
 * its line width and where the colour of each point comes from (one colour, the orientation, up to
 * three digital signals or the velocity against VelocityMax). The same settings are read from the
 * Trail element of a robot file (FromConfig) and written back as such an element (ToXml), whose
 * attributes are Active, PointDist, LineWidth, DataSource, ColorR/G/B, VelocityMax and, per signal
 * slot n = 1..3, SignalnType (DOut, DIn, GSig) and SignalnNumber. Missing attributes keep their
 * current value.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Xml;
using log4net;
using RobotControl.DataTypes;

namespace RobotControl.Visualization
{
    public class TrailSettings
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Where the colour of a trail point comes from.
        /// </summary>
        public enum Source
        {
            None,
            Orientation,
            DIOGSig,
            Velocity
        }

        /// <summary>
        /// Kind of signal a signal slot shows: digital output, digital input or global signal.
        /// </summary>
        public enum DIOType
        {
            DOut,
            DIn,
            GSig
        }

        /// <summary>
        /// One signal slot: slot 0 drives red, slot 1 green and slot 2 blue.
        /// </summary>
        public class TrailSignal
        {
            public DIOType Type;
            public int Number;

            public TrailSignal(DIOType type, int number)
            {
                Type = type;
                Number = number;
            }
        }

        public static Vector3 ColorRed => new Vector3(1.0, 0.0, 0.0);
        public static Vector3 ColorOrange => new Vector3(1.0, 0.5, 0.0);
        public static Vector3 ColorYellow => new Vector3(1.0, 1.0, 0.0);
        public static Vector3 ColorGreen => new Vector3(0.0, 0.8, 0.0);
        public static Vector3 ColorBlue => new Vector3(0.0, 0.0, 1.0);
        public static Vector3 ColorPurple => new Vector3(0.5, 0.0, 0.5);
        public static Vector3 ColorBlack => new Vector3(0.0, 0.0, 0.0);
        public static Vector3 ColorGray => new Vector3(0.5, 0.5, 0.5);
        public static Vector3 ColorWhite => new Vector3(1.0, 1.0, 1.0);

        /// <summary>
        /// Raised when IsActive changes, with the new value.
        /// </summary>
        public event BoolChangedHandler IsActiveChanged;

        private bool m_isActive;

        /// <summary>
        /// True while the trail is shown.
        /// </summary>
        public bool IsActive
        {
            get { return m_isActive; }
            set
            {
                if (m_isActive != value)
                {
                    m_isActive = value;
                    IsActiveChanged?.Invoke(value);
                }
            }
        }

        /// <summary>
        /// A new point is recorded once the tool has moved farther than this from the last one (mm).
        /// </summary>
        public float PointDist { get; set; } = 2.0f;

        public float LineWidth { get; set; } = 2.0f;

        public Source DataSource { get; set; } = Source.None;

        /// <summary>
        /// Colour of the whole trail for Source.None, r, g, b in [0..1].
        /// </summary>
        public Vector3 Color { get; set; } = ColorRed;

        /// <summary>
        /// Velocity (mm/s) drawn in the last colour of the velocity scale.
        /// </summary>
        public double VelocityMax { get; set; } = 500.0;

        public TrailSignal[] TrailSignals { get; } =
        {
            new TrailSignal(DIOType.DOut, 0),
            new TrailSignal(DIOType.DOut, 1),
            new TrailSignal(DIOType.DOut, 2)
        };

        public TrailSettings()
        {
        }

        /// <summary>
        /// Copy of the values of other; the event handlers are not copied.
        /// </summary>
        public TrailSettings(TrailSettings other)
        {
            m_isActive = other.m_isActive;
            PointDist = other.PointDist;
            LineWidth = other.LineWidth;
            DataSource = other.DataSource;
            Color = new Vector3(other.Color);
            VelocityMax = other.VelocityMax;
            for (int i = 0; i < TrailSignals.Length; i++)
            {
                TrailSignals[i].Type = other.TrailSignals[i].Type;
                TrailSignals[i].Number = other.TrailSignals[i].Number;
            }
        }

        public bool Equals(TrailSettings other)
        {
            if (other == null)
            {
                return false;
            }
            for (int i = 0; i < TrailSignals.Length; i++)
            {
                if (TrailSignals[i].Type != other.TrailSignals[i].Type || TrailSignals[i].Number != other.TrailSignals[i].Number)
                {
                    return false;
                }
            }
            return IsActive == other.IsActive &&
                PointDist == other.PointDist &&
                LineWidth == other.LineWidth &&
                DataSource == other.DataSource &&
                Color == other.Color &&
                VelocityMax == other.VelocityMax;
        }

        /// <summary>
        /// Type and number of signal slot idx (0..2); an index outside leaves both unchanged.
        /// </summary>
        public void GetTrailSignal(int idx, ref DIOType type, ref int number)
        {
            if (idx >= 0 && idx < TrailSignals.Length)
            {
                type = TrailSignals[idx].Type;
                number = TrailSignals[idx].Number;
            }
        }

        public void SetTrailSignalNumber(int idx, int number)
        {
            if (idx >= 0 && idx < TrailSignals.Length)
            {
                TrailSignals[idx].Number = number;
            }
        }

        public void SetTrailSignalType(int idx, DIOType type)
        {
            if (idx >= 0 && idx < TrailSignals.Length)
            {
                TrailSignals[idx].Type = type;
            }
        }

        /// <summary>
        /// Takes the attributes of the Trail element the reader is on; the reader is not moved.
        /// </summary>
        public void FromConfig(XmlTextReader reader)
        {
            if (bool.TryParse(reader.GetAttribute("Active"), out bool active))
            {
                IsActive = active;
            }
            PointDist = ReadFloat(reader, "PointDist", PointDist);
            LineWidth = ReadFloat(reader, "LineWidth", LineWidth);
            if (Enum.TryParse(reader.GetAttribute("DataSource"), true, out Source source) && Enum.IsDefined(typeof(Source), source))
            {
                DataSource = source;
            }
            Color = new Vector3(ReadFloat(reader, "ColorR", Color.x), ReadFloat(reader, "ColorG", Color.y), ReadFloat(reader, "ColorB", Color.z));
            VelocityMax = ReadFloat(reader, "VelocityMax", (float)VelocityMax);
            for (int i = 0; i < TrailSignals.Length; i++)
            {
                string slot = "Signal" + (i + 1);
                if (Enum.TryParse(reader.GetAttribute(slot + "Type"), true, out DIOType signalType) && Enum.IsDefined(typeof(DIOType), signalType))
                {
                    TrailSignals[i].Type = signalType;
                }
                if (int.TryParse(reader.GetAttribute(slot + "Number"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number))
                {
                    TrailSignals[i].Number = number;
                }
            }
        }

        /// <summary>
        /// The settings as a Trail element that FromConfig reads back.
        /// </summary>
        public string ToXml()
        {
            XmlDocument doc = new XmlDocument();
            XmlElement trail = doc.CreateElement("Trail");
            doc.AppendChild(trail);

            trail.SetAttribute("Active", IsActive ? "true" : "false");
            trail.SetAttribute("PointDist", PointDist.ToString(CultureInfo.InvariantCulture));
            trail.SetAttribute("LineWidth", LineWidth.ToString(CultureInfo.InvariantCulture));
            trail.SetAttribute("DataSource", DataSource.ToString());
            trail.SetAttribute("ColorR", Color.x.ToString(CultureInfo.InvariantCulture));
            trail.SetAttribute("ColorG", Color.y.ToString(CultureInfo.InvariantCulture));
            trail.SetAttribute("ColorB", Color.z.ToString(CultureInfo.InvariantCulture));
            trail.SetAttribute("VelocityMax", VelocityMax.ToString(CultureInfo.InvariantCulture));
            for (int i = 0; i < TrailSignals.Length; i++)
            {
                string slot = "Signal" + (i + 1);
                trail.SetAttribute(slot + "Type", TrailSignals[i].Type.ToString());
                trail.SetAttribute(slot + "Number", TrailSignals[i].Number.ToString(CultureInfo.InvariantCulture));
            }
            return doc.OuterXml;
        }

        /// <summary>
        /// The attribute as a number with a '.' decimal point, or current when it is missing or
        /// not a number.
        /// </summary>
        private static float ReadFloat(XmlTextReader reader, string attributeName, float current)
        {
            string text = reader.GetAttribute(attributeName);
            if (text == null)
            {
                return current;
            }
            if (float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                return value;
            }
            log.WarnFormat("Trail settings: attribute {0}=\"{1}\" is not a number", attributeName, text);
            return current;
        }
    }
}
