/*
 * Defines placeholder Command subclasses that mark structural points in a robot program: the ends
 * of if, loop, switch-case and matrix blocks, a case with a numeric range, a default case, and a
 * start record. Each XML-backed class writes one empty element with its number and description
 * attributes, and reads them back from the reader's current node. Missing or unparsable attributes
 * fall back to 0 and "". The reader-taking constructors call ReadXML at once, so the reader must
 * already sit on the element. FakeCommandStart only carries robot setup values given at
 * construction and writes nothing to XML.
 */
using RobotControl.Kinematic;
using System;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace RobotControl.Programs
{
    /// <summary>
    /// Closes an if block; stored as an empty EndIf element carrying only Nr and Descr.
    /// </summary>
    public class FakeCommandEndIf : Command
    {
        public FakeCommandEndIf() : base() { }

        /// <summary>
        /// Reads attributes from whatever node the reader is on. The silent flag is passed through,
        /// but ReadXML ignores it.
        /// </summary>
        public FakeCommandEndIf(XmlTextReader reader, bool silent) : base() {
            ReadXML(reader, silent);
        }

        /// <summary>
        /// Any exception from the writer is swallowed and reported as false. For example, cmdNr 7
        /// and Description "x" give &lt;EndIf Nr="7" Descr="x" /&gt;.
        /// </summary>
        public override bool WriteToXml(XmlTextWriter writer) {
            try {
                writer.WriteStartElement("EndIf");
                // Invariant culture keeps the number free of locale formatting, so ReadXML's
                // invariant parse reads back the same value.
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Descr", Description);
                writer.WriteEndElement();

                return true;
            }
            catch (Exception) { return false; }
        }
        public override void ReadXML(XmlTextReader reader, bool silent) {
            try {
                // int.Parse throws on a missing attribute (null) or non-integer text, and the
                // catch turns both into 0. For example, "12" gives 12 and "abc" gives 0.
                cmdNr = int.Parse((reader.GetAttribute("Nr")), CultureInfo.InvariantCulture);
            }
            catch (Exception) { cmdNr = 0; }

            try {
                // GetAttribute returns null for a missing attribute rather than throwing, which is
                // why the null check follows.
                Description = reader.GetAttribute("Descr");
            }
            catch (Exception) { Description = ""; }
            if (Description == null) Description = "";
        }
    }

    /// <summary>
    /// Closes a loop block, with the same Nr/Descr round-trip as FakeCommandEndIf under the element
    /// name EndLoop.
    /// </summary>
    public class FakeCommandEndLoop : Command
    {
        public FakeCommandEndLoop() : base() { }

        public FakeCommandEndLoop(XmlTextReader reader, bool silent) : base() {
            ReadXML(reader, silent);
        }

        public override bool WriteToXml(XmlTextWriter writer) {
            try {
                writer.WriteStartElement("EndLoop");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Descr", Description);
                writer.WriteEndElement();

                return true;
            }
            catch (Exception) { return false; }
        }
        public override void ReadXML(XmlTextReader reader, bool silent) {
            try {
                // Missing or non-integer Nr leaves cmdNr at 0.
                cmdNr = int.Parse((reader.GetAttribute("Nr")), CultureInfo.InvariantCulture);
            }
            catch (Exception) { cmdNr = 0; }

            try {
                Description = reader.GetAttribute("Descr");
            }
            catch (Exception) { Description = ""; }
            if (Description == null) Description = "";
        }
    }

    /// <summary>
    /// Closes a switch-case block, serialized as EndSwitchCase.
    /// </summary>
    public class FakeCommandEndSwitchCase : Command
    {
        public FakeCommandEndSwitchCase() : base() { }

        public FakeCommandEndSwitchCase(XmlTextReader reader, bool silent) : base() {
            ReadXML(reader, silent);
        }

        public override bool WriteToXml(XmlTextWriter writer) {
            try {
                writer.WriteStartElement("EndSwitchCase");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Descr", Description);
                writer.WriteEndElement();

                return true;
            }
            catch (Exception) { return false; }
        }
        public override void ReadXML(XmlTextReader reader, bool silent) {
            try {
                // Missing or non-integer Nr leaves cmdNr at 0.
                cmdNr = int.Parse((reader.GetAttribute("Nr")), CultureInfo.InvariantCulture);
            }
            catch (Exception) { cmdNr = 0; }

            try {
                Description = reader.GetAttribute("Descr");
            }
            catch (Exception) { Description = ""; }
            if (Description == null) Description = "";
        }
    }

    /// <summary>
    /// Closes a matrix block, serialized as MatrixEnd.
    /// </summary>
    public class FakeCommandMatrixEnd : Command
    {
        public FakeCommandMatrixEnd() : base() { }

        public FakeCommandMatrixEnd(XmlTextReader reader, bool silent) : base() {
            ReadXML(reader, silent);
        }

        public override bool WriteToXml(XmlTextWriter writer) {
            try {
                writer.WriteStartElement("MatrixEnd");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Descr", Description);
                writer.WriteEndElement();

                return true;
            }
            catch (Exception) { return false; }
        }
        public override void ReadXML(XmlTextReader reader, bool silent) {
            try {
                // Missing or non-integer Nr leaves cmdNr at 0.
                cmdNr = int.Parse((reader.GetAttribute("Nr")), CultureInfo.InvariantCulture);
            }
            catch (Exception) { cmdNr = 0; }

            try {
                Description = reader.GetAttribute("Descr");
            }
            catch (Exception) { Description = ""; }
            if (Description == null) Description = "";
        }
    }

    /// <summary>
    /// Holds the robot and program setup in read-only properties that only the constructor sets; it
    /// has no parameterless or reader constructor.
    /// </summary>
    public class FakeCommandStart : Command
    {
        public KinematicInfo.KinematicType KinematicType { get; private set; }
        public string HardwareProtocol { get; private set; }
        public string RobotName { get; private set; }
        public string RobotType { get; private set; }
        public string GripperType { get; private set; }
        public string Software { get; private set; }
        public VelocitySetting VelocitySetting { get; private set; }

        // Constructor
        public FakeCommandStart(string robotName, string robotType, string gripperType, string software, KinematicInfo.KinematicType kinematicType, string hardwareProtocol, VelocitySetting velocitySetting) {
            this.RobotName = robotName;
            this.RobotType = robotType;
            this.GripperType = gripperType;
            this.Software = software;
            this.HardwareProtocol = hardwareProtocol;
            this.KinematicType = kinematicType;
            this.VelocitySetting = velocitySetting;
        }

        /// <summary>
        /// Writes nothing yet returns true, so a save that checks the result treats this command as
        /// written.
        /// </summary>
        public override bool WriteToXml(XmlTextWriter writer) {
            return true; // ok
        }

        /// <summary>
        /// Left empty, so none of the setup properties can be restored from XML.
        /// </summary>
        public override void ReadXML(XmlTextReader reader, bool silent) {

        }
    }

    /// <summary>
    /// One branch of a switch, identified by a numeric range stored as ValueMin and ValueMax.
    /// </summary>
    public class FakeCommandCase : Command
    {
        /// <summary>
        /// Both bounds start at 0 and keep their current value when the matching attribute cannot
        /// be parsed.
        /// </summary>
        public double ValueMin;
        public double ValueMax;
        public FakeCommandCase() : base() { }

        public FakeCommandCase(XmlTextReader reader, bool silent) : base() {
            ReadXML(reader, silent);
        }

        public override bool WriteToXml(XmlTextWriter writer) {
            try {
                // Writes Case with Nr, ValueMin, ValueMax and Descr, all numbers in invariant
                // culture.
                writer.WriteStartElement("Case");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("ValueMin", ValueMin.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("ValueMax", ValueMax.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Descr", Description);
                writer.WriteEndElement();

                return true;
            }
            catch (Exception) { return false; }
        }
        public override void ReadXML(XmlTextReader reader, bool silent) {
            try {
                cmdNr = int.Parse((reader.GetAttribute("Nr")), CultureInfo.InvariantCulture);
            }
            catch (Exception) { cmdNr = 0; }

            // The null-coalescing operator gives "" for a missing Descr, with the same result as
            // the try/null-check pattern in the other classes.
            Description = reader.GetAttribute("Descr") ?? "";
#pragma warning disable CA1305
            // NumberStyles.Any with invariant culture accepts forms such as "2.5", "1e3" (1000) or
            // "1,000" (1000). A missing or unparsable value leaves ValueMin unchanged instead of
            // resetting it.
            if (double.TryParse(reader.GetAttribute("ValueMin"), NumberStyles.Any, CultureInfo.InvariantCulture, out double valueMin))
            {
                ValueMin = valueMin;

            }
            // The same rule applies to ValueMax; nothing checks that ValueMin is not greater than
            // ValueMax.
            if (double.TryParse(reader.GetAttribute("ValueMax"), NumberStyles.Any, CultureInfo.InvariantCulture, out double valueMax))
            {
                ValueMax = valueMax;

            }
#pragma warning restore CA1305
        }
    }

    /// <summary>
    /// Marks the fallback branch of a switch, serialized as DefaultCase with only Nr and Descr.
    /// </summary>
    public class FakeCommandDefaultCase : Command
    {
        public FakeCommandDefaultCase() : base() { }

        public FakeCommandDefaultCase(XmlTextReader reader, bool silent) : base() {
            ReadXML(reader, silent);
        }

        public override bool WriteToXml(XmlTextWriter writer) {
            try {
                writer.WriteStartElement("DefaultCase");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Descr", Description);
                writer.WriteEndElement();

                return true;
            }
            catch (Exception) { return false; }
        }
        public override void ReadXML(XmlTextReader reader, bool silent) {
            try {
                // Missing or non-integer Nr leaves cmdNr at 0.
                cmdNr = int.Parse((reader.GetAttribute("Nr")), CultureInfo.InvariantCulture);
            }
            catch (Exception) { cmdNr = 0; }

            try {
                Description = reader.GetAttribute("Descr");
            }
            catch (Exception) { Description = ""; }
            // A missing Descr becomes "", so WriteToXml writes an empty attribute rather than a
            // null one.
            if (Description == null) Description = "";
        }
    }
}
