/*
 * Hosts the ribbon's tab strip, which shows one built-in tab or one registered app tab at a time
 * inside a horizontal scroll area. The strip is driven by arrow buttons, the mouse wheel and a
 * hide/show toggle. Every Show method collapses all other tabs, makes the outer grid visible and
 * then calls UpdateMinHeight, which gives every tab the tallest height seen so far. App tabs are
 * kept in a dictionary by id and also added as children of the AppRibbons panel, so AddAppRibbon
 * and RemoveAppRibbon must keep both in step. The visibility of the scroll buttons is recomputed
 * from the ScrollViewer's extent and offset whenever it reports a scroll change.
 */
using RobotControl.Kinematic;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RobotControl.PkgUserInterface.Apps.Elements.Ribbon;

namespace RobotControl.PkgUserInterface.MainView.Ribbon
{
    /// <summary>
    /// Interaction logic for Ribbon.xaml
    /// </summary>
    public partial class Ribbon : UserControl
    {
        /// <summary>
        /// Distance in device-independent pixels moved by one arrow click or one wheel notch,
        /// whatever the wheel delta's size.
        /// </summary>
        private static readonly double ScrollSpeed = 40.0;
        /// <summary>
        /// Largest ActualHeight seen on any visible tab so far. It only ever grows, so the ribbon
        /// never shrinks when switching to a shorter tab.
        /// </summary>
        private double m_minHeight;

        /// <summary>
        /// Registered app tabs by id. Every entry is also a child of the AppRibbons panel, and the
        /// add and remove methods keep the two in step.
        /// </summary>
        private readonly Dictionary<string, AppDefinedRibbon> m_appRibbons = new Dictionary<string, AppDefinedRibbon>();

        public Ribbon()
        {
            InitializeComponent();
            // Starts fully collapsed, so nothing appears until one of the Show methods is called.
            HideRibbon();
        }

        private void TabButtonScrollLeft_Click(object sender, RoutedEventArgs e)
        {
            // Only scrolls while not already at the left edge.
            if (this.TabButtonScrollView.HorizontalOffset > 0)
            {
                this.TabButtonScrollView.ScrollToHorizontalOffset(this.TabButtonScrollView.HorizontalOffset - ScrollSpeed);
            }
        }

        private void TabButtonScrollRight_Click(object sender, RoutedEventArgs e)
        {
            // ScrollableWidth is the largest valid offset, so this stops stepping right once the
            // end is reached.
            if (this.TabButtonScrollView.HorizontalOffset < this.TabButtonScrollView.ScrollableWidth)
            {
                this.TabButtonScrollView.ScrollToHorizontalOffset(this.TabButtonScrollView.HorizontalOffset + ScrollSpeed);
            }
        }

        private void TabButtonScrollView_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Before the control is loaded, events whose viewport and extent width changes are
            // both below 0.1 are skipped. Once it is loaded, every event recomputes the buttons.
            if (!IsLoaded && e.ViewportWidthChange < 0.1 && e.ExtentWidthChange < 0.1)
            {
                return;
            }

            this.UpdateMenuBarScrollButtonVisibility();
        }

        private void TabButtonScrollView_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only the sign of Delta is used: turning the wheel toward the user (negative) scrolls
            // right, and any other turn scrolls left, 40 pixels per event.
            if (e.Delta < 0)
            {
                this.TabButtonScrollView.ScrollToHorizontalOffset(this.TabButtonScrollView.HorizontalOffset + ScrollSpeed);
            }
            else
            {
                this.TabButtonScrollView.ScrollToHorizontalOffset(this.TabButtonScrollView.HorizontalOffset - ScrollSpeed);
            }

