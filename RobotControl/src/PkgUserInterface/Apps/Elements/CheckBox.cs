/*
 * Wraps a WPF check box with an optional label from the base class. It turns the box's Checked and
 * Unchecked events into ToggleEvents carrying the element's name and the new state. SetChecked
 * lets code change the state from outside.
 */
using System.Windows;
using RobotControl.PkgUserInterface.Apps.Elements.Events;
using WPFCheckBox = System.Windows.Controls.CheckBox;

namespace RobotControl.PkgUserInterface.Apps.Elements {
    internal class CheckBox : AppUserControl {
        /* Member */
        private readonly WPFCheckBox UICheckBox;

        /* Properties */
        public override UIElement MainControl { get { return this.UICheckBox; } }

        /* Constructor */
        public CheckBox(string identifier, string label, bool isChecked = false) : base(identifier, label) {
            /* Create UI element */
            this.UICheckBox = new WPFCheckBox();

            if (identifier?.Length > 0) {
                this.UICheckBox.Name = identifier;
            }

            this.UICheckBox.Margin = DefaultMargin;
            this.UICheckBox.VerticalAlignment = VerticalAlignment.Center;
            this.UICheckBox.HorizontalAlignment = HorizontalAlignment.Left;
            // The initial state is set before the handlers are attached, so it raises no event.
            this.UICheckBox.IsChecked = isChecked;

            /* Add event callback */
            this.UICheckBox.Checked += this.OnChecked;
            // Both directions are reported, each as its own ToggleEvent value.
            this.UICheckBox.Unchecked += this.OnUnchecked;
        }

        /* Callback when user toggles checkbox */
        private void OnChecked(object sender, RoutedEventArgs e) {
            // A check box without a name raises no event.
            if (!string.IsNullOrEmpty(this.Identifier)) {
                this.RaiseAppUIEvent(new ToggleEvent(this.Identifier, true));
            }
        }

        /* Callback when user toggles checkbox */
        private void OnUnchecked(object sender, RoutedEventArgs e) {
            if (!string.IsNullOrEmpty(this.Identifier)) {
                this.RaiseAppUIEvent(new ToggleEvent(this.Identifier, false));
            }
        }

        /* Method for setting checkbox*/
        public void SetChecked(bool state) {
            // WPF fires Checked or Unchecked when IsChecked changes in code, so a real state
            // change here also raises a ToggleEvent. Setting the current state again fires
            // nothing.
            this.UICheckBox.IsChecked = state;
        }
    }
}
