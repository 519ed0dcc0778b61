/*
 * Fills an information window about an app: header, ID, name, vendor and version, a count line,
 * and one grid row per app function. Each row shows the function label in column 0 and its name in
 * column 1.
 */
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Apps {
    /// <summary>
    /// Interaction logic for AppInfoDialog.xaml
    /// </summary>
    public partial class AppInfoDialog : Window {
        public AppInfoDialog(RobotControl.Apps.App app) {
            this.InitializeComponent();
            // The window that contains the main window becomes this dialog's owner.
            this.Owner = Window.GetWindow(MainWindow.Instance);

            /* Set UI text */
            this.tbMainHeader.Text = string.Format(this.tbMainHeader.Text, app.Label);
            this.tbAppID.Text = app.Id;
            this.tbAppName.Text = app.Label;
            this.tbAppVendor.Text = app.Vendor;
            this.tbAppVersion.Text = app.Version;

            /* Add app functions list */
            if (app.AppFunctions.Count == 1) {
                // Singular and plural use separate resource strings, and only the plural one
                // receives the count.
                this.tbFunctionCount.Text = App.LoadString("AppInfoDlg_FunctionCnt1");
            }
            else {
                this.tbFunctionCount.Text = App.LoadString("AppInfoDlg_FunctionCnt", app.AppFunctions.Count);
            }

            // Function rows start at grid row 2, and each function adds one row definition of
            // automatic height.
            int i = 2;
            foreach (var kvp in app.AppFunctions) {
                var rd = new System.Windows.Controls.RowDefinition();
                rd.Height = System.Windows.GridLength.Auto;
                this.gAppFunctions.RowDefinitions.Add(rd);

                var nameTB = new System.Windows.Controls.TextBlock();
                var idTB = new System.Windows.Controls.TextBlock();

                nameTB.Text = kvp.Value.Label;
                idTB.Text = kvp.Value.Name;

                nameTB.Margin = new Thickness(4);
                idTB.Margin = new Thickness(4);

                this.gAppFunctions.Children.Add(nameTB);
                this.gAppFunctions.Children.Add(idTB);

                Grid.SetColumn(nameTB, 0);
                Grid.SetColumn(idTB, 1);

                // Both text blocks of a function share row i, one per column.
                Grid.SetRow(nameTB, i);
                Grid.SetRow(idTB, i);

                ++i;
            }
        }

        private void bClose_Click(object sender, RoutedEventArgs e) {
            this.Close();
        }
    }
}
