/*
 * Represents a call to a named function of a named app, with string parameters. ReadXML resets all
 * fields and then fills them from an App element, collecting every attribute that starts with the
 * parameter prefix into FunctionParameters. WriteToXml writes the fields back and filters the
 * parameters through AppManager. When the app and the function are known there, only the
 * parameters that function declares are saved.
 */
using RobotControl.Apps;
using RobotControl.DataTypes;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Windows.Controls;
using System.Xml;

namespace RobotControl.Programs
{
    public class CommandApp : Command
    {
        #region private properties
        /// <summary>
        /// the loggging interface
        /// </summary>
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public string AppName = "";
        public string FunctionName = "";
        /// <summary>
        /// Parameters are stored in XML as attributes named with this prefix; for example,
        /// Param_Speed="3" stores the key "Speed" with the value "3".
        /// </summary>
        private readonly string ParameterPrefix = "Param_";
        public Dictionary<string, string> FunctionParameters = new Dictionary<string, string>();
        #endregion

        public CommandApp(string appName = "")
        {
            AppName = appName;
        }

        public CommandApp(XmlTextReader reader, bool silent)
        {
            ReadXML(reader, silent);
        }

        #region XML Write Section

        public override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;
            // Fields are reset before parsing, so a failed read does not leave values from an
            // earlier command.
            Description = "";
            AppName = "";
            FunctionName = "";
            FunctionParameters.Clear();
            try
            {
                cmdNr = int.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                Description = reader.GetAttribute("Descr") ?? "";
                // App and Name fall back to an empty string if their attribute is missing.
                AppName = reader.GetAttribute("App") ?? "";
                FunctionName = reader.GetAttribute("Name") ?? "";
                // Walks every attribute by index; after the loop the reader is positioned on the
                // last attribute rather than on the element.
                for (int i = 0; i < reader.AttributeCount; i++)
                {
                    reader.MoveToAttribute(i);
                    string key = reader.Name;
                    if (key.StartsWith(ParameterPrefix))
                    {
                        key = key.Substring(ParameterPrefix.Length);
                        string value = reader.Value;
                        // Add throws on a duplicate key, which ends in the catch; XML itself
                        // forbids duplicate attribute names.
                        FunctionParameters.Add(key, value);
                    }
                }

                if (!silent) log.InfoFormat("line {0} - App '{1}' function '{2}' - {3}", reader.LineNumber, AppName, FunctionName, Description);

                // valid is set only after every attribute has been processed.
                valid = true;
            }
            catch
            {
                string errStr = "Could not read App command correctly (line ";
                errStr += (reader.LineNumber - 4).ToString();
                errStr += ")";
                log.ErrorFormat(errStr);
                throw new Exception(errStr);
            }
        }

        public override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {

                writer.WriteStartElement("App");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("App", AppName);
                writer.WriteAttributeString("Name", FunctionName);

                // Filtering runs at write time, so parameters the function does not declare are
                // dropped from the file.
                var functionParameters = TrimFunctionParameters();
                foreach (var kv in functionParameters)
                {
                    writer.WriteAttributeString(ParameterPrefix + kv.Key, kv.Value);
                }

                writer.WriteAttributeString("Descr", Description);
                writer.WriteEndElement(); // App
                return true;
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Failed to write app command to XML: {0}", ex.Message);
                return false;
            }
        }

        private Dictionary<string, string> TrimFunctionParameters()
        {
            // When the app or the function is unknown, the dictionary itself is returned and every
            // parameter is written unchanged.
            Dictionary<string, string> r = FunctionParameters;
            if (AppManager.Instance.Apps.ContainsKey(AppName))
            {
                if (AppManager.Instance.Apps[AppName].AppFunctions.ContainsKey(FunctionName))
                {
                    r = new Dictionary<string, string>();
                    // The result follows the function's declared parameter order and skips
                    // declared parameters that have no value.
                    foreach (var p in AppManager.Instance.Apps[AppName].AppFunctions[FunctionName].Parameters)
                    {
                        if (FunctionParameters.ContainsKey(p.Name))
                        {
                            r.Add(p.Name, FunctionParameters[p.Name]);
                        }
                    }
                }
            }
            return r;
        }

        #endregion
    }
}
