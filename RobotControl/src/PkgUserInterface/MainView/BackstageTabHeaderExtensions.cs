/*
 * Defines two attached properties, IconLight and IconDark, that let any UIElement carry a pair of
 * image sources, read and written only through the static Get and Set accessors.
 */
using System.Windows;
using System.Windows.Media;

namespace RobotControl.PkgUserInterface.MainView
{
    public class BackstageTabHeaderExtensions
    {
        /// <summary>
        /// Registered with a null default, so GetIconLight returns null for an element on which
        /// SetIconLight was never called.
        /// </summary>
        public static readonly DependencyProperty IconLightProperty =
            DependencyProperty.RegisterAttached("IconLight",
                typeof(ImageSource), typeof(BackstageTabHeaderExtensions), new PropertyMetadata(default(ImageSource)));

        public static void SetIconLight(UIElement element, ImageSource value)
        {
            element.SetValue(IconLightProperty, value);
        }

        public static ImageSource GetIconLight(UIElement element)
        {
            return (ImageSource) element.GetValue(IconLightProperty);
        }
        
        /// <summary>
        /// Same shape as IconLight but stored separately, so setting one icon leaves the other
        /// unset.
        /// </summary>
        public static readonly DependencyProperty IconDarkProperty =
            DependencyProperty.RegisterAttached("IconDark",
                typeof(ImageSource), typeof(BackstageTabHeaderExtensions), new PropertyMetadata(default(ImageSource)));

        public static void SetIconDark(UIElement element, ImageSource value)
        {
            element.SetValue(IconDarkProperty, value);
        }

        public static ImageSource GetIconDark(UIElement element)
        {
            return (ImageSource) element.GetValue(IconDarkProperty);
        }
    }
}
