/*
 * Represents one amplifier firmware parameter, addressed by an index and sub-index pair, with a
 * value, a unit and status flags. Instances are built empty, from explicit values, by copying
 * another instance, or from the attributes of the XML element the reader is positioned on.
 * ToStringXML writes the attributes that constructor reads back. IsReadOnly marks a fixed set of
 * index and sub-index pairs as read-only.
 */
using System;
using System.Linq;
using System.Xml;

namespace RobotControl.Hardware.AmpParameter
{
    public class FwParameterV2
    {
        public uint Index { set; get; }         // Object Index
        public uint SubIndex { set; get; }      // Object Sub-Index
        public string Name { set; get; }        // Name/Description of the parameter
        public virtual long Value { set; get; }        // Value of parameter
        public string Unit { set; get; }       // physical unit e.g A/mA, rpm, µS
        public bool FlagChanged { set; get; }  // Value of parameter was read from AMP, i.e. it is the current value
        public bool FlagMissing { set; get; }
        public bool FlagOptional { set; get; }

        /// <summary>
        /// All flags stay false and the strings stay null until set.
        /// </summary>
        public FwParameterV2()
        { }

        /// <summary>
        /// FlagChanged and FlagMissing stay false here, so a value given in code is not treated as
        /// read back.
        /// </summary>
        public FwParameterV2(uint index, uint subIndex, string name, long value, string unit = "", bool isOptional = false)
        {
            this.Index = index;
            this.SubIndex = subIndex;
            this.Name = name;
            this.Value = value;
            this.Unit = unit;
            this.FlagOptional = isOptional;
        }

        public FwParameterV2(FwParameterV2 fwp)
        {
            this.Index = fwp.Index;
            this.SubIndex = fwp.SubIndex;
            this.Name = fwp.Name;
            this.Value = fwp.Value;
            this.Unit = fwp.Unit;
            this.FlagChanged = fwp.FlagChanged;
            this.FlagMissing = fwp.FlagMissing;
            this.FlagOptional = fwp.FlagOptional;
        }

        /// <summary>
        /// Index, SubIndex and Value use Parse, so a missing or non-numeric attribute throws. Name
        /// and Unit are null when their attributes are absent.
        /// </summary>
        public FwParameterV2(XmlTextReader reader)
        {
            this.Index = uint.Parse(reader.GetAttribute("Index"));
            this.SubIndex = uint.Parse(reader.GetAttribute("SubIndex"));
            this.Name = reader.GetAttribute("Name");
            this.Value = long.Parse(reader.GetAttribute("Value"));
            this.Unit = reader.GetAttribute("Unit");
            // A value loaded from XML counts as current.
            this.FlagChanged = true;
            var missingString = reader.GetAttribute("Missing");
            // An absent or unparsable Missing attribute leaves FlagMissing false. bool.TryParse
            // ignores case, so the "True" written by ToStringXML reads back as true.
            if (missingString != null && bool.TryParse(missingString, out bool missingValue))
            {
                this.FlagMissing = missingValue;
                return;
            }
            this.FlagMissing = false;
        }

        public override string ToString()
        {
            // For example, 3.1 Gain with value 10 in mA and FlagChanged false gives "3.1 Gain = 10
            // mA False " with a trailing space.
            string str = "";
            str += Index.ToString() + ".";
            str += SubIndex.ToString() + " ";
            str += this.Name + " = ";
            str += Value.ToString() + " ";
            str += this.Unit + " ";
            str += FlagChanged.ToString() + " ";
            return str;
        }

        public virtual string ToStringXML()
        {
            var index = "Index=\"" + Index.ToString() + "\"";
            var subIndex = "SubIndex=\"" + SubIndex.ToString() + "\"";
            // Escaping keeps quotes, ampersands and angle brackets in free text from breaking the
            // attribute.
            var name = "Name=\"" + System.Security.SecurityElement.Escape(Name) + "\"";
            var value = "Value=\"" + Value.ToString() + "\"";
            var unit = "Unit=\"" + System.Security.SecurityElement.Escape(Unit) + "\"";
            var missing = "";
            if (FlagMissing)
            {
                missing = "Missing=\"True\"";
            }

            // The negative widths left-align each attribute and pad it with spaces, so the lines
            // form columns. For example, Index="5" is 9 characters and is padded to 10.
            var ret = String.Format("<FWParameter {0,-10} {1,-16} {2,-48} {3,-20} {4,-15}{5} />",
                index,
                subIndex,
                name,
                value,
                unit,
                missing
                );

            return ret;
        }

        public bool IsReadOnly()
        {
            // Only 0.0, 0.1, 0.2, 4.1 and 4.2 are read-only, so 4.0 returns false.
            if (this.Index == 0x0000)
            {
                if (this.SubIndex == 0x00 || this.SubIndex == 0x01 || this.SubIndex == 0x02)
                {
                    return true;
                }
            }
            else if (this.Index == 0x0004)
            {
                if (this.SubIndex == 0x01 || this.SubIndex == 0x02)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
