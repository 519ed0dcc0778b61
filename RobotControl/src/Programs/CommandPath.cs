/*
 * Describes a Cartesian motion step that follows a path taken from a file, with offsets,
 * smoothing, scaling, approach distances and a signal channel, and converts it to and from XML.
 * The reader constructor sets the command type and then relies on ReadXML to fill every field.
 * ReadXML parses numbers with the invariant culture and caps the velocity at the robot's Cartesian
 * maximum. WriteToXml writes the attributes that ReadXML expects, while WriteXML emits a single
 * text line in an older layout and continues down the Successor chain. The Channel number and the
 * local flag together stand for a prefixed channel name such as DOut5 or GSig12.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Reflection;
using System.Globalization;
using log4net;
using RobotControl.Kinematic;

namespace RobotControl.Programs
{
    /// <summary>
    /// path robot command
    /// </summary>
    public class CommandPath : Command
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region public member -------------------------------------------------
        /// <summary>
        /// Offsets are kept as text, not numbers, and are stored and written back exactly as read.
        /// </summary>
        public string OffsetXString;
        public string OffsetYString;
        public string OffsetZString;
        public string OffsetAlphaString;
        public string OffsetBetaString;
        public string OffsetGammaString;

        public double Smoothing;
        public double StartDist;
        public double EndDist;
        public double DeltaZ;
        public int AutomElementOrder;
        public int UsePointElements;
        /// <summary>
        /// Starts empty rather than null, so a newly built command always has a file string.
        /// </summary>
        public string File = "";

        public double Scaling = 1;

        public int Channel = 21;
        /// <summary>
        /// Chooses the channel prefix: true writes DOut, false writes GSig.
        /// </summary>
        public bool local = true;

        public double AngleResolution = 1.0;
        /// <summary>
        /// Path velocity; it mirrors velMms unless a separate PathVelocity is given.
        /// </summary>
        public double velMms2 = 10;
        #endregion

        #region constructors --------------------------------------------------

        /// <summary>
        /// constructor using all the parameters
        /// </summary>
        /// <param name="velocityMms"></param>
        /// <param name="file"></param>
        public CommandPath(double velocityMms = 0, string file = "", string offsetX = "", string offsetY = "", string offsetZ = "", string offsetAlpha = "", string offsetBeta = "", string offsetGamma = "",
            int automElementOrder = 1, int usepointelements = 1, double smoothing = 1.0, double scaling = 1.0, 
            double startDist = 0.0, double endDist = 0.0, int channel = 21, bool loc = true, double deltaZ = 0, double angleResolution = 1.0, double PathVelocity = -1)
        {
            
            velMms = velocityMms;
            File = file;

            OffsetXString = offsetX;
            OffsetYString = offsetY;
            OffsetZString = offsetZ;
            OffsetAlphaString = offsetAlpha;
            OffsetBetaString = offsetBeta;
            OffsetGammaString = offsetGamma;
            AutomElementOrder = automElementOrder;
            Smoothing = smoothing;
            Scaling = scaling;
            DeltaZ = deltaZ;
            UsePointElements = usepointelements;
            AngleResolution = angleResolution;

            // Only a positive PathVelocity overrides. The default of -1, or zero, copies velMms,
            // so CommandPath(50) gets a path velocity of 50.
            if (PathVelocity > 0)
            {
                velMms2 = PathVelocity;
            } else
            {
                velMms2 = velMms;
            }

            StartDist = startDist;
            EndDist = endDist;
            Channel = channel;
            local = loc;
        }


        /// <summary>
        /// constructor uising xml reader
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="silent"></param>
        public CommandPath(XmlTextReader reader, bool silent)
        {
            cmdType = CommandType.cmdTypeMotionCartesian;
            ReadXML(reader, silent);
        }

        /// <summary>
        /// read xml data
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="silent"></param>
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;
            try
            {
                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                Description = reader.GetAttribute("Descr");

                File = reader.GetAttribute("File");

                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                velMms = double.Parse(reader.GetAttribute("VelMMS"), CultureInfo.InvariantCulture);
                // Caps the speed at the robot's Cartesian maximum when a robot and its kinematic
                // info exist; otherwise the comparison is with infinity and the value stays. For
                // VelMMS="500" and a maximum of 250 the result is 250.
                velMms = Math.Min(velMms, KinematicsManager.Instance.Robot?.KinematicInfo?.VelocityMaxCart ?? double.PositiveInfinity);
                OffsetXString = reader.GetAttribute("OffsetX");
                OffsetYString = reader.GetAttribute("OffsetY");
                OffsetZString = reader.GetAttribute("OffsetZ");
                // Optional attribute: when it is absent, AngleResolution keeps its current value,
                // which is 1.0 for a freshly built command.
                if (reader.GetAttribute("AngleResolution") != null)
                {
                    AngleResolution = double.Parse(reader.GetAttribute("AngleResolution"), CultureInfo.InvariantCulture);
                }
                // When PathVelocity is absent, the path velocity copies velMms after the cap
                // above, so in that case it never exceeds the robot maximum.
                if (reader.GetAttribute("PathVelocity") != null)
                {
                    velMms2 = double.Parse(reader.GetAttribute("PathVelocity"), CultureInfo.InvariantCulture);
                } else
                {
                    velMms2 = velMms;
                }
                AutomElementOrder = int.Parse(reader.GetAttribute("AutomElementOrder"), CultureInfo.InvariantCulture);
                string pointelements = reader.GetAttribute("UsePointElements");
                // An absent or empty UsePointElements marks the older layout. Point elements then
                // default to 1 and the three angular offsets are forced to "0", even if
                // OffsetAlpha, OffsetBeta or OffsetGamma attributes are present.
                if (string.IsNullOrEmpty(pointelements)) //for download/compile compatibility
                {
                    UsePointElements = 1;
                    OffsetAlphaString = "0";
                    OffsetBetaString = "0";
                    OffsetGammaString = "0";
                }
                else
                {
                    UsePointElements = int.Parse(pointelements);
                    OffsetAlphaString = reader.GetAttribute("OffsetAlpha");
                    OffsetBetaString = reader.GetAttribute("OffsetBeta");
                    OffsetGammaString = reader.GetAttribute("OffsetGamma");
                }
                Smoothing = double.Parse(reader.GetAttribute("Smoothing"), CultureInfo.InvariantCulture);
                Scaling = double.Parse(reader.GetAttribute("Scaling"), CultureInfo.InvariantCulture);

                DeltaZ = double.Parse(reader.GetAttribute("DeltaZ"), CultureInfo.InvariantCulture);
                StartDist = double.Parse(reader.GetAttribute("StartDist"), CultureInfo.InvariantCulture);
                EndDist = double.Parse(reader.GetAttribute("EndDist"), CultureInfo.InvariantCulture);

                string channel = reader.GetAttribute("Channel");
                // The four-letter prefix sets local and the rest is the number: "DOut5" gives
                // local true and Channel 5, and "GSig12" gives local false and Channel 12. Any
                // other prefix, or a missing attribute, ends the read with the error below.
                if (channel.StartsWith("DOut"))
                {
                    local = true;
                    Channel = int.Parse(channel.Remove(0, 4), CultureInfo.InvariantCulture);
                }
                else if (channel.StartsWith("GSig"))
                {
                    local = false;
                    Channel = int.Parse(channel.Remove(0, 4), CultureInfo.InvariantCulture);
                }
                else
                {
                    throw new Exception();
                }


                if (!silent)
                {
#pragma warning disable CA1305 // Specify IFormatProvider
                    log.InfoFormat("line {0} - Path File=\"{1}\" vel {2} mm/s Offset x {3} mm Offset y {4} mm Offset z {5} mm  Offset Alpha {6} Offset Beta {7} Offset Gamma {8}", reader.LineNumber, File, velMms, OffsetXString, OffsetYString, OffsetZString, OffsetAlphaString, OffsetBetaString, OffsetGammaString);
#pragma warning restore CA1305 // Specify IFormatProvider
                }

                // Logged even when silent, unlike the detailed line above.
                log.InfoFormat("line {0} - Path", reader.LineNumber);
                valid = true;
            }
            catch
            {
                // Every failure inside the try, from a missing attribute to a bad number, is
                // replaced by this one message, and the original exception is not kept.
                string s = "Could not read Path command correctly (line ";
                s += (reader.LineNumber - 4).ToString(); // remove 3 header rows and one for the +1 loop
                s += ")";
                log.ErrorFormat(s);
                throw new Exception(s);
            }

            if (Description == null)
                Description = "";

        }

        /// <summary>
        /// write data to xml
        /// </summary>
        /// <param name="writer"></param>
        /// <returns></returns>
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("Path");

                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                // 0.# keeps at most one decimal, so 12.34 is saved as "12.3" and 10.0 as "10". The
                // same holds for the other numbers written this way.
                writer.WriteAttributeString("VelMMS", velMms.ToString("0.#", CultureInfo.InvariantCulture));

                writer.WriteAttributeString("File", File);
                writer.WriteAttributeString("OffsetX", OffsetXString);
                writer.WriteAttributeString("OffsetY", OffsetYString);
                writer.WriteAttributeString("OffsetZ", OffsetZString);
                writer.WriteAttributeString("OffsetAlpha", OffsetAlphaString);
                writer.WriteAttributeString("OffsetBeta", OffsetBetaString);
                writer.WriteAttributeString("OffsetGamma", OffsetGammaString);
                writer.WriteAttributeString("AutomElementOrder", AutomElementOrder.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Smoothing", Smoothing.ToString("0.#", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Scaling", Scaling.ToString("0.#", CultureInfo.InvariantCulture));

                writer.WriteAttributeString("StartDist", StartDist.ToString("0.#", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("EndDist", EndDist.ToString("0.#", CultureInfo.InvariantCulture));
                // Writes the same prefix-plus-number form that ReadXML splits, so Channel and
                // local come back unchanged after a save and reload.
                if (local)
                {
                    writer.WriteAttributeString("Channel", "DOut" + Channel.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    writer.WriteAttributeString("Channel", "GSig" + Channel.ToString(CultureInfo.InvariantCulture));
                }

                writer.WriteAttributeString("Descr", Description);
                writer.WriteAttributeString("DeltaZ", DeltaZ.ToString("0.#", CultureInfo.InvariantCulture));

                writer.WriteAttributeString("UsePointElements", UsePointElements.ToString(CultureInfo.InvariantCulture));

                writer.WriteAttributeString("AngleResolution", AngleResolution.ToString("0.#", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("PathVelocity", velMms2.ToString("0.#", CultureInfo.InvariantCulture));
                writer.WriteEndElement(); //end command
            }
            catch (Exception)
            {
                // A writer error returns false, and the element may already be partly written at
                // that point.
                return false;
            }

            return true;
        }
        #endregion

        #region write to old xml file -----------------------------------------

        /// <summary>
        /// Write the command list as xml command
        /// </summary>
        /// <param name="cmdList"></param>
        /// <param name="sw"></param>
        /// <returns></returns>
        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            string txt = "";
            if (local)
            {
                // In this layout the stored number is shifted by one, so Channel 4 with local set
                // is written as DOut5.
                txt = "DOut" + (Channel + 1);
            }
            else
            {
                txt = "GSig" + (Channel + 1);
            }
            // This layout uses the invariant culture for numbers, omits PathVelocity and names the
            // element order attribute automElementOrder.
            string txtData = "\t<Path Nr=\"" + cmdNr.ToString() + "\"" + 
                "  VelMMS=\"" + velMms.ToString("0.#", CultureInfo.InvariantCulture) + "\""+
                " File=\"" + System.Security.SecurityElement.Escape(File) + "\"" +
                " OffsetX=\"" + OffsetXString + "\""+
                " OffsetY=\"" + OffsetYString + "\"" +
                " OffsetZ=\"" + OffsetZString + "\"" +
                " OffsetAlpha=\"" + OffsetAlphaString + "\"" +
                " OffsetBeta=\"" + OffsetBetaString + "\"" +
                " UsePointElements=\"" + UsePointElements.ToString() + "\"" +
                " OffsetGamma=\"" + OffsetGammaString + "\"" +
                " automElementOrder =\"" + AutomElementOrder.ToString() + "\"" +
                " Smoothing=\"" + Smoothing.ToString(CultureInfo.InvariantCulture) + "\"" +
                " Scaling=\"" + Scaling.ToString("0.#", CultureInfo.InvariantCulture) + "\"" +
                " Channel=\"" + txt + "\"" +
                " StartDist=\"" + StartDist.ToString("0.#", CultureInfo.InvariantCulture) + "\"" +
                " DeltaZ=\"" + DeltaZ.ToString("0.#", CultureInfo.InvariantCulture) + "\"" +
                " EndDist=\"" + EndDist.ToString("0.#", CultureInfo.InvariantCulture) + "\"" +
                " AngleResolution=\"" + AngleResolution.ToString("0.#", CultureInfo.InvariantCulture) + "\"" +
                " Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\"";

            sw.WriteLine(txtData);

            int larg = 0;
            // Follows the Successor chain as the other commands do, and returns the count of lines
            // written from this command on, this one included.
            if (Successor > 0)
            {
                larg = cmdList[Successor].WriteXML(cmdList, sw);
            }

            larg++;
            return larg;
        }
        #endregion

        #region to string -----------------------------------------------------
        /// <summary>
        /// convert to string
        /// </summary>
        /// <returns></returns>
        public override String ToString() 
        {
            return "--- " + cmdNr.ToString() + " Path:   File=\"" + File + "\" VelMMS=\"" + velMms.ToString("0.#") +"\" " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
        }
        #endregion

    }
}
