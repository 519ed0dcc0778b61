/*
 * Shows one named number variable of the connected robot and lets the user edit its name and
 * value. Setting Variable binds the control to a name. Each change the kinematics manager reports
 * for that name refreshes the view model in DataContext through UpdateValues, which moves the work
 * onto the UI thread. Select swaps the read-only text blocks for text boxes and sets DoNotUpdate
 * so incoming values don't overwrite typing, and Unselect reverses this and refreshes. Clicks
 * outside the edit boxes raise ClickedOn with the variable name, and edits raise OnChange with the
 * combined validation state.
 */
using log4net;
using RobotControl.Kinematic;
using System;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Interaktionslogik für NumberVariableControl.xaml
    /// </summary>
    public partial class NumberVariableControl : UserControl
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // Delegates
        public delegate void ClickHandler(String varName);

        /// <summary>
        /// Receives true when neither edit box reports a validation error.
        /// </summary>
        public delegate void ChangedHandler(bool nameValid);

        // Members
        private String m_Variable = "";

        /// <summary>
        /// Setting a name rebinds the control: the shown name, the editable marker and the value
        /// are all refreshed, whether or not the name actually changed.
        /// </summary>
        public String Variable
        {
            get
            {
                return m_Variable;
            }
            set
            {
                m_Variable = value;
                VariableName.Text = value;
                UpdateEditable();
                UpdateValues();
            }
        }
        /// <summary>
        /// While true, refreshes from the robot are skipped, so the edit boxes keep what the user
        /// typed.
        /// </summary>
        private bool m_bDoNotUpdate;
        /// <summary>
        /// True between Select and Unselect; only then are clicks on the edit boxes kept from
        /// raising ClickedOn.
        /// </summary>
        private bool m_selected;
        /// <summary>
        /// Gates OnChange, so text written by code outside edit mode raises nothing.
        /// </summary>
        private bool m_notifyOnChange;

        // Events
        public event ClickHandler ClickedOn;

        public event ChangedHandler OnChange;

        private void OnClick()
        {
            ClickedOn?.Invoke(m_Variable);
        }

        public NumberVariableControl()
        {
            InitializeComponent();
            // Unloaded removes the subscription below; the manager singleton's event would
            // otherwise keep this control reachable.
            Unloaded += OnUnloaded;
            Loaded += OnLoaded;

            // Add an event when one of the number variables is changed
            Kinematic.KinematicsManager.Instance.NumberVariableChanged += OnNumberVariableChanged;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            Kinematic.KinematicsManager.Instance.NumberVariableChanged -= OnNumberVariableChanged;
            Kinematic.KinematicsManager.Instance.NumberVariableChanged += OnNumberVariableChanged;
            UpdateValues();
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Kinematic.KinematicsManager.Instance.NumberVariableChanged -= OnNumberVariableChanged;
        }

        /// <summary>
        /// Fires for every variable, and only the bound name triggers a refresh; UpdateValues
        /// handles being called off the UI thread.
        /// </summary>
        private void OnNumberVariableChanged(String variableName, double newValue)
        {
            if (Variable == variableName)
            {
                UpdateValues();
            }
        }

        public bool DoNotUpdate
        {
            set
            {
                // Only a real change acts, and clearing the flag refreshes once so values that
                // arrived during editing are shown.
                if (m_bDoNotUpdate != value)
                {
                    m_bDoNotUpdate = value;
                    if (!m_bDoNotUpdate)
                    {
                        UpdateValues();
                    }
                }
            }

            get
            {
                return m_bDoNotUpdate;
            }
        }

        /// <summary>
        /// Update the variable data. Should be called within Dispatcher.Invoke
        /// </summary>
        private void InvokeUpdateValues()
        {
            if (m_bDoNotUpdate)
            {
                return;
            }

            // Find project root
            RobotControl.Kinematic.RobotMaster robotMaster = Kinematic.KinematicsManager.Instance.Robot;

            // Without a robot nothing is changed, so the last shown text stays.
            if (robotMaster != null)
            {
                // Any exception here, including a DataContext that is not a
                // NumberVariableControl_ViewModel, leaves the value shown as the N/A text.
                try
                {
                    // Get data context
                    NumberVariableControl_ViewModel data = (NumberVariableControl_ViewModel)DataContext;

                    // Get new variable value
                    double newValue = robotMaster.CYVIREL.Variables.GetNumberVariable(Variable);

                    // Update data of data context. This is a synchron copy, so the data is available in a underlying control after this call.
                    data.VariableName = Variable;
                    data.Value = newValue;
                    data.OldName = "";

                    // Update text fields
                    tbValue.Text = Value.Text;
                    tbEditVariableName.Text = VariableName.Text;
                }
                catch (Exception)
                {
                    SetTextNA();
                }
            }
        }

        /// <summary>
        /// Sets the text on default values, to indicate the connection is not up
        /// </summary>
        private void SetTextNA()
        {
            // Only the value text is replaced; the name stays as it was.
            string naText = UnitsProvider.Instance.NA;
            Value.Text = naText;
        }

        private void UpdateValues()
        {
            // Off the UI thread the refresh is queued with BeginInvoke and runs later; on the UI
            // thread it runs at once.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)InvokeUpdateValues);
                return;
            }

            InvokeUpdateValues();
        }

        private void UpdateEditable()
        {
            if (!Dispatcher.CheckAccess())
            {
                // Reposts itself to the UI thread, where the access check then passes.
                Dispatcher.BeginInvoke((Action)(() => { UpdateEditable(); }));
                return;
            }

            // Get Editable
            bool isEditable = PkgUserInterface.FooterArea.VariableNameFilter.CheckEditable(Variable);
            // Collapsed rather than Hidden, so the auto-width column takes no space when the
            // variable can't be edited.
            EditableSymbol.Visibility = isEditable ? Visibility.Visible : Visibility.Collapsed;
        }

        public void Select()
        {
            Value.Visibility = Visibility.Hidden;
            tbValue.Visibility = Visibility.Visible;
            VariableName.Visibility = Visibility.Hidden;
            tbEditVariableName.Visibility = Visibility.Visible;
            m_selected = true;
            m_notifyOnChange = true;
            // Set last; from here refreshes from the robot are blocked while the user edits.
            DoNotUpdate = true;

            tbEditVariableName.SelectAll();
        }

        public void Unselect()
        {
            Value.Visibility = Visibility.Visible;
            tbValue.Visibility = Visibility.Hidden;
            VariableName.Visibility = Visibility.Visible;
            tbEditVariableName.Visibility = Visibility.Hidden;
            m_selected = false;
            // The notify flag is cleared before DoNotUpdate, whose refresh rewrites the text
            // boxes, so that text change raises no OnChange.
            m_notifyOnChange = false;
            DoNotUpdate = false;
        }

        private void VariableView_LeftMouseDown(object sender, System.Windows.Input.MouseEventArgs e)
        {
            bool mouseOnValueTextbox = false;
            bool mouseOnNameTextbox = false;

            // The click point relative to each box is tested against its actual size, e.g. X = 5,
            // Y = 3 in a 60 by 20 box counts as on it.
            if (m_selected)
            {
                 System.Windows.Point posInValueTextbox = e.GetPosition(tbValue as IInputElement);
                if (posInValueTextbox.X >= 0 && posInValueTextbox.X < tbValue.ActualWidth && posInValueTextbox.Y >= 0 && posInValueTextbox.Y < tbValue.ActualHeight)
                {
                    mouseOnValueTextbox = true;
                }

                System.Windows.Point posInNameTextbox = e.GetPosition(tbEditVariableName as IInputElement);
                if (posInNameTextbox.X >= 0 && posInNameTextbox.X < tbEditVariableName.ActualWidth && posInNameTextbox.Y >= 0 && posInNameTextbox.Y < tbEditVariableName.ActualHeight)
                {
                    mouseOnNameTextbox = true;
                }
            }


            // Any click outside both boxes, or any click while not selected, raises ClickedOn with
            // the bound name.
            if (!mouseOnValueTextbox && !mouseOnNameTextbox)
            {
                OnClick();
            }
        }

        private void TextBox_TextChanged(object sender, RoutedEventArgs e)
        {
            if (m_notifyOnChange)
            {
                // Both boxes are checked whichever one changed, so OnChange gets true only when
                // neither has an error.
                bool error = Validation.GetHasError(tbEditVariableName);
                error = Validation.GetHasError(tbValue) | error;
                OnChange?.Invoke(!error);
            }
        }
    }
}
