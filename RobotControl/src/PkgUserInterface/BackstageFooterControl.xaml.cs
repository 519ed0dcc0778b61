/*
 * Shows wrapping footer text in the backstage. The Text property reads and writes the inner
 * TextBlock directly.
 */
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// A footer text control for the backstage
    /// </summary>
    public partial class BackstageFooterControl : UserControl
    {
        /// <summary>
        /// Public constructor for BackstageFooterControl
        /// </summary>
        public BackstageFooterControl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// This is a plain CLR property rather than a dependency property, so it accepts literal or
        /// code-set values but cannot be a binding target.
        /// </summary>
        public string Text
        {
            get { return m_TitleText.Text; }
            set { m_TitleText.Text = value; }
        }
    }
}
