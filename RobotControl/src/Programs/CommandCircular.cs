/*
 * Defines a circular-move program step that travels through a helper point to an end point. The
 * two points are given either as literal coordinates with a target orientation and three extra
 * axis values, or as the names of two position variables, and FromVariable selects which. An
 * instance is built from the current robot state or from an XML element through ReadXML.
 * WriteToXml writes the same attributes back through an XmlTextWriter. WriteXML builds the element
 * as a string and then follows Successor through the command list, returning how many elements it
 * wrote. ReadXML leaves valid false unless every required attribute parsed, and turns any failure
 * into a logged, rethrown Exception.
 */
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Kinematic;
using System;
using System.Collections.Generic;
using System.Xml;

namespace RobotControl.Programs
{
	public class CommandCircular : Command
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Selects the representation that is read and written: true uses VariableHelperName and
		/// VariableEndName, and false uses PosHelper, PosEnd, OriTarget and ExtTarget. The unused
		/// set keeps whatever it held and is not saved.
		/// </summary>
		public bool FromVariable;
		public string frameOfReference;

		/// <summary>
		/// UseAngle and Angle are always saved and loaded. Within these methods, UseAngle only
		/// chooses which log line ReadXML writes.
		/// </summary>
		public bool UseAngle;
		public double Angle;
		public Vector3 PosEnd = new Vector3();
		public Vector3 PosHelper = new Vector3();
		public Vector3 OriTarget = new Vector3();
		public Vector3 ExtTarget = new Vector3();
		public string VariableHelperName = "Position1";
		public string VariableEndName = "Position2";
		/// <summary>
		/// ReadXML replaces this only with an attribute longer than two characters, so an absent or
		/// very short AbortCondition keeps the current value.
		/// </summary>
		public string AbortCondition = "false";

		/// <summary>
		/// Helper and end both start at the same point, the translation of dp.mat. The orientation
		/// comes from A, B, C and the extra axes from axis[6] to axis[8], so dp.axis needs at least
		/// nine entries.
		/// </summary>
		public CommandCircular(RobotState dp, double vel, string frameOfReference)
		{
			cmdType = CommandType.cmdTypeMotionCartesian;
			PosHelper = dp.mat.GetTranslation();
			PosEnd = dp.mat.GetTranslation();
			OriTarget = new Vector3(dp.A, dp.B, dp.C);
			ExtTarget = new Vector3(dp.axis[6], dp.axis[7], dp.axis[8]);
			this.velMms = vel;
			this.frameOfReference = frameOfReference;
		}


		/// <summary>
		/// The reader must be positioned on the Circular element, because every value is taken from
		/// its attributes. A parse failure escapes this constructor as the Exception thrown by
		/// ReadXML.
		/// </summary>
		public CommandCircular(XmlTextReader reader, bool silent)
		{
			cmdType = CommandType.cmdTypeMotionCartesian;
			ReadXML(reader, silent);
		}

