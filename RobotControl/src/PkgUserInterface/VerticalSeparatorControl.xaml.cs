using System.Windows.Controls;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// A thin vertical line between groups of controls; callers hide it with Visibility.
    /// </summary>
    public partial class VerticalSeparatorControl : UserControl
    {
        public VerticalSeparatorControl()
        {
            InitializeComponent();
        }
    }
}
