/*
 * Represents one straight-line motion step of a robot program and moves it between the program's
 * XML file and memory. ReadXML takes the target either from six numeric coordinates plus three
 * optional extra axes or, in "Variable" mode, from a variable name alone. It also clamps the speed
 * to the robot's cartesian maximum when one is known. WriteToXml emits a single Linear element
 * through an XmlTextWriter. WriteXML builds the same element as text and then recurses into the
 * command at Successor, so writing the first command of a chain writes the whole chain.
 */
using System;
using System.Windows.Media.Media3D;
using System.Xml;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using RobotControl.Kinematic;
using RobotControl.DataTypes;
using RobotControl.Hardware;


namespace RobotControl.Programs
{
	public class CommandLinear : Command
	{
		public RobotState startPos;
		/// <summary>
		/// Target pose: on write, position comes from column 3 of mat, orientation from A/B/C, and
		/// axis[6] to axis[8] hold e1 to e3.
		/// </summary>
		public RobotState targetPos;

		public string frameOfReference;
		/// <summary>
		/// "Variable" selects the variable branch everywhere; any other value takes the numeric
		/// branch, including null when the Source attribute is missing.
		/// </summary>
		public string coordSource = "Numerical";
		public string varName = "testVar";
		/// <summary>
		/// ReadXML replaces this only with an AbortCondition attribute longer than two characters.
		/// </summary>
		public string abortCondition = "false";

