/*
 * Builds a WPF form at run time from an XML description and lets other code change its fields by
 * name. The node-based CreateFromXML walks the XML tree with two stacks, turns each element into
 * an AppUserControl subclass, and adds it to the layout that is current at that depth. It records
 * every element that has a non-empty name in Elements. The finished tree sits in a root vertical
 * layout whose UIEvent is re-raised through this control's UIEvent. The public Set methods queue
 * their work on the dispatcher and look elements up in Elements, so they only reach named elements
 * that construction has registered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using log4net;
using RobotControl.PkgUserInterface.Apps.Elements;
using RobotControl.PkgUserInterface.Apps.Elements.Events;

namespace RobotControl.PkgUserInterface.Apps {
    /// <summary>
    /// Interaction logic for AppDefinedControl.xaml
    /// </summary>
    public partial class AppDefinedControl : System.Windows.Controls.UserControl {
        /// <summary>
        /// One logger shared by all instances; the image-decoding task below also writes to it.
        /// </summary>
        private readonly static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Subscribers to UIEvent receive what the root layout reports, passed on unchanged by
        /// RaiseAppUIEvent.
        /// </summary>
        public delegate void AppUIEventHandler(AppUIEvent appEvent);
        public event AppUIEventHandler UIEvent;

        /// <summary>
        /// Fixed switch: when true, each build also subscribes DebugEventListener, so every event
        /// is written to the log at debug level.
        /// </summary>
        private readonly static bool ShowDebugOutput = false;

        private void RaiseAppUIEvent(AppUIEvent appEvent) {
            // The null-conditional invoke makes raising an event with no subscribers a no-op.
            this.UIEvent?.Invoke(appEvent);
        }

        /// <summary>
        /// Maps each non-empty element name to its control. It is filled while the UI is built and
        /// read by every Set method. Keys use the default case-sensitive comparison, so "Speed" and
        /// "speed" are two different elements.
        /// </summary>
        private readonly Dictionary<string, AppUserControl> Elements = [];

        /// <summary>
        /// Builds the UI synchronously on the calling thread. The first child of xml is the first
        /// node parsed, and its siblings follow, so xml itself only acts as a wrapper.
        /// </summary>
        public AppDefinedControl(XmlNode xml) {
            InitializeComponent();

            /* Add UI from XML */
            CreateFromXML(xml);
        }

        /* Method to create UI from XML string */
        private void CreateFromXML(string xml) {
            // The string form parses later on the dispatcher, so it returns before anything is
            // built. The text must start with the root element. The root's first child is passed
            // on as the wrapper, e.g. for <app><ui><button/></ui></app> the <ui> node is passed
            // and the button is built. With a leading XML declaration, document.FirstChild is the
            // declaration, which has no children, so nothing is built.
            this.Dispatcher.BeginInvoke(() => {
                try {
                    StringReader reader = new(xml);
                    XmlDocument document = new();
                    document.Load(reader);

                    /* Pass first node to main creation function */
                    if (document?.FirstChild?.FirstChild != null) {
                        CreateFromXML(document.FirstChild.FirstChild);
                    }
                }
                catch (Exception e) {
                    // Malformed XML is only logged, and the control stays empty.
                    AppDefinedControl.log.ErrorFormat("Failed to read app UI description: {0}", e.Message);
                }
            });
        }

        /* Method to create UI from XML node */
        private void CreateFromXML(XmlNode baseNode) {
            /* Include debug listener if activated */
            if (ShowDebugOutput) {
                // The debug logger becomes one more UIEvent handler and sees exactly what outside
                // subscribers see.
                this.UIEvent += this.DebugEventListener;
            }

            /* Create vertical layout to store entire UI */
            var vLayout = new VerticalLayout("", null);
            // This is the only event wiring done here: what the root layout raises is re-raised
            // through this control's UIEvent.
            vLayout.UIEvent += RaiseAppUIEvent;

            // Any exception below, such as an unknown tag or a duplicate name, ends the whole
            // build. The root layout is then never placed in ContentPanel, but names already added
            // stay in Elements.
            try {
                // nodeStack holds the next node to visit at each nesting depth. targetStack holds
                // the layout that receives the nodes of that depth. Both stacks grow by one when a
                // container with children is entered.
                Stack<XmlNode> nodeStack = new();
                Stack<IAppLayoutControl> targetStack = new();

                /* Place base node on stacks */
                targetStack.Push(vLayout);
                // Parsing starts at the first child, so attributes on the base node itself are
                // never read.
                nodeStack.Push(baseNode.FirstChild);

                while (nodeStack.Count > 0) {
                    /* Get current node */
                    var currNode = nodeStack.Peek();
                    // A null entry can only come from a base node without children, because every
                    // later push is checked for null. The loop then ends and the empty root layout
                    // is shown.
                    if (currNode == null) {
                        break;
                    }

                    /* Get current target */
                    var currTarget = targetStack.Peek();

                    /* Remove current node from stack */
                    nodeStack.Pop();

                    /* Add next sibling if exists, unwind target stack if previous sibling */
                    if (currNode.NextSibling != null) {
                        // When there is no next sibling, this depth is finished and its target is
                        // popped at once. currTarget was read before the pop, so the current node
                        // still goes to it. A container then pushes its own target on top.
                        // Example: root children <button/><group><text/></group>. The button goes
                        // to the root. The group is the last sibling, so the root target is popped
                        // and the group is pushed. The text is the group's last child, so the
                        // group is popped, and both stacks end empty.
                        nodeStack.Push(currNode.NextSibling);
                    }
                    else {
                        targetStack.Pop();
                    }

                    /* Only parse element nodes */
                    if (currNode.NodeType == XmlNodeType.Element) {
                        // Stays null for a group or layout without children, so such an empty
                        // container is neither registered nor shown.
                        AppUserControl newElement = null;

                        /* All elements have a name and a label */
                        var name = currNode.Attributes["name"]?.Value;
                        // Missing attributes give null, and each element class decides how to use
                        // name and label.
                        var label = currNode.Attributes["label"]?.Value;

                        /* Node switching on type to create UI element */
                        switch (currNode.Name.ToLower()) {
                            // Tags are lower-cased before matching, so <Button> and <BUTTON> both
                            // land here.
                            case "button": {
                                    newElement = new Button(name, label);
                                    break;
                                }


                            case "checkbox": {
                                    var checkBoxValue = currNode.Attributes["value"]?.Value;
                                    // Only a value of "true", in any letter case, checks the box.
                                    // A missing value or any other text leaves it unchecked.
                                    newElement = new CheckBox(name, label, checkBoxValue?.ToLower() == "true");
                                    break;
                                }

                            case "combobox": {
                                    /* Find all items and store them as list */
                                    List<string> items = [];
                                    // Items are read here and the combobox is never pushed on
                                    // nodeStack, so its children are not built as elements. Each
                                    // element child named item adds its InnerText, e.g.
                                    // <item>Fast</item> adds "Fast".
                                    foreach (XmlNode child in currNode.ChildNodes) {
                                        if (child.NodeType == XmlNodeType.Element && (child.Name.ToLower() == "item")) {
                                            items.Add(child.InnerText);
                                        }
                                    }

                                    /* Get element value */
                                    var comboBoxValue = currNode.Attributes["value"]?.Value;
                                    // The value attribute is handed over as the initial selection
                                    // text; ComboBox decides how to apply it.
                                    newElement = new ComboBox(name, items, comboBoxValue, label);

                                    break;
                                }

                            case "group": {
                                    var newGroup = new GroupBox(name, label);

                                    /* Place contained content elements on stack if any */
                                    if (currNode.FirstChild != null) {
                                        // Only a group with children becomes a new target. The
                                        // group itself is added to currTarget below, and its
                                        // children are added to it in later iterations.
                                        newElement = newGroup;
                                        targetStack.Push(newGroup);
                                        nodeStack.Push(currNode.FirstChild);
                                    }

                                    break;
                                }

                            case "horizontal": {
                                    var newLayout = new HorizontalLayout(name, label);

                                    /* Place contained content elements on stack if any */
                                    if (currNode.FirstChild != null) {
                                        // Same pattern as group: the layout is added to
                                        // currTarget, and its children then go into it.
                                        newElement = newLayout;
                                        targetStack.Push(newLayout);
                                        nodeStack.Push(currNode.FirstChild);
                                    }

                                    break;
                                }

                            case "image": {
                                    /* Parse size of image */
                                    double width, height;
                                    // These parse with the current culture, unlike numberbox. A
                                    // missing or unparsable width or height becomes 0.
                                    double.TryParse(currNode.Attributes["width"]?.Value, out width);
                                    double.TryParse(currNode.Attributes["height"]?.Value, out height);
                                    var newImage = new Image(name, width, height, label);
                                    newElement = newImage;

                                    /* We might also get base64 encoded image as string in value */
                                    var imageString = currNode.Attributes["value"]?.Value;
                                    // The base64 data is decoded on a worker task, so the image
                                    // element is added and shown before its picture arrives. Bad
                                    // data is only logged, and SetImage is then never called.
                                    if (!string.IsNullOrEmpty(imageString)) {
                                        /* Decode string data and parse image */
                                        _ = System.Threading.Tasks.Task.Factory.StartNew(() => {
                                            try {
                                                using MemoryStream mStream = new(Convert.FromBase64String(imageString));
                                                using var btmImg = System.Drawing.Image.FromStream(mStream);
                                                // The image read from the stream is copied into a
                                                // new Bitmap, and that copy is passed to SetImage.
                                                using var bitmap = new System.Drawing.Bitmap(btmImg);

                                                newImage.SetImage(bitmap);
                                            }
                                            catch (Exception e) {
                                                log.Error("Could not parse image from app UI definition: " + e.Message);
                                            }
                                        });
                                    }

                                    break;
                                }

                            case "numberbox": {
                                    // Without attributes the range is Double.MinValue to
                                    // Double.MaxValue and the start value is 0.
                                    var min = Double.MinValue;
                                    var max = Double.MaxValue;
                                    var currentValue = 0.0d;

                                    var minString = currNode.Attributes["min"]?.Value;
                                    var maxString = currNode.Attributes["max"]?.Value;
                                    var valueString = currNode.Attributes["value"]?.Value;

                                    if (minString != null) {
                                        // The invariant culture makes "1.5" mean one and a half on
                                        // every system. Text that is present but cannot be parsed
                                        // still replaces the default with 0, e.g. max="abc" gives
                                        // max 0.
                                        double.TryParse(minString, NumberStyles.Number, CultureInfo.InvariantCulture, out min);
                                    }

                                    if (maxString != null) {
                                        double.TryParse(maxString, NumberStyles.Number, CultureInfo.InvariantCulture, out max);
                                    }

                                    if (valueString != null) {
                                        double.TryParse(valueString, NumberStyles.Number, CultureInfo.InvariantCulture, out currentValue);
                                    }

                                    newElement = new NumberBox(name, currentValue, min, max, label);
                                    break;
                                }

                            case "separator": {
                                    // A separator takes only the name; any label attribute is
                                    // ignored.
                                    newElement = new Separator(name);
                                    break;
                                }

                            case "text": {
                                    var currText = currNode.Attributes["value"]?.Value;
                                    newElement = new TextBlock(name, currText, label);
                                    break;
                                }

                            case "textbox": {
                                    // The value attribute, or null if it is missing, becomes the
                                    // starting text.
                                    var initialText = currNode.Attributes["value"]?.Value;
                                    newElement = new TextBox(name, initialText, label);
                                    break;
                                }

                            case "vertical": {
                                    var newLayout = new VerticalLayout(name, label);

                                    /* Place contained content elements on stack if any */
                                    if (currNode.FirstChild != null) {
                                        newElement = newLayout;
                                        targetStack.Push(newLayout);
                                        nodeStack.Push(currNode.FirstChild);
                                    }

                                    break;
                                }
                            default:
                                // An unknown tag ends the whole build through the catch below.
                                throw new Exception("Unknown app UI element type: " + currNode.Name);
                        }

                        // newElement is null only for empty containers, which are skipped
                        // entirely.
                        if (newElement != null) {
                            /* Add element identifier to map if they exist and check for duplicates */
                            if (newElement.Identifier != null && newElement.Identifier.Length > 0) {
                                // Set methods address elements by name alone, so each non-empty
                                // name may occur only once. A repeated name throws and ends the
                                // build.
                                if (!this.Elements.ContainsKey(newElement.Identifier)) {
                                    this.Elements.Add(newElement.Identifier, newElement);
                                }
                                else {
                                    throw new Exception("Duplicate identifier \"" + newElement.Identifier + "\"");
                                }
                            }

                            /* Add created UI element to current layout target */
                            currTarget.AddElement(newElement);

                            /* Set element visibility */
                            var isVisible = true;
                            // bool.TryParse accepts "true" or "false" in any letter case. A
                            // missing or other value keeps the element visible.
                            if (bool.TryParse(currNode.Attributes["visible"]?.Value, out bool visibility)) {
                                isVisible = visibility;
                            }
                            newElement?.SetVisible(isVisible);
                        }
                    }
                }

                /* Add main layout to UI */
                ContentPanel.Children.Add(vLayout.MainControl);
            }
            catch (Exception e) {
                // Reached on unknown tags and duplicate names. The message is logged, and the
                // half-built layout is not shown.
                AppDefinedControl.log.ErrorFormat("Failed to read app UI description: {0}", e.Message);
            }
        }

        /* Set boolean on UI Element */
        public void SetBoolean(string identifier, bool state) {
            // The work runs later on the dispatcher thread, so callers on any thread may use this
            // method, and it returns before the box changes. Only CheckBox elements accept a
            // boolean; other types and unknown names are logged.
            this.Dispatcher.BeginInvoke(() => {
                /* Check if element is available */
                if (this.Elements.ContainsKey(identifier)) {
                    /* Check type of target element */
                    if (this.Elements[identifier] is CheckBox target) {
                        target.SetChecked(state);
                    }
                    else {
                        log.Error("UI element \"" + identifier + "\" does not support setting text");
                    }
                }
                else {
                    log.Error("UI element \"" + identifier + "\" does not exist");
                }
            });
        }

        /// <summary>
        /// Text boxes and text blocks take the text as given, and a combo box takes it as the
        /// selection to make. Any other element type is logged.
        /// </summary>
        public void SetText(string identifier, string text) {
            this.Dispatcher.BeginInvoke(() => {
                /* Check if element is available */
                if (this.Elements.ContainsKey(identifier)) {
                    AppUserControl target = this.Elements[identifier];

                    /* Check type of target element */
                    if (target is TextBox tBox) {
                        tBox.SetText(text);
                    }
                    else if (target is TextBlock tBlock) {
                        tBlock.SetText(text);
                    }
                    else if (target is ComboBox cBox) {
                        cBox.SetSelection(text);
                    }
                    else {
                        log.Error("UI element \"" + identifier + "\" does not support setting text");
                    }
                }
                else {
                    log.Error("UI element \"" + identifier + "\" does not exist");
                }
            });
        }

        /// <summary>
        /// The number is written with the invariant culture for text-based targets, e.g. 2.5
        /// becomes "2.5". Only a NumberBox receives the double itself.
        /// </summary>
        public void SetNumber(string identifier, double number) {
            this.Dispatcher.BeginInvoke(() => {
                /* Check if element is available */
                if (this.Elements.ContainsKey(identifier)) {
                    AppUserControl target = this.Elements[identifier];

                    /* Check type of target element */
                    if (target is TextBox tBox) {
                        tBox.SetText(number.ToString(CultureInfo.InvariantCulture));
                    }
                    else if (target is TextBlock tBlock) {
                        tBlock.SetText(number.ToString(CultureInfo.InvariantCulture));
                    }
                    else if (target is ComboBox cBox) {
                        cBox.SetSelection(number.ToString(CultureInfo.InvariantCulture));
                    }
                    else if (target is NumberBox nBox) {
                        nBox.SetValue(number);
                    }
                    else {
                        log.Error("UI element \"" + identifier + "\" does not support setting text");
                    }
                }
                else {
                    log.Error("UI element \"" + identifier + "\" does not exist");
                }
            });
        }

        /// <summary>
        /// Only Image elements accept a bitmap, which is passed on as given.
        /// </summary>
        public void SetImage(string identifier, System.Drawing.Bitmap image) {
            this.Dispatcher.BeginInvoke(() => {
                /* Check if element is available */
                if (this.Elements.ContainsKey(identifier)) {
                    AppUserControl target = this.Elements[identifier];

                    /* Check type of target element */
                    if (target is Image imageBox) {
                        imageBox.SetImage(image);
                    }
                    else {
                        log.Error("UI element \"" + identifier + "\" does not support setting text");
                    }
                }
                else {
                    log.Error("UI element \"" + identifier + "\" does not exist");
                }
            });
        }

        /// <summary>
        /// Replaces a combo box's items. The selection defaults to the empty string and is applied
        /// by ComboBox.SetItems.
        /// </summary>
        public void SetComboOptions(string identifier, List<string> items, string selection = "") {
            this.Dispatcher.BeginInvoke(() => {
                /* Check if element is available */
                if (this.Elements.ContainsKey(identifier)) {
                    /* Check type of target element */
                    if (this.Elements[identifier] is ComboBox target) {
                        target.SetItems(items, selection);
                    }
                    else {
                        log.Error("UI element \"" + identifier + "\" does not support setting text");
                    }
                }
                else {
                    log.Error("UI element \"" + identifier + "\" does not exist");
                }
            });
        }

        /// <summary>
        /// Unlike the other setters, an unknown name is ignored without a log entry, and any
        /// element type can be shown or hidden.
        /// </summary>
        public void SetVisible(string identifier, bool isVisible) {
            this.Dispatcher.BeginInvoke(() => {
                /* Check if element is available */
                if (this.Elements.ContainsKey(identifier)) {
                    this.Elements[identifier].SetVisible(isVisible);
                }
            });
        }

        /* Debug output when UI event is raised */
        private void DebugEventListener(AppUIEvent uiEvent) {
            // The message text comes from the event's ToString.
            AppDefinedControl.log.Debug($"App UI Event: {uiEvent}");
        }
    }
}
