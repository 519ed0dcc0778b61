/*
 * Asks whether a questionable file is accepted: this one only, this one and all further ones of
 * the same kind, or none (cancel). Closing the dialog otherwise gives NoResult.
 */
using System.Linq;
using System.Windows;

namespace RobotControl.PkgControlRobot
{
    /// <summary>
    /// Interaction logic for AcceptOneAllCancelDialog.xaml
    /// </summary>
    public partial class AcceptOneAllCancelDialog : Window
    {
        public enum ResultType
        {
            NoResult,
            Cancel,
            One,
            All
        }

        public ResultType Result { get; private set; } = ResultType.NoResult;

        public AcceptOneAllCancelDialog(string message, string title)
        {
            InitializeComponent();
            Title = title;
            tbMessage.Text = message;
        }

        /// <summary>
        /// Shows the question modally over the active window and returns the answer.
        /// </summary>
        public static ResultType Show(string message, string title)
        {
            var dialog = new AcceptOneAllCancelDialog(message, title);
            Window owner = Application.Current?.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive && w != dialog);
            if (owner != null)
            {
                dialog.Owner = owner;
            }
            dialog.ShowDialog();
            return dialog.Result;
        }

        private void bOne_Click(object sender, RoutedEventArgs e)
        {
            Result = ResultType.One;
            Close();
        }

        private void bAll_Click(object sender, RoutedEventArgs e)
        {
            Result = ResultType.All;
            Close();
        }

        private void bCancel_Click(object sender, RoutedEventArgs e)
        {
            Result = ResultType.Cancel;
            Close();
        }
    }
}
