/*
 * Edits a gamepad assignment for a program editing step, held in one combo box whose indices 0 to
 * 8 stand for First, Last, Next, Prev, TouchUp, AddJoint, AddLinear, Remove and Save. SetConfig
 * selects the index for an action's ProgramChange, and GetConfig maps the index back. Both
 * switches and the order of the combo box items must stay aligned. The remove button raises
 * OnRemoveRequest with this control.
 */
using System.Windows;
using System.Windows.Controls;
using RobotControl.PkgUserInterface.Joystick;

namespace RobotControl.PkgUserInterface.Configuration.Interfaces.Gamepad;

public partial class GamepadProgramEditControl : UserControl, IGamepadConfig
{
    public GamepadProgramEditControl(RequestRemove requestRemove)
    {
        InitializeComponent();
        OnRemoveRequest += requestRemove;
    }
    public GamepadProgramEditControl(ProgramEditAction action, RequestRemove requestRemove)
    {
        InitializeComponent();
        SetConfig(action);
        OnRemoveRequest += requestRemove;
    }

    public event RequestRemove OnRemoveRequest;

    public void SetConfig(ProgramEditAction action)
    {
        // Each listed change has its own index; for example, AddLinear selects 6. An unlisted
        // value leaves the selection untouched.
        switch (action.ProgramChange)
        {
            case ProgramEditAction.Change.First:cbFunction.SelectedIndex = 0;break;
            case ProgramEditAction.Change.Last:cbFunction.SelectedIndex = 1;break;
            case ProgramEditAction.Change.Next:cbFunction.SelectedIndex = 2;break;
            case ProgramEditAction.Change.Prev:cbFunction.SelectedIndex = 3;break;
            case ProgramEditAction.Change.TouchUp:cbFunction.SelectedIndex = 4;break;
            case ProgramEditAction.Change.AddJoint:cbFunction.SelectedIndex = 5;break;
            case ProgramEditAction.Change.AddLinear:cbFunction.SelectedIndex = 6;break;
            case ProgramEditAction.Change.Remove:cbFunction.SelectedIndex = 7;break;
            case ProgramEditAction.Change.Save:cbFunction.SelectedIndex = 8;break;
        }
    }
    public JoystickAction GetConfig()
    {
        ProgramEditAction.Change change;
        switch (cbFunction.SelectedIndex)
        {
            case 0: change = ProgramEditAction.Change.First; break;
            case 1: change = ProgramEditAction.Change.Last; break;
            case 2: change = ProgramEditAction.Change.Next; break;
            case 3: change = ProgramEditAction.Change.Prev; break;
            case 4: change = ProgramEditAction.Change.TouchUp; break;
            case 5: change = ProgramEditAction.Change.AddJoint; break;
            case 6: change = ProgramEditAction.Change.AddLinear; break;
            case 7: change = ProgramEditAction.Change.Remove; break;
            case 8: change = ProgramEditAction.Change.Save; break;
            // No selection (-1) or an index above 8 yields First.
            default:change = ProgramEditAction.Change.First; break;
        }
        return new ProgramEditAction(change);
    }

    private void bRemove_Click(object sender, RoutedEventArgs e)
    {
        // Raises the event with this control, and the handler supplied to the constructor receives
        // it.
        OnRemoveRequest.Invoke(this);
    }
}
