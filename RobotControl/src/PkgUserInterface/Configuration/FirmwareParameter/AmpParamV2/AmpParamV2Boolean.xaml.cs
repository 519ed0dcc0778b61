/*
 * Wraps a combo box that maps a long parameter value to a false/true choice: 0 selects the false
 * item, 1 the true item, and any other value clears the selection. Writes from code go through the
 * BooleanValue setter, which refreshes the combo box with its selection handler detached, so no
 * ValueChanged event fires. Selections made by the user write the field directly and raise
 * ValueChanged only for 0 or 1.
 */
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.FirmwareParameter.AmpParamV2
{
    /// <summary>
    /// Interaction logic for AmpParamV2Boolean.xaml
    /// </summary>
    public partial class AmpParamV2Boolean : UserControl, IAmpParamV2ExtraElement
    {
        /// <summary>
        /// -1 means "no value"; because the field starts at -1, the constructor's default argument
        /// does not call UpdateComboBox and leaves the combo box as InitializeComponent set it up.
        /// </summary>
        private long m_booleanValue = -1;

        public delegate void ValueChange(long value);
        public event ValueChange ValueChanged;

        public long BooleanValue
        {
            get => m_booleanValue;
            set
            {
                if (m_booleanValue != value)
                {
                    m_booleanValue = value;
                    UpdateComboBox();
                }
            }
        }

        /// <summary>
        /// Uses the same setter, so setting the current value again does nothing and never raises
        /// ValueChanged.
        /// </summary>
        public void SetValue(long value)
        {
            BooleanValue = value;
        }

        public AmpParamV2Boolean(long value = -1, ValueChange callback = null)
        {
            InitializeComponent();

            BooleanValue = value;

            if (callback != null)
            {
                ValueChanged += callback;
            }
        }

        private void UpdateComboBox()
        {
            // Detaching the handler keeps the programmatic selection from writing the field back
            // and notifying subscribers; it is reattached once the selection is set.
            combo.SelectionChanged -= combo_SelectionChanged;

            switch (BooleanValue)
            {
                case 0: cbi0False.IsSelected = true; break;
                case 1: cbi1True.IsSelected = true; break;
                default: combo.SelectedItem = null; break;
            }

            combo.SelectionChanged += combo_SelectionChanged;
        }

        private void combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbi0False.IsSelected)
            {
                m_booleanValue = 0;
            }
            else if (cbi1True.IsSelected)
            {
                m_booleanValue = 1;
            }
            else
            {
                m_booleanValue = -1;
            }

            // A cleared selection stores -1 but is not reported to subscribers.
            if (m_booleanValue >= 0)
            {
                ValueChanged?.Invoke(m_booleanValue);
            }
        }
    }
}
