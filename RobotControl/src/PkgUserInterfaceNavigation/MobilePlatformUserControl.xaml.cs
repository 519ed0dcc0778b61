/*
 * Hosts a map canvas and forwards its mouse and size events to a MapGraphics instance that draws
 * on it. The graphics follow the control's visibility. When the control is shown, the timer
 * starts, the canvas and info text appear, and the view transform is initialised. When it is
 * hidden, the timer stops and both are hidden again. The m_bActive flag keeps repeated visibility
 * events from starting or stopping the timer twice.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RobotControl.Kinematic;

namespace RobotControl.PkgUserInterfaceNavigation
{
    /// <summary>
    /// Interaction logic for MobilePlatformUserControl.xaml
    /// </summary>
    public partial class MobilePlatformUserControl : UserControl
    {
        private bool m_bActive;

        public MapGraphics map2DControl = new MapGraphics();

        public MobilePlatformUserControl()
        {
            InitializeComponent();

            // The canvas stays hidden until the control first becomes visible and
            // ActivateMapGraphics shows it.
            LayoutMap.Visibility = Visibility.Hidden;

            map2DControl.Init();
            map2DControl.m_Canvas = LayoutMap;

            IsVisibleChanged += OnIsVisibleChanged;
        }

        private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
                ActivateMapGraphics();
            else
                DeactivateMapGraphics();
        }

        private void ActivateMapGraphics()
        {
            // The wait cursor is popped in finally, so it is restored even if starting the
            // graphics throws.
            MainWindow.Instance.PushCursorWait();
            try
            {
                if (!m_bActive)
                {
                    m_bActive = true;
                    map2DControl.StartTimer();

                    LayoutMap.Visibility = Visibility.Visible;
                    MapInfoTextblock.Visibility = Visibility.Visible;

                    map2DControl.InitializeTransform();
                }
            }
            finally
            {
                MainWindow.Instance.PopCursor();
            }
        }

        private void DeactivateMapGraphics()
        {
            if (m_bActive)
            {
                m_bActive = false;
                map2DControl.StopTimer();

                LayoutMap.Visibility = Visibility.Hidden;
                MapInfoTextblock.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Preview events tunnel before child elements handle the input, so MapGraphics receives
        /// each mouse action on the canvas.
        /// </summary>
        private void LayoutMap_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            map2DControl.MyMapControl_MouseLeftButtonDown(sender, e);
        }

        private void LayoutMap_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            map2DControl.MyMapControl_MouseLeftButtonUp(sender, e);
        }

        private void LayoutMap_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            map2DControl.MyMapControl_MouseRightButtonDown(sender, e);
        }

        private void LayoutMap_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            map2DControl.MyMapControl_MouseRightButtonUp(sender, e);
        }

        private void LayoutMap_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            map2DControl.MyMapControl_MouseMove(sender, e);
        }

        private void LayoutMap_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            map2DControl.MyMapControl_MouseWheel(sender, e);
        }

        /// <summary>
        /// The transform is recomputed on every resize, so it follows the new canvas size.
        /// </summary>
        private void LayoutMap_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            map2DControl.InitializeTransform();
        }
    }
}
