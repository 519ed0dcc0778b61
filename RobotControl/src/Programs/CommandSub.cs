/*
 * Represents a program step that calls a stored subroutine by file name, and moves it between its
 * in-memory form and two XML layouts. Reading goes through ReadXML, which the reader constructor
 * calls. WriteToXml emits one element through a shared XmlTextWriter, while WriteXML writes a raw
 * text line and then hands on to the next command in the list. The valid flag is cleared at the
 * start of a read and set only after every attribute has been taken, so a failed read leaves it
 * false.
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
    /// Class to handle a sub routine
    /// </summary>
    public class CommandSub : Command
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region public properties ---------------------------------------------

        public string FileName { get; set; }
        /// <summary>
        /// Starts at 0 in every construction path, and no method here changes it.
        /// </summary>
        public int storageNr;
        #endregion

        #region constructors --------------------------------------------------

        /// <summary>
        /// default constructor
        /// </summary>
        public CommandSub()
        {
        }

        /// <summary>
        /// constructor using filename
        /// </summary>
        /// <param name="fn"></param>
        public CommandSub(string fn)
        {
            FileName = fn;
            // Marks the command usable at once; the file name is stored as given and is not
            // checked here.
            valid = true;
            storageNr = 0;
        }



        /// <summary>
        /// constructor using a xml reader
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="silent"></param>
        public CommandSub(XmlTextReader reader, bool silent)
        {
            storageNr = 0;
            ReadXML(reader, silent);
        }

        #endregion

        #region Read / Write XML ----------------------------------------------

        /// <summary>
        /// Read a single block item from xml
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="silent"></param>
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;
            try
            {
                // A missing or non-numeric Nr makes int.Parse throw, and the catch below turns
                // that into a logged exception naming the line. File and Descr come back null when
                // absent.
                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                FileName = reader.GetAttribute("File");
                Description = reader.GetAttribute("Descr");

                if (!silent)
                {
                    log.InfoFormat("line {0} - Sub {1}", reader.LineNumber, FileName);
                }

                valid = true;
            }
            catch
            {
                string s = "Could not read Sub command correctly (line ";
                s += (reader.LineNumber - 4).ToString(); // remove 3 header rows and one for the +1 loop
                s += ")";
                log.ErrorFormat(s);
                throw new Exception(s);
            }

            // Reached only after a successful read, because the catch always rethrows; it turns an
            // absent Descr into an empty string so later writes see no null.
            if (Description == null)
                Description = "";

        }

        /// <summary>
        /// write program to xml
        /// </summary>
        /// <param name="writer"></param>
        /// <returns></returns>
        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("Sub");

                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("File", FileName);
                writer.WriteAttributeString("Descr", Description);

                writer.WriteEndElement(); //end command

                return true;
            }
            catch (Exception)
            {
                // Writer failures are reported as false rather than thrown, so the caller decides
                // how to stop the save.
                return false;
            }
        }
        #endregion

        #region Write old xml program file ------------------------------------

        /// <summary>
        /// write program as xml
        /// </summary>
        /// <param name="cmdList"></param>
        /// <param name="sw"></param>
        /// <returns></returns>
        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            int larg = 0;

            string txtData = "\t<Sub Nr=\"" + cmdNr.ToString() + "\"" + " File=\"" + System.Security.SecurityElement.Escape(FileName) + "\"" +
                " Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\"";



            if (flagDebugSuccessor)
            {
                // Debug aid that adds all three successor indexes as one space-separated
                // attribute, for example Successor="4 0 0".
                txtData += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
            }


            txtData += "/>";
            sw.WriteLine(txtData);


            // Walks the program chain recursively: Successor indexes cmdList, and zero or a
            // negative value ends the chain. The count returned is the number of lines written
            // from here on, so a Sub followed by one last command returns 2.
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
            // ##0 prints at least one digit, so a predecessor of 0 shows as 0 and 12 shows as 12.
            return "--- " + cmdNr.ToString() + " Sub:   " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
        }
        #endregion
    }
}
