/*
 * Edits one gamepad action that opens, closes or toggles the gripper, converting between a
 * GripperAction and a three-entry mode list. Unlike the output and signal editors there is no
 * number to set, so the action carries only its mode. The remove button raises OnRemoveRequest
 * with this control through the delegate supplied at construction.
 */
using RobotControl.PkgUserInterface.Joystick;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.Interfaces.Gamepad
{
    /// <summary>
    /// Logique d'interaction pour GamepadGripperControl.xaml
    /// </summary>
    public partial class GamepadGripperControl : UserControl, IGamepadConfig
    {
        public GamepadGripperControl(RequestRemove requestRemove)
        {
            InitializeComponent();
            OnRemoveRequest += requestRemove;
        }

        public GamepadGripperControl(GripperAction action, RequestRemove requestRemove)
        {
            InitializeComponent();
            SetConfig(action);
            OnRemoveRequest += requestRemove;
        }

        public event RequestRemove OnRemoveRequest;

        public void SetConfig(GripperAction action)
        {
            // Only the mode is read from the action; it has no number field to load.
            switch (action.Mode)
            {
                // Any mode not listed leaves the mode list unchanged.
                default:
                    return;

                case GripperAction.Change.Toggle:
                    cbFunction.SelectedIndex = 0;
                    return;
                case GripperAction.Change.Open:
                    cbFunction.SelectedIndex = 1;
                    return;
                case GripperAction.Change.Close:
                    cbFunction.SelectedIndex = 2;
                    return;
            }
        }

        public JoystickAction GetConfig()
        {
            // Index 0, or any index outside 1 and 2 such as -1 when nothing is selected, gives
            // Toggle; this order must match SetConfig.
            return new GripperAction((cbFunction.SelectedIndex) switch
            {
                1 => GripperAction.Change.Open,
                2 => GripperAction.Change.Close,
                _ => GripperAction.Change.Toggle,
            });
        }

        private void bRemove_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OnRemoveRequest(this);
        }
    }
}
