/*
 * Describes a Cartesian motion step that runs a point sequence from a file. It holds offsets,
 * start and end coordinates, a frame, an area flag, an acceleration percentage, an output channel
 * and an input or wait setting, and converts them to and from XML. The reader constructor sets the
 * command type and fills the fields through ReadXML, which caps velocity at the robot's Cartesian
 * maximum and decodes the channel attributes by their four-letter prefixes. WriteToXml encodes the
 * same prefixes, so a save and reload keeps OutputType, InputType and both channel numbers.
 * WriteXML writes one line in an older layout and then continues along the Successor chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Reflection;
using log4net;
using System.Globalization;
using RobotControl.Kinematic;

namespace RobotControl.Programs
{
    /// <summary>
    /// robot command to draw a defined point seqience
    /// </summary>
    public class CommandPointSequence : Command
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region public member -------------------------------------------------
        /// <summary>
        /// Offsets and start and end coordinates are held as text and passed through unchanged on
        /// read and write.
        /// </summary>
        public string OffsetXString;
        public string OffsetYString;
        public string OffsetZString;
        public string OffsetAlphaString;
        public string OffsetBetaString;
        public string OffsetGammaString;
        public string StartXString;
        public string StartYString;
        public string StartZString;
        public string EndXString;
        public string EndYString;
        public string EndZString;
        public string Frame;
        /// <summary>
        /// Written back with 0.# formatting, which for an integer gives plain digits.
        /// </summary>
        public int OnlyArea;

        /// <summary>
        /// Smoothing, StartDist, EndDist, AutomElementOrder and UsePointElements are written and read
        /// like those of CommandPath; a file written without them keeps the field defaults.
        /// </summary>
        public double Smoothing;
        public double StartDist;
        public double EndDist;
        public double DeltaZ;
        public int AutomElementOrder;
        public int UsePointElements;
        public string File = "";
        public double Scaling = 1;
        /// <summary>
        /// Together with OutputType this encodes the output attribute: true means a DOut channel,
        /// false a GSig channel.
        /// </summary>
        public int OutputChannel = 21;
        public int InputChannel = 100;
        public bool OutputType = true;
        /// <summary>
        /// Holds a commandWaitTypes value as an int. It decides whether InputChannel names a
        /// digital input, a GSig signal or a wait entry.
        /// </summary>
        public int InputType = (int)commandWaitTypes.cmdTypeWaitTime;
        #endregion

        #region constructors --------------------------------------------------

        /// <summary>
        /// constructor using ll the parameters
        /// </summary>
        /// <param name="velocityMms"></param>
        /// <param name="acceleration"></param>
        /// <param name="file"></param>
        /// <param name="offsetX"></param>
        /// <param name="offsetY"></param>
        /// <param name="offsetZ"></param>
        /// <param name="automElementOrder"></param>
        /// <param name="usepointelements"></param>
        /// <param name="smoothing"></param>
        /// <param name="scaling"></param>
        /// <param name="startDist"></param>
        /// <param name="endDist"></param>
        public CommandPointSequence(double velocityMms = 0, int acceleration = 100, string file = "", string offsetX = "", string offsetY = "", string offsetZ = "",
            string offsetAlpha = "", string offsetBeta = "", string offsetGamma = "", string startX = "", string startY = "", string startZ = "", 
            string endX = "", string endY = "", string endZ = "", int automElementOrder = 1, int usepointelements = 1, double smoothing = 1.0, double scaling = 1.0,
            double startDist = 0.0, double endDist = 0.0, int outputChannel = 21, bool outputType = true, double deltaZ = 0, string frame = "", int onlyArea = 0, int inputChannel = 100,
            int inputType=(int)commandWaitTypes.cmdTypeWaitTime)
        {
            velMms = velocityMms;
            // A percentage that defaults to 100, both here and when the acc attribute is missing.
            accelerationPercent = acceleration;
            File = file;

            OffsetXString = offsetX;
            OffsetYString = offsetY;
            OffsetZString = offsetZ;
            OffsetAlphaString = offsetAlpha;
            OffsetBetaString = offsetBeta;
            OffsetGammaString = offsetGamma;
            StartXString = startX;
            StartYString = startY;
            StartZString = startZ;
            EndXString = endX;
            EndYString = endY;
            EndZString = endZ;
            AutomElementOrder = automElementOrder;
            Smoothing = smoothing;
            Scaling = scaling;
            DeltaZ = deltaZ;
            UsePointElements = usepointelements;
            Frame = frame;
            OnlyArea = onlyArea;
            StartDist = startDist;
            EndDist = endDist;
            InputChannel = inputChannel;
            InputType = inputType;
            OutputChannel = outputChannel;
            OutputType = outputType;
        }


        /// <summary>
        /// constructor using xml reader
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="silent"></param>
        public CommandPointSequence(XmlTextReader reader, bool silent)
        {
            cmdType = CommandType.cmdTypeMotionCartesian;
            ReadXML(reader, silent);
        }

        /// <summary>
        /// read data from xml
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

                velMms = double.Parse(reader.GetAttribute("VelMMS"), CultureInfo.InvariantCulture);
                // Caps velocity at the robot's Cartesian maximum when one is known. With no robot
                // or kinematic info the value stays as read.
                velMms = Math.Min(velMms, KinematicsManager.Instance.Robot?.KinematicInfo?.VelocityMaxCart ?? double.PositiveInfinity);

                // acc is optional, so files without it read as 100 percent.
                if (reader.GetAttribute("acc") != null)
                {
                    accelerationPercent = int.Parse(reader.GetAttribute("acc"), CultureInfo.InvariantCulture);
                } else
                {
                    accelerationPercent = 100;
                }

                OffsetXString = reader.GetAttribute("OffsetX");
                OffsetYString = reader.GetAttribute("OffsetY");
                OffsetZString = reader.GetAttribute("OffsetZ");

                // Start, end and angular offsets and Frame are read as plain strings and are null
                // when absent.
                StartXString = reader.GetAttribute("StartX");
                StartYString = reader.GetAttribute("StartY");
                StartZString = reader.GetAttribute("StartZ");
                EndXString = reader.GetAttribute("EndX");
                EndYString = reader.GetAttribute("EndY");
                EndZString = reader.GetAttribute("EndZ");

                    OffsetAlphaString = reader.GetAttribute("OffsetAlpha");
                    OffsetBetaString = reader.GetAttribute("OffsetBeta");
                    OffsetGammaString = reader.GetAttribute("OffsetGamma");
                Frame = reader.GetAttribute("Frame");
                // OnlyArea is required: a missing or non-integer value fails the whole read. It is
                // parsed without the invariant culture, unlike the other numbers.
                OnlyArea = int.Parse(reader.GetAttribute("OnlyArea"));
                Scaling = double.Parse(reader.GetAttribute("Scaling"), CultureInfo.InvariantCulture);
                DeltaZ = double.Parse(reader.GetAttribute("DeltaZ"), CultureInfo.InvariantCulture);
                AutomElementOrder = int.Parse(reader.GetAttribute("AutomElementOrder") ?? AutomElementOrder.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                UsePointElements = int.Parse(reader.GetAttribute("UsePointElements") ?? UsePointElements.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                Smoothing = double.Parse(reader.GetAttribute("Smoothing") ?? Smoothing.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                StartDist = double.Parse(reader.GetAttribute("StartDist") ?? StartDist.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
                EndDist = double.Parse(reader.GetAttribute("EndDist") ?? EndDist.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);

                string outChannel = reader.GetAttribute("OutputChannel");
                // The prefix chooses the output type and the remaining digits the channel: "DOut7"
                // gives OutputType true and OutputChannel 7, and "GSig3" gives false and 3.
                // Anything else, or a missing attribute, aborts the read.
                if (outChannel.StartsWith("DOut"))
                {
                    OutputType = true;
                    OutputChannel = int.Parse(outChannel.Remove(0, 4), CultureInfo.InvariantCulture);
                }
                else if (outChannel.StartsWith("GSig"))
                {
                    OutputType = false;
                    OutputChannel = int.Parse(outChannel.Remove(0, 4), CultureInfo.InvariantCulture);
                }
                else
                {
                    throw new Exception();
                }

                string inChannel = reader.GetAttribute("InputChannel");
                // Three four-letter prefixes map to wait types, and Remove(0, 4) strips each one.
                // So "D_In2" yields a digital-input wait on channel 2, and "Wait500" yields a time
                // wait with InputChannel 500. An unknown prefix or a missing attribute aborts the
                // read.
                if (inChannel.StartsWith("D_In"))
                {
                    InputType = (int)commandWaitTypes.cmdTypeWaitInputSig;
                    InputChannel = int.Parse(inChannel.Remove(0, 4), CultureInfo.InvariantCulture);
                }
                else if (inChannel.StartsWith("GSig"))
                {
                    InputType = (int)commandWaitTypes.cmdTypeWaitGsigSig;
                    InputChannel = int.Parse(inChannel.Remove(0, 4), CultureInfo.InvariantCulture);
                }
                else if (inChannel.StartsWith("Wait"))
                {
                    InputType = (int)commandWaitTypes.cmdTypeWaitTime;
                    InputChannel = int.Parse(inChannel.Remove(0, 4), CultureInfo.InvariantCulture);
                }
                else
                {
                    throw new Exception();
                }



                if (!silent)
                {
#pragma warning disable CA1305 // Specify IFormatProvider
                    log.InfoFormat("line {0} - PointSequence File=\"{1}\" vel {2} mm/s Offset x {3} mm Offset y {4} mm Offset z {5} mm  Offset Alpha {6} Offset Beta {7} Offset Gamma {8} acceleraiton {9}", reader.LineNumber, File, velMms, OffsetXString, OffsetYString, OffsetZString, OffsetAlphaString, OffsetBetaString, OffsetGammaString, accelerationPercent);
#pragma warning restore CA1305 // Specify IFormatProvider
                }

                // Logged even when silent.
                log.InfoFormat("line {0} - PointSequence", reader.LineNumber);
                valid = true;
            }
            catch
            {
                // Any failure in the try ends here with one generic message, and the text of the
                // inner exception is dropped.
                string s = "Could not read PointSequence command correctly (line ";
                s += (reader.LineNumber - 4).ToString(); // remove 3 header rows and one for the +1 loop
                s += ")";
                log.ErrorFormat(s);
                throw new Exception(s);
            }

            // Reached only on success, because the catch always throws.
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
                writer.WriteStartElement("PointSequence");

                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                // Numbers use 0.#, so the velocity keeps at most one decimal.
                writer.WriteAttributeString("VelMMS", velMms.ToString("0.#", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("acc", accelerationPercent.ToString(CultureInfo.InvariantCulture));

                writer.WriteAttributeString("File", File);
                writer.WriteAttributeString("OffsetX", OffsetXString);
                writer.WriteAttributeString("OffsetY", OffsetYString);
                writer.WriteAttributeString("OffsetZ", OffsetZString);
                writer.WriteAttributeString("OffsetAlpha", OffsetAlphaString);
                writer.WriteAttributeString("OffsetBeta", OffsetBetaString);
                writer.WriteAttributeString("OffsetGamma", OffsetGammaString);
                writer.WriteAttributeString("StartX", StartXString);
                writer.WriteAttributeString("StartY", StartYString);
                writer.WriteAttributeString("StartZ", StartZString);
                writer.WriteAttributeString("EndX", EndXString);
                writer.WriteAttributeString("EndY", EndYString);
                writer.WriteAttributeString("EndZ", EndZString);
                writer.WriteAttributeString("Frame", Frame);

                writer.WriteAttributeString("Scaling", Scaling.ToString("0.#", CultureInfo.InvariantCulture));
                if (OutputType)
                {
                    writer.WriteAttributeString("OutputChannel", "DOut" + OutputChannel.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    writer.WriteAttributeString("OutputChannel", "GSig" + OutputChannel.ToString(CultureInfo.InvariantCulture));
                }
                // An InputType outside the three known values writes no InputChannel attribute,
                // and reading that element back then fails in ReadXML.
                if(InputType == (int)commandWaitTypes.cmdTypeWaitInputSig)
                {
                    writer.WriteAttributeString("InputChannel", "D_In" + InputChannel.ToString(CultureInfo.InvariantCulture));
                } else if (InputType == (int)commandWaitTypes.cmdTypeWaitGsigSig)
                {
                    writer.WriteAttributeString("InputChannel", "GSig" + InputChannel.ToString(CultureInfo.InvariantCulture));
                } else if (InputType == (int)commandWaitTypes.cmdTypeWaitTime)
                {
                    writer.WriteAttributeString("InputChannel", "Wait" + InputChannel.ToString(CultureInfo.InvariantCulture));
                }

                writer.WriteAttributeString("Descr", Description);
                writer.WriteAttributeString("DeltaZ", DeltaZ.ToString("0.#", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("OnlyArea", OnlyArea.ToString("0.#", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("AutomElementOrder", AutomElementOrder.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("UsePointElements", UsePointElements.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Smoothing", Smoothing.ToString("0.#", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("StartDist", StartDist.ToString("0.#", CultureInfo.InvariantCulture));
                writer.WriteAttributeString("EndDist", EndDist.ToString("0.#", CultureInfo.InvariantCulture));

                writer.WriteEndElement(); //end command
            }
            catch (Exception)
            {
                // Writer errors return false instead of throwing.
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
            // This older layout adds one to signal channel numbers, so OutputChannel 4 of type
            // DOut is written as DOut5.
            if (OutputType)
            {
                txt = "DOut" + (OutputChannel + 1);
            }
            else
            {
                txt = "GSig" + (OutputChannel + 1);
            }
            string txt1 = "";
            // Input signals are shifted by one as well, but a wait entry is written as stored:
            // InputChannel 2 as D_In becomes D_In3, while 500 as a wait stays Wait500.
            if (InputType == (int)commandWaitTypes.cmdTypeWaitInputSig)
            {
                txt1 = "D_In" + (InputChannel + 1);
            } else if (InputType == (int)commandWaitTypes.cmdTypeWaitGsigSig)
            {
                txt1 = "GSig" + (InputChannel + 1);
            } else
            {
                txt1 = "Wait" + InputChannel;
            }
            // Numbers in this line use the invariant culture, like WriteToXml.
            string txtData = "\t<PointSequence Nr=\"" + cmdNr.ToString() + "\"" +
                "  VelMMS=\"" + velMms.ToString("0.#", CultureInfo.InvariantCulture) + "\"" +
                " acc=\"" + accelerationPercent.ToString(CultureInfo.InvariantCulture) + "\"" +
                " File=\"" + System.Security.SecurityElement.Escape(File) + "\"" +
                " OffsetX=\"" + OffsetXString + "\"" +
                " OffsetY=\"" + OffsetYString + "\"" +
                " OffsetZ=\"" + OffsetZString + "\"" +
                " OffsetAlpha=\"" + OffsetAlphaString + "\"" +
                " OffsetBeta=\"" + OffsetBetaString + "\"" +
                " OffsetGamma=\"" + OffsetGammaString + "\"" +
                " Scaling=\"" + Scaling.ToString("0.#", CultureInfo.InvariantCulture) + "\"" +

                " OutputChannel=\"" + txt + "\"" +
                " InputChannel=\"" + txt1 + "\"" +
                " DeltaZ=\"" + DeltaZ.ToString("0.#", CultureInfo.InvariantCulture) + "\"" +
                " StartX=\"" + StartXString + "\"" +
                " StartY=\"" + StartYString + "\"" +
                " StartZ=\"" + StartZString + "\"" +
                " EndX=\"" + EndXString + "\"" +
                " EndY=\"" + EndYString + "\"" +
                " EndZ=\"" + EndZString + "\"" +
                " Frame=\"" + Frame + "\"" +

                " OnlyArea=\"" + OnlyArea.ToString() + "\"" +

                " Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\"";

            sw.WriteLine(txtData);

            int larg = 0;
            // Continues the Successor chain and returns the number of lines written from this
            // command on, counting itself.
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
        /// convert data to string
        /// </summary>
        /// <returns></returns>
        public override String ToString()
        {
            // Shows the file, the velocity to one decimal, the acceleration percentage and the
            // chain indexes.
            return "--- " + cmdNr.ToString() + " PointSequence:   File=\"" + File + "\" VelMMS=\"" + velMms.ToString("0.#") + "\" AccPer=\"" + accelerationPercent.ToString() + "\" " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
        }
        #endregion

    }
}
