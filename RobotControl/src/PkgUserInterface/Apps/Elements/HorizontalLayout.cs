/*
 * Lays child controls out left to right in a horizontal StackPanel, putting each child's label
 * right before its control, and passes every child's UI events on to its own subscribers.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Apps.Elements
{
    internal class HorizontalLayout : AppUserControl, IAppLayoutControl
    {
        private StackPanel UIStackPanel;

        public override UIElement MainControl => UIStackPanel;
        /// <summary>
        /// Without its own label the layout takes both columns of a parent VerticalLayout; with
        /// one, it takes only the control column.
        /// </summary>
        public override int GridWidth => LabelControl == null ? 2 : 1;

        private readonly List<AppUserControl> elements = new List<AppUserControl>();

        public HorizontalLayout(string identifier = "", string label = null) : base(identifier, label)
        {
            UIStackPanel = new StackPanel();
            if(identifier?.Length > 0)
            {
                UIStackPanel.Name = identifier;
            }
            UIStackPanel.Orientation = System.Windows.Controls.Orientation.Horizontal;
            UIStackPanel.VerticalAlignment = VerticalAlignment.Center;
        }

        public void AddElement(AppUserControl appUserControl)
        {
            elements.Add(appUserControl);

            // Children without a label add only their main control.
            if(appUserControl.LabelControl != null)
            {
                UIStackPanel.Children.Add(appUserControl.LabelControl);
            }

            UIStackPanel.Children.Add(appUserControl.MainControl);
            appUserControl.UIEvent += RaiseAppUIEvent;
        }
    }
}
