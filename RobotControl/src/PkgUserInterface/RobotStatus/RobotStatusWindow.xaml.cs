/*
 * Hosts the robot status window; its only logic is loading its XAML layout, with window behaviour
 * coming from the WindowChromeWindow base class.
 */
namespace RobotControl.PkgUserInterface.RobotStatus
{
    using ControlzEx;
    using System.Windows;
    using RobotControl.PkgUserInterface;

    /// <summary>
    /// Interaction logic for RobotStatusWindow.xaml
    /// </summary>
    public partial class RobotStatusWindow : WindowChromeWindow
    {
        public RobotStatusWindow()
        {
            this.InitializeComponent();
        }
    }
}
