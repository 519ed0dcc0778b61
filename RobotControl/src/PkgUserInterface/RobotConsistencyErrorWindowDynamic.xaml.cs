/*
 * Shows a modal dialog that compares named settings from two sources side by side and returns the
 * user's yes or no answer. The static Show runs on the main window's dispatcher, builds the
 * window, lets Init fill in the texts and add one grid row per entry, then blocks in ShowDialog.
 * When a button is pressed, its handler stores the answer and closes the dialog, and Show returns
 * that answer. If the window is closed any other way, the answer stays UNDECIDED.
 */
using Fluent;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for RobotConsistencyErrorWindowDynamic.xaml
    /// </summary>
    public partial class RobotConsistencyErrorWindowDynamic : RibbonWindow
    {
        /// <summary>
        /// Only the two button handlers change this field, so it keeps its default UNDECIDED when
        /// the dialog is closed from the title bar.
        /// </summary>
        private Result result;

        public enum Result { UNDECIDED, YES, NO }

        public RobotConsistencyErrorWindowDynamic()
        {
            InitializeComponent();
        }

        public static Result Show(string title, string message, string question, string tableLeft, string tableRight, List<Entry> entries)
        {
            Result result = Result.UNDECIDED;
            // Dispatcher.Invoke runs the lambda on the UI thread and waits for it to finish, so
            // Show can be called from a background thread and returns only after the dialog has
            // closed and the captured result has been copied out.
            MainWindow.Instance.Dispatcher.Invoke(() =>
            {
                var window = new RobotConsistencyErrorWindowDynamic();
                window.Owner = MainWindow.Instance;
                window.Init(title, message, question, tableLeft, tableRight, entries);
                window.ShowDialog();
                result = window.result;
            });
            return result;
        }

        public void Init(string title, string message, string question, string tableLeft, string tableRight, List<Entry> entries)
        {
            Title = title;
            TextMessage.Text = message;
            TextQuestion.Text = question;
            TextTableLeft.Text = tableLeft;
            TextTableRight.Text = tableRight;
            // Rows 0 and 1 already exist in the XAML as the header row and a 5-unit spacer, so
            // entries begin at row 2.
            int rowIndex = 2;
            foreach (var entry in entries)
            {
                // Rows are only ever added, so calling Init a second time on the same window would
                // append the new entries below the old ones.
                ConsistencyTable.RowDefinitions.Add(new RowDefinition());
                TextBlock valueName = new TextBlock();
                TextBlock valueLeft = new TextBlock();
                TextBlock valueRight = new TextBlock();
                valueName.Text = entry.name;
                valueLeft.Text = entry.valueLeft;
                valueRight.Text = entry.valueRight;
                // This compares the formatted text with ordinal string equality, so "1.5" and
                // "1.50" count as different. The Entry constructors replace null with "", so this
                // call cannot throw.
                if (entry.valueLeft.Equals(entry.valueRight))
                {
                    // A resource reference, unlike a fixed brush, follows the accent colour if the
                    // theme resource changes later.
                    valueLeft.SetResourceReference(ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                    valueRight.SetResourceReference(ForegroundProperty, "Fluent.Ribbon.Brushes.AccentBaseColorBrush");
                }
                else
                {
                    valueLeft.Foreground = Brushes.Red;
                    valueRight.Foreground = Brushes.Red;
                }
                ConsistencyTable.Children.Add(valueName);
                ConsistencyTable.Children.Add(valueLeft);
                ConsistencyTable.Children.Add(valueRight);
                // Columns 0, 2 and 4 are the Auto-width columns, and columns 1 and 3 are 20-unit
                // gaps between them.
                Grid.SetColumn(valueName, 0);
                Grid.SetRow(valueName, rowIndex);
                Grid.SetColumn(valueLeft, 2);
                Grid.SetRow(valueLeft, rowIndex);
                Grid.SetColumn(valueRight, 4);
                Grid.SetRow(valueRight, rowIndex);
                rowIndex += 1;
            }
        }

        /// <summary>
        /// Every constructor stores both values as non-null strings, which the comparison in Init
        /// relies on.
        /// </summary>
        public class Entry
        {
            public string name { get; }
            public string valueLeft { get; }
            public string valueRight { get; }
            public Entry(string _name, string _valueLeft, string _valueRight)
            {
                name = _name;
                valueLeft = _valueLeft ?? "";
                valueRight = _valueRight ?? "";
            }
            public Entry(string _name, object _valueLeft, object _valueRight)
            {
                name = _name;
                valueLeft = _valueLeft != null ? _valueLeft.ToString() : "";
                valueRight = _valueRight != null ? _valueRight.ToString() : "";
            }
            public Entry(string _name, double _valueLeft, double _valueRight)
            {
                name = _name;
                // Invariant culture keeps the decimal point as "." on every locale, for example
                // 2.5 becomes "2.5" rather than "2,5".
                valueLeft = _valueLeft.ToString(CultureInfo.InvariantCulture);
                valueRight = _valueRight.ToString(CultureInfo.InvariantCulture);
            }
            public Entry(string _name, float _valueLeft, float _valueRight)
            {
                name = _name;
                valueLeft = _valueLeft.ToString(CultureInfo.InvariantCulture);
                valueRight = _valueRight.ToString(CultureInfo.InvariantCulture);
            }
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            result = Result.YES;
            // Setting DialogResult closes the window and makes ShowDialog in Show return.
            DialogResult = true;
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            result = Result.NO;
            DialogResult = false;
        }
    }
}