            // Marks the wheel event handled so no parent also scrolls on it.
            e.Handled = true;
        }

        private void UpdateMenuBarScrollButtonVisibility()
        {
            // Scrolling is needed when the tabs are wider than the grid minus both arrow buttons.
            // For example, with a grid of 800 and buttons of 20 each, 760 is available, so an
            // extent of 900 needs scrolling.
            bool isScrollingRequired = this.RibbonGrid.ActualWidth - this.TabButtonScrollLeft.ActualWidth - this.TabButtonScrollRight.ActualWidth < this.TabButtonScrollView.ExtentWidth;
            // A one-pixel tolerance absorbs fractional offsets near either end.
            bool isBeginningOfList = this.TabButtonScrollView.HorizontalOffset < 1;
            bool isEndOfList = this.TabButtonScrollView.HorizontalOffset > (this.TabButtonScrollView.ScrollableWidth - 1);

            // Hidden keeps the arrow's layout space at the ends of the list, so the strip does not
            // jump while scrolling.
            Visibility visibilityLeft = isBeginningOfList ? Visibility.Hidden : Visibility.Visible;
            Visibility visibilityRight = isEndOfList ? Visibility.Hidden : Visibility.Visible;

            // With no scrolling needed, both arrows are collapsed and the ScrollViewer gets their
            // width.
            this.TabButtonScrollLeft.Visibility = isScrollingRequired ? visibilityLeft : Visibility.Collapsed;
            this.TabButtonScrollRight.Visibility = isScrollingRequired ? visibilityRight : Visibility.Collapsed;
        }

        private void bHide_Click(object sender, RoutedEventArgs e)
        {
            // Hides only the tab content row. MainGrid stays visible, so the toggle button row
            // remains and bShow can bring the content back.
            this.RibbonGrid.Visibility = Visibility.Collapsed;
            this.bHide.Visibility = Visibility.Collapsed;
            this.bShow.Visibility = Visibility.Visible;
        }

        private void bShow_Click(object sender, RoutedEventArgs e)
        {
            this.RibbonGrid.Visibility = Visibility.Visible;
            this.bHide.Visibility = Visibility.Visible;
            this.bShow.Visibility = Visibility.Collapsed;
        }

        public void HideRibbon()
        {
            // Collapses the whole control, including the hide/show buttons, unlike bHide_Click.
            this.MainGrid.Visibility = Visibility.Collapsed;
            this.RibbonView.Visibility = Visibility.Collapsed;
            this.RibbonMotion.Visibility = Visibility.Collapsed;
            this.RibbonMobilePlatform.Visibility = Visibility.Collapsed;
            this.RibbonExtras.Visibility = Visibility.Collapsed;
            this.RibbonExpert.Visibility = Visibility.Collapsed;
            this.RibbonHelp.Visibility = Visibility.Collapsed;
            this.CollapseAppTabs();
        }

        /// <summary>
        /// Each Show method makes exactly one built-in tab visible, collapses the others and every
        /// app tab, and then recomputes the shared minimum height after the visibility changes.
        /// </summary>
        public void ShowView()
        {
            this.RibbonView.Visibility = Visibility.Visible;
            this.RibbonMotion.Visibility = Visibility.Collapsed;
            this.RibbonMobilePlatform.Visibility = Visibility.Collapsed;
            this.RibbonExtras.Visibility = Visibility.Collapsed;
            this.RibbonExpert.Visibility = Visibility.Collapsed;
            this.RibbonHelp.Visibility = Visibility.Collapsed;
            this.MainGrid.Visibility = Visibility.Visible;
            this.CollapseAppTabs();
            UpdateMinHeight();
        }

        public void ShowMotion()
        {
            this.RibbonView.Visibility = Visibility.Collapsed;
            this.RibbonMotion.Visibility = Visibility.Visible;
            this.RibbonMobilePlatform.Visibility = Visibility.Collapsed;
            this.RibbonExtras.Visibility = Visibility.Collapsed;
            this.RibbonExpert.Visibility = Visibility.Collapsed;
            this.RibbonHelp.Visibility = Visibility.Collapsed;
            this.MainGrid.Visibility = Visibility.Visible;
            this.CollapseAppTabs();
            UpdateMinHeight();
        }

        public void ShowMobilePlatform()
        {
            this.RibbonView.Visibility = Visibility.Collapsed;
            this.RibbonMotion.Visibility = Visibility.Collapsed;
            this.RibbonMobilePlatform.Visibility = Visibility.Visible;
            this.RibbonExtras.Visibility = Visibility.Collapsed;
            this.RibbonExpert.Visibility = Visibility.Collapsed;
            this.RibbonHelp.Visibility = Visibility.Collapsed;
            this.MainGrid.Visibility = Visibility.Visible;
            this.CollapseAppTabs();
            UpdateMinHeight();
        }

        public void ShowExtras()
        {
            this.RibbonView.Visibility = Visibility.Collapsed;
            this.RibbonMotion.Visibility = Visibility.Collapsed;
            this.RibbonMobilePlatform.Visibility = Visibility.Collapsed;
            this.RibbonExtras.Visibility = Visibility.Visible;
            this.RibbonExpert.Visibility = Visibility.Collapsed;
            this.RibbonHelp.Visibility = Visibility.Collapsed;
            this.MainGrid.Visibility = Visibility.Visible;
            this.CollapseAppTabs();
            UpdateMinHeight();
        }

        public void ShowExpert()
        {
            this.RibbonView.Visibility = Visibility.Collapsed;
            this.RibbonMotion.Visibility = Visibility.Collapsed;
            this.RibbonMobilePlatform.Visibility = Visibility.Collapsed;
            this.RibbonExtras.Visibility = Visibility.Collapsed;
            this.RibbonExpert.Visibility = Visibility.Visible;
            this.RibbonHelp.Visibility = Visibility.Collapsed;
            this.MainGrid.Visibility = Visibility.Visible;
            this.CollapseAppTabs();
            UpdateMinHeight();
        }

        public void ShowHelp()
        {
            this.RibbonView.Visibility = Visibility.Collapsed;
            this.RibbonMotion.Visibility = Visibility.Collapsed;
            this.RibbonMobilePlatform.Visibility = Visibility.Collapsed;
            this.RibbonExtras.Visibility = Visibility.Collapsed;
            this.RibbonExpert.Visibility = Visibility.Collapsed;
            this.RibbonHelp.Visibility = Visibility.Visible;
            this.MainGrid.Visibility = Visibility.Visible;
            this.CollapseAppTabs();
            UpdateMinHeight();
        }

        /// <summary>
        /// Collapses every UserControl child of AppRibbons except the given one, which is left
        /// unchanged. With the default null, all app tabs are collapsed, and children that are not
        /// UserControls are never touched.
        /// </summary>
        private void CollapseAppTabs(UserControl except = null)
        {
            foreach (var child in this.AppRibbons.Children)
            {
                if (child != except)
                {
                    if (child is UserControl uc)
                    {
                        uc.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        public bool ShowApp(string id)
        {
            // An unknown id returns false and leaves the current tab as it was. A null id throws
            // from the dictionary lookup.
            if (!m_appRibbons.ContainsKey(id))
            {
                return false;
            }

            AppDefinedRibbon ribbon = m_appRibbons[id];
            this.RibbonView.Visibility = Visibility.Collapsed;
            this.RibbonMotion.Visibility = Visibility.Collapsed;
            this.RibbonMobilePlatform.Visibility = Visibility.Collapsed;
            this.RibbonExtras.Visibility = Visibility.Collapsed;
            this.RibbonExpert.Visibility = Visibility.Collapsed;
            this.RibbonHelp.Visibility = Visibility.Collapsed;
            this.MainGrid.Visibility = Visibility.Visible;
            // The chosen ribbon is excluded from the collapse and then made visible, so the other
            // app tabs end up hidden.
            this.CollapseAppTabs(ribbon);
            ribbon.Visibility = Visibility.Visible;
            UpdateMinHeight();
            return true;
        }

        public void AddAppRibbon(string id, AppDefinedRibbon ribbon)
        {
            // Registering an existing id replaces it: the old ribbon is removed from both the
            // dictionary and the panel first.
            if (m_appRibbons.ContainsKey(id))
            {
                this.RemoveAppRibbon(id);
            }

            // A ribbon instance that is already a child under another id is silently not
            // registered. Re-adding the same instance under its own id still works, because the
            // removal above has already taken it out of the panel.
            if (!this.AppRibbons.Children.Contains(ribbon))
            {
                this.m_appRibbons.Add(id, ribbon);
                this.AppRibbons.Children.Add(ribbon);
            }
        }

        public void RemoveAppRibbon(string id)
        {
            // An unknown id is a no-op.
            if (m_appRibbons.ContainsKey(id))
            {
                // The panel child is removed before the dictionary entry, so neither keeps a
                // ribbon the other has dropped.
                UserControl ribbon = m_appRibbons[id];
                if (this.AppRibbons.Children.Contains(ribbon))
                {
                    this.AppRibbons.Children.Remove(ribbon);
                }

                m_appRibbons.Remove(id);
            }
        }

        private void UpdateMinHeight()
        {
            // First pass: raise m_minHeight to the tallest visible Control among the built-in
            // tabs. The AppRibbons panel is not a Control, so it is skipped here and its children
            // are scanned separately.
            foreach (var child in this.RibbonsStackPanel.Children)
            {
                if (child is Control ctrl)
                {
                    if (ctrl.IsVisible && m_minHeight < ctrl.ActualHeight)
                    {
                        m_minHeight = ctrl.ActualHeight;
                    }
                }
            }

            foreach (var child in this.AppRibbons.Children)
            {
                if (child is Control ctrl)
                {
                    if (ctrl.IsVisible && m_minHeight < ctrl.ActualHeight)
                    {
                        m_minHeight = ctrl.ActualHeight;
                    }
                }
            }

            // Second pass: apply the maximum to every tab, visible or not. For example, if
            // m_minHeight is 90 and the shown tab measures 120, all tabs get MinHeight 120, and a
            // later 100-high tab stays at 120.
            foreach (var child in this.RibbonsStackPanel.Children)
            {
                if (child is Control ctrl)
                {
                    ctrl.MinHeight = m_minHeight;
                }
            }

            foreach (var child in this.AppRibbons.Children)
            {
                if (child is Control ctrl)
                {
                    ctrl.MinHeight = m_minHeight;
                }
            }
        }
    }
}
