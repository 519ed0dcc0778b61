/*
 * Edits a gamepad assignment that raises or lowers the override through two radio buttons.
 * SetConfig checks one of them from an OverrideAction, and GetConfig builds a new one from the
 * increase button.
 */
using System.Windows;
using System.Windows.Controls;
using RobotControl.PkgUserInterface.Joystick;

namespace RobotControl.PkgUserInterface.Configuration.Interfaces.Gamepad;

public partial class GamepadOverrideControl : UserControl, IGamepadConfig
{
    public GamepadOverrideControl(RequestRemove requestRemove)
    {
        InitializeComponent();
        OnRemoveRequest += requestRemove;
    }
    public GamepadOverrideControl(OverrideAction action, RequestRemove requestRemove)
    {
        InitializeComponent();
        SetConfig(action);
        OnRemoveRequest += requestRemove;
    }

    public event RequestRemove OnRemoveRequest;

    public void SetConfig(OverrideAction action)
    {
        // Every mode other than Higher checks the decrease button.
        if (action.Change == OverrideAction.ChangeMode.Higher)
            rbIncrease.IsChecked = true;
        else
            rbDecrease.IsChecked = true;
    }
    public JoystickAction GetConfig()
    {
        // The ?? operator binds tighter than ?:, so an unchecked or indeterminate increase button
        // yields Lower.
        return new OverrideAction(rbIncrease.IsChecked ?? false ? OverrideAction.ChangeMode.Higher : OverrideAction.ChangeMode.Lower);
    }

    private void bRemove_Click(object sender, RoutedEventArgs e)
    {
        OnRemoveRequest.Invoke(this);
    }
}
