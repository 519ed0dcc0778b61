/*
 * A horizontal container for one ribbon group that collects buttons, toggles and dropdowns and
 * raises their events again. AddElement appends each control to spChildren and subscribes to its
 * UIEvent, so an event from any child, or from a dropdown's menu item, comes out of this group's
 * UIEvent, which the ribbon passes on.
 */
using System.Windows;
using System.Windows.Controls;
using RobotControl.PkgUserInterface.Apps.Elements.Events;

namespace RobotControl.PkgUserInterface.Apps.Elements.Ribbon
{
  /// <summary>
  /// Interaction logic for RibbonGroupBox.xaml
  /// </summary>
  public partial class RibbonGroupBox : UserControl, IRibbonTabItem
  {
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
    protected void RaiseAppUIEvent (AppUIEvent appEvent) => UIEvent?.Invoke (appEvent);

    #endregion

    #region Properties...

    /// <summary>
    /// Define the group identifier. Sent later with UI events.
    /// </summary>
    public string Identifier
    {
      get;
      private set;
    } = "";

    #endregion

    #region Constructors...

    /// <summary>
    /// Default constructor of the RibbonGroupBox.
    /// </summary>
    public RibbonGroupBox ()
    {
      this.InitializeComponent ();
    }

    /// <summary>
    /// Create the group box.
    /// </summary>
    /// <param name="identifier">Identifier to be used when used in UI events.</param>
    /// <param name="label">Label supplied for the group box.</param>
    public RibbonGroupBox (string identifier, string label)
    {
      this.InitializeComponent ();
      this.Identifier = identifier;
    }
    #endregion

    #region Public methods...

    /// <summary>
    /// Add the element to the children of this group box.
    /// </summary>
    /// <param name="userControl">User Control that we wish to add into this interface.</param>
    public void AddElement (IRibbonTabItem userControl)
    {
      // Controls are laid out left to right in the order they are added, which follows their order
      // in the XML. Anything that is not a UserControl is ignored and not subscribed.
      if (userControl is UserControl usercontrol)
      {
        this.spChildren.Children.Add (usercontrol);
        userControl.UIEvent += RaiseAppUIEvent;
      }
    }

    /// <summary>
    /// Set the visible of the group box.
    /// </summary>
    /// <param name="isVisible"></param>
    public void SetVisible (bool isVisible)
      => this.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
    #endregion
  }
}
