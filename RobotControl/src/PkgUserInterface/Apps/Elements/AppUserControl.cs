/*
 * Base class for app UI elements. It holds the element's name, its WPF control and an optional
 * label TextBlock, and lets subclasses report user actions through UIEvent. SetVisible shows or
 * hides the control and the label together.
 */
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Apps.Elements {
    public class AppUserControl {
        /// <summary>
        /// Shared 4-unit margin for subclasses.
        /// </summary>
        protected static readonly Thickness DefaultMargin = new(4);

        public string Identifier { get; private set; }

        /// <summary>
        /// Subclasses return their own WPF control here; it stays null unless a subclass sets or
        /// overrides it.
        /// </summary>
        public virtual UIElement MainControl { get; protected set; }

        public System.Windows.Controls.TextBlock LabelControl { get; private set; }

        /// <summary>
        /// Number of grid columns the element reports: 1 unless overridden, as Button does with 2.
        /// </summary>
        public virtual int GridWidth => 1;

        public delegate void AppUIEventHandler(Events.AppUIEvent appEvent);
        public event AppUIEventHandler UIEvent;

        protected void RaiseAppUIEvent(Events.AppUIEvent appEvent) {
            this.UIEvent?.Invoke(appEvent);
        }

        public void SetVisible(bool isVisible) {
            /* Set main control */
            if (this.MainControl != null) {
                // Collapsed rather than Hidden, so a hidden element takes up no layout space.
                this.MainControl.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }

            /* Set label */
            if (this.LabelControl != null) {
                this.LabelControl.Visibility = isVisible ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        public AppUserControl(string identifier, string label = null) {
            Identifier = identifier;

            /* Create WPF objects if label is given */
            if (!string.IsNullOrEmpty(label)) {
                LabelControl = new System.Windows.Controls.TextBlock {
                    Text = label,
                    Style = (Style)MainWindow.Instance.FindResource("ConfigLabel")
                };
            }
            else {
                LabelControl = null;
            }
        }
    }
}
