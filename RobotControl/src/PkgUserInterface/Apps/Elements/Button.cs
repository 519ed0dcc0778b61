/*
 * Wraps a WPF button whose caption is the label and reports each click as a ClickEvent carrying
 * the element's name.
 */
using System.Windows;
using System.Windows.Controls;
using RobotControl.PkgUserInterface.Apps.Elements.Events;

namespace RobotControl.PkgUserInterface.Apps.Elements {
    internal class Button : AppUserControl {
        /* Member */
        private readonly System.Windows.Controls.Button UIButton;

        /* Properties */
        public override UIElement MainControl { get { return this.UIButton; } }

        /// <summary>
        /// Spans two grid columns instead of the base value of 1.
        /// </summary>
        public override int GridWidth => 2;

        /* Constructor */
        public Button(string identifier, string label) : base(identifier) {
            /* Create UI element */
            UIButton = new System.Windows.Controls.Button();

            // The label is not passed to the base class, so no separate label TextBlock exists;
            // the text appears as the button's content.
            if (identifier?.Length > 0) {
                this.UIButton.Name = identifier;
            }

            this.UIButton.Style = (Style)MainWindow.Instance.FindResource("StandardButton");
            this.UIButton.VerticalAlignment = VerticalAlignment.Center;

            this.UIButton.Content = label;

            /* Add event callback */
            this.UIButton.Click += this.OnClick;
        }

        private void OnClick(object sender, RoutedEventArgs e) {
            // A button without a name raises no event, since there would be no name to report.
            if (!string.IsNullOrEmpty(Identifier)) {
                RaiseAppUIEvent(new ClickEvent(Identifier, true));
            }
        }
    }
}
