/*
 * Defines a pause step that carries only a command number and a description. It loads them from an
 * XML element, writes them back through an XmlTextWriter, and writes the chain of following
 * commands through WriteXML.
 */
using System;
using System.Collections.Generic;
using System.Xml;


namespace RobotControl.Programs
{
	public class CommandPause : Command
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// A new pause has nothing to fill in, so it is valid at once.
		/// </summary>
		public CommandPause()
		{
			valid = true;
		}

		public CommandPause(XmlTextReader reader, bool silent)
		{
			ReadXML(reader, silent);
		}

		public override void ReadXML(XmlTextReader reader, bool silent)
		{
			valid = false;

			try
			{
				// Nr is the only required attribute. If it is missing or not an integer, the catch
				// below logs and throws, and valid stays false.
				cmdNr = int.Parse(reader.GetAttribute("Nr"), System.Globalization.CultureInfo.InvariantCulture);
				Description = reader.GetAttribute("Descr");

				if (!silent)
				{
					log.InfoFormat("line {0} - Pause", reader.LineNumber);
				}
				valid = true;
			}
			catch
			{
				string str = "Could not read Pause command correctly (line ";
				str += (reader.LineNumber - 4);
				str += ")";
				log.ErrorFormat(str);
				throw new Exception(str);
			}

			if (Description == null)
				Description = "";
		}

		public override bool WriteToXml(XmlTextWriter writer)
		{
			try
			{
				writer.WriteStartElement("Pause");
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
		/// Write execution programm to file, called recursively
		/// called recursively
		/// </summary>
		/// <param name="cmdList">Program as a list of commands</param>
		/// <param name="sw">File that should be written to</param>
		/// <returns>Returns the number of write commands</returns>
		public override int WriteXML(List<Command> cmdList, System.IO.StreamWriter sw)
		{
			// Writes this element, then recurses into the successor when Successor is above 0, and
			// returns the chain's count plus one.
			int zeilen = 0;
			string str = "\t<Pause Nr=\"" + cmdNr.ToString();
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
			return "--- " + cmdNr.ToString() + " Pause:  " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
		}
	}
}
