/*
 * Jog panel for Cartesian tool mode: one row per axis X, Y, Z, A, B, C with a - and a + button;
 * the pose values stay hidden, as the TCP's pose in its own frame is always zero. While the panel
 * is visible a timer refreshes the view model from the robot's state (see Jogging.UpdateCartesian).
 * Holding a button moves the TCP along or about that tool frame axis; hiding the panel stops it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace RobotControl.PkgUserInterface.HoverArea.Jog
{
    /// <summary>
    /// Jogs the TCP in the tool frame.
    /// </summary>
    public partial class JogToolControl : UserControl
    {
        public JogToolControl()
        {
            InitializeComponent();

            Jogging.RefreshWhileVisible(this, UpdateValues);
        }

        private void UpdateValues()
        {
            Jogging.UpdateCartesian((JogCartBaseControl_ViewModel)DataContext, false);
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
