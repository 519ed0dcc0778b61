// Stand-in for the Fluent.Ribbon controls (namespace Fluent): only the members RobotControl uses.
// The controls are plain WPF controls without the ribbon look; a ribbon button shows its Header as content.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("urn:fluent-ribbon", "Fluent")]

namespace Fluent
{
    /// <summary>
    /// Holds no ribbon. RobotControl only uses the type to find this assembly and its embedded
    /// GeneratorParameters.json.
    /// </summary>
    public class Ribbon : Control
    {
    }

    /// <summary>Button sizes a ribbon can lay out.</summary>
    public enum RibbonControlSize
    {
        Small,
        Large,
    }

    /// <summary>A plain window that keeps the WindowCommands it is given.</summary>
    public class RibbonWindow : Window
    {
        public WindowCommands WindowCommands { get; set; }
    }

    /// <summary>The caption buttons of a RibbonWindow; it has no template here.</summary>
    public class WindowCommands : Control
    {
    }

    /// <summary>A ribbon tab: Header plus the groups, which are laid out side by side.</summary>
    public class RibbonTabItem : HeaderedItemsControl
    {
        static RibbonTabItem()
        {
            ItemsPanelProperty.OverrideMetadata(typeof(RibbonTabItem), new FrameworkPropertyMetadata(HorizontalPanel()));
        }

        public ItemCollection Groups => this.Items;

        internal static ItemsPanelTemplate HorizontalPanel()
        {
            var panel = new FrameworkElementFactory(typeof(StackPanel));
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
            var template = new ItemsPanelTemplate(panel);
            template.Seal();
            return template;
        }
    }

    /// <summary>A group of ribbon controls under a Header, laid out side by side.</summary>
    public class RibbonGroupBox : HeaderedItemsControl
    {
        static RibbonGroupBox()
        {
            ItemsPanelProperty.OverrideMetadata(typeof(RibbonGroupBox), new FrameworkPropertyMetadata(RibbonTabItem.HorizontalPanel()));
        }
    }

    /// <summary>A WPF button whose Header is its content.</summary>
    public class Button : System.Windows.Controls.Button
    {
        public object Header
        {
            get => this.Content;
            set => this.Content = value;
        }

        public RibbonControlSize Size { get; set; }
    }

    /// <summary>A WPF toggle button whose Header is its content.</summary>
    public class ToggleButton : System.Windows.Controls.Primitives.ToggleButton
    {
        public object Header
        {
            get => this.Content;
            set => this.Content = value;
        }

        public RibbonControlSize Size { get; set; }
    }
}
