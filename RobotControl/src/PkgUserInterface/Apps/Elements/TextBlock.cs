/*
 * Static text styled with the "ConfigLabel" resource; it raises no events and can only be changed
 * from code through SetText. It spans both layout columns unless it has a label.
 */
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Apps.Elements
{
    internal class TextBlock : AppUserControl
    {
        private readonly System.Windows.Controls.TextBlock UITextBlock;

        public override System.Windows.UIElement MainControl => UITextBlock;
        public override int GridWidth => LabelControl == null ? 2 : 1;

        public TextBlock(string identifier, string text, string label = null) : base(identifier, label)
        {
            UITextBlock = new System.Windows.Controls.TextBlock();
            if(identifier?.Length > 0)
            {
                UITextBlock.Name = identifier;
            }
            UITextBlock.Text = text;
            // FindResource throws if the style is missing, and MainWindow.Instance must be set
            // first.
            UITextBlock.Style = (System.Windows.Style)MainWindow.Instance.FindResource("ConfigLabel");
        }

        public void SetText(string text)
        {
            UITextBlock.Text = text;
        }
    }
}
