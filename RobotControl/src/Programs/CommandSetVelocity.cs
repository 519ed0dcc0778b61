/*
 * Defines a step that sets a velocity for one joint, stored with an acceleration percentage. It
 * loads Joint, Vel, Acc and Descr from an XML element, and writes them back through an
 * XmlTextWriter with the invariant culture.
 */
using System;
using System.Xml;


namespace RobotControl.Programs
{
	public class CommandSetVelocity : Command
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		public int joint;
		public float velSetPoint;
		public string abortCondition = "false";

		public CommandSetVelocity()
		{
		}

		/// <summary>
		/// Only this constructor marks the step valid without reading XML.
		/// </summary>
		public CommandSetVelocity(int j, float vel, float acc)
		{
			valid = true;
			joint = j;
			velSetPoint = vel;
			accelerationPercent = acc;
		}

		public CommandSetVelocity(XmlTextReader reader, bool silent)
		{
			ReadXML(reader, silent);
		}

		public override void ReadXML(XmlTextReader reader, bool silent)
		{
			valid = false;
			Description = "";

			try
			{
				// Nr, Joint, Vel and Acc are all required. The first missing or unparsable value
				// throws, the remaining fields are not assigned, and the catch below logs and
				// rethrows.
				cmdNr = int.Parse(reader.GetAttribute("Nr"), System.Globalization.CultureInfo.InvariantCulture);

				string strJoint = reader.GetAttribute("Joint");
				joint = int.Parse(strJoint);

				string strVel = reader.GetAttribute("Vel");
				velSetPoint = float.Parse(strVel, System.Globalization.CultureInfo.InvariantCulture);

				string strAcc = reader.GetAttribute("Acc");
				accelerationPercent = float.Parse(strAcc, System.Globalization.CultureInfo.InvariantCulture);

				Description = reader.GetAttribute("Descr");
				abortCondition = reader.GetAttribute("AbortCondition") ?? "false";

				if (!silent)
					log.InfoFormat("line {0} - Local: {1} SetVel: {2} to {3} - {4}", reader.LineNumber, joint, velSetPoint, accelerationPercent, Description);

				// Reached only if every parse succeeded, so valid true means joint, velSetPoint
				// and accelerationPercent all came from the file.
				valid = true;
			}
			catch
			{
				string str = "Could not read SetVel command correctly (line ";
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
				writer.WriteStartElement("SetVel");
				writer.WriteAttributeString("Nr", cmdNr.ToString(System.Globalization.CultureInfo.InvariantCulture));
				writer.WriteAttributeString("Joint", joint.ToString(System.Globalization.CultureInfo.InvariantCulture));
				// The float is written with the invariant culture, and ReadXML parses it the same
				// way, so Vel and Acc load back unchanged.
				writer.WriteAttributeString("Vel", velSetPoint.ToString(System.Globalization.CultureInfo.InvariantCulture));
				writer.WriteAttributeString("Acc", accelerationPercent.ToString(System.Globalization.CultureInfo.InvariantCulture));
				writer.WriteAttributeString("AbortCondition", abortCondition);
				writer.WriteAttributeString("Descr", Description);
				writer.WriteEndElement();
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public override string ToString()
		{
			// Debug listing with the number, predecessor and successor.
			return "--- " + cmdNr.ToString() + " SetVel:   " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
		}
	}
}
