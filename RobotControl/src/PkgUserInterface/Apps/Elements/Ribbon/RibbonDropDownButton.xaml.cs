/*
 * A ribbon button that opens a popup of menu items and passes their events upward. The XAML binds
 * the popup's IsOpen two-way to the toggle's IsChecked with StaysOpen off, so clicking the button
 * opens the menu and clicking elsewhere closes it and unchecks the button. AddElement stacks each
 * item into the popup and subscribes to its UIEvent, so an item's event is raised again from this
 * control's UIEvent, which the enclosing group in turn passes on.
 */
using System.Windows;
using System.Windows.Controls;
using RobotControl.PkgUserInterface.Apps.Elements.Events;

namespace RobotControl.PkgUserInterface.Apps.Elements.Ribbon
{
  /// <summary>
  /// Interaction logic for RibbonDropDownButton.xaml
  /// </summary>
  public partial class RibbonDropDownButton : UserControl, IRibbonTabItem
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
    /// Define the button identifier. Sent later with UI events.
    /// </summary>
    public string Identifier
    {
      get;
      private set;
    } = "";

    #endregion

    #region Constructors...

    /// <summary>
    /// Default constructor of the RibbonDropDownButton.
    /// </summary>
    public RibbonDropDownButton ()
    {
      // Leaves Identifier empty and the button text blank.
      this.InitializeComponent ();
    }

    /// <summary>
    /// Create the drop down button.
    /// </summary>
    /// <param name="identifier">Identifier to be used when we wish to input changes into this popup.</param>
    /// <param name="label">Initial text that will be provided for the button.</param>
    public RibbonDropDownButton (string identifier, string label)
    {
      this.InitializeComponent ();
      this.Identifier = identifier;
      this.ButtonText.Text = label;
    }
    #endregion

    #region Public methods...

    /// <summary>
    /// Add the element to the popup sub-interface that gets displayed when the button is clicked.
    /// </summary>
    /// <param name="userControl">User Control that we wish to add into this interface.</param>
    public void AddElement (IRibbonTabItem userControl)
    {
      // Items that are not UserControls are dropped without notice and never subscribed, so none
      // of their events reach UIEvent.
      if (userControl is UserControl usercontrol)
      {
        this.PopupStack.Children.Add (usercontrol);
        userControl.UIEvent += RaiseAppUIEvent;
      }
    }

    /// <summary>
    /// Set the visible of the dropdown button.
    /// </summary>
    /// <param name="isVisible"></param>
    public void SetVisible (bool isVisible)
      => this.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
    #endregion
  }
}
