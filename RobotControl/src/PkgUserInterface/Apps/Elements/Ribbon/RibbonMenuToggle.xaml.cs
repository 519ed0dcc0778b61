using RobotControl.PkgUserInterface.Apps.Elements.Events;
using RobotControl.PkgUserInterface.Apps.Elements.Ribbon;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Apps.Elements.Ribbon
{
    /// <summary>
    /// Interaction logic for RibbonMenuToggle.xaml
    /// </summary>
    public partial class RibbonMenuToggle : UserControl, IRibbonTabItem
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
            UIEvent?.Invoke(appEvent);
        }

        /// <summary>
        /// Init
        /// </summary>
        public RibbonMenuToggle(string identifier, string label)
        {
            InitializeComponent(); 
            Identifier = identifier;

            ButtonText.Text = label; 
        }

        public void SetVisible(bool isVisible) {
            Visibility = isVisible == true ? Visibility.Visible : Visibility.Collapsed;
        } 

        private void Button_Checked(object sender, RoutedEventArgs e) {
            RaiseAppUIEvent(new ToggleEvent(Identifier, Button.IsChecked ?? false));
        }

        private void Button_Unchecked(object sender, RoutedEventArgs e) {
			RaiseAppUIEvent(new ToggleEvent(Identifier, Button.IsChecked ?? false));
		}
    }
}
