/*
 * Wraps a combo box that maps a long value to a switch edge choice: 0 selects the rising item, 1
 * the falling item, and anything else clears the selection. Values set from code go through
 * ReferencingSwitchType, which redraws the selection only on a real change and with the selection
 * handler detached, so subscribers hear nothing. Selections made by the user update the field
 * directly and fire ValueChanged with 0 or 1, while a cleared selection stays unreported.
 */
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.FirmwareParameter.AmpParamV2
{
    /// <summary>
    /// Interaction logic for AmpParamV2ReferencingSwitchType.xaml
    /// </summary>
    public partial class AmpParamV2ReferencingSwitchType : UserControl, IAmpParamV2ExtraElement
    {
        /// <summary>
        /// Starting at -1 means that constructing with the default value leaves the combo box
        /// untouched, since the setter sees no change.
        /// </summary>
        private long m_referencingSwitchType = -1;

        public delegate void ValueChange(long value);
        public event ValueChange ValueChanged;

        public long ReferencingSwitchType
        {
            get => m_referencingSwitchType;
            set
            {
                if (m_referencingSwitchType != value)
                {
                    m_referencingSwitchType = value;
                    UpdateComboBox();
                }
            }
        }

        /// <summary>
        /// Same path as the property setter: equal values are ignored and ValueChanged is not
        /// raised.
        /// </summary>
        public void SetValue(long value)
        {
            ReferencingSwitchType = value;
        }

        public AmpParamV2ReferencingSwitchType(long value = -1, ValueChange callback = null)
        {
            InitializeComponent();

            ReferencingSwitchType = value;

            if (callback != null)
            {
                ValueChanged += callback;
            }
        }

        private void UpdateComboBox()
        {
            // The handler is removed for the duration of the switch so the selection set here is
            // not treated as a user choice; it is added back afterwards.
            combo.SelectionChanged -= combo_SelectionChanged;

            switch (ReferencingSwitchType)
            {
                case 0: cbi0Rising.IsSelected = true; break;
                case 1: cbi1Falling.IsSelected = true; break;
                default: combo.SelectedItem = null; break;
            }

            combo.SelectionChanged += combo_SelectionChanged;
        }

        private void combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbi0Rising.IsSelected)
            {
                m_referencingSwitchType = 0;
            }
            else if (cbi1Falling.IsSelected)
            {
                m_referencingSwitchType = 1;
            }
            else
            {
                m_referencingSwitchType = -1;
            }

            // Only the two valid codes reach the callback; -1 from an empty selection is stored
            // silently.
            if (m_referencingSwitchType >= 0)
            {
                ValueChanged?.Invoke(m_referencingSwitchType);
            }
        }
    }
}
