/*
 * Edits one alternative-joints gamepad action, whose only setting is a toggle checkbox. SetConfig
 * loads an action into the checkbox, and GetConfig builds a new action from it, treating an
 * indeterminate checkbox as false. The remove button raises OnRemoveRequest with this control as
 * the argument, and the handler passed to either constructor decides what to remove.
 */
using System.Windows.Controls;
using System.Windows;

namespace RobotControl.PkgUserInterface.Configuration.Interfaces.Gamepad
{
    /// <summary>
    /// Interaction logic for GamepadAltJointsControl.xaml
    /// </summary>
    public partial class GamepadAltJointsControl : UserControl, IGamepadConfig
    {
        public GamepadAltJointsControl(RequestRemove requestRemove)
        {
            InitializeComponent();
            OnRemoveRequest += requestRemove;
        }

        public GamepadAltJointsControl(Joystick.AlternativeJointsAction action, RequestRemove requestRemove)
        {
            InitializeComponent();
            SetConfig(action);
            OnRemoveRequest += requestRemove;
        }

        public event RequestRemove OnRemoveRequest;

        public void SetConfig(Joystick.AlternativeJointsAction action)
        {
            cbIsToggle.IsChecked = action.IsToggle;
        }

        public Joystick.JoystickAction GetConfig()
        {
            return new Joystick.AlternativeJointsAction(cbIsToggle.IsChecked.GetValueOrDefault());
        }

        private void bRemove_Click(object sender, RoutedEventArgs e)
        {
            OnRemoveRequest?.Invoke(this);
        }
    }
}
