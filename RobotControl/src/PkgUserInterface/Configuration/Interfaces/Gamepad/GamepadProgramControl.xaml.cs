/*
 * Edits a gamepad assignment that starts, pauses or stops a program. SetConfig maps those modes to
 * combo box indices 0, 1 and 2, and GetConfig maps them back. The remove button passes this
 * control to OnRemoveRequest so its owner can take it out.
 */
using System.Windows;
using System.Windows.Controls;
using RobotControl.PkgUserInterface.Joystick;

namespace RobotControl.PkgUserInterface.Configuration.Interfaces.Gamepad;

public partial class GamepadProgramControl : UserControl,IGamepadConfig  
{
    public GamepadProgramControl(RequestRemove requestRemove)
    {
        InitializeComponent();
        OnRemoveRequest += requestRemove;
    }
    /// <summary>
    /// Fills the combo box from an existing action before wiring the remove handler.
    /// </summary>
    public GamepadProgramControl(ProgramControlAction action, RequestRemove requestRemove)
    {
        InitializeComponent();
        SetConfig(action);
        OnRemoveRequest += requestRemove;
    }

    public event RequestRemove OnRemoveRequest;

    public void SetConfig(ProgramControlAction action)
    {
        // A mode not handled here keeps the previous selection.
        switch (action.ProgramMode)
        {
            case ProgramControlAction.Mode.Start:
                cbFunction.SelectedIndex = 0;
                break;
            case ProgramControlAction.Mode.Pause:
                cbFunction.SelectedIndex = 1;
                break;
            case ProgramControlAction.Mode.Stop:
                cbFunction.SelectedIndex = 2;
                break;
        }
    }
    public JoystickAction GetConfig()
    {
        ProgramControlAction.Mode mode;
        switch (cbFunction.SelectedIndex)
        {
            case 0: mode = ProgramControlAction.Mode.Start; break;
            case 1: mode = ProgramControlAction.Mode.Pause; break;
            case 2: mode = ProgramControlAction.Mode.Stop; break;
            // With no selection the index is -1, which this default turns into Start.
            default: mode = ProgramControlAction.Mode.Start; break;
        }
        return new ProgramControlAction(mode);
    }

    private void bRemove_Click(object sender, RoutedEventArgs e)
    {
        OnRemoveRequest.Invoke(this);
    }
}