		//*************************************************************************************
		public CommandLinear()
		//*************************************************************************************
		{
		}
		//*************************************************************************************
		public CommandLinear(RobotState dp, double vel, string frameOfReference)
		//*************************************************************************************
		{
			// Both non-default constructors mark the command as cartesian motion; the
			// parameterless one leaves cmdType untouched.
			cmdType = CommandType.cmdTypeMotionCartesian;
			targetPos = new RobotState(dp);
			velMms = vel;
			this.frameOfReference = frameOfReference;
		}
		//*************************************************************************************
		public CommandLinear(XmlTextReader reader, bool silent)
		//*************************************************************************************
		{
			cmdType = CommandType.cmdTypeMotionCartesian;
			ReadXML(reader, silent);
		}
		//*************************************************************************************
		public override void ReadXML(XmlTextReader reader, bool silent)
		//*************************************************************************************
		{
			// If any required attribute fails to parse, the catch below throws rather than
			// returning with valid still false.
			valid = false;

			coordSource = reader.GetAttribute("Source");

			string ac = reader.GetAttribute("AbortCondition");
			// A missing attribute, or one of two characters or fewer, keeps the current condition,
			// which is "false" for a new command.
			if (ac != null && ac.Length > 2)
				abortCondition = ac;

			try
			{
				// A missing or malformed Nr, vel, acc or smooth makes Parse throw, and that
				// exception lands in the catch at the end.
				cmdNr = int.Parse(reader.GetAttribute("Nr"), System.Globalization.CultureInfo.InvariantCulture);
				velMms = double.Parse(reader.GetAttribute("vel"), CultureInfo.InvariantCulture);

				// Clamps to VelocityMaxCart. With no robot or kinematic info loaded, the fallback
				// is positive infinity, so the file value stays as it is. Example: vel 500 with a
				// maximum of 250 gives 250.
				velMms = Math.Min(velMms, (float)(KinematicsManager.Instance.Robot?.KinematicInfo?.VelocityMaxCart ?? double.PositiveInfinity));
				accelerationPercent = float.Parse(reader.GetAttribute("acc"), CultureInfo.InvariantCulture);
				smoothness = float.Parse(reader.GetAttribute("smooth"), CultureInfo.InvariantCulture);

				// A missing or empty UserFrame falls back to LorviRel.BaseFrame.
				frameOfReference = reader.GetAttribute("UserFrame");
				if (string.IsNullOrEmpty(frameOfReference))
				{
					frameOfReference = LorviRel.BaseFrame;
				}

				if (coordSource == "Variable")
				{
					// Stored lowercase, so "MyPos" in the file is kept and written back as
					// "mypos". A missing VariableName throws on ToLower and becomes a read error.
					varName = reader.GetAttribute("VariableName").ToLower();
					// Variable mode reads no coordinates; targetPos is only a fresh RobotState
					// here.
					targetPos = new RobotState();


					if (!silent)
						log.InfoFormat("line {0} - Lin {1} vel {2}", reader.LineNumber, varName, velMms);
				}
				else
				{
					double x = double.Parse(reader.GetAttribute("x"), CultureInfo.InvariantCulture);
					double y = double.Parse(reader.GetAttribute("y"), CultureInfo.InvariantCulture);
					double z = double.Parse(reader.GetAttribute("z"), CultureInfo.InvariantCulture);
					double a = double.Parse(reader.GetAttribute("a"), CultureInfo.InvariantCulture);
					double b = double.Parse(reader.GetAttribute("b"), CultureInfo.InvariantCulture);
					double c = double.Parse(reader.GetAttribute("c"), CultureInfo.InvariantCulture);
					targetPos = new RobotState(x, y, z, a, b, c);

					// e1 to e3 are optional: any parse failure, including a missing attribute,
					// zeroes all three instead of failing the command. All three parses run before
					// any assignment, so a file with e1 but no e2 also ends with e1 at zero.
					try
					{
						double e1 = double.Parse(reader.GetAttribute("e1"), CultureInfo.InvariantCulture);
						double e2 = double.Parse(reader.GetAttribute("e2"), CultureInfo.InvariantCulture);
						double e3 = double.Parse(reader.GetAttribute("e3"), CultureInfo.InvariantCulture);
						targetPos.axis[6] = e1;
						targetPos.axis[7] = e2;
						targetPos.axis[8] = e3;
					}
					catch
					{
						targetPos.axis[6] = targetPos.axis[7] = targetPos.axis[8] = 0;
					}

					if (!silent)
						log.InfoFormat("line {0} - Lin {1} {2} {3} {4} {5} {6} vel {7}", reader.LineNumber, x, y, z, a, b, c, velMms);
				}
				// Descr may be absent; a null is turned into an empty string after the try.
				Description = reader.GetAttribute("Descr");
				valid = true;
			}
			catch
			{
				string msg = "Could not read Linear command correctly (line ";
				// The reported line is the reader's current line number minus 4.
				msg += (reader.LineNumber - 4).ToString();
				msg += ")";
				log.ErrorFormat(msg);

				// The caller receives only this message text.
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
				// Passed by reference, so whatever it does to targetPos stays on the command after
				// writing.
				EliminateNonexistentJoints(ref targetPos);

				writer.WriteStartElement("Linear");
				writer.WriteAttributeString("AbortCondition", abortCondition);
				writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
				writer.WriteAttributeString("Source", coordSource);
				// "0.#" keeps at most one decimal: 250.46 is written as "250.5" and 250.0 as
				// "250".
				writer.WriteAttributeString("vel", velMms.ToString("0.#", CultureInfo.InvariantCulture));
				writer.WriteAttributeString("acc", accelerationPercent.ToString("0.#", CultureInfo.InvariantCulture));
				writer.WriteAttributeString("smooth", smoothness.ToString("0.#", CultureInfo.InvariantCulture));
				writer.WriteAttributeString("UserFrame", frameOfReference);
				if (coordSource == "Variable")
				{
					writer.WriteAttributeString("VariableName", varName);
				}
				else
				{
					// "0.##" rounds to two decimals, e.g. 12.3456 becomes "12.35", so reading the
					// file back yields the rounded value.
					writer.WriteAttributeString("x", targetPos.mat[0, 3].ToString("0.##", CultureInfo.InvariantCulture));
					writer.WriteAttributeString("y", targetPos.mat[1, 3].ToString("0.##", CultureInfo.InvariantCulture));
					writer.WriteAttributeString("z", targetPos.mat[2, 3].ToString("0.##", CultureInfo.InvariantCulture));
					writer.WriteAttributeString("a", targetPos.A.ToString("0.##", CultureInfo.InvariantCulture));
					writer.WriteAttributeString("b", targetPos.B.ToString("0.##", CultureInfo.InvariantCulture));
					writer.WriteAttributeString("c", targetPos.C.ToString("0.##", CultureInfo.InvariantCulture));
					// In numeric mode the extra axes are always written, even when they are zero.
					writer.WriteAttributeString("e1", targetPos.axis[6].ToString("0.##", CultureInfo.InvariantCulture));
					writer.WriteAttributeString("e2", targetPos.axis[7].ToString("0.##", CultureInfo.InvariantCulture));
					writer.WriteAttributeString("e3", targetPos.axis[8].ToString("0.##", CultureInfo.InvariantCulture));
				}

				writer.WriteAttributeString("Descr", Description);
				writer.WriteEndElement();

				// Any writer exception is swallowed and reported as false, possibly after part of
				// the element was written.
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
			// Returns how many commands were written: this one plus the rest of its Successor
			// chain.
			int cnt = 0;

			string buffer;

			// Written as raw text with a leading tab. It carries the same attributes as
			// WriteToXml, in a different order.
			buffer = "\t<Linear Nr=\"" + cmdNr.ToString();

			if (coordSource == "Variable")
			{
				buffer = buffer + "\" Source=\"" + coordSource
								+ "\" VariableName=\"" + varName
								+ "\" vel=\"" + velMms.ToString("0.#", CultureInfo.InvariantCulture)
								+ "\" acc=\"" + accelerationPercent.ToString("0.#", CultureInfo.InvariantCulture)
								+ "\" smooth=\"" + smoothness.ToString("0.#", CultureInfo.InvariantCulture)
								+ "\" AbortCondition=\"" + System.Security.SecurityElement.Escape(abortCondition)
								+ "\" UserFrame=\"" + frameOfReference
								+ "\" Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\"";
				// Debug-only attribute listing the three successor indices; ReadXML never reads
				// it.
				if (flagDebugSuccessor)
				{
					buffer = buffer + " Successor=\"" + Successor + " " + Successor2 + " " + Successor3 + "\"";
				}
				buffer += "/>";
			}
			else
			{
				// Here only the numeric branch calls EliminateNonexistentJoints, while WriteToXml
				// calls it in both modes.
				EliminateNonexistentJoints(ref targetPos);

				buffer = buffer + "\" x=\"" + targetPos.mat[0, 3].ToString("0.##", CultureInfo.InvariantCulture)
						+ "\" y=\"" + targetPos.mat[1, 3].ToString("0.##", CultureInfo.InvariantCulture)
						+ "\" z=\"" + targetPos.mat[2, 3].ToString("0.##", CultureInfo.InvariantCulture)
						+ "\" a=\"" + targetPos.A.ToString("0.##", CultureInfo.InvariantCulture)
						+ "\" b=\"" + targetPos.B.ToString("0.##", CultureInfo.InvariantCulture)
						+ "\" c=\"" + targetPos.C.ToString("0.##", CultureInfo.InvariantCulture)
						+ "\" e1=\"" + targetPos.axis[6].ToString("0.##", CultureInfo.InvariantCulture)
						+ "\" e2=\"" + targetPos.axis[7].ToString("0.##", CultureInfo.InvariantCulture)
						+ "\" e3=\"" + targetPos.axis[8].ToString("0.##", CultureInfo.InvariantCulture)
						+ "\" vel=\"" + velMms.ToString("0.#", CultureInfo.InvariantCulture)
						+ "\" acc=\"" + accelerationPercent.ToString("0.#", CultureInfo.InvariantCulture)
						+ "\" smooth=\"" + smoothness.ToString("0.#", CultureInfo.InvariantCulture)
						+ "\" AbortCondition=\"" + System.Security.SecurityElement.Escape(abortCondition)
						+ "\" UserFrame=\"" + frameOfReference
						+ "\" Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\"";
				if (flagDebugSuccessor)
				{
					buffer = buffer + " Successor=\"" + Successor + " " + Successor2 + " " + Successor3 + "\"";
				}
				buffer += "/>";
			}

			sw.WriteLine(buffer);

			// Successor is an index into cmdList; 0 or any negative value ends the chain.
			if (Successor > 0)
			{
				cnt = cmdList[Successor].WriteXML(cmdList, sw);
			}
			// Example: if Successor points to a command with no successor, that call returns 1 and
			// this one returns 2.
			cnt++;
			return cnt;
		}
		//*************************************************************************************
		public override string ToString()
		//*************************************************************************************
		{
			// "##0" always prints at least one digit, so a predecessor of 0 shows "0" and -1 shows
			// "-1".
			return "--- " + cmdNr.ToString() + " Lin:   " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
		}
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
	}
}
