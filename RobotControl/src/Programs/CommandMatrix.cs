/*
 * Represents a grid (pallet) block. It stores the names of three position variables, a
 * target-position variable and two counter variables, plus the counts cntX and cntY. ReadXML
 * requires all six names and both counts, throwing with the line number if any is missing.
 * WriteXML writes the Matrix element, then the body chain at Successor2, then a MatrixEnd marker,
 * then continues at Successor. writtenFlag blocks re-entry while that recursion runs, as in the
 * loop command.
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
	public class CommandMatrix : Command
	{
		/// <summary>
		/// These defaults hold only until ReadXML, which replaces all six names; a file missing any
		/// of them fails to load.
		/// </summary>
		public string varPointA = "myPosVar1";
		public string varPointB = "myPosVar2";
		public string varPointC = "myPosVar3";
		public string varTargetPos = "myTargetPos";
		public string varCntX = "myCounterX";
		public string varCntY = "myCounterY";

		/// <summary>
		/// Parsed as plain integers; no range check is made here.
		/// </summary>
		public int cntX;
		public int cntY;
		public int currentX;
		public int currentY;

		private bool writtenFlag; //Has been written to file

		//*************************************************************************************
		public CommandMatrix()
		//*************************************************************************************
		{
			// Both constructors set the logic type before anything else.
			cmdType = CommandType.cmdTypeLogic;
			// -2 fails every "> 0" test in WriteXML, so a new block has no body and no follower.
			Successor = -2;
			Successor2 = -2;
			Successor3 = -2;
		}
		//*************************************************************************************
		public CommandMatrix(XmlTextReader reader, bool silent)
		//*************************************************************************************
		{
			cmdType = CommandType.cmdTypeLogic;
			ReadXML(reader, silent);
		}
		//*************************************************************************************
		public override void ReadXML(XmlTextReader reader, bool silent)
		//*************************************************************************************
		{
			valid = false;
			Description = "";
			try
			{
				cmdNr = int.Parse(reader.GetAttribute("Nr"), System.Globalization.CultureInfo.InvariantCulture);

				cntX = int.Parse(reader.GetAttribute("CntX"), System.Globalization.CultureInfo.InvariantCulture);
				cntY = int.Parse(reader.GetAttribute("CntY"), System.Globalization.CultureInfo.InvariantCulture);

				varPointA = reader.GetAttribute("VarPointA");
				varPointB = reader.GetAttribute("VarPointB");
				varPointC = reader.GetAttribute("VarPointC");
				varTargetPos = reader.GetAttribute("VarTargetPos");

				varCntX = reader.GetAttribute("VarCntX");
				varCntY = reader.GetAttribute("VarCntY");

				// A missing name is turned into an exception so it is reported exactly like a
				// parse failure.
				if (varPointA == null || varPointB == null || varPointC == null || varTargetPos == null || varCntX == null || varCntY == null)
				{
					throw new ArgumentNullException();
				}

				// valid is set before Descr is read and before logging.
				valid = true;

				Description = reader.GetAttribute("Descr");

				if (!silent)
				{
					log.InfoFormat("line {0} - Matrix: {1} / {2}, A: {3}, B: {4}, C: {5}, Target: {6}, cntX: {7}, cntY: {8}, {9}", reader.LineNumber, cntX, cntY, varPointA, varPointB, varPointC, varTargetPos, varCntX, varCntY, Description);
				}
			}
			catch
			{
				string msg = "Could not read Matrix command correctly (line ";
				// As in the other commands, the reported line is the reader's line number minus 4.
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
				writer.WriteStartElement("Matrix");
				writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
				// CntX and CntY are written as invariant-culture integers, so ReadXML can parse
				// them back.
				writer.WriteAttributeString("CntX", cntX.ToString(CultureInfo.InvariantCulture));
				writer.WriteAttributeString("CntY", cntY.ToString(CultureInfo.InvariantCulture));

				writer.WriteAttributeString("VarPointA", varPointA);
				writer.WriteAttributeString("VarPointB", varPointB);
				writer.WriteAttributeString("VarPointC", varPointC);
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
		//*************************************************************************************
		public override int WriteXML(List<Command> cmdList, StreamWriter sw)
		//*************************************************************************************
		{
			int[] cnt = new int[2];
			string buffer;
			int result = 0;

			// A re-entrant call during the body write returns 0 and writes nothing.
			if (!writtenFlag)
			{
				writtenFlag = true;

				// Counts are concatenated with the current culture's integer format, unlike
				// WriteToXml.
				buffer = "\t<Matrix Nr=\"" + cmdNr.ToString() + "\" CntX=\"" + cntX + "\" CntY=\"" + cntY +
						"\" VarPointA=\"" + System.Security.SecurityElement.Escape(varPointA) +
						"\" VarPointB=\"" + System.Security.SecurityElement.Escape(varPointB) +
						"\" VarPointC=\"" + System.Security.SecurityElement.Escape(varPointC) +
						"\" VarTargetPos=\"" + System.Security.SecurityElement.Escape(varTargetPos) +
						"\" VarCntX=\"" + System.Security.SecurityElement.Escape(varCntX) +
						"\" VarCntY=\"" + System.Security.SecurityElement.Escape(varCntY) +
						"\" Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\"";
				if (flagDebugSuccessor)
				{
					buffer = buffer + " Successor=\"" + Successor + " " + Successor2 + " " + Successor3 + "\"";
				}
				buffer += "/>";

				sw.WriteLine(buffer);

				// Successor2 starts the body chain, written between the Matrix element and
				// MatrixEnd.
				if (Successor2 > 0)
				{
					cnt[0] = cmdList[Successor2].WriteXML(cmdList, sw);
				}

				// MatrixEnd carries no Nr, unlike the loop command's EndLoop.
				buffer = "\t<MatrixEnd />";
				sw.WriteLine(buffer);

				if (Successor > 0)
				{
					cnt[1] = cmdList[Successor].WriteXML(cmdList, sw);
				}

				// Example: a body of three commands and nothing after gives 1 + 3 + 0 = 4.
				result = 1 + cnt[0] + cnt[1];

				// Cleared when the outer write finishes, so the next save writes the block again.
				writtenFlag = false;
			}

			return result;
		}
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
	}
}
