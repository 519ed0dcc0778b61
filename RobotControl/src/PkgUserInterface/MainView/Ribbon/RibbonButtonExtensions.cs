using System.Windows;
using System.Windows.Media;

namespace RobotControl.PkgUserInterface.MainView.Ribbon
{
    /// <summary>
    /// Extensions for ribbon buttons.
    /// </summary>
    public class RibbonButtonExtensions
    {
        public static readonly DependencyProperty IconActiveProperty = DependencyProperty.RegisterAttached(
            "IconActive", typeof(ImageSource), typeof(RibbonButtonExtensions), new PropertyMetadata(default(ImageSource)));

        /// <summary>
        /// Sets icon for when the control is active
        /// </summary>
        public static void SetIconActive(UIElement element, ImageSource value)
        {
            element.SetValue(IconActiveProperty, value);
        }

        /// <summary>
        /// Gets icon for when the control is active
        /// </summary>
        public static ImageSource GetIconActive(UIElement element)
        {
            return (ImageSource)element.GetValue(IconActiveProperty);
        }

        public static readonly DependencyProperty IconInactiveProperty = DependencyProperty.RegisterAttached(
            "IconInactive", typeof(ImageSource), typeof(RibbonButtonExtensions), new PropertyMetadata(default(ImageSource)));

        /// <summary>
        /// Sets icon for when the control is inactive
        /// </summary>
        public static void SetIconInactive(UIElement element, ImageSource value)
        {
            element.SetValue(IconInactiveProperty, value);
        }

        /// <summary>
        /// Gets icon for when the control is inactive
        /// </summary>
        public static ImageSource GetIconInactive(UIElement element)
        {
            return (ImageSource)element.GetValue(IconInactiveProperty);
        }

    }
}
