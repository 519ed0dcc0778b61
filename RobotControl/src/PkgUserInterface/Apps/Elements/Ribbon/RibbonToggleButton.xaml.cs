/*
 * A ribbon toggle control that turns its checked and unchecked transitions into ToggleEvent
 * notifications carrying its Identifier and hands them to UIEvent subscribers. The
 * identifier-and-label constructor sets both the identifier and the displayed text. The
 * parameterless constructor leaves Identifier empty, so the guards in both handlers keep that
 * control from raising any event.
 */
using RobotControl.PkgUserInterface.Apps.Elements.Events;
using RobotControl.PkgUserInterface.Apps.Elements.Ribbon;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Apps.Elements.Ribbon
{
    /// <summary>
    /// Interaction logic for RibbonToggleButton.xaml
    /// </summary>
    public partial class RibbonToggleButton : UserControl, IRibbonTabItem
    { 

        /// <summary>
        /// Class Variables
        /// </summary>
        public string Identifier { get; private set; } = "";

        /// <summary>
        /// UI Event
        /// </summary>
        public event AppUIEventHandler UIEvent;

        /// <summary>
        /// Sends a AppUIEvent to the one who needs it
        /// </summary>
        /// <param name="appEvent">A class which represents the event</param> 
        protected void RaiseAppUIEvent(AppUIEvent appEvent)
        {
            // With no subscribers attached, the event is simply dropped.
            UIEvent?.Invoke(appEvent);
        }

        /// <summary>
        /// Init
        /// </summary>
        public RibbonToggleButton()
        {
            InitializeComponent();
        }

        public RibbonToggleButton(string identifier, string label) {
            InitializeComponent(); 
            Identifier  = identifier;

            Text.Text   = label;
        }


        public void SetChecked(bool isChecked) {
            Btn.IsChecked = isChecked;
        } 

        private void OnChecked(object sender, RoutedEventArgs e) {
            if (Identifier != null && Identifier.Length > 0) {
                // The state is reported as a fixed true for the checked transition instead of
                // being read back from the button.
                RaiseAppUIEvent(new ToggleEvent(Identifier, true));
            }
        }

        private void OnUnchecked(object sender, RoutedEventArgs e) {
            if (Identifier != null && Identifier.Length > 0) {
                // Mirrors the checked handler and reports a fixed false.
                RaiseAppUIEvent(new ToggleEvent(Identifier, false));
            }
        }

        public void SetVisible(bool isVisible) {
            Visibility = isVisible == true ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
