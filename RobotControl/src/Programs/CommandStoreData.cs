/*
 * Represents a program step that declares a named variable, either a position with six pose values
 * and nine joint values or a single number, and moves it to and from the program's XML. ReadXML
 * fills the fields from a Store element and sets InitializeWithCurrentPosition when a position
 * Value does not hold exactly six tokens. Both writers then output "current" instead of numbers.
 * WriteToXml uses an XmlTextWriter, while WriteXML builds the line as text and recurses along the
 * Successor chain. GetStringInitialValue and GetStringInitialValueJoints supply the
 * space-separated value strings to both writers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Windows.Controls;
using System.Globalization;
using System.Reflection;
using log4net;

using RobotControl.DataTypes;
using RobotControl.Hardware;

using RobotControl.Programs;
using RobotControl.Kinematic;


namespace RobotControl.Programs
{
    public class CommandStoreData : Command
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        public string varName = "testVar";
        /// <summary>
        /// "position" or "number"; ReadXML stores the type lowercased, and WriteToXml and
        /// GetStringInitialValue recognise only these two.
        /// </summary>
        public string varType = "position";
        public bool isPersistent;
        /// <summary>
        /// When true, the pose and joint values are neither read nor written, and the value is
        /// written as "current".
        /// </summary>
        public bool InitializeWithCurrentPosition;
        public Vector3 InitialValuePos = new Vector3();
        public Vector3 InitialValueOri = new Vector3();
        public double InitialValueNumber;
        /// <summary>
        /// Always nine entries; ReadXML only fills them from a ValueJoints attribute with exactly
        /// nine tokens and zeroes them otherwise.
        /// </summary>
        public float[] InitialValuesJoints = new float[] { 0, 0, 0, 0, 0, 0, 0, 0, 0 };

        /// <summary>
        /// Sets valid at once and leaves every value at its field default, so a new position
        /// variable has a zero pose and zero joints.
        /// </summary>
        public CommandStoreData(string type, string name)
        {
            varName = name;
            varType = type;

            valid = true;
            log.InfoFormat("recording StoreData");
        }

        /// <summary>
        /// Unlike CommandRelative, a bad element does not throw here: ReadXML logs it and leaves
        /// valid false.
        /// </summary>
        public CommandStoreData(XmlTextReader reader, bool silent)
        {
            ReadXML(reader, silent);
        }

        /// <summary>
        /// Reads the element in one guarded block; a failure stops it at that point, keeps fields
        /// already assigned, logs the line number and leaves valid false.
        /// </summary>
        public unsafe override void ReadXML(XmlTextReader reader, bool silent)
        {
            valid = false;
            try
            {
                cmdNr = Int32.Parse(reader.GetAttribute("Nr"), CultureInfo.InvariantCulture);
                // Lowercased, so "Position" and "position" both match; a missing Type throws.
                varType = reader.GetAttribute("Type").ToLower();
                if (varType == "position")
                {
                    string initialValueString = reader.GetAttribute("Value");
                    // Split on single spaces: "current" gives one token and selects the current
                    // position, and so does any count other than six.
                    string[] initialValues = initialValueString.Split(' ');
                    if (initialValues.Length != 6)
                    {
                        InitializeWithCurrentPosition = true;
                    }
                    else
                    {
                        InitialValuePos.x = float.Parse(initialValues[0], CultureInfo.InvariantCulture);
                        InitialValuePos.y = float.Parse(initialValues[1], CultureInfo.InvariantCulture);
                        InitialValuePos.z = float.Parse(initialValues[2], CultureInfo.InvariantCulture);
                        InitialValueOri.x = float.Parse(initialValues[3], CultureInfo.InvariantCulture);
                        InitialValueOri.y = float.Parse(initialValues[4], CultureInfo.InvariantCulture);
                        InitialValueOri.z = float.Parse(initialValues[5], CultureInfo.InvariantCulture);
                    }

                    // Joint values are only read when an explicit pose was given.
                    if (!InitializeWithCurrentPosition)
                    {
                        string jointValueString = reader.GetAttribute("ValueJoints");                    
                        if (jointValueString != null)
                        {
                            string[] initialValuesJointsString = jointValueString.Split(' ');
                            // A wrong count zeroes all nine rather than keeping a partial set.
                            if (initialValuesJointsString.Length != 9)
                            {
                                for (int i = 0; i < 9; i++)
                                {
                                    InitialValuesJoints[i] = 0.0f;
                                }
                            }
                            else
                            {
                                for (int i = 0; i < 9; i++)
                                {
                                    InitialValuesJoints[i] = float.Parse(initialValuesJointsString[i], CultureInfo.InvariantCulture);
                                }
                            }

                            // Passed by ref, so its changes land in the stored array.
                            EliminateNonexistentJoints(ref InitialValuesJoints);
                        } else 
                        { // Just put zeros
                            for (int i = 0; i < 9; i++)
                            {
                                InitialValuesJoints[i] = 0.0f;
                            }
                        }
                    }
                }
                else if (varType == "number")
                {
                    InitialValueNumber = double.Parse(reader.GetAttribute("Value"), CultureInfo.InvariantCulture);
                }

                // Name is lowercased; Persistent must be a value bool.Parse accepts, such as
                // "true" or "False", or the read fails.
                varName = reader.GetAttribute("Name").ToLower();
                isPersistent = bool.Parse(reader.GetAttribute("Persistent"));

                Description = reader.GetAttribute("Descr");

                if (!silent)
                {
                    log.InfoFormat("line {0} - StoreData {1} in {2}", reader.LineNumber, varType, varName);
                }
                valid = true;
            }
            catch { log.ErrorFormat("Could not read StoreData command correctly (line {0})",  reader.LineNumber); }

            // Runs even after a failed read, so Description is never null once ReadXML returns.
            if (Description == null) Description = "";
        }

        /// <summary>
        /// Writes a Store element; returns false on any exception or on a type other than
        /// "position" or "number".
        /// </summary>
        public unsafe override bool WriteToXml(XmlTextWriter writer)
        {
            try
            {
                EliminateNonexistentJoints(ref InitialValuesJoints);

                writer.WriteStartElement("Store");
                writer.WriteAttributeString("Nr", cmdNr.ToString(CultureInfo.InvariantCulture));

                writer.WriteAttributeString("Type", varType);
                switch (varType)
                {
                    case "position":
                        // For "current" no ValueJoints attribute is written, matching ReadXML,
                        // which only reads joints for an explicit pose.
                        if(InitializeWithCurrentPosition)
                        {
                            writer.WriteAttributeString("Value", "current");
                        }
                        else
                        {
                            EliminateNonexistentJoints(ref InitialValuesJoints);

                            writer.WriteAttributeString("Value", GetStringInitialValue());

                            // Write the intial value of the joints
                            writer.WriteAttributeString("ValueJoints", GetStringInitialValueJoints());
                        }
                        break;

                    case "number":
                        writer.WriteAttributeString("Value", InitialValueNumber.ToString(CultureInfo.InvariantCulture));
                        break;

                    default: return false;
                }
                writer.WriteAttributeString("Name", varName);
                writer.WriteAttributeString("Persistent", isPersistent? "true": "false");
                
                writer.WriteAttributeString("Descr", Description);
                writer.WriteEndElement();

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Checks InitializeWithCurrentPosition before the type, so it returns "current" even for a
        /// number variable with that flag set; an unknown type gives an empty string. Values use
        /// invariant general formatting, e.g. 1.5 as "1.5".
        /// </summary>
        public string GetStringInitialValue()
        {
            string strInitialValue = "";
            if (InitializeWithCurrentPosition)
            {
                strInitialValue = "current";
            }
            else if (varType == "position")
            {
                strInitialValue = InitialValuePos.x.ToString(CultureInfo.InvariantCulture) + " " +
                InitialValuePos.y.ToString(CultureInfo.InvariantCulture) + " " +
                InitialValuePos.z.ToString(CultureInfo.InvariantCulture) + " " +
                InitialValueOri.x.ToString(CultureInfo.InvariantCulture) + " " +
                InitialValueOri.y.ToString(CultureInfo.InvariantCulture) + " " +
                InitialValueOri.z.ToString(CultureInfo.InvariantCulture);
            }
            else if (varType == "number")
            {
                strInitialValue = InitialValueNumber.ToString(CultureInfo.InvariantCulture);
            }
            return strInitialValue;
        }

        /// <summary>
        /// Always nine space-separated values in array order, e.g. "0 0 0 0 0 0 0 0 0" for a new
        /// command.
        /// </summary>
        public string GetStringInitialValueJoints()
        {
            return InitialValuesJoints[0].ToString(CultureInfo.InvariantCulture) + " " +
                  InitialValuesJoints[1].ToString(CultureInfo.InvariantCulture) + " " +
                  InitialValuesJoints[2].ToString(CultureInfo.InvariantCulture) + " " +
                  InitialValuesJoints[3].ToString(CultureInfo.InvariantCulture) + " " +
                  InitialValuesJoints[4].ToString(CultureInfo.InvariantCulture) + " " +
                  InitialValuesJoints[5].ToString(CultureInfo.InvariantCulture) + " " +
                  InitialValuesJoints[6].ToString(CultureInfo.InvariantCulture) + " " +
                  InitialValuesJoints[7].ToString(CultureInfo.InvariantCulture) + " " +
                  InitialValuesJoints[8].ToString(CultureInfo.InvariantCulture);
        }


        /// <summary>
        /// Builds the Store element as a text line, writes it, then recurses into
        /// cmdList[Successor] and returns the number of commands written, this one included.
        /// </summary>
        public override int WriteXML(List<Command> cmdList, StreamWriter sw)
        {
            EliminateNonexistentJoints(ref InitialValuesJoints);

            int cnt = 0;

            // Commandline for the store command
            string CMDline = "\t<Store Nr=\"" + cmdNr.ToString() + "\" Type=\"" + varType + "\" Name=\"" + System.Security.SecurityElement.Escape(varName) + "\"";
            CMDline += " Value=\"" + GetStringInitialValue() + "\"";
            // Added whenever the value is not "current", including for number variables, where
            // ReadXML does not read it.
            if (!InitializeWithCurrentPosition)
            {
                CMDline += " ValueJoints=\"" + GetStringInitialValueJoints() + "\"";
            }
            CMDline += " Descr=\"" + System.Security.SecurityElement.Escape(Description) + "\"";
            if (flagDebugSuccessor)
                CMDline += " Successor=\"" + Successor.ToString() + " " + Successor2.ToString() + " " + Successor3.ToString() + "\"";
            CMDline += " Persistent=\"" + (isPersistent? "true" : "false") + "\"";
            CMDline += "/>";
            sw.WriteLine(CMDline);

            // Write all successor commands if there are any
            if (Successor > 0)
            {
                // Here is the Recursion
                cnt = cmdList[Successor].WriteXML(cmdList, sw);
            }
            // A chain ending here (Successor 0) returns 1.
            cnt++;
            return cnt;
        }

        public override string ToString()
        {
            return "--- " + cmdNr.ToString() + " Stor:  " + Predecessor.ToString("##0") + "  " + Successor.ToString("##0");
        }
    }
}
