/*
 * Represents a switch-case branch: a variable name, a ValueMin to ValueMax case range, a case
 * count and three successor links into the shared command list. The successors start at -2, which
 * every writer treats like any non-positive value, meaning no link. ReadXML fills the fields from
 * an element. Unlike CopyUserFrame, it rethrows a parse failure after logging it. WriteXML emits a
 * Switch line, CaseValue separators, DefaultCase and EndSwitchCase markers, interleaved with the
 * branches written recursively. writtenFlag keeps an object from writing its block twice in one
 * write. AddNewCase and DeleteLastCase only raise AddOrDeleteNumberOfCasesEvent for subscribers
 * to act on.
 */
using log4net;
using RobotControl.DataTypes;
using RobotControl.ProgramEditor;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

namespace RobotControl.Programs
{
    /// <summary>
    /// Implements a command for a Switch Case statement
    /// </summary>
    public class CommandSwitchCase : Command
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Name of the variable being switched on; both writers copy it into the Variable
        /// attribute.
        /// </summary>
        public string mySwitchCaseVariable = "";
        // start and end value for the case, when it is equal to this value, the case is executed
        public double ValueMin;
        public double ValueMax;

        /// <summary>
        /// Raised by AddNewCase and DeleteLastCase. The bool passed to MyCaseNumberChanged is false
        /// for adding and true for deleting the last case.
        /// </summary>
        public override event EventHandler<MyCaseNumberChanged> AddOrDeleteNumberOfCasesEvent;

        #region CONSTRUCTOR

        /// <summary>
        /// Constructor
        /// </summary>
        public CommandSwitchCase()
        {
            // -2 marks all three branches as unlinked; the writers follow a successor only when it
            // is greater than zero.
            Successor = -2;
            Successor2 = -2;
            Successor3 = -2;
            valid = false;
        }

        /// <summary>
        /// Construct a Switch-Case command from an xml-file.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="silent"></param>
        public CommandSwitchCase(XmlTextReader reader, bool silent)
        {
            Successor = -2;
            Successor2 = -2;
            Successor3 = -2;

            ReadXML(reader, silent);
        }

        #endregion

        /// <summary>
        /// Set while WriteXML writes this block, so a call that comes back into it during that
        /// write writes nothing and returns 1.
        /// </summary>
        private bool writtenFlag;//is false if the command has not yet been written in the XML file

        /// <summary>
        /// Read a Switch-Case command from an xml file.
        /// </summary>
        /// <param name="reader"></param>
        /// <param name="silent"></param>
        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;
            Description = "";
            try
            {
                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);

                mySwitchCaseVariable = reader.GetAttribute("Variable");
                ValueMin = double.Parse(reader.GetAttribute("ValueMin"), CultureInfo.InvariantCulture);
                ValueMax = double.Parse(reader.GetAttribute("ValueMax"), CultureInfo.InvariantCulture);
                Description = reader.GetAttribute("Descr");
                // NumberOfCases is required; a missing attribute throws like the others and aborts
                // the read.
                NumberOfCases = int.Parse(reader.GetAttribute("NumberOfCases"), CultureInfo.InvariantCulture);
                if (!silent)
                {
                    log.InfoFormat("line {0} - Switch variable: {1} Case value: {2} - {3} Descr: {4}", reader.LineNumber, mySwitchCaseVariable, ValueMin, ValueMax, Description);
                }

