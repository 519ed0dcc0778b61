/*
 * Layout help for list views that show a GridView, such as the controller log: the last column
 * takes the width that the other columns leave free, so long texts use the whole view and no
 * horizontal scroll bar appears.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Column sizing of GridView list views.
    /// </summary>
    public static class ListViewBehaviors
    {
        /// <summary>
        /// Narrowest width given to the last column.
        /// </summary>
        private const double MinLastColumnWidth = 50;

        /// <summary>
        /// Kept free beside the columns, so rounding never brings up the horizontal scroll bar.
        /// </summary>
        private const double Spare = 6;

        /// <summary>
        /// Sets the last column's width to the list view's inner width (without a shown vertical
        /// scroll bar) minus the widths of the other columns, at least MinLastColumnWidth. Does
        /// nothing without a GridView or before the list view has a size.
        /// </summary>
        public static void UpdateColumnsWidth(ListView listView)
        {
            if (!(listView?.View is GridView gridView) || gridView.Columns.Count == 0 || listView.ActualWidth <= 0)
            {
                return;
            }

            Thickness border = listView.BorderThickness;
            double width = listView.ActualWidth - border.Left - border.Right;
            ScrollViewer scrollViewer = FindScrollViewer(listView);
            if (scrollViewer != null && scrollViewer.ComputedVerticalScrollBarVisibility == Visibility.Visible)
            {
                width -= SystemParameters.VerticalScrollBarWidth;
            }

            for (int i = 0; i < gridView.Columns.Count - 1; i++)
            {
                width -= gridView.Columns[i].ActualWidth;
            }
            gridView.Columns[gridView.Columns.Count - 1].Width = Math.Max(MinLastColumnWidth, width - Spare);
        }

        /// <summary>
        /// The first ScrollViewer in the visual tree below element (that of the list view's
        /// template), or null before the template is applied.
        /// </summary>
        private static ScrollViewer FindScrollViewer(DependencyObject element)
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(element); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(element, i);
                if (child is ScrollViewer scrollViewer)
                {
                    return scrollViewer;
                }
                ScrollViewer found = FindScrollViewer(child);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }
    }
}
