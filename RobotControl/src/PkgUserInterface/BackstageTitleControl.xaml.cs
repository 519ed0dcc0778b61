/*
 * Shows a 20-point wrapping title in the backstage. The Text property forwards straight to the
 * inner TextBlock.
 */
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// A title text control for the backstage
    /// </summary>
    public partial class BackstageTitleControl : UserControl
    {
        /// <summary>
        /// Public constructor for BackstageTitleControl
        /// </summary>
        public BackstageTitleControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// This is a plain CLR property, so it can be set from code or with XAML literals but
        /// cannot be the target of a binding.
        /// </summary>
        public string Text
        {
            get { return m_TitleText.Text; }
            set { m_TitleText.Text = value; }
        }
    }
}