		public override void ReadXML(XmlTextReader reader, bool silent)
		{
			// Cleared first so that valid becomes true only after the branch below has parsed
			// everything it needs.
			valid = false;
			try
			{
				Description = reader.GetAttribute("Descr");
				string abortCondition = reader.GetAttribute("AbortCondition");
				if (null != abortCondition && abortCondition.Length > 2)
				{
					AbortCondition = abortCondition;
				}

				cmdNr = int.Parse(reader.GetAttribute("Nr"), System.Globalization.CultureInfo.InvariantCulture);
				velMms = double.Parse(reader.GetAttribute("vel"), System.Globalization.CultureInfo.InvariantCulture);
				// Caps the parsed velocity at the robot's maximum Cartesian velocity: vel="500"
				// with a maximum of 250 yields 250. With no robot or kinematic info loaded, the
				// limit is PositiveInfinity and the parsed value stays.
				velMms = Math.Min(velMms, (float)(KinematicsManager.Instance.Robot?.KinematicInfo?.VelocityMaxCart ?? double.PositiveInfinity));
				accelerationPercent = float.Parse(reader.GetAttribute("acc"), System.Globalization.CultureInfo.InvariantCulture);
				smoothness = float.Parse(reader.GetAttribute("smooth"), System.Globalization.CultureInfo.InvariantCulture);
				// bool.Parse ignores case, so the "True"/"False" written by UseAngle.ToString()
				// reads back. A missing useAngle or angle attribute throws and ends in the catch
				// below.
				UseAngle = bool.Parse(reader.GetAttribute("useAngle"));
				Angle = double.Parse(reader.GetAttribute("angle"), System.Globalization.CultureInfo.InvariantCulture);
				string source = reader.GetAttribute("Source");
				// Only "variable", in any case, selects variables; every other value means
				// constants. A missing Source attribute makes ToLower throw, which the catch below
				// handles.
				FromVariable = source.ToLower() == "variable";
				frameOfReference = reader.GetAttribute("UserFrame");
				if (string.IsNullOrEmpty(frameOfReference))
				{
					// An absent or empty UserFrame falls back to LorviRel.BaseFrame, so
					// frameOfReference is never null or empty after a successful read.
					frameOfReference = LorviRel.BaseFrame;
				}

				if (FromVariable)
				{
					VariableHelperName = reader.GetAttribute("VariableHelperName");
					VariableEndName = reader.GetAttribute("VariableEndName");
					// Missing names become empty strings and leave valid false without an
					// exception, unlike a missing coordinate in the constant branch.
					if (VariableHelperName == null)
						VariableHelperName = "";
					if (VariableEndName == null)
						VariableEndName = "";
					if (!silent)
					{
						if (UseAngle)
							log.InfoFormat("line {0} - Circ var helper=\"{1}\", var target=\"{2}\", angle {3}, vel {4}", reader.LineNumber, VariableHelperName, VariableEndName, Angle, velMms);
						else
							log.InfoFormat("line {0} - Circ var helper=\"{1}\", var target=\"{2}\", vel {3}", reader.LineNumber, VariableHelperName, VariableEndName, velMms);
					}
					valid = (VariableHelperName != "" && VariableEndName != "");
				}
				else
				{
					// All twelve numeric attributes are required and parsed with the invariant
					// culture. One missing or non-numeric value throws, and nothing below it is
					// assigned.
					double p1x = double.Parse(reader.GetAttribute("p1x"), System.Globalization.CultureInfo.InvariantCulture);
					double p1y = double.Parse(reader.GetAttribute("p1y"), System.Globalization.CultureInfo.InvariantCulture);
					double p1z = double.Parse(reader.GetAttribute("p1z"), System.Globalization.CultureInfo.InvariantCulture);
					double p2x = double.Parse(reader.GetAttribute("p2x"), System.Globalization.CultureInfo.InvariantCulture);
					double p2y = double.Parse(reader.GetAttribute("p2y"), System.Globalization.CultureInfo.InvariantCulture);
					double p2z = double.Parse(reader.GetAttribute("p2z"), System.Globalization.CultureInfo.InvariantCulture);
					double a = double.Parse(reader.GetAttribute("a"), System.Globalization.CultureInfo.InvariantCulture);
					double b = double.Parse(reader.GetAttribute("b"), System.Globalization.CultureInfo.InvariantCulture);
					double c = double.Parse(reader.GetAttribute("c"), System.Globalization.CultureInfo.InvariantCulture);
					double e1 = double.Parse(reader.GetAttribute("e1"), System.Globalization.CultureInfo.InvariantCulture);
					double e2 = double.Parse(reader.GetAttribute("e2"), System.Globalization.CultureInfo.InvariantCulture);
					double e3 = double.Parse(reader.GetAttribute("e3"), System.Globalization.CultureInfo.InvariantCulture);

					PosHelper = new Vector3(p1x, p1y, p1z);
					PosEnd = new Vector3(p2x, p2y, p2z);
					OriTarget = new Vector3(a, b, c);
					ExtTarget = new Vector3(e1, e2, e3);

					if (!silent)
					{
						if (UseAngle)
							log.InfoFormat("line {0} - Circ {1} {2} {3}, {4} {5} {6}, ori {7} {8} {9}, ext {10} {11} {12}, angle {13}, vel {14}", reader.LineNumber, p1x, p1y, p1z, p2x, p2y, p2z, a, b, c, e1, e2, e3, Angle, velMms);
						else
							log.InfoFormat("line {0} - Circ {1} {2} {3}, {4} {5} {6}, ori {7} {8} {9}, ext {10} {11} {12}, vel {13}", reader.LineNumber, p1x, p1y, p1z, p2x, p2y, p2z, a, b, c, e1, e2, e3, velMms);
					}
					valid = true;
				}
			}
			catch
			{
				// Every exception lands here. The message gives the reader's line number minus 4,
				// is logged, and a new Exception with only that text is thrown, so the original
				// exception type is lost to the caller.
				string str = "Could not read Circular command correctly (line " + (reader.LineNumber - 4) + ")";
				log.ErrorFormat(str);
				throw new Exception(str);
			}

			// Runs only after a successful read, because the catch always throws; it turns a
			// missing Descr into an empty string.
			if (Description == null)
				Description = "";
		}

