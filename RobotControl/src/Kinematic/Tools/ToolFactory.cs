/*
 * Turns a tool XML file into a configured Tool. It resolves the path, reads the Tool root element,
 * picks the subclass from the INTERFACE Protocol attribute and calls its Init. Every failure
 * yields null, so callers must check the result.
 */
using System;
using log4net;
using System.Reflection;
using System.IO;
using System.Xml;
using RobotControl.DataTypes;

namespace RobotControl.Kinematic.Tools
{
    /// <summary>
    /// Use this class to create an tool object.
    /// </summary>
    public class ToolFactory
    {
        /// <summary>
        /// Load a tool.
        /// </summary>
        /// <param name="filename">path to the tool specification</param>
        public static Tool Load(string filename)
        {
            try
            {
                String filePath;

                // Relative names are resolved against PathSingleton.Instance.ToolsBaseDir; rooted
                // paths are used unchanged.
                if (Path.IsPathRooted(filename))
                {
                    filePath = filename;
                }
                else
                {
                    filePath = Path.Combine(PathSingleton.Instance.ToolsBaseDir, filename);
                }

                XmlDocument filexml = new XmlDocument();
                filexml.Load(filePath);

                // The root element must be named Tool; otherwise the thrown exception is caught
                // below and null is returned.
                XmlElement xmlBase = (XmlElement)filexml.SelectSingleNode("Tool") ?? throw new Exception("could not find tool base element");
                XmlElement xmlInterface = (XmlElement)xmlBase.SelectSingleNode("INTERFACE");

                // A file without an INTERFACE element produces no tool: the method falls through
                // to return null and logs nothing.
                if (xmlInterface != null)
                {
                    // Lowercased so the match ignores case, e.g. "CobotPump" selects
                    // ToolCobotPump. A missing attribute gives null, which matches no case.
                    string protocol = xmlInterface.Attributes["Protocol"]?.InnerText?.ToLowerInvariant();
                    Tool tool = null;
                    switch (protocol)
                    {
                        // "digital" and "digital1channel" select the same class.
                        case "digital":
                        case "digital1channel":
                            tool = new ToolOneChannelDigital();
                            break;
                        case "digital2channel":
                            tool = new ToolTwoChannelDigital();
                            break;
                        case "cobotpump":
                            tool = new ToolCobotPump();
                            break;
                        case "bus":
                            tool = new ToolBus();
                            break;
                        case "none":
                            tool = new ToolStatic();
                            break;
                    }

                    // An unknown protocol leaves tool null, so Init is skipped and null is
                    // returned without a log entry. Init receives the resolved path, whose folder
                    // becomes the base directory for the kinematic.
                    tool?.Init(filePath, xmlBase);
                    return tool;
                }
            }
            catch (AggregateException e)
            {
                log.ErrorFormat("Could not read tool configuration \"{0}\": {1}", filename, e.InnerException.Message);
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not read tool configuration \"{0}\": {1}", filename, e.Message);
            }

            return null;
        }



        /// <summary>
        /// Private constructor: the class is used only through the static Load method.
        /// </summary>
        private ToolFactory()
        {
        }

        private readonly static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
