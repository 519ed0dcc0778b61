/*
 * Edits one gamepad action that drives a numbered digital output, converting between a DOutAction
 * and two controls: a one-based number box and a five-entry mode list. SetConfig loads an action
 * into the controls, GetConfig builds a new action from their current state, and the remove button
 * passes this control to the RequestRemove delegate given at construction.
 */
using RobotControl.PkgUserInterface.Joystick;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.Interfaces.Gamepad
{
    /// <summary>
    /// Logique d'interaction pour GamepadDOutControl.xaml
    /// </summary>
    public partial class GamepadDOutControl : UserControl, IGamepadConfig
    {
        public GamepadDOutControl(RequestRemove requestRemove)
        {
            InitializeComponent();
            OnRemoveRequest += requestRemove;
        }

        public GamepadDOutControl(DOutAction action, RequestRemove requestRemove)
        {
            InitializeComponent();
            SetConfig(action);
            OnRemoveRequest += requestRemove;
        }

        public event RequestRemove OnRemoveRequest;

        public void SetConfig(DOutAction action)
        {
            // Number is zero-based but shown one-based, so output 0 appears as 1; GetConfig
            // subtracts the 1 again.
            nbNumber.Value = action.Number + 1;
            switch (action.Mode)
            {
                // A mode with no case here leaves the mode list on whatever it already shows.
                default:
                    return;

                case DOutAction.Change.Toggle:
                    cbFunction.SelectedIndex = 0;
                    return;
                case DOutAction.Change.SetHigh:
                    cbFunction.SelectedIndex = 1;
                    return;
                case DOutAction.Change.SetLow:
                    cbFunction.SelectedIndex = 2;
                    return;
                case DOutAction.Change.HoldHigh:
                    cbFunction.SelectedIndex = 3;
                    return;
                case DOutAction.Change.HoldLow:
                    cbFunction.SelectedIndex = 4;
                    return;
            }
        }

        public JoystickAction GetConfig()
        {
            // The index order must mirror SetConfig so loading then saving gives back the same
            // mode; any other index, including -1 when nothing is selected, becomes Toggle. An
            // empty number box counts as 1, which yields output 0.
            return new DOutAction((cbFunction.SelectedIndex) switch
            {
                1 => DOutAction.Change.SetHigh,
                2 => DOutAction.Change.SetLow,
                3 => DOutAction.Change.HoldHigh,
                4 => DOutAction.Change.HoldLow,
                _ => DOutAction.Change.Toggle,
            }, nbNumber.Value.GetValueOrDefault(1) - 1);
        }

        private void bRemove_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            OnRemoveRequest(this);
        }
    }
}