		/// <summary>
		/// Formats with the invariant culture. vel, acc and smooth keep one decimal and coordinates
		/// and angle keep two, so a save then load rounds: 123.456 becomes "123.46". Returns false
		/// if the writer throws.
		/// </summary>
		public override bool WriteToXml(XmlTextWriter writer)
		{
			try
			{
				writer.WriteStartElement("Circular");
				writer.WriteAttributeString("Nr", cmdNr.ToString(System.Globalization.CultureInfo.InvariantCulture));
				writer.WriteAttributeString("vel", velMms.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
				writer.WriteAttributeString("acc", accelerationPercent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
				writer.WriteAttributeString("smooth", smoothness.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture));
				writer.WriteAttributeString("AbortCondition", AbortCondition);
				writer.WriteAttributeString("UserFrame", frameOfReference);
				if (FromVariable)
				{
					writer.WriteAttributeString("Source", "Variable");
					writer.WriteAttributeString("VariableHelperName", VariableHelperName);
					writer.WriteAttributeString("VariableEndName", VariableEndName);
				}
				else
				{
					writer.WriteAttributeString("Source", "Constant");
					writer.WriteAttributeString("p1x", PosHelper.x.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
					writer.WriteAttributeString("p1y", PosHelper.y.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
					writer.WriteAttributeString("p1z", PosHelper.z.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));

					writer.WriteAttributeString("p2x", PosEnd.x.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
					writer.WriteAttributeString("p2y", PosEnd.y.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
					writer.WriteAttributeString("p2z", PosEnd.z.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
					writer.WriteAttributeString("a", OriTarget.x.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
					writer.WriteAttributeString("b", OriTarget.y.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
					writer.WriteAttributeString("c", OriTarget.z.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
					writer.WriteAttributeString("e1", ExtTarget[0].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
					writer.WriteAttributeString("e2", ExtTarget[1].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
					writer.WriteAttributeString("e3", ExtTarget[2].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
				}
				writer.WriteAttributeString("useAngle", UseAngle.ToString());
				writer.WriteAttributeString("angle", Angle.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
				writer.WriteAttributeString("Descr", Description);
				writer.WriteEndElement();
			}
			catch (Exception)
			{
				return false;
			}
			return true;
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
			// Attribute names match WriteToXml and ReadXML, so ReadXML can load either output.
			// Numbers use the invariant culture, like WriteToXml.
			string str = "\t<Circular Nr=\"" + cmdNr.ToString(System.Globalization.CultureInfo.InvariantCulture) +
				"\"  vel=\"" + velMms.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) +
				"\" acc=\"" + accelerationPercent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) +
				"\" smooth=\"" + smoothness.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) +
				"\" AbortCondition=\"" + System.Security.SecurityElement.Escape(AbortCondition) +
				"\" UserFrame=\"" + frameOfReference +
				"\" Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\"";

			if (FromVariable)
				str = str + " Source=\"Variable\"" + " VariableHelperName=\"" + VariableHelperName + "\"" + " VariableEndName=\"" + VariableEndName + "\"";
			else
				str = str + " Source=\"Constant\"" +
					 " p1x=\"" + PosHelper.x.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "\" p1y=\"" + PosHelper.y.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "\"" + " p1z=\"" + PosHelper.z.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "\"" +
					 " p2x=\"" + PosEnd.x.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "\" p2y=\"" + PosEnd.y.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "\"" + " p2z=\"" + PosEnd.z.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "\"" +

					 " a=\"" + OriTarget.x.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "\" b=\"" + OriTarget.y.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "\"" + " c=\"" + OriTarget.z.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "\"" +
					 " e1=\"" + ExtTarget[0].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "\" e2=\"" + ExtTarget[1].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "\"" + " e3=\"" + ExtTarget[2].ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "\"";

			str = str + " useAngle=\"" + UseAngle.ToString() + "\" angle=\"" + Angle.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "\"";
			str += "/>";
			sw.WriteLine(str);

			// Writes this element first, then recurses into the successor. A Successor of 0 or
			// less ends the chain, so a chain of three commands returns 3.
			int zeilen = 0;
			if (Successor > 0)
			{
				zeilen = cmdList[Successor].WriteXML(cmdList, sw);
			}

			zeilen++;
			return zeilen;
		}

		public override string ToString()
		{
			// Debug listing: command number, then predecessor and successor indices.
			return "--- " + cmdNr.ToString() + " Circ:   " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
		}
	}
}
