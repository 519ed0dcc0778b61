/*
 * Holds the data for grid steps: a grid description, a step that defines a named grid from three
 * position variables and X/Y counts, and a step that looks up a position in a named grid. Both
 * steps are logic commands and share one pattern. ReadXML fills the fields from attributes and
 * rejects missing names. WriteToXml writes them back through an XmlTextWriter. WriteXML writes the
 * element as a string and then recursively writes the chain reached through Successor.
 */
using RobotControl.DataTypes;
using System;
using System.Collections.Generic;
using System.Xml;


namespace RobotControl.Programs
{
	/// <summary>
	/// Plain data holder with no behaviour of its own.
	/// </summary>
	public class MatrixDefinition
	{
		public RobotState A;
		public Vector3 DirPosAB;
		public Vector3 DirPosAC;
		public Vector3 DirOriAB;
		public Vector3 DirOriAC;
		public int CntX;
		public int CntY;
		public double StepX;
		public double StepY;

		/// <summary>
		/// Sets only the counts; A, the direction vectors and the steps keep their defaults until
		/// assigned elsewhere.
		/// </summary>
		public MatrixDefinition(int cntX, int cntY)
		{
			CntX = cntX;
			CntY = cntY;
		}
	}

	public class CommandMatrixDefinition : Command
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// CntX and CntY are parsed without a range check, so zero or negative counts are accepted
		/// as read.
		/// </summary>
		public int CntX;
		public int CntY;
		public string MatrixName = "MyMatrix";
		public string varPointA = "myPosVar1";
		public string varPointB = "myPosVar2";
		public string varPointC = "myPosVar3";

		/// <summary>
		/// The name and variable fields keep the defaults above until the user changes them.
		/// </summary>
		public CommandMatrixDefinition()
		{
			cmdType = CommandType.cmdTypeLogic;
		}

		public CommandMatrixDefinition(XmlTextReader reader, bool silent)
		{
			cmdType = CommandType.cmdTypeLogic;
			ReadXML(reader, silent);
		}

		public override void ReadXML(XmlTextReader reader, bool silent)
		{
			valid = false;
			Description = "";

			try
			{
				// CntX and CntY are required integers. A missing or non-numeric value throws
				// before the null check below is reached.
				cmdNr = int.Parse(reader.GetAttribute("Nr"), System.Globalization.CultureInfo.InvariantCulture);
				MatrixName = reader.GetAttribute("Name");
				varPointA = reader.GetAttribute("VarPointA");
				varPointB = reader.GetAttribute("VarPointB");
				varPointC = reader.GetAttribute("VarPointC");
				CntX = int.Parse(reader.GetAttribute("CntX"), System.Globalization.CultureInfo.InvariantCulture);
				CntY = int.Parse(reader.GetAttribute("CntY"), System.Globalization.CultureInfo.InvariantCulture);
				// A missing name attribute does not throw by itself in GetAttribute, so this check
				// turns it into an exception that the catch below reports.
				if (MatrixName == null || varPointA == null || varPointB == null || varPointC == null)
				{
					throw new ArgumentNullException();
				}
				// valid is set before Descr is read, so a missing description never invalidates
				// the step.
				valid = true;
				Description = reader.GetAttribute("Descr");

				if (!silent)
				{
					log.InfoFormat("line {0} - MatrixDefinition: '{1}', A: {2}, B: {3}, C: {4}, {5}", reader.LineNumber, MatrixName, varPointA, varPointB, varPointC, Description);
				}
			}
			catch
			{
				// The message is the same for both grid step types, and only the line number, the
				// reader's line minus 4, tells them apart.
				string str = "Could not read Matrix command correctly (line ";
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
				writer.WriteStartElement("MatrixDefinition");
				writer.WriteAttributeString("Nr", cmdNr.ToString(System.Globalization.CultureInfo.InvariantCulture));
				writer.WriteAttributeString("Name", MatrixName);
				writer.WriteAttributeString("CntX", CntX.ToString(System.Globalization.CultureInfo.InvariantCulture));
				writer.WriteAttributeString("CntY", CntY.ToString(System.Globalization.CultureInfo.InvariantCulture));
				writer.WriteAttributeString("VarPointA", varPointA);
				writer.WriteAttributeString("VarPointB", varPointB);
				writer.WriteAttributeString("VarPointC", varPointC);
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
			string str = "\t<MatrixDefinition Nr=\"" + cmdNr.ToString() + "\" Name=\"" + System.Security.SecurityElement.Escape(MatrixName) +
				"\" CntX=\"" + CntX.ToString() + "\" CntY=\"" + CntY.ToString() +
				"\" VarPointA=\"" + varPointA + "\" VarPointB=\"" + varPointB + "\" VarPointC=\"" + varPointC +
				"\" Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\"";

			// The debug Successor attribute lists Successor, Successor2 and Successor3 separated
			// by spaces. ReadXML never reads it back.
			if (flagDebugSuccessor)
				str += " Successor=\"" + Successor + " " + Successor2 + " " + Successor3 + "\"";
			str += "/>";

			sw.WriteLine(str);

			// Counts this element, then adds the count returned by the successor chain. A
			// Successor of 0 or less ends the chain.
			int zeilen = 1;
			if (Successor > 0)
			{
				zeilen += cmdList[Successor].WriteXML(cmdList, sw);
			}
			return zeilen;
		}
	}

