/*
 * Builds a horizontal ribbon from an app's XML description and passes every event from the
 * generated controls out through one UIEvent. The constructor reads the root node. Each "group"
 * child becomes a RibbonGroupBox holding buttons, toggles and dropdowns, each dropdown holds menu
 * buttons and toggles, and every named control is recorded by identifier in Elements. Events
 * travel from a control to its dropdown, then to its group, then to this ribbon. Afterwards,
 * SetBoolean and SetVisible look controls up in Elements and change them on the UI thread, while
 * the fixed about button and split-screen toggle stay last in the panel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Controls;
using System.Xml;
using RobotControl.PkgUserInterface.Apps.Elements.Events;
using log4net;

namespace RobotControl.PkgUserInterface.Apps.Elements.Ribbon {
	/// <summary>
	/// Interaction logic for AppDefinedRibbon.xaml
	/// </summary>
	public partial class AppDefinedRibbon : UserControl {

		#region Events

		/// <summary>
		/// Raised when an AppUIEvent is fired. Will subscribe to this event to then communicate
		/// this event across to whatever controller is present in the app specific element bay.
		/// </summary>
		public event AppUIEventHandler? UIEvent;

		/// <summary>
		/// Used when the UIEvent is being executed.
		/// </summary>
		/// <param name="appEvent">Event that was input from the execution of the UIEvent.</param>
		private void RaiseAppUIEvent(AppUIEvent appEvent) => UIEvent?.Invoke(appEvent);

		/// <summary>
		/// Event that is raised when someone wants to open the about dialog. Normally from clicking on the about button.
		/// </summary>
		public event Action? AboutDialogRequested;

		/// <summary>
		/// Raised with true when the split-screen toggle becomes checked and with false when it
		/// becomes unchecked.
		/// </summary>
		public event BooleanEventHandler? OnSplitScreenRequested;

		#endregion

		#region Properties

		/// <summary>
		/// Define the name that will be given to the header (tab or expander) that will be created
		/// if it finds an appropriate definition online.
		/// </summary>
		public string Header {
			get;
			private set;
		} = "";

		#endregion
		/*****************************************
		***                                    ***
		***          Implementation            ***
		***                                    ***
		*****************************************/
		#region Private Fields

		private readonly Dictionary<string ,IRibbonTabItem> Elements = new ();

		private static readonly ILog log = LogManager.GetLogger (System.Reflection.MethodBase.GetCurrentMethod ()!.DeclaringType!);
		private static readonly bool ShowDebugOutput = false;

		#endregion

		#region Events

		/// <summary>
		/// Delegate that gets followed when an AppUIEvent is created.
		/// </summary>
		/// <param name="appEvent">Event that was input from the execution of the UIEvent.</param>
		public delegate void AppUIEventHandler (AppUIEvent appEvent);

		/// <summary>
		/// Delegate that gets followed when an aspect tries to split the broadcast windows.
		/// </summary>
		/// <param name="value"></param>
		public delegate void BooleanEventHandler (bool value);

		#endregion

		#region Constructors

		/// <summary>
		/// Define the constructor for the UI element.
		/// </summary>
		/// <param name="xml">The definition next stored within this XML node.</param>
		public AppDefinedRibbon (XmlNode xml) {
			// InitializeComponent must run first, because CreateFromXML inserts the groups into
			// spButtons and counts on its two fixed children already being there.
			InitializeComponent ();
			this.CreateFromXML (xml);
		}

		#endregion

		#region Event Handlers

		/// <summary>
		/// Raised when an app has sent through an app element definition.
		/// </summary>
		/// <param name="appElementDescriptionXml">Defined in runtime from an app.</param>
		private void CreateFromXML (string appElementDescriptionXml) {
			// BeginInvoke queues the parse on the control's dispatcher and returns at once, so a
			// caller gets no result or error back and failures reach only the log.
			Dispatcher.BeginInvoke (new System.Action (() => {
				try {
					StringReader xmlStream = new (appElementDescriptionXml);
					XmlDocument xml = new ();
					xml.Load (xmlStream);
					// Only the first child of the document's first node is handed to the builder.
					if (xml?.FirstChild?.FirstChild is not null) {
						this.CreateFromXML (xml.FirstChild.FirstChild);
					}
				} catch (Exception ex) {
					log.ErrorFormat ("Failed to read app UI description: {0}", ex.Message);
				}
			}));
		}

		/// <summary>
		/// Called when the app defined ribbon has been requested to be made.
		/// </summary>
		/// <param name="baseNode"></param>
		private void CreateFromXML (XmlNode baseNode) {
			// The debug listener is attached during the build, and only when ShowDebugOutput is
			// true.
			if (ShowDebugOutput) {
				UIEvent += DebugEventListener;
			}
			// Groups are collected here and inserted into the panel only after the whole
			// description has been parsed. Any exception therefore leaves no group on screen,
			// though Header and any identifiers already registered in Elements remain.
			List<RibbonGroupBox> roots = [];
			try {
				// A missing label attribute falls back to "Unnamed App".
				Header = baseNode.Attributes ["label"]?.Value ?? "Unnamed App";
				// Now iterate through our child elements which will each be a group tab
				foreach (XmlNode child in baseNode.ChildNodes) {
					// Text, whitespace and comment nodes between elements are skipped, while any
					// element name other than "group" aborts the build through the default case.
					if (child.NodeType != XmlNodeType.Element) {
						continue;
					}

					// Examine the element definition
					switch (child.Name.ToLower ()) {
						case "group":
							RibbonGroupBox group = new (child.Attributes ["name"]?.Value, child.Attributes ["label"]?.Value);
							// A group element with no child node is built but never shown or wired
							// to UIEvent.
							if (child.FirstChild != null) {
								roots.Add (group);
								group.UIEvent += this.RaiseAppUIEvent;
							}

							// Iterate through the buttons within the "group" element
							foreach (XmlNode groupChild in child.ChildNodes) {
								IRibbonTabItem? newElement = null;
								if (groupChild.NodeType == XmlNodeType.Element) {
									// Determine whether it is a button or a toggle
									switch (groupChild.Name.ToLower ()) {
										case "button":
											newElement = new RibbonButton (groupChild.Attributes ["name"]?.Value, groupChild.Attributes ["label"]?.Value);
											break;

										// A dropdown's menu items are registered in Elements
										// before the dropdown itself, so SetVisible and SetBoolean
										// can reach each item directly.
										case "dropdown":
											RibbonDropDownButton dropdownToAdd = new (groupChild.Attributes ["name"]?.Value, groupChild.Attributes ["label"]?.Value);
											newElement = dropdownToAdd;
											// get the children of this dropdown
											foreach (XmlNode dropDownChildNode in groupChild.ChildNodes) {
												IRibbonTabItem? subElement = null;
												if (dropDownChildNode.NodeType == XmlNodeType.Element) {
													switch (dropDownChildNode.Name.ToLower ()) {
														case "button":
															subElement = new RibbonMenuButton (dropDownChildNode.Attributes ["name"]?.Value, dropDownChildNode.Attributes ["label"]?.Value);
															break;

														case "toggle":
															subElement = new RibbonMenuToggle (dropDownChildNode.Attributes ["name"]?.Value, dropDownChildNode.Attributes ["label"]?.Value);
															break;

														default:
															// we don't know the element we want to create, throw exception.
															throw new Exception ("Unknown app ribbon dropdown child element type: " + dropDownChildNode.Name);
													}

													// now add the element to the list of elements
													dropdownToAdd.AddElement (subElement);
													// An item without a name is not registered. Dictionary.Add
													// throws on a repeated identifier, which the outer catch
													// turns into a log entry and an aborted build.
													if (!string.IsNullOrEmpty (subElement.Identifier)) {
														this.Elements.Add (subElement.Identifier, subElement);
													}

													// check if the element should be visible
													bool subVisible = true;
													// Visibility defaults to true: only a value that
													// bool.TryParse accepts, such as "false" or "False",
													// can hide the item, and anything else, such as
													// "no", leaves it shown.
													if (bool.TryParse (dropDownChildNode.Attributes ["visible"]?.Value, out var subTemp)) {
														subVisible = subTemp;
													}
													subElement.SetVisible (subVisible);
												}
											}
											break;

										case "toggle":
											newElement = new RibbonToggleButton (groupChild.Attributes ["name"]?.Value, groupChild.Attributes ["label"]?.Value);
											break;

										default:
											// we don't know the element we want to create, throw exception.
											throw new Exception ("Unknown app ribbon element type: " + groupChild.Name);
									}

									// now check for duplicate identifier which can cause absolute havoc
									if ((newElement.Identifier != null) && (newElement.Identifier.Length > 0)) {
										if (!this.Elements.ContainsKey (newElement.Identifier)) {
											this.Elements.Add (newElement.Identifier, newElement); //Add Identifier to the Dictionary to avoid later positioning errors.
										} else {
											throw new Exception ("Duplicate identifier \"" + newElement.Identifier + "\"");
										}
									}

									// add the element to the list of addable elements
									group.AddElement (newElement);

									// check if the element should be visible
									bool visible = true;
									if (bool.TryParse (groupChild.Attributes ["visible"]?.Value, out var temp)) {
										visible = temp;
									}
									newElement?.SetVisible (visible);
								}
							}

							break;

						default:
							throw new Exception ("Expected app ribbon element \"root\" but found: " + child.Name);
					}
				}
				foreach(RibbonGroupBox roote in roots) {
					// Count - 2 places each group before the about button and the split-screen
					// toggle. With only those two present, the first group goes to index 0 and the
					// next to index 1, which keeps the XML order.
					this.spButtons.Children.Insert (this.spButtons.Children.Count - 2, roote);
				}
			} catch (Exception ex) {
				// Only the message is logged, and the ribbon keeps whatever Header was set plus
				// its fixed buttons.
				log.ErrorFormat ("Failed to read app UI description: {0}", ex.Message);
			}
		}

		/// <summary>
		/// Receive set Boolean requests on the UI and then execute them on the UI thread.
		/// </summary>
		/// <param name="identifier">Identifier for the UI element that we wish to modify.</param>
		/// <param name="state">State that we wish to toggle the UI element to.</param>
		public void SetBoolean (string identifier, bool state) {
			// The work is queued on the UI thread, so callers on any thread may use it. Unknown
			// identifiers are ignored silently, and only RibbonToggleButton entries accept a
			// state.
			Dispatcher.BeginInvoke (new System.Action (() => {
				if (this.Elements.ContainsKey (identifier)) {
					if (this.Elements [identifier] is RibbonToggleButton) {
						((RibbonToggleButton) this.Elements [identifier]).SetChecked (state);
					} else {
						log.Error ("UI element \"" + identifier + "\" does not support setting text");
					}
				}
			}));
		}

		/// <summary>
		/// Receive visibility setting for a given UI element and execute them on the UI thread.
		/// </summary>
		/// <param name="identifier">Identifier for the UI element that we wish to modify.</param>
		/// <param name="isVisible">State that we wish to toggle the UI element visibility to.</param>
		public void SetVisible (string identifier, bool isVisible) {
			// Unknown identifiers are ignored. Hiding a dropdown collapses it together with its
			// menu items.
			Dispatcher.BeginInvoke (new System.Action (() => {
				if (this.Elements.ContainsKey (identifier)) {
					this.Elements [identifier].SetVisible (isVisible);
				}
			}));
		}

		/// <summary>
		/// Print debug info when they wish to show this information.
		/// </summary>
		/// <param name="uiEvent"></param>
		private void DebugEventListener (AppUIEvent uiEvent) {
			log.Debug ($"App UI Event: {uiEvent.ToString ()}");
		}

		#endregion

		#region Button Handlers
		private void bAbout_Click (object sender, System.Windows.RoutedEventArgs e)
			=> AboutDialogRequested?.Invoke ();

		// Set while SetSplitScreen sets IsChecked, so the controller's own change is not requested back.
		private bool m_settingSplitScreen;

		private void tbSplitScreen_Checked(object sender, System.Windows.RoutedEventArgs e) {
			if (!m_settingSplitScreen) {
				this.OnSplitScreenRequested?.Invoke (true);
			}
		}

		private void tbSplitScreen_Unchecked(object sender, System.Windows.RoutedEventArgs e) {
			if (!m_settingSplitScreen) {
				this.OnSplitScreenRequested?.Invoke (false);
			}
		}

		public void SetSplitScreen (bool splitScreen) {
			// Dispatcher.Invoke blocks the caller until the toggle has been set, unlike the
			// BeginInvoke calls above. When the value changes, setting IsChecked raises the
			// Checked or Unchecked handler on the UI thread.
			this.Dispatcher.Invoke (new System.Action (() => {
				m_settingSplitScreen = true;
				try {
					this.tbSplitScreen.IsChecked = splitScreen;
				} finally {
					m_settingSplitScreen = false;
				}
			}));
		}
		#endregion
	}
}
