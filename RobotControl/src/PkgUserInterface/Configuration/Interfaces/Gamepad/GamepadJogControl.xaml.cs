/*
 * Edits one jog assignment for a gamepad input. SetConfig loads a JogAction into three axis combo
 * boxes and four check boxes, and GetConfig reads them back into a new JogAction. In each axis
 * combo box, index 0 stands for no axis, so real axes sit one index above their value. The remove
 * button raises OnRemoveRequest with this control so its owner can drop it.
 */
using System.Windows;
using System.Windows.Controls;
using RobotControl.PkgUserInterface.Joystick;

namespace RobotControl.PkgUserInterface.Configuration.Interfaces.Gamepad;

public partial class GamepadJogControl : UserControl, IGamepadConfig
{
    /// <summary>
    /// Builds an empty editor: only the alternative-assignment box is set, and the other controls
    /// keep their initial state.
    /// </summary>
    public GamepadJogControl(RequestRemove requestRemove, bool isAlternative = false)
    {
        InitializeComponent();
        OnRemoveRequest += requestRemove;

        cbIsAlternative.IsChecked = isAlternative;
    }
    /// <summary>
    /// Builds an editor preloaded from an existing action; SetConfig has to run after
    /// InitializeComponent because it writes into the generated controls.
    /// </summary>
    public GamepadJogControl(JogAction action, RequestRemove requestRemove)
    {
        InitializeComponent();
        SetConfig(action);
        OnRemoveRequest += requestRemove;
    }

    public event RequestRemove OnRemoveRequest;

    public void SetConfig(JogAction action)
    {
        cbIsAlternative.IsChecked = action.IsAlternativeAssignment;
        cbIsJointInverted.IsChecked = action.InvertJoint;
        cbIsCartInverted.IsChecked = action.InvertCartesian;
        cbIsPlatformInverted.IsChecked = action.InvertPlatform;

        // Joint axes 0 to 8 shift up by one, so JointAxis 3 selects index 4; any other value, such
        // as -1, selects index 0.
        if (action.JointAxis >= 0 && action.JointAxis < 9)
            cbJointAxis.SelectedIndex = action.JointAxis + 1;
        else
            cbJointAxis.SelectedIndex = 0;

        // Axes this switch does not list, including None, fall to index 0.
        switch (action.CartesianAxis)
        {
            case JogAction.CartAxis.X: cbCartAxis.SelectedIndex = 1; break;
            case JogAction.CartAxis.Y: cbCartAxis.SelectedIndex = 2; break;
            case JogAction.CartAxis.Z: cbCartAxis.SelectedIndex = 3; break;
            case JogAction.CartAxis.A: cbCartAxis.SelectedIndex = 4; break;
            case JogAction.CartAxis.B: cbCartAxis.SelectedIndex = 5; break;
            case JogAction.CartAxis.C: cbCartAxis.SelectedIndex = 6; break;
            default: cbCartAxis.SelectedIndex = 0; break;
        }

        switch (action.PlatfAxis)
        {
            case JogAction.PlatformAxis.X: cbPlatformAxis.SelectedIndex = 1; break;
            case JogAction.PlatformAxis.Y: cbPlatformAxis.SelectedIndex = 2; break;
            case JogAction.PlatformAxis.Rot: cbPlatformAxis.SelectedIndex = 3; break;
            default: cbPlatformAxis.SelectedIndex = 0; break;
        }
    }
    public JoystickAction GetConfig()
    {
        // IsChecked is nullable, and an indeterminate box counts as unchecked.
        bool isAlternative = cbIsAlternative.IsChecked ?? false;
        bool isJointInverted = cbIsJointInverted.IsChecked ?? false;
        bool isCartInverted = cbIsCartInverted.IsChecked ?? false;
        bool isPlatInverted = cbIsPlatformInverted.IsChecked ?? false;

        // Undoes the shift made in SetConfig: index 4 gives axis 3 and index 0 gives -1. With no
        // selection the index is -1, the result is -2, and the check resets it to -1.
        int jointAxis = cbJointAxis.SelectedIndex - 1;
        if (jointAxis < -1 || jointAxis > 9)
            jointAxis = -1;

        JogAction.CartAxis cartAxis;
        // Index 0 and no selection both yield CartAxis.None.
        switch (cbCartAxis.SelectedIndex)
        {
            case 1: cartAxis = JogAction.CartAxis.X; break;
            case 2: cartAxis = JogAction.CartAxis.Y; break;
            case 3: cartAxis = JogAction.CartAxis.Z; break;
            case 4: cartAxis = JogAction.CartAxis.A; break;
            case 5: cartAxis = JogAction.CartAxis.B; break;
            case 6: cartAxis = JogAction.CartAxis.C; break;
            default: cartAxis = JogAction.CartAxis.None; break;
        }

        JogAction.PlatformAxis platAxis;
        switch (cbPlatformAxis.SelectedIndex)
        {
            case 1: platAxis = JogAction.PlatformAxis.X; break;
            case 2: platAxis = JogAction.PlatformAxis.Y; break;
            case 3: platAxis = JogAction.PlatformAxis.Rot; break;
            default: platAxis = JogAction.PlatformAxis.None; break;
        }

        return new JogAction(jointAxis, cartAxis, platAxis, isAlternative, isJointInverted, isCartInverted, isPlatInverted);
    }

    private void bRemove_Click(object sender, RoutedEventArgs e)
    {
        OnRemoveRequest.Invoke(this);
    }
}