	/// <summary>
	/// Names a grid and the variables for the index, the resulting target position and the X and Y
	/// counters; only the names are stored here.
	/// </summary>
	public class CommandMatrixQuery : Command
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public string MatrixName = "MyMatrix";
		public string varIndex = "Index";
		public string varTargetPos = "myTargetPos";
		public string varCntX = "myCounterX";
		public string varCntY = "myCounterY";

		public CommandMatrixQuery()
		{
			cmdType = CommandType.cmdTypeLogic;
		}

		public CommandMatrixQuery(XmlTextReader reader, bool silent)
		{
			cmdType = CommandType.cmdTypeLogic;
			ReadXML(reader, silent);
		}

		public override void ReadXML(XmlTextReader reader, bool silent)
		{
			valid = false;
			Description = "";

			try
			{
				cmdNr = int.Parse(reader.GetAttribute("Nr"), System.Globalization.CultureInfo.InvariantCulture);
				MatrixName = reader.GetAttribute("Name");
				varIndex = reader.GetAttribute("VarIndex");
				varTargetPos = reader.GetAttribute("VarTargetPos");
				varCntX = reader.GetAttribute("VarCntX");
				varCntY = reader.GetAttribute("VarCntY");
				// All five names are required. Any missing one leads to the generic Exception
				// below, with valid still false.
				if (MatrixName == null || varIndex == null || varTargetPos == null || varCntX == null || varCntY == null)
				{
					throw new ArgumentNullException();
				}
				valid = true;
				Description = reader.GetAttribute("Descr");

				if (!silent)
				{
					// The log line shows the target and counter variable names but not varIndex.
					log.InfoFormat("line {0} - Matrix: '{1}', Target: {2}, cntX: {3}, cntY: {4}, {5}", reader.LineNumber, MatrixName, varTargetPos,  varCntX, varCntY, Description);
				}
			}
			catch
			{
				string str = "Could not read Matrix command correctly (line ";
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
				// Writes the same attribute names ReadXML expects, so a saved query loads back
				// unchanged. Returns false if the writer throws.
				writer.WriteStartElement("MatrixQuery");
				writer.WriteAttributeString("Nr", cmdNr.ToString(System.Globalization.CultureInfo.InvariantCulture));
				writer.WriteAttributeString("Name", MatrixName);
				writer.WriteAttributeString("VarIndex", varIndex);
				writer.WriteAttributeString("VarTargetPos", varTargetPos);
				writer.WriteAttributeString("VarCntX", varCntX);
				writer.WriteAttributeString("VarCntY", varCntY);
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
			string str = "\t<MatrixQuery Nr=\"" + cmdNr.ToString() + "\" Name=\"" + System.Security.SecurityElement.Escape(MatrixName) +
				"\" VarIndex=\"" + varIndex + "\" VarTargetPos=\"" + varTargetPos + "\" VarCntX=\"" + varCntX + "\" VarCntY=\"" + varCntY + 
				"\" Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\"";

			if (flagDebugSuccessor)
				str += " Successor=\"" + Successor + " " + Successor2 + " " + Successor3 + "\"";
			str += "/>";

			sw.WriteLine(str);

			// Returns 1 for this element plus whatever the successor chain wrote.
			int zeilen = 1;
			if (Successor > 0)
			{
				zeilen += cmdList[Successor].WriteXML(cmdList, sw);
			}
			return zeilen;
		}
	}

}
