/*
 * Edits a gamepad assignment that picks the jog mode, using one combo box whose indices 0 to 5
 * stand for Joint, CartBase, CartTool, Platform, Next and Prev. SetConfig and GetConfig convert
 * between that index and JogModeAction in matching order. Reordering the combo box items therefore
 * means changing both switches. The remove button raises OnRemoveRequest with this control.
 */
using System.Windows;
using System.Windows.Controls;
using RobotControl.PkgUserInterface.Joystick;

namespace RobotControl.PkgUserInterface.Configuration.Interfaces.Gamepad;

public partial class GamepadJogModeControl : UserControl, IGamepadConfig
{
    public GamepadJogModeControl(RequestRemove requestRemove)
    {
        InitializeComponent();
        OnRemoveRequest += requestRemove;
    }
    public GamepadJogModeControl(JogModeAction action, RequestRemove requestRemove)
    {
        InitializeComponent();
        SetConfig(action);
        OnRemoveRequest += requestRemove;
    }

    public event RequestRemove OnRemoveRequest;

    public void SetConfig(JogModeAction action)
    {
        // Modes not listed here leave the combo box as it was.
        switch (action.Mode)
        {
            case JogModeAction.JogMode.Joint:
                cbFunction.SelectedIndex = 0;
                break;
            case JogModeAction.JogMode.CartBase:
                cbFunction.SelectedIndex = 1;
                break;
            case JogModeAction.JogMode.CartTool:
                cbFunction.SelectedIndex = 2;
                break;
            case JogModeAction.JogMode.Platform:
                cbFunction.SelectedIndex = 3;
                break;
            case JogModeAction.JogMode.Next:
                cbFunction.SelectedIndex = 4;
                break;
            case JogModeAction.JogMode.Prev:
                cbFunction.SelectedIndex = 5;
                break;
        }
    }
    /// <summary>
    /// Returns a new JogModeAction on each call; the control keeps no action object of its own.
    /// </summary>
    public JoystickAction GetConfig()
    {
        JogModeAction.JogMode mode;
        switch (cbFunction.SelectedIndex)
        {
            case 0: mode = JogModeAction.JogMode.Joint;break;
            case 1: mode = JogModeAction.JogMode.CartBase;break;
            case 2: mode = JogModeAction.JogMode.CartTool;break;
            case 3: mode = JogModeAction.JogMode.Platform;break;
            case 4: mode = JogModeAction.JogMode.Next;break;
            case 5: mode = JogModeAction.JogMode.Prev;break;
            // Index -1, meaning nothing is selected, or any index past 5 becomes Joint.
            default : mode = JogModeAction.JogMode.Joint;break;
        }
        return new JogModeAction(mode);
    }

    private void bRemove_Click(object sender, RoutedEventArgs e)
    {
        OnRemoveRequest.Invoke(this);
    }
}
