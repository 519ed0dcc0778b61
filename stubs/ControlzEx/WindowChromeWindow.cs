// Stand-in for ControlzEx's WindowChromeWindow: only the members RobotControl uses.
// It is a plain WPF window with the standard frame.
using System.Windows;
using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:controlzex", "ControlzEx")]

namespace ControlzEx
{
    public class WindowChromeWindow : Window
    {
    }
}
