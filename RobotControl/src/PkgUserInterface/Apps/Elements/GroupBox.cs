/*
 * Framed box with a bold header that stacks its children in an inner VerticalLayout and forwards
 * their UI events to its own subscribers. Its label becomes the header text rather than being
 * passed to the base class.
 */
namespace RobotControl.PkgUserInterface.Apps.Elements
{
    internal class GroupBox : AppUserControl, IAppLayoutControl
    {
        private readonly System.Windows.Controls.GroupBox UIGroupBox;
        private readonly VerticalLayout InternalLayout;

        public override System.Windows.UIElement MainControl => UIGroupBox;
        /// <summary>
        /// Width 2 makes a parent VerticalLayout span this box across both columns.
        /// </summary>
        public override int GridWidth => 2;

        public void AddElement(AppUserControl appUserControl)
        {
            InternalLayout.AddElement(appUserControl);
        }

        public GroupBox(string identifier, string label) : base(identifier)
        {
            UIGroupBox = new System.Windows.Controls.GroupBox();
            if(identifier?.Length > 0)
            {
                UIGroupBox.Name = identifier;
            }
            UIGroupBox.Margin = DefaultMargin;
            UIGroupBox.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            // FindResource throws if the "TileBoxLight" style is missing, and MainWindow.Instance
            // must be set before any GroupBox is built.
            UIGroupBox.Style = (System.Windows.Style)MainWindow.Instance.FindResource("TileBoxLight");

            System.Windows.Controls.TextBlock textBlock = new System.Windows.Controls.TextBlock();
            textBlock.Text = label;
            textBlock.FontWeight = System.Windows.FontWeights.Bold;
            UIGroupBox.Header = textBlock;

            InternalLayout = new VerticalLayout(identifier + "_internal");
            var grid = (System.Windows.Controls.Grid)InternalLayout.MainControl;
            // Clears the inner grid's default margin so only the group box's own margin applies.
            grid.Margin = new System.Windows.Thickness(0);
            UIGroupBox.Content = InternalLayout.MainControl;

            // Child events pass from the inner layout into this control's event, so subscribers of
            // the GroupBox receive them.
            InternalLayout.UIEvent += RaiseAppUIEvent;
        }
    }
}
