/*
 * Covers two program steps: a wait that pauses either for a fixed time or until a condition
 * expression holds, and an Else marker that carries only a number and a description. The wait
 * keeps its mode in type, 0 for time and 1 for condition, with the time stored in milliseconds and
 * the condition as raw text. Both classes read through ReadXML. They write through WriteToXml, and
 * the wait also through WriteXML, which walks the Successor chain.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;
using System.Windows.Threading;
using System.Reflection;
using log4net;
using System.Globalization;
using System.IO;

namespace RobotControl.Programs
{
    /// <summary>
    /// Class to handle an instruction to wait
    /// </summary>
    public class CommandWait : Command
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region public member -------------------------------------------------
        /// <summary>
        /// 0 selects a timed wait using waitTime and 1 a conditional wait using expression. With
        /// any other value WriteXML writes no type attributes and WriteToXml returns false.
        /// </summary>
        public int type;

        /// <summary>
        /// Wait length in milliseconds.
        /// </summary>
        public long waitTime;
        public long currentPeriod;
        private DateTime startTime = DateTime.MinValue;

        #endregion

        #region public member -------------------------------------------------
        public string expression = "";
        #endregion

        #region constructors --------------------------------------------------

        /// <summary>
        /// default constructor
        /// </summary>
        public CommandWait()
        {
            // Waits are logic commands, not motion, and every constructor sets this.
            cmdType = CommandType.cmdTypeLogic;

        }

        /// <summary>
        /// constructor usinggiven waiting time
        /// </summary>
        /// <param name="ms"></param>
        public CommandWait(int ms)
        {
            cmdType = CommandType.cmdTypeLogic;
            currentPeriod = 0;
            waitTime = ms;
            // Sets valid directly. type keeps its default 0, so this is a timed wait of ms
            // milliseconds.
            valid = true;
        }

        /// <summary>
        /// constructor using xml reader
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="silent"></param>
        public CommandWait(XmlTextReader reader, bool silent)
        {
            cmdType = CommandType.cmdTypeLogic;
            currentPeriod = 0;
            waitTime = 0;
            ReadXML(reader, silent);
        }
        #endregion

        #region Read / Write XML ----------------------------------------------

        /// <summary>
        /// Read a wait XML command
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

                // This local string shadows the type field, which is why the field is written with
                // this. below.
                string type = reader.GetAttribute("Type");

                if (type == "Time")
                {
                    this.type = 0;
                    double time = double.Parse(reader.GetAttribute("Seconds"), CultureInfo.InvariantCulture);
                    // Seconds become whole milliseconds, with the sign dropped and the remainder
                    // truncated: "1.5" gives 1500 and "-2" gives 2000.
                    waitTime = (long)(1000.0 * Math.Abs(time));

                    if (!silent)
                    {
                        log.InfoFormat("line {0} - Wait {1:F2} s", reader.LineNumber, waitTime / 1000.0);
                    }
                }
                else if (type == "Conditional")
                {
                    this.type = 1;
                    // The condition is kept as raw text, is null if the attribute is missing, and
                    // is not checked here.
                    expression = reader.GetAttribute("Condition");

                    if (!silent)
                    {
                        log.InfoFormat("line {0} - Wait until {1}", reader.LineNumber, expression);
                    }
                }
                else
                {
                    // Any other or missing Type ends in the catch below, which replaces this
                    // message with the one giving the line number.
                    throw new Exception("unknown wait type");
                }
                valid = true;
            }
            catch
            {
                string s = "Could not read Wait command correctly (line ";
                s += (reader.LineNumber - 4).ToString(); // remove 3 header rows and one for the +1 loop
                s += ")";
                log.ErrorFormat(s);
                throw new Exception(s);
            }

            if (Description == null)
                Description = "";

        }

        /// <summary>
        /// write the wait command to xml
        /// </summary>
        /// <param name="writer"></param>
        /// <returns></returns>
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("Wait");

                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));

                switch (type)
                {
                    case 0:
                        writer.WriteAttributeString("Type", "Time");
                        // Converts back to seconds with the invariant culture, so 1500 ms is
                        // written as 1.5.
                        writer.WriteAttributeString("Seconds", (0.001 * waitTime).ToString(CultureInfo.InvariantCulture));
                        break;
                    case 1:
                        writer.WriteAttributeString("Type", "Conditional");
                        writer.WriteAttributeString("Condition", expression);
                        break;
                    default:
                        // Returns false after the start element and Nr have already been written.
                        return false;
                }

                writer.WriteAttributeString("Descr", Description);
                writer.WriteEndElement(); //end command

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
        #endregion

        #region Write old xml program file ------------------------------------

        /// <summary>
        /// write the wait command to xml
        /// </summary>
        /// <param name="cmdList"></param>
        /// <param name="sw"></param>
        /// <returns></returns>
        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            int larg = 0;

            string txtData = "\t<Wait Nr=\"" + cmdNr.ToString() + "\"";

            if (type == 0)
            {
                txtData += " Type=\"Time\"";
                // Uses the invariant culture here, like WriteToXml.
                txtData += " Seconds=\"" + (waitTime / 1000.0).ToString(CultureInfo.InvariantCulture) + "\"";
                txtData += " Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\"";

            }
            else if (type == 1)
            {
                txtData += " Type=\"Conditional\"";
                txtData += " Condition=\"" + System.Security.SecurityElement.Escape(expression) + "\"";
                txtData += " Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\"";
            }

            if (flagDebugSuccessor)
            {
                txtData += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
            }


            txtData += "/>";
            sw.WriteLine(txtData);

            // Continues the Successor chain, and the count returned includes this line.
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
            return "--- " + cmdNr.ToString() + " Wait:  " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
        }
        #endregion
    }

    /// <summary>
    /// "alternative" command (is considered only at "programDownLoad"
    /// </summary>
    public class FakeCommandElse : Command
    {

        #region constructors --------------------------------------------------
        /// <summary>
        /// default constructor
        /// </summary>
        public FakeCommandElse()
        {
        }

        /// <summary>
        /// constructor using xml reader
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="silent"></param>
        public FakeCommandElse(XmlTextReader reader, bool silent)
        {
            // Fills the fields at once; this ReadXML does not rethrow, so a bad element still
            // yields an object.
            ReadXML(reader, silent);

        }


        #endregion

        #region Read / Write XML ----------------------------------------------
        /// <summary>
        /// write data to xml
        /// </summary>
        /// <param name="writer"></param>
        /// <returns></returns>
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("Else");

                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Descr", Description);
                writer.WriteEndElement(); //end command

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// read the command form xml
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="silent"></param>
        public override void ReadXML(XmlTextReader reader, bool silent)
        {

            try
            {
                // A missing or bad Nr falls back to 0 instead of failing the load.
                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                cmdNr = 0;
            }

            try
            {
                Description = reader.GetAttribute("Descr");
            }
            catch (Exception)
            {
                Description = "";
            }


            // GetAttribute returns null for a missing Descr, which becomes an empty string here.
            if (Description == null)
                Description = "";

        }
        #endregion
    }
}
