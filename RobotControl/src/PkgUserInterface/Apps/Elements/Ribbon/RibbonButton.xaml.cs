using RobotControl.PkgUserInterface.Apps.Elements.Events;
using RobotControl.PkgUserInterface.Apps.Elements.Ribbon;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Apps.Elements.Ribbon
{
    /// <summary>
    /// Interaction logic for RibbonButton.xaml
    /// </summary>
    public partial class RibbonButton : UserControl, IRibbonTabItem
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
        public RibbonButton()
        {
            InitializeComponent();
        }

        public RibbonButton(string identifier, string label) {
            InitializeComponent(); 
            Identifier  = identifier;

            Text.Text   = label;
        }

        private void OnClick(object sender, RoutedEventArgs e) { 
            if (Identifier != null && Identifier.Length > 0) {
                RaiseAppUIEvent(new ClickEvent(Identifier, true));
            }
        } 

        public void SetVisible(bool isVisible) {
            Visibility = isVisible == true ? Visibility.Visible : Visibility.Collapsed;
        }
    }
}
