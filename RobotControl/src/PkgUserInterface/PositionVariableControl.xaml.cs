/*
 * Shows one named position variable of the connected robot (X, Y, Z, A, B, C, A1-A6, E1-E3) and
 * lets the user edit its name and values; the twin of NumberVariableControl. Setting Variable
 * binds the control to a name. Each change the kinematics manager reports for that name refreshes
 * the view model in DataContext, on the UI thread. Select swaps the read-only values for edit
 * boxes and sets DoNotUpdate so incoming values don't overwrite typing; Unselect reverses this and
 * refreshes. Clicks outside the edit boxes raise ClickedOn with the variable name, and edits raise
 * OnChange with the combined validation state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RobotControl.Hardware;
using RobotControl.Kinematic;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Interaction logic for PositionVariableControl.xaml
    /// </summary>
    public partial class PositionVariableControl : UserControl
    {
        public delegate void ClickHandler(String varName);

        /// <summary>
        /// Receives true when no edit box reports a validation error.
        /// </summary>
        public delegate void ChangedHandler(bool valid);

        public event ClickHandler ClickedOn;

        public event ChangedHandler OnChange;

        private String m_Variable = "";

        /// <summary>
        /// While true, refreshes from the robot are skipped, so the edit boxes keep what the user
        /// typed.
        /// </summary>
        private bool m_bDoNotUpdate;

        /// <summary>
        /// True between Select and Unselect.
        /// </summary>
        private bool m_selected;

        /// <summary>
        /// Gates OnChange, so text written by bindings outside edit mode raises nothing.
        /// </summary>
        private bool m_notifyOnChange;

        public PositionVariableControl()
        {
            InitializeComponent();
            Unloaded += OnUnloaded;
            Loaded += OnLoaded;
            KinematicsManager.Instance.PositionVariableChanged += OnPositionVariableChanged;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            KinematicsManager.Instance.PositionVariableChanged -= OnPositionVariableChanged;
            KinematicsManager.Instance.PositionVariableChanged += OnPositionVariableChanged;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            KinematicsManager.Instance.PositionVariableChanged -= OnPositionVariableChanged;
        }

        /// <summary>
        /// Setting a name rebinds the control: the shown name, the editable marker and the values
        /// are refreshed.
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

        public bool DoNotUpdate
        {
            get
            {
                return m_bDoNotUpdate;
            }
            set
            {
                // Clearing the flag refreshes once, so values that arrived during editing are
                // shown.
                if (m_bDoNotUpdate != value)
                {
                    m_bDoNotUpdate = value;
                    if (!m_bDoNotUpdate)
                    {
                        UpdateValues();
                    }
                }
            }
        }

        private void OnPositionVariableChanged(String variableName, PositionVariable newValue)
        {
            if (Variable == variableName)
            {
                UpdateValues();
            }
        }

        private void UpdateValues()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)InvokeUpdateValues);
                return;
            }
            InvokeUpdateValues();
        }

        /// <summary>
        /// Copies the robot's value of the variable into the view model; without the value the
        /// shown values stay as they were.
        /// </summary>
        private void InvokeUpdateValues()
        {
            if (m_bDoNotUpdate)
            {
                return;
            }

            RobotMaster robotMaster = KinematicsManager.Instance.Robot;
            if (robotMaster == null || !robotMaster.CYVIREL.Variables.PositionVariableNames.Contains(Variable))
            {
                return;
            }

            PositionVariableControl_ViewModel data = (PositionVariableControl_ViewModel)DataContext;
            data.VariableName = Variable;
            data.VariableValues = robotMaster.CYVIREL.Variables.GetPositionVariable(Variable);
            data.OldName = "";
        }

        private void UpdateEditable()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)UpdateEditable);
                return;
            }

            bool isEditable = FooterArea.VariableNameFilter.CheckEditable(Variable);
            EditableSymbol.Visibility = isEditable ? Visibility.Visible : Visibility.Collapsed;
        }

        public void Select()
        {
            ValuesView.Visibility = Visibility.Hidden;
            ValuesEdit.Visibility = Visibility.Visible;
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
            ValuesView.Visibility = Visibility.Visible;
            ValuesEdit.Visibility = Visibility.Hidden;
            VariableName.Visibility = Visibility.Visible;
            tbEditVariableName.Visibility = Visibility.Hidden;
            m_selected = false;
            // Cleared before DoNotUpdate, whose refresh rewrites the edit boxes.
            m_notifyOnChange = false;
            DoNotUpdate = false;
        }

        /// <summary>
        /// The name box and the value boxes.
        /// </summary>
        private IEnumerable<TextBox> EditBoxes
        {
            get
            {
                return ValuesEdit.Children.OfType<TextBox>().Prepend(tbEditVariableName);
            }
        }

        private void VariableView_LeftMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // While selected, a click into one of the edit boxes only edits.
            if (m_selected)
            {
                for (DependencyObject element = e.OriginalSource as DependencyObject; element != null && element != this; element = VisualTreeHelper.GetParent(element))
                {
                    if (element is TextBox)
                    {
                        return;
                    }
                }
            }

            ClickedOn?.Invoke(m_Variable);
        }

        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (m_notifyOnChange)
            {
                bool error = EditBoxes.Any(box => Validation.GetHasError(box));
                OnChange?.Invoke(!error);
            }
        }
    }
}
