/*
 * Holds a math step: a function name and two operand texts, all stored lowercase after reading.
 * ReadXML fills them from a MathOperator element; WriteToXml writes that element through an
 * XmlTextWriter. WriteXML writes it as a raw text line and then follows the Successor chain,
 * returning the number of commands written. Unlike the other commands, a read failure is only
 * logged: valid stays false and no exception reaches the caller.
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
	/// <summary>
	/// Command to calculate a certain mathematical function into a variable.
	/// The Operands can be either integers, or variable names.
	/// </summary>
	public class CommandMathFunction : Command
	{
		/// <summary>
		/// The default is mixed case, but after ReadXML the value is lowercase: "Add" in the file
		/// becomes "add".
		/// </summary>
		public string function = "Add";    //Add / Substract / ... 

		/// <summary>
		/// Both operands are kept as lowercase text; nothing here parses them as numbers.
		/// </summary>
		public string firstOperandString;
		public string secondOperandString;

		//*************************************************************************************
		public CommandMathFunction()
		//*************************************************************************************
		{
		}
		//*************************************************************************************
		public CommandMathFunction(int type)
		//*************************************************************************************
		{
			// The type argument is not read; the command is marked valid with the default function
			// and no operands.
			valid = true;
		}
		//*************************************************************************************
		public CommandMathFunction(XmlTextReader reader, bool silent)
		//*************************************************************************************
		{
			ReadXML(reader, silent);
		}
		//*************************************************************************************
		public override void ReadXML(XmlTextReader reader, bool silent)
		//*************************************************************************************
		{
			valid = false;
			try
			{
				cmdNr = int.Parse(reader.GetAttribute("Nr"), System.Globalization.CultureInfo.InvariantCulture);
				// A missing Function, FirstOperand or SecondOperand makes ToLower throw, which
				// goes to the catch below.
				function = reader.GetAttribute("Function").ToLower();

				//first operand
				firstOperandString = reader.GetAttribute("FirstOperand").ToLower();

				//second operand
				secondOperandString = reader.GetAttribute("SecondOperand").ToLower();

				Description = reader.GetAttribute("Descr");

				if (!silent)
					log.InfoFormat("line {0} - MathOperator: {1}", reader.LineNumber, function);
				valid = true;
			}
			catch
			{
				// The localized message gets the reader's line number unchanged. The caller gets
				// back a command whose valid is false, and whose fields may be partly filled.
				log.ErrorFormat(App.LoadString("CommandMath_CouldNotRead"), reader.LineNumber);
			}

			// Runs after both a successful and a failed read.
			if (Description == null)
				Description = "";
		}
		//*************************************************************************************
		public override bool WriteToXml(XmlTextWriter writer)
		//*************************************************************************************
		{
			try
			{
				writer.WriteStartElement("MathOperator");
				writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
				writer.WriteAttributeString("Function", function);

				writer.WriteAttributeString("FirstOperand", firstOperandString);
				writer.WriteAttributeString("SecondOperand", secondOperandString);

				writer.WriteAttributeString("Descr", Description);
				writer.WriteEndElement();

				return true;
			}
			catch (Exception)
			{
				// Writer exceptions are swallowed and reported as false.
				return false;
			}
		}
		//*************************************************************************************
		public override int WriteXML(List<Command> cmdList, StreamWriter sw)
		//*************************************************************************************
		{
			int cnt = 0;
			string buffer;

			// A single self-closing line with a leading tab; there is no debug Successor attribute
			// here.
			buffer = "\t<MathOperator Nr=\"" + cmdNr.ToString() + "\" Function=\"" + System.Security.SecurityElement.Escape(function) + "\"" +
				" FirstOperand=\"" + System.Security.SecurityElement.Escape(firstOperandString) +
				"\" SecondOperand=\"" + System.Security.SecurityElement.Escape(secondOperandString) +
				"\" Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\" />";

			sw.WriteLine(buffer);

			// Successor values of 0 or below end the chain.
			if (Successor > 0)
			{
				cnt = cmdList[Successor].WriteXML(cmdList, sw);
			}
			// Adds this command to the count returned by the rest of the chain.
			cnt++;
			return cnt;
		}
		//*************************************************************************************
		public override string ToString()
		//*************************************************************************************
		{
			return "--- " + cmdNr.ToString() + " Math:  " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
		}
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
	}
}
