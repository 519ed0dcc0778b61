/*
 * Edits one gamepad action that changes a numbered signal, converting between a GSigAction and a
 * one-based number box plus a five-entry mode list. The second constructor fills the controls from
 * an existing action, GetConfig reads them back into a new action, and the remove button raises
 * OnRemoveRequest with this control.
 */
using RobotControl.PkgUserInterface.Joystick;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.Interfaces.Gamepad
{
    /// <summary>
    /// Logique d'interaction pour GamepadGSigControl.xaml
    /// </summary>
    public partial class GamepadGSigControl : UserControl, IGamepadConfig
    {
        public GamepadGSigControl(RequestRemove requestRemove)
        {
            InitializeComponent();
            OnRemoveRequest += requestRemove;
        }

        public GamepadGSigControl(GSigAction action, RequestRemove requestRemove)
        {
            InitializeComponent();
            SetConfig(action);
            OnRemoveRequest += requestRemove;
        }

        public event RequestRemove OnRemoveRequest;

        public void SetConfig(GSigAction action)
        {
            // Shown one-based: a stored Number of 2 displays as 3, and GetConfig turns 3 back into
            // 2.
            nbNumber.Value = action.Number + 1;

            switch (action.Mode)
            {
                // Modes without a case leave the current selection untouched.
                default:
                    return;

                case GSigAction.Change.Toggle:
                    cbFunction.SelectedIndex = 0;
                    return;
                case GSigAction.Change.SetHigh:
                    cbFunction.SelectedIndex = 1;
                    return;
                case GSigAction.Change.SetLow:
                    cbFunction.SelectedIndex = 2;
                    return;
                case GSigAction.Change.HoldHigh:
                    cbFunction.SelectedIndex = 3;
                    return;
                case GSigAction.Change.HoldLow:
                    cbFunction.SelectedIndex = 4;
                    return;
            }
        }

        public JoystickAction GetConfig()
        {
            // Must stay in step with the mapping in SetConfig; unknown indexes, including -1 for
            // no selection, fall back to Toggle, and a null number box is read as 1, giving signal
            // 0.
            return new GSigAction((cbFunction.SelectedIndex) switch
            {
                1 => GSigAction.Change.SetHigh,
                2 => GSigAction.Change.SetLow,
                3 => GSigAction.Change.HoldHigh,
                4 => GSigAction.Change.HoldLow,
                _ => GSigAction.Change.Toggle,
            }, nbNumber.Value.GetValueOrDefault(1) - 1);
        }

        private void bRemove_Click(object sender, RoutedEventArgs e)
        {
            // Passes this control itself, identifying which entry asked to be removed.
            OnRemoveRequest(this);
        }
    }
}
