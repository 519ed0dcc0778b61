/*
 * Defines a stop step that carries only a command number and a description. It reads them from an
 * XML element, writes them back through an XmlTextWriter, and writes the command chain that
 * follows it through WriteXML.
 */
using System;
using System.Collections.Generic;
using System.Xml;


namespace RobotControl.Programs
{
	public class CommandStop : Command
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// A stop needs no parameters, so a new instance is valid at once.
		/// </summary>
		public CommandStop()
		{
			valid = true;
		}

		public CommandStop(XmlTextReader reader, bool silent)
		{
			ReadXML(reader, silent);
		}

		public override void ReadXML(XmlTextReader reader, bool silent)
		{
			valid = false;

			try
			{
				// Nr must be an integer. If it is absent or malformed, the catch logs and throws a
				// generic Exception, and valid stays false.
				cmdNr = int.Parse(reader.GetAttribute("Nr"), System.Globalization.CultureInfo.InvariantCulture);
				Description = reader.GetAttribute("Descr");
				if (!silent)
				{
					log.InfoFormat("line {0} - Stop", reader.LineNumber);
				}
				valid = true;
			}
			catch
			{
				string str = "Could not read Stop command correctly (line ";
				str += (reader.LineNumber - 4);
				str += ")";
				log.ErrorFormat(str);
				throw new Exception(str);
			}

			// A missing Descr becomes an empty string, so both writers always emit a Descr
			// attribute.
			if (Description == null)
				Description = "";
		}

		public override bool WriteToXml(XmlTextWriter writer)
		{
			try
			{
				writer.WriteStartElement("Stop");
				writer.WriteAttributeString("Nr", cmdNr.ToString(System.Globalization.CultureInfo.InvariantCulture));
				writer.WriteAttributeString("Descr", Description);
				writer.WriteEndElement();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Write execution program to file, called recursively
		/// called recursively
		/// </summary>
		/// <param name="cmdList">Program as a list of commands</param>
		/// <param name="sw">File that should be written to</param>
		/// <returns>Returns the number of write commands</returns>
		public override int WriteXML(List<Command> cmdList, System.IO.StreamWriter sw)
		{
			// Writes this element, then the successor chain when Successor is above 0, and returns
			// the number of elements written including this one.
			int zeilen = 0;
			string str = "\t<Stop Nr=\"" + cmdNr.ToString();
			str = str + "\" Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\"";
			if (flagDebugSuccessor)
				str = str + " Successor=\"" + Successor + " " + Successor2 + " " + Successor3 + "\"";
			str += "/>";
			sw.WriteLine(str);

			if (Successor > 0)
				zeilen = cmdList[Successor].WriteXML(cmdList, sw);

			zeilen++;
			return zeilen;
		}

		public override string ToString()
		{
			return "--- " + cmdNr.ToString() + " Stop:  " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
		}
	}
}
