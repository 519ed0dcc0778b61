/*
 * Builds a ribbon tab at runtime from an XML description of groups holding buttons, toggles and
 * dropdowns. Every element with a non-empty identifier is stored in a dictionary, so that
 * SetBoolean and SetVisible can later reach it by name. Events from each group box are forwarded
 * through UIEvent. A malformed description is logged rather than thrown, and stops the build at
 * the failing node. A guard flag lets SetSplitScreen change the split-screen toggle without
 * raising OnSplitScreenRequested.
 */
using Fluent;
using log4net;
using RobotControl.PkgUserInterface.Apps.Elements.Events;
using RobotControl.PkgUserInterface.Apps.Elements.Ribbon;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Xml;

namespace RobotControl.PkgUserInterface.Apps
{
    /// <summary>
    /// Interaction logic for AppDefinedRibbonTabItem.xaml
    /// </summary>
    public partial class AppDefinedRibbonTabItem : RibbonTabItem
    {
        /// <summary>
        /// Handler type for UIEvent; each event carries one AppUIEvent built by the ribbon
        /// elements.
        /// </summary>
        public delegate void AppUIEventHandler(AppUIEvent appEvent);
        public event AppUIEventHandler UIEvent;
        /// <summary>
        /// Attached to each added group box's UIEvent, so element events from every group reach
        /// this tab's subscribers; the null check skips raising when nothing is subscribed.
        /// </summary>
        void RaiseAppUIEvent(AppUIEvent appEvent)
        {
            if (UIEvent != null)
                UIEvent(appEvent);
        }
        public delegate void BooleanEventHandler(bool value);
        /// <summary>
        /// Raised by the about button click with no arguments.
        /// </summary>
        public event Action AboutDialogRequested;
        /// <summary>
        /// Raised with the new checked state, but only for user-driven toggles of tbSplitScreen.
        /// </summary>
        public event BooleanEventHandler OnSplitScreenRequested;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Identifier-to-element map filled while the XML is read and used by SetBoolean and
        /// SetVisible; elements without an identifier still appear on the ribbon but cannot be
        /// addressed later.
        /// </summary>
        private readonly Dictionary<string, IRibbonTabItem> Elements = new Dictionary<string, IRibbonTabItem>();
        /// <summary>
        /// When true, CreateFromXML subscribes DebugEventListener so every UI event is logged.
        /// </summary>
        static readonly bool ShowDebugOutput = false;
        /// <summary>
        /// True only while SetSplitScreen assigns IsChecked, so the Checked and Unchecked handlers
        /// can tell programmatic changes from user clicks.
        /// </summary>
        private bool splitScreenUpdating = false;

        public AppDefinedRibbonTabItem(XmlNode xml)
        {
            // Must come first, because the XML build adds to Groups and the split-screen handlers
            // rely on the XAML-created tbSplitScreen.
            InitializeComponent();
            CreateFromXML(xml);
        }

