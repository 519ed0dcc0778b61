/*
 * Builds a two-column grid of labelled editors from an app function's parameter list, or from the
 * command's stored key/value pairs when that app or function is not registered with AppManager.
 * Each editor's Name holds its parameter key, and the change handlers and GetAllParameters use it
 * to map controls back to keys. Every value leaves the panel as a string: numbers in invariant
 * culture, checkboxes as "True" or "False". SetAppFunction and SetNoFunction both clear the grid
 * first, so each call replaces the earlier editors, and SetAppFunction also writes missing
 * defaults into the command it is given.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static System.Reflection.MethodBase;
using RobotControl.Programs;
using RobotControl.Apps;
using log4net;
using Xceed.Wpf.Toolkit.Primitives;
using Xceed.Wpf.Toolkit;

namespace RobotControl.PkgProgramEditor.AppCommand
{
    /// <summary>
    /// Interaction logic for AppFunctionParameterControl.xaml
    /// </summary>
    public partial class AppFunctionParameterControl : UserControl
    {
        /// <summary>
        /// One logger shared by all instances, named after this class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Raised with the parameter key and the editor's new value as a string, in the same format
        /// GetAllParameters returns.
        /// </summary>
        public delegate void ParameterChangedEvent(string key, string value);
        public event ParameterChangedEvent ParameterChanged;

        public AppFunctionParameterControl()
        {
            InitializeComponent();

            // The panel starts in the placeholder state until SetAppFunction is called.
            SetNoFunction();
        }

        /// <summary>
        /// Returns null for an empty key, so no editor exists without a name to report under; a
        /// non-empty key must still be a valid WPF element name, because it is assigned to Name.
        /// </summary>
        private TextBox CreateTextBox(string key, string value)
        {
            if (!string.IsNullOrEmpty(key))
            {
                TextBox newBox = new TextBox()
                {
                    Name = key,
                    Text = value,
                    Margin = new Thickness(5)
                };
                // Text is set in the initializer before this subscription, so building the box
                // raises no ParameterChanged.
                newBox.TextChanged += TextBox_TextChanged;

                return newBox;
            }
            return null;
        }

        private DoubleUpDown CreateNumberBox(string key, double value)
        {
            if (!string.IsNullOrEmpty(key))
            {
                DoubleUpDown newBox = new DoubleUpDown()
                {
                    Name = key,
                    Value = value,
                    Margin = new Thickness(5),
                };
                // Subscribed after Value is set, so the initial value is not reported as a change.
                newBox.ValueChanged += NumberBox_ValueChanged;

                return newBox;
            }
            return null;
        }

        private CheckBox CreateCheckBox(string key, bool isChecked)
        {
            if (!string.IsNullOrEmpty(key))
            {
                CheckBox newBox = new CheckBox()
                {
                    Name = key,
                    IsChecked = isChecked,
                    Margin = new Thickness(5),
                };
                // Checked and Unchecked share one handler, since both only need to report the new
                // state.
                newBox.Checked += CheckBox_Checked;
                newBox.Unchecked += CheckBox_Checked;

                return newBox;
            }
            return null;
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            TextBox tbox = sender as TextBox;
            ParameterChanged?.Invoke(tbox.Name, tbox.Text);
        }
        private void NumberBox_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            DoubleUpDown nBox = sender as DoubleUpDown;
            // A cleared box has a null Value, which GetValueOrDefault turns into 0, so it reports
            // "0"; invariant culture keeps 2.5 as "2.5" on any system locale.
            ParameterChanged?.Invoke(nBox.Name, nBox.Value.GetValueOrDefault().ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            CheckBox cBox = sender as CheckBox;
            // A nullable bool prints as "True" or "False", which bool.TryParse in SetAppFunction
            // reads back.
            ParameterChanged?.Invoke(cBox.Name, cBox.IsChecked.ToString());
        }

        public void SetNoFunction()
        {
            tNoParameters.Visibility = Visibility.Visible;
            gParameters.Visibility = Visibility.Hidden;
            // Row definitions are cleared along with the children so a later call starts again at
            // row 0.
            gParameters.Children.Clear();
            gParameters.RowDefinitions.Clear();
        }
        /// <summary>
        /// For a registered function, every parameter gets a value, either stored or default;
        /// otherwise, with both names non-empty, the stored pairs are shown as plain text boxes;
        /// with either name empty, the panel reverts to the placeholder.
        /// </summary>
        public void SetAppFunction(string app, string function, CommandApp command)
        {
            gParameters.Children.Clear();
            gParameters.RowDefinitions.Clear();

            if (AppManager.Instance.Apps.ContainsKey(app) &&
                AppManager.Instance.Apps[app].AppFunctions.ContainsKey(function))
            {
                // Load parameters from app function
                int paramCounter = 0;
                foreach (Apps.App.AppFunction.Parameter param in AppManager.Instance.Apps[app].AppFunctions[function].Parameters)
                {
                    gParameters.RowDefinitions.Add(new RowDefinition());
                    string value = "";
                    if (command.FunctionParameters.ContainsKey(param.Name))
                    {
                        value = command.FunctionParameters[param.Name];
                    }
                    else
                    {
                        // A parameter missing from the command is given its default here, so the
                        // command itself gains that entry even if the user never edits it.
                        value = command.FunctionParameters[param.Name] = param.Value;
                    }

                    Control ctrl = null;
                    switch (param.UIHint)
                    {
                        case Apps.App.AppFunction.Parameter.UIHintType.Text:
                            ctrl = CreateTextBox(param.Name, value);
                            break;
                        case Apps.App.AppFunction.Parameter.UIHintType.Number:
                            double dblValue = 0;
                            if (!string.IsNullOrEmpty(value))
                            {
                                // On a parse failure TryParse sets dblValue to 0, so for example
                                // "abc" shows as 0; invariant culture matches the format the
                                // handlers write.
                                double.TryParse(value, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out dblValue);
                            }
                            ctrl = CreateNumberBox(param.Name, dblValue);
                            break;
                        case Apps.App.AppFunction.Parameter.UIHintType.Checkbox:
                            bool boolValue = false;
                            if (!string.IsNullOrEmpty(value))
                            {
                                // bool.TryParse ignores case, so "True" and "true" both check the
                                // box; anything else leaves it unchecked.
                                bool.TryParse(value, out boolValue);
                            }
                            ctrl = CreateCheckBox(param.Name, boolValue);
                            break;
                        // Dropdown has no editor of its own and, like any unknown hint, logs a
                        // warning and falls back to a text box.
                        case Apps.App.AppFunction.Parameter.UIHintType.Dropdown:
                        default:
                            log.WarnFormat("Command App: Unknown parameter type \"{0}\" for app \"{1}\", function \"{2}\": creating text entry as fallback", param.UIHint.ToString(), app, function);
                            ctrl = CreateTextBox(param.Name, value);
                            break;
                    }

                    // ctrl is null only for an empty parameter name; paramCounter advances only
                    // when a pair is placed, so placed rows stay contiguous.
                    if (ctrl != null)
                    {
                        TextBlock label = new TextBlock();
                        label.Text = param.Label;
                        label.Margin = new Thickness(5);
                        gParameters.Children.Add(label);
                        Grid.SetRow(label, paramCounter);
                        Grid.SetColumn(label, 0);

                        ctrl.Margin = new Thickness(5);
                        gParameters.Children.Add(ctrl);
                        Grid.SetRow(ctrl, paramCounter);
                        Grid.SetColumn(ctrl, 1);

                        paramCounter++;
                    }
                }
            }
            else if (!string.IsNullOrEmpty(app) && !string.IsNullOrEmpty(function))
            {
                // Load parameters from command
                int paramCounter = 0;
                // Without a function definition there is no type or label, so each stored pair is
                // edited as text and labelled by its key.
                foreach (KeyValuePair<string, string> param in command.FunctionParameters)
                {
                    gParameters.RowDefinitions.Add(new RowDefinition());

                    TextBox tboxParam = CreateTextBox(param.Key, param.Value);
                    if (tboxParam == null)
                    {
                        continue;
                    }
                    TextBlock label = new TextBlock();
                    label.Text = param.Key;
                    label.Margin = new Thickness(5);
                    gParameters.Children.Add(label);
                    Grid.SetRow(label, paramCounter);
                    Grid.SetColumn(label, 0);

                    tboxParam.Margin = new Thickness(5);
                    gParameters.Children.Add(tboxParam);
                    Grid.SetRow(tboxParam, paramCounter);
                    Grid.SetColumn(tboxParam, 1);

                    paramCounter++;
                }
            }
            else
            {
                SetNoFunction();
                return;
            }

            // Reached only when one of the two loading branches ran, even if it placed no editors.
            tNoParameters.Visibility = Visibility.Hidden;
            gParameters.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Reads values from the editors, not the command, and the labels are skipped because
        /// TextBlock matches none of the type tests; after SetNoFunction the result is empty.
        /// </summary>
        public Dictionary<string, string> GetAllParameters()
        {
            Dictionary<string, string> parameters = new Dictionary<string, string>();

            foreach (UIElement child in gParameters.Children)
            {
                TextBox textBox = child as TextBox;
                if (textBox != null)
                {
                    // Add throws on a repeated key, so each editor's Name must be unique within
                    // the grid.
                    parameters.Add(textBox.Name, textBox.Text);
                    continue;
                }
                DoubleUpDown numBox = child as DoubleUpDown;
                if (numBox != null)
                {
                    // A cleared number box yields "0", the same value its change handler reports.
                    parameters.Add(numBox.Name, numBox.Value.GetValueOrDefault(0).ToString(System.Globalization.CultureInfo.InvariantCulture));
                    continue;
                }
                CheckBox cBox = child as CheckBox;
                if (cBox != null)
                {
                    parameters.Add(cBox.Name, cBox.IsChecked.ToString());
                    continue;
                }
            }

            return parameters;
        }
    }
}
