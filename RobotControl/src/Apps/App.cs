/*
 * An app installed on the robot controller, as it registered itself over CYVIREL
 * ("APP <id> Register <appInit>"). appInit is an XML description of the app and of the functions
 * that robot programs can call:
 *
 *   <app label="Gripper" vendor="ACME" version="1.2.0">
 *     <function name="grip" label="Grip part">
 *       <parameter name="force" label="Force" uihint="number" value="20" />
 *     </function>
 *   </app>
 *
 * (element and attribute names in any case; uihint is text, number, checkbox or dropdown,
 * default text; a missing label is the id or name, a missing value is empty.)
 * The app may then register a user interface ("APP <id> UIRegister <uiInit>"), see App.UI.cs.
 * Everything in this file works without WPF; the UI calls are in App.UI.cs and are only made
 * once RegisterUI has created the UI.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Xml;
using log4net;

namespace RobotControl.Apps
{
    /// <summary>
    /// A robot-side app: its description, functions and registered UI.
    /// </summary>
    public partial class App
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// A function of the app that a program command can call.
        /// </summary>
        public class AppFunction
        {
            /// <summary>
            /// A parameter of an app function.
            /// </summary>
            public class Parameter
            {
                /// <summary>Editor the program editor shows for the parameter.</summary>
                public enum UIHintType
                {
                    Text,
                    Number,
                    Checkbox,
                    Dropdown
                }

                public string Name { get; }
                public string Label { get; }
                /// <summary>Default value.</summary>
                public string Value { get; }
                public UIHintType UIHint { get; }

                public Parameter(string name, string label, string value, UIHintType uiHint)
                {
                    Name = name;
                    Label = label;
                    Value = value;
                    UIHint = uiHint;
                }
            }

            public string Name { get; }
            public string Label { get; }
            /// <summary>Parameters in declaration order.</summary>
            public IReadOnlyList<Parameter> Parameters { get; }

            public AppFunction(string name, string label, IReadOnlyList<Parameter> parameters)
            {
                Name = name;
                Label = label;
                Parameters = parameters;
            }
        }

        public string Id { get; }
        public string Label { get; }
        public string Vendor { get; }
        public string Version { get; }
        /// <summary>Functions by name.</summary>
        public IReadOnlyDictionary<string, AppFunction> AppFunctions { get; }

        /// <summary>A process binary of the app is missing on the controller.</summary>
        public bool IsBinaryMissing { get; set; }

        private readonly object m_uiLock = new object();
        private bool m_isSplitScreen;
        /// <summary>RegisterUI has created a ribbon (and maybe a main UI) for this app.</summary>
        private bool m_hasUI;

        /// <summary>
        /// The app's main UI is shown beside the robot scene instead of in place of it. Setting it
        /// moves a registered main UI and sets the ribbon's split-screen toggle.
        /// </summary>
        public bool IsSplitScreen
        {
            get { return m_isSplitScreen; }
            set
            {
                bool hasUI;
                lock (m_uiLock)
                {
                    if (m_isSplitScreen == value)
                    {
                        return;
                    }
                    m_isSplitScreen = value;
                    hasUI = m_hasUI;
                }
                if (hasUI)
                {
                    UpdateSplitScreenUI();
                }
            }
        }

        /// <summary>
        /// Reads the app from its XML description; XmlException if appInit is not XML.
        /// </summary>
        public App(string id, string appInit)
        {
            Id = id;
            XmlDocument document = new XmlDocument();
            document.LoadXml(appInit);
            XmlElement root = document.DocumentElement;

            Label = Attribute(root, "label") ?? id;
            Vendor = Attribute(root, "vendor") ?? "";
            Version = Attribute(root, "version") ?? "";

            Dictionary<string, AppFunction> functions = new Dictionary<string, AppFunction>();
            foreach (XmlNode functionNode in root.ChildNodes)
            {
                if (functionNode.NodeType != XmlNodeType.Element || functionNode.Name.ToLower() != "function")
                {
                    continue;
                }
                string functionName = Attribute(functionNode, "name");
                if (string.IsNullOrEmpty(functionName))
                {
                    log.WarnFormat("App \"{0}\": function without name ignored", id);
                    continue;
                }

                List<AppFunction.Parameter> parameters = new List<AppFunction.Parameter>();
                foreach (XmlNode parameterNode in functionNode.ChildNodes)
                {
                    if (parameterNode.NodeType != XmlNodeType.Element || parameterNode.Name.ToLower() != "parameter")
                    {
                        continue;
                    }
                    string parameterName = Attribute(parameterNode, "name");
                    if (!Enum.TryParse(Attribute(parameterNode, "uihint") ?? "", true, out AppFunction.Parameter.UIHintType uiHint))
                    {
                        uiHint = AppFunction.Parameter.UIHintType.Text;
                    }
                    parameters.Add(new AppFunction.Parameter(parameterName, Attribute(parameterNode, "label") ?? parameterName,
                        Attribute(parameterNode, "value") ?? "", uiHint));
                }
                functions[functionName] = new AppFunction(functionName, Attribute(functionNode, "label") ?? functionName, parameters);
            }
            AppFunctions = functions;
        }

        /// <summary>Value of the attribute of that name in any case, or null.</summary>
        private static string Attribute(XmlNode node, string name)
        {
            foreach (XmlAttribute attribute in node.Attributes)
            {
                if (string.Equals(attribute.Name, name, StringComparison.OrdinalIgnoreCase))
                {
                    return attribute.Value;
                }
            }
            return null;
        }

        /// <summary>
        /// Creates the app's ribbon and main UI from uiInit and shows them in the main window;
        /// a UI registered before is replaced.
        /// </summary>
        public void RegisterUI(string uiInit)
        {
            XmlDocument document = new XmlDocument();
            XmlNode ribbonNode = null;
            XmlNode mainNode = null;
            try
            {
                document.LoadXml(uiInit);
                foreach (XmlNode child in document.DocumentElement.ChildNodes)
                {
                    if (child.NodeType != XmlNodeType.Element)
                    {
                        continue;
                    }
                    switch (child.Name.ToLower())
                    {
                        case "ribbon":
                            ribbonNode = child;
                            break;
                        case "main":
                            mainNode = child;
                            break;
                        default:
                            log.WarnFormat("App \"{0}\": unknown UI part \"{1}\" ignored", Id, child.Name);
                            break;
                    }
                }
            }
            catch (XmlException e)
            {
                log.ErrorFormat("App \"{0}\": could not read UI description: {1}", Id, e.Message);
                return;
            }
            if (ribbonNode == null)
            {
                log.ErrorFormat("App \"{0}\": UI description has no ribbon", Id);
                return;
            }

            log.InfoFormat("Registering UI of app \"{0}\"", Id);
            CreateUI(ribbonNode, mainNode);
        }

        /// <summary>Removes the app's ribbon tab and main UI from the main window.</summary>
        public void UnregisterRibbonAndMainUI()
        {
            lock (m_uiLock)
            {
                if (!m_hasUI)
                {
                    return;
                }
                m_hasUI = false;
            }
            log.InfoFormat("Unregistering UI of app \"{0}\"", Id);
            RemoveRibbonAndMainUI();
        }

        /// <summary>Removes the app's main UI from the main window; the ribbon tab stays.</summary>
        public void UnregisterMainUI()
        {
            if (m_hasUI)
            {
                RemoveMainUI();
            }
        }

        /// <summary>Sets the state of a toggle or check box of the app's UI.</summary>
        public void SetUIBoolean(string element, bool value)
        {
            if (m_hasUI)
            {
                SetBooleanOnUI(element, value);
            }
        }

        /// <summary>Sets the items of a combo box of the app's UI and selects text.</summary>
        public void SetUIComboOptions(string element, List<string> options, string text)
        {
            if (m_hasUI)
            {
                SetComboOptionsOnUI(element, options, text ?? "");
            }
        }

        /// <summary>Shows image (null clears it) in an image element of the app's UI.</summary>
        public void SetUIImage(string element, System.Drawing.Bitmap image)
        {
            if (m_hasUI)
            {
                SetImageOnUI(element, image);
            }
        }

        /// <summary>Sets the value of a number, text or combo element of the app's UI.</summary>
        public void SetUINumber(string element, double value)
        {
            if (m_hasUI)
            {
                SetNumberOnUI(element, value);
            }
        }

        /// <summary>Sets the text of a text, text box or combo element of the app's UI.</summary>
        public void SetUIText(string element, string value)
        {
            if (m_hasUI)
            {
                SetTextOnUI(element, value);
            }
        }

        /// <summary>Shows or hides an element of the app's UI.</summary>
        public void SetUIVisible(string element, bool value)
        {
            if (m_hasUI)
            {
                SetVisibleOnUI(element, value);
            }
        }
    }
}
