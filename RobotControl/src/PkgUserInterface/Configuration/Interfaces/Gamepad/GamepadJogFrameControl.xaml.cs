/*
 * Edits a gamepad assignment that switches the user frame. The single combo box cbFunction maps
 * indices 0 to 3 onto the Base, Tool, Next and Prev modes in both directions. SetConfig writes an
 * action into the box, GetConfig builds a new JogFrameAction from it, and the remove button raises
 * OnRemoveRequest with this control.
 */
using System.Windows;
using System.Windows.Controls;
using RobotControl.PkgUserInterface.Joystick;

namespace RobotControl.PkgUserInterface.Configuration.Interfaces.Gamepad;

public partial class GamepadJogFrameControl : UserControl, IGamepadConfig
{
    public GamepadJogFrameControl(RequestRemove requestRemove)
    {
        InitializeComponent();
        OnRemoveRequest += requestRemove;
    }
    public GamepadJogFrameControl(JogFrameAction action, RequestRemove requestRemove)
    {
        InitializeComponent();
        SetConfig(action);
        OnRemoveRequest += requestRemove;
    }

    public event RequestRemove OnRemoveRequest;

    public void SetConfig(JogFrameAction action)
    {
        // A mode outside these four cases leaves the current selection unchanged.
        switch (action.Mode)
        {
            case JogFrameAction.UserFrameMode.Base:
                cbFunction.SelectedIndex = 0;
                break;
            case JogFrameAction.UserFrameMode.Tool:
                cbFunction.SelectedIndex = 1;
                break;
            case JogFrameAction.UserFrameMode.Next:
                cbFunction.SelectedIndex = 2;
                break;
            case JogFrameAction.UserFrameMode.Prev:
                cbFunction.SelectedIndex = 3;
                break;
        }
    }
    public JoystickAction GetConfig()
    {
        JogFrameAction.UserFrameMode mode;
        switch (cbFunction.SelectedIndex)
        {
            case 0: mode = JogFrameAction.UserFrameMode.Base; break;
            case 1: mode = JogFrameAction.UserFrameMode.Tool; break;
            case 2: mode = JogFrameAction.UserFrameMode.Next; break;
            case 3: mode = JogFrameAction.UserFrameMode.Prev; break;
            // No selection (index -1) or an unknown index falls back to Base, so GetConfig always
            // returns an action.
            default: mode = JogFrameAction.UserFrameMode.Base; break;
        }
        return new JogFrameAction(mode);
    }

    private void bRemove_Click(object sender, RoutedEventArgs e)
    {
        // Passes this control to the handler so the owner knows which editor asked to be removed.
        OnRemoveRequest.Invoke(this);
    }
}
