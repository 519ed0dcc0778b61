/*
 * The panel of one station in the initial mapping options; InitiallMappingOptions_ViewModel keeps
 * one per station. No caller sets or reads anything on it, so the panel is empty.
 */
using System.Windows.Controls;

namespace RobotControl.PkgUserInterfaceNavigation
{
    /// <summary>
    /// Interaction logic for StationOptionsUserControl.xaml
    /// </summary>
    public partial class StationOptionsUserControl : UserControl
    {
        public StationOptionsUserControl()
        {
            InitializeComponent();
        }
    }
}
