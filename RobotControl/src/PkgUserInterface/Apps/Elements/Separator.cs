/*
 * Horizontal line separating rows of a layout; with a grid width of 2 it spans both columns of a
 * VerticalLayout.
 */
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Apps.Elements
{
    internal class Separator : AppUserControl
    {
        private readonly System.Windows.Controls.Separator UISeparator;

        public override UIElement MainControl => UISeparator;
        public override int GridWidth => 2;

        public Separator(string identifier = "") : base(identifier)
        {
            UISeparator = new System.Windows.Controls.Separator();
            if (identifier?.Length > 0)
            {
                UISeparator.Name = identifier;
            }
            UISeparator.Margin = DefaultMargin;
        }
    }
}