        /// <summary>
        /// Queues parsing on the dispatcher and builds from the document's first child's first
        /// child; if either is missing, nothing is built, and parse errors are only logged.
        /// </summary>
        void CreateFromXML(string xml)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    StringReader stringReader = new StringReader(xml);
                    XmlDocument doc = new XmlDocument();
                    doc.Load(stringReader);
                    if (doc?.FirstChild?.FirstChild != null)
                    {
                        CreateFromXML(doc.FirstChild.FirstChild);
                    }
                }
                catch (Exception e)
                {
                    log.ErrorFormat("Failed to read app UI description: {0}", e.Message);
                }
            }));
        }

        void CreateFromXML(XmlNode baseNode)
        {
            // Each call adds another subscription, so building twice would log every event twice.
            if (ShowDebugOutput)
            {
                UIEvent += DebugEventListener;
            }

            try
            {
                // A missing label attribute gives the header "Unnamed App".
                Header = baseNode.Attributes["label"]?.Value ?? "Unnamed App";
                foreach (XmlNode mainNode in baseNode.ChildNodes)
                {
                    if (mainNode.NodeType == XmlNodeType.Element)
                    {
                        // Only element nodes count, and only "group" (any case) is accepted at
                        // this level; any other element name throws and ends the whole build.
                        if (mainNode.Name.ToLower() == "group")
                        {
                            RibbonGroupBox ribbonGroupBox = new RibbonGroupBox(mainNode.Attributes["name"]?.Value, mainNode.Attributes["label"]?.Value);
                            // A group with no child nodes is never added to Groups nor wired to
                            // UIEvent, so empty groups do not show.
                            if (mainNode.FirstChild != null)
                            {
                                Groups.Add(ribbonGroupBox.UIGroupBox);

                                ribbonGroupBox.UIEvent += RaiseAppUIEvent;
                            }
                            foreach (XmlNode groupNode in mainNode.ChildNodes)
                            {
                                // Stays null only for non-element nodes, which skip the block
                                // below.
                                IRibbonTabItem element = null;
                                if (groupNode.NodeType == XmlNodeType.Element)
                                {
                                    switch (groupNode.Name.ToLower())
                                    {
                                        case "button":
                                            element = new RibbonButton(groupNode.Attributes["name"]?.Value, groupNode.Attributes["label"]?.Value);
                                            break;
                                        case "dropdown":
                                            RibbonDropDownButton ribbonDropDownButton = new RibbonDropDownButton(groupNode.Attributes["name"]?.Value, groupNode.Attributes["label"]?.Value);
                                            element = ribbonDropDownButton;
                                            // Dropdown children accept only button and toggle;
                                            // each is added to the dropdown itself, not to the
                                            // group box.
                                            foreach (XmlNode dropdownNode in groupNode.ChildNodes)
                                            {
                                                IRibbonTabItem dropdownChild = null;
                                                if (dropdownNode.NodeType == XmlNodeType.Element)
                                                {
                                                    switch (dropdownNode.Name.ToLower())
                                                    {
                                                        case "button":
                                                            dropdownChild = new RibbonButton(dropdownNode.Attributes["name"]?.Value, dropdownNode.Attributes["label"]?.Value);
                                                            break;
                                                        case "toggle":
                                                            dropdownChild = new RibbonToggleButton(dropdownNode.Attributes["name"]?.Value, dropdownNode.Attributes["label"]?.Value);
                                                            break;
                                                        default:
                                                            throw new Exception($"Unknown app ribbon dropdown child element type: {dropdownNode.Name}");
                                                    }
                                                    ribbonDropDownButton.AddElement(dropdownChild);
                                                    if (!string.IsNullOrEmpty(dropdownChild.Identifier))
                                                    {
                                                        // Dictionary.Add throws on a repeated identifier;
                                                        // the outer catch logs it and stops the build, the
                                                        // same as the explicit duplicate check for top-level
                                                        // elements.
                                                        Elements.Add(dropdownChild.Identifier, dropdownChild);
                                                    }
                                                    // Defaults to visible; bool.TryParse accepts only
                                                    // "true" or "false" in any case, so visible="False"
                                                    // hides the child while visible="no" leaves it
                                                    // shown.
                                                    bool dropdownVisible = true;
                                                    if (bool.TryParse(dropdownNode.Attributes["visible"]?.Value, out bool dropdownVisibleParse))
                                                    {
                                                        dropdownVisible = dropdownVisibleParse;
                                                    }
                                                    dropdownChild?.SetVisible(dropdownVisible);
                                                }
                                            }
                                            break;
                                        case "toggle":
                                            element = new RibbonToggleButton(groupNode.Attributes["name"]?.Value, groupNode.Attributes["label"]?.Value);
                                            break;
                                        default:
                                            throw new Exception($"Unknown app ribbon element type: {groupNode.Name}");
                                    }
                                    // Identifiers must be unique across top-level elements and
                                    // dropdown children, because both share Elements; a repeat
                                    // throws and aborts the rest of the build.
                                    if (element.Identifier != null && element.Identifier.Length > 0)
                                    {
                                        if (!Elements.ContainsKey(element.Identifier))
                                        {
                                            Elements.Add(element.Identifier, element);
                                        }
                                        else
                                        {
                                            throw new Exception($"Duplicate identifier \"{element.Identifier}\"");
                                        }
                                    }

                                    // Added even without an identifier, so it is shown but not
                                    // addressable.
                                    ribbonGroupBox.AddElement(element);

                                    bool visible = true;
                                    if (bool.TryParse(groupNode.Attributes["visible"]?.Value, out bool visibleParse))
                                    {
                                        visible = visibleParse;
                                    }
                                    element?.SetVisible(visible);
                                }
                            }
                        }
                        else
                        {
                            throw new Exception($"Expected app ribbon element \"root\" but found: {mainNode.Name}");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is logged; groups and elements added before the failure stay on
                // the tab.
                log.ErrorFormat("Failed to read app UI description: {0}", e.Message);
            }
        }

        /// <summary>
        /// Queued with BeginInvoke, so it can be called from any thread and returns before the
        /// change is applied; an unknown identifier is ignored, and an identifier that is not a
        /// toggle button is logged as an error.
        /// </summary>
        public void SetBoolean(string identifier, bool state)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Elements.ContainsKey(identifier))
                {
                    if (Elements[identifier] is RibbonToggleButton toggleButton)
                    {
                        toggleButton.SetChecked(state);
                    }
                    else
                    {
                        log.Error($"UI element \"{identifier}\" does not support setting text");
                    }
                }
            }));
        }

        /// <summary>
        /// Queued asynchronously like SetBoolean; works for any registered element type and ignores
        /// unknown identifiers.
        /// </summary>
        public void SetVisible(string identifier, bool isVisible)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Elements.ContainsKey(identifier))
                {
                    Elements[identifier].SetVisible(isVisible);
                }
            }));
        }

        /// <summary>
        /// Subscribed only when ShowDebugOutput is true.
        /// </summary>
        void DebugEventListener(AppUIEvent uiEvent)
        {
            log.Debug($"App UI Event: {uiEvent.ToString()}");
        }

        private void bAbout_Click(object sender, RoutedEventArgs e)
        {
            AboutDialogRequested?.Invoke();
        }

        /// <summary>
        /// Checked and Unchecked fire synchronously while SetSplitScreen assigns IsChecked, so the
        /// flag stops that change from being reported back as a user request.
        /// </summary>
        private void tbSplitScreen_Checked(object sender, RoutedEventArgs e)
        {
            if (!splitScreenUpdating)
            {
                OnSplitScreenRequested?.Invoke(true);
            }
        }

        private void tbSplitScreen_Unchecked(object sender, RoutedEventArgs e)
        {
            if (!splitScreenUpdating)
            {
                OnSplitScreenRequested?.Invoke(false);
            }
        }

        /// <summary>
        /// Uses the blocking Dispatcher.Invoke, so the toggle state is updated when this returns;
        /// the finally block clears the guard flag even if setting IsChecked throws, so later user
        /// clicks are reported again.
        /// </summary>
        public void SetSplitScreen(bool splitScreen)
        {
            Dispatcher.Invoke(new Action(() =>
            {
                lock (tbSplitScreen)
                {
                    splitScreenUpdating = true;
                    try
                    {
                        tbSplitScreen.IsChecked = splitScreen;
                    }
                    finally
                    {
                        splitScreenUpdating = false;
                    }
                }
            }));
        }
    }
}