                valid = true;
            }
            catch
            {
                // The reported line is the reader's current line minus 4.
                string error = "Could not read Switch-Case command correctly (line ";
                error += (reader.LineNumber - 4).ToString();
                error += ")";

                log.ErrorFormat(error);
                // Callers loading a program must catch this, since the read stops at this command
                // rather than just marking it invalid.
                throw new System.Exception(error);
            }

            if (Description == null)
                Description = "";
        }

        #region WriteXML


        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                writer.WriteStartElement("SwitchCase");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));

                writer.WriteAttributeString("Variable", mySwitchCaseVariable);

                writer.WriteAttributeString("NumberOfCases", NumberOfCases.ToString());

                writer.WriteAttributeString("ValueMin", ValueMin.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("ValueMax", ValueMax.ToString(CultureInfo.InvariantCulture));

                writer.WriteAttributeString("Descr", Description);

                writer.WriteEndElement();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        #endregion

        /// <summary>
        /// Write the Switch-Case command to the program XML file.
        /// </summary>
        /// <param name="cmdList"></param>
        /// <param name="sw"></param>
        /// <returns></returns>
        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            // Every slot starts at zero, so a branch that is not followed adds nothing to the
            // returned count.
            int[] numEntries = new int[4];//0 = Successor2, 1 = Successor3, 2 = default, 3 = Successor

            if (writtenFlag == false)
            {
                writtenFlag = true;
                string str1 = "<Switch Nr=\"" + cmdNr.ToString() + "\" "
                    + "Variable=\"" + mySwitchCaseVariable + "\" "
                    + "NumberOfCases=\"" + NumberOfCases.ToString() + "\" "
                    + "ValueMin=\"" + ValueMin.ToString(CultureInfo.InvariantCulture) + "\" ValueMax=\"" + ValueMax.ToString(CultureInfo.InvariantCulture) + "\" Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\"";

                if (flagDebugSuccessor)
                {
                    //for debugging purposes and clarity
                    str1 += " Successor=\"" + Successor.ToString() + " "
                        + Successor2.ToString() + " "
                        + Successor3.ToString() + "\"";
                }
                str1 += "/>";

                sw.WriteLine(str1);//print <Switch> statement

                // The first case's branch, Successor2, is written directly after the Switch line.
                if (Successor2 > 0)
                {
                    numEntries[0] = cmdList[Successor2].WriteXML(cmdList, sw);
                }
                // Writes one CaseValue separator per case beyond the first. With NumberOfCases 3,
                // two separators are written; with 1 or less, none are. After them comes only the
                // Successor3 branch.
                for (int i = 1; i < NumberOfCases; ++i)
                {
                    str1 = "<CaseValue/>";
                    sw.WriteLine(str1);
                }

                if (Successor3 > 0)
                {
                    numEntries[1] = cmdList[Successor3].WriteXML(cmdList, sw);
                }

                // The DefaultCase and EndSwitchCase markers precede the Successor chain.
                str1 = "<DefaultCase/>";
                sw.WriteLine(str1);

                str1 = "<EndSwitchCase/>";
                sw.WriteLine(str1);
                if (Successor > 0)
                {
                    numEntries[3] = cmdList[Successor].WriteXML(cmdList, sw);
                }

                // Cleared once this write is done, so the next save writes the switch again.
                writtenFlag = false;
            }
            // Counts 1 for the Switch element plus the Successor2, Successor3, default-branch and
            // Successor counts; the marker lines are not counted.
            return 1 + numEntries[0] + numEntries[1] + numEntries[2] + numEntries[3];
        }

        public override string ToString()
        {
            // Lists the predecessor, then the three successor links, each with at least one digit.
            return "--- " + cmdNr.ToString() + " SwitchCase:    " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0") + "  " + Successor2.ToString("##0") + "  " + Successor3.ToString("##0");
        }

        //raises the event to add a case
        public virtual void AddNewCase(int mycmdNr)
        {
            // The null-conditional invoke makes raising the event a no-op when no one has
            // subscribed.
            AddOrDeleteNumberOfCasesEvent?.Invoke(this, new MyCaseNumberChanged(mycmdNr, false));
        }

        //raises the event to delete the last case
        public virtual void DeleteLastCase(int mycmdNr)
        {
            AddOrDeleteNumberOfCasesEvent?.Invoke(this, new MyCaseNumberChanged(mycmdNr, true));
        }
    }
}
