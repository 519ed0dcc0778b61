/*
 * Represents a loop block of a robot program, either counted (opMode 0, count in loopCnt) or
 * driven by a condition text (opMode 1, in expression). ReadXML maps the Mode attribute "DIn" to
 * the condition mode and anything else to the counted mode. WriteXML writes the Loop element, then
 * the body chain starting at Successor2, then an EndLoop element, then carries on at Successor.
 * writtenFlag guards that recursion against coming back into the same loop while it is being
 * written.
 */
using System;
using System.Xml;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Collections.Generic;
using System.IO;
using System.Globalization;

namespace RobotControl.Programs
{
	public class CommandLoop : Command
	{
		/// <summary>
		/// The parameterless constructor keeps this condition mode while also setting loopCnt to 3.
		/// </summary>
		public int opMode = 1;    //0 = Count, 1 = ExpressionEvaluator
		public int loopCnt;
		public int loopsDone;
		public string expression = "True";
		/// <summary>
		/// Always written, even when empty; ReadXML keeps the current value when the attribute is
		/// absent.
		/// </summary>
		public string storageVariable = "";			//variable to be written after the loop is done

		/// <summary>
		/// True only while WriteXML is running for this loop.
		/// </summary>
		private bool writtenFlag; //Has been written to file

		//*************************************************************************************
		public CommandLoop()
		//*************************************************************************************
		{
			loopCnt = 3;
			loopsDone = 0;
			// -2 fails every "> 0" test in WriteXML, so a new loop writes no body and nothing
			// after it.
			Successor = -2;
			Successor2 = -2;
			Successor3 = -2;
		}
		//*************************************************************************************
		public CommandLoop(XmlTextReader reader, bool silent)
		//*************************************************************************************
		{
			ReadXML(reader, silent);
		}
		//*************************************************************************************
		public override void ReadXML(XmlTextReader reader, bool silent)
		//*************************************************************************************
		{
			valid = false;
			// Cleared on every read, so a reloaded loop starts with no passes counted.
			loopsDone = 0;
			Description = "";
			try
			{
				cmdNr = int.Parse(reader.GetAttribute("Nr"), System.Globalization.CultureInfo.InvariantCulture);
				// Only an exact "DIn" selects the condition. "Count", a missing Mode or any other
				// value goes to Times, which must then parse as an integer.
				if (reader.GetAttribute("Mode") == "DIn")
				{
					opMode = 1;
					expression = reader.GetAttribute("Condition");
				}
				else
				{
					opMode = 0;
					loopCnt = int.Parse(reader.GetAttribute("Times"), CultureInfo.InvariantCulture);
				}
				if (reader.GetAttribute("storageVariable") != null)
				{
					storageVariable = reader.GetAttribute("storageVariable");
				}
				valid = true;

				Description = reader.GetAttribute("Descr");

				if (!silent)
				{
					if (opMode == 1)
						log.InfoFormat("line {0} - Loop: Condition: {1} , Descr {2}", reader.LineNumber, expression, Description);
					else
						log.InfoFormat("line {0} - Loop: {1} times, Descr {2}", reader.LineNumber, loopCnt, Description);
				}
			}
			catch
			{
				string msg = "Could not read Loop command correctly (line ";
				msg += (reader.LineNumber - 4).ToString();
				msg += ")";
				log.ErrorFormat(msg);

				throw new Exception(msg);
			}

			if (Description == null)
				Description = "";
		}
		//*************************************************************************************
		public override bool WriteToXml(XmlTextWriter writer)
		//*************************************************************************************
		{
			try
			{
				writer.WriteStartElement("Loop");
				writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
				// Every opMode other than 0 is written as "DIn".
				if (opMode == 0)
				{
					writer.WriteAttributeString("Mode", "Count");
					writer.WriteAttributeString("Times", loopCnt.ToString(CultureInfo.InvariantCulture));
				}
				else
				{
					writer.WriteAttributeString("Mode", "DIn");
					writer.WriteAttributeString("Condition", expression);
				}
				writer.WriteAttributeString("storageVariable", storageVariable);
				writer.WriteAttributeString("Descr", Description);
				writer.WriteEndElement();

				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}
		//*************************************************************************************
		public override int WriteXML(List<Command> cmdList, StreamWriter sw)
		//*************************************************************************************
		{
			int[] cnt = new int[2];
			string buffer;
			int result = 0;

			// A call that reaches this loop again during its own body write skips everything and
			// returns 0.
			if (!writtenFlag)
			{
				writtenFlag = true;

				if (opMode == 0)
				{
					buffer = "<Loop Nr=\"";
					buffer = buffer + cmdNr.ToString() + "\"";
					buffer = buffer + " Mode=\"Count\" Times=\"" + loopCnt.ToString() + "\"";
					buffer = buffer + " storageVariable=\"" + System.Security.SecurityElement.Escape(storageVariable) + "\"";
					buffer = buffer + " Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\"";
					if (flagDebugSuccessor)
					{
						buffer = buffer + " Successor=\"" + Successor + " " + Successor2 + " " + Successor3 + "\"";
					}
					buffer += "/>";

					sw.WriteLine(buffer);
				}
				else if (opMode == 1)
				{
					buffer = "<Loop Nr=\"";
					buffer = buffer + cmdNr.ToString() + "\"";
					buffer += " Mode=\"DIn\"";
					buffer = buffer + " Condition=\"" + System.Security.SecurityElement.Escape(expression) + "\"";
					buffer = buffer + " storageVariable=\"" + System.Security.SecurityElement.Escape(storageVariable) + "\"";
					buffer = buffer + " Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\"";
					if (flagDebugSuccessor)
					{
						buffer = buffer + " Successor=\"" + Successor + " " + Successor2 + " " + Successor3 + "\"";
					}
					buffer += "/>";

					sw.WriteLine(buffer);
				}

				// Successor2 is the first command of the body, so the body chain is written ahead
				// of the EndLoop marker.
				if (Successor2 > 0)
				{
					cnt[0] = cmdList[Successor2].WriteXML(cmdList, sw);
				}

				// EndLoop repeats this loop's Nr.
				buffer = "<EndLoop Nr=\"" + cmdNr.ToString() + "\" />";
				sw.WriteLine(buffer);

				if (Successor > 0)
				{
					cnt[1] = cmdList[Successor].WriteXML(cmdList, sw);
				}

				// Example: a body of two commands plus one command after the loop gives 1 + 2 + 1
				// = 4.
				result = 1 + cnt[0] + cnt[1];

				// Cleared once this write is done, so the next save writes the loop again.
				writtenFlag = false;
			}

			return result;
		}
		//*************************************************************************************
		public override string ToString()
		//*************************************************************************************
		{
			// Unlike the other commands, this also shows Successor2, the start of the body.
			return "--- " + cmdNr.ToString() + " Loop:  " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0") + "  " + Successor2.ToString("##0");
		}

		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
	}
}
