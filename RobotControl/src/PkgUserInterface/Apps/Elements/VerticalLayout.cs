/*
 * Stacks child controls one per row in a grid, lining labels up in a shared column, and passes
 * every child's UI events on to its own subscribers. Each AddElement call appends an auto-height
 * row, and the child's GridWidth decides whether its label and control take separate columns or
 * its control spans both.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Apps.Elements
{
    internal class VerticalLayout : AppUserControl, IAppLayoutControl
    {
        private readonly Grid UIGrid;

        public override UIElement MainControl => UIGrid;
        public override int GridWidth => LabelControl == null ? 2 : 1;

        private readonly List<AppUserControl> elements = new List<AppUserControl>();

        public VerticalLayout(string identifier = "", string label = null) : base(identifier, label)
        {
            UIGrid = new Grid();
            if(identifier?.Length > 0)
            {
                UIGrid.Name = identifier;
            }
            UIGrid.Margin = DefaultMargin;
            UIGrid.VerticalAlignment = VerticalAlignment.Center;

            // Column 0 holds labels and column 1 holds the controls; both size to content, while
            // the third column is given a star weight of 0.
            ColumnDefinition colLabels = new ColumnDefinition();
            ColumnDefinition colMargin = new ColumnDefinition();
            ColumnDefinition colControls = new ColumnDefinition();
            colLabels.Width = GridLength.Auto;
            colMargin.Width = GridLength.Auto;
            colControls.Width = new GridLength(0, GridUnitType.Star);
            UIGrid.ColumnDefinitions.Add(colLabels);
            UIGrid.ColumnDefinitions.Add(colMargin);
            UIGrid.ColumnDefinitions.Add(colControls);
        }

        public void AddElement(AppUserControl appUserControl)
        {
            RowDefinition rowDefinition = new RowDefinition();
            rowDefinition.Height = GridLength.Auto;
            // A new row per element, so the row index equals the element's position: the third
            // element added goes into row 2.
            UIGrid.RowDefinitions.Add(rowDefinition);
            elements.Add(appUserControl);

            // A width-1 element puts its label in column 0 and its control in column 1; if it has
            // no label, column 0 of that row stays empty.
            if(appUserControl.GridWidth == 1)
            {
                if(appUserControl.LabelControl != null)
                {
                    UIGrid.Children.Add(appUserControl.LabelControl);
                    System.Windows.Controls.Grid.SetRow(appUserControl.LabelControl, elements.Count - 1);
                    System.Windows.Controls.Grid.SetColumn(appUserControl.LabelControl, 0);
                }
                UIGrid.Children.Add(appUserControl.MainControl);
                System.Windows.Controls.Grid.SetRow(appUserControl.MainControl, elements.Count - 1);
                System.Windows.Controls.Grid.SetColumn(appUserControl.MainControl, 1);
            }
            else
            {
                UIGrid.Children.Add(appUserControl.MainControl);
                System.Windows.Controls.Grid.SetRow(appUserControl.MainControl, elements.Count - 1);
                System.Windows.Controls.Grid.SetColumn(appUserControl.MainControl, 0);
                // Wider elements such as Separator or GroupBox start at column 0 and span both the
                // label and control columns.
                System.Windows.Controls.Grid.SetColumnSpan(appUserControl.MainControl, 2);
            }
            appUserControl.UIEvent += RaiseAppUIEvent;
        }
    }
}
