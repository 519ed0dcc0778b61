/*
 * Jog panel for Cartesian base mode: one row per axis X, Y, Z, A, B, C with a - and a + button and
 * the TCP's current pose in the base frame. While the panel is visible a timer refreshes the view
 * model from the robot's state (see Jogging.UpdateCartesian). Holding a button moves the TCP along
 * or about that base frame axis; hiding the panel stops it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RobotControl.PkgUserInterface.HoverArea.Jog
{
    /// <summary>
    /// Jogs the TCP in the base frame.
    /// </summary>
    public partial class JogCartesianControl : UserControl
    {
        public JogCartesianControl()
        {
            InitializeComponent();

            Jogging.RefreshWhileVisible(this, UpdateValues);
        }

        private void UpdateValues()
        {
            Jogging.UpdateCartesian((JogCartBaseControl_ViewModel)DataContext, true);
        }

        private void JogButton_Down(object sender, MouseButtonEventArgs e)
        {
            Jogging.Press(sender);
        }

        private void JogButton_Up(object sender, MouseEventArgs e)
        {
            Jogging.Release();
        }
    }
}
