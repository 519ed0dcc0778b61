/*
 * Wraps a combo box that maps a long brake-type code to one of three items: 0 disabled, 1 rail, 2
 * rebel, with any other value clearing the selection. Values set from code go through the
 * BrakeType setter, which updates the combo box only when the value differs and does so with the
 * selection handler detached, so these writes stay silent. When the user picks an item, the
 * handler stores its code and raises ValueChanged, but only for codes 0 to 2.
 */
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.FirmwareParameter.AmpParamV2
{
    /// <summary>
    /// Interaction logic for AmpParamV2BrakeTypes.xaml
    /// </summary>
    public partial class AmpParamV2BrakeTypes : UserControl, IAmpParamV2ExtraElement
    {
        private long m_brakeType = -1;

        public delegate void ValueChange(long value);
        public event ValueChange ValueChanged;

        public long BrakeType
        {
            get => m_brakeType;
            set
            {
                if (m_brakeType != value)
                {
                    m_brakeType = value;
                    UpdateComboBox();
                }
            }
        }

        public void SetValue(long value)
        {
            BrakeType = value;
        }

        /// <summary>
        /// The callback is subscribed after the initial value is applied, but that step raises no
        /// event anyway because UpdateComboBox detaches the handler.
        /// </summary>
        public AmpParamV2BrakeTypes(long value = -1, ValueChange callback = null)
        {
            InitializeComponent();

            BrakeType = value;

            if (callback != null)
            {
                ValueChanged += callback;
            }
        }

        private void UpdateComboBox()
        {
            // Without this, setting IsSelected below would fire combo_SelectionChanged and echo
            // the value back through ValueChanged.
            combo.SelectionChanged -= combo_SelectionChanged;

            switch (BrakeType)
            {
                case 0: cbi0Disabled.IsSelected = true; break;
                case 1: cbi1EnabledRail.IsSelected = true; break;
                case 2: cbi2EnabledRebel.IsSelected = true; break;
                default: combo.SelectedItem = null; break;
            }

            combo.SelectionChanged += combo_SelectionChanged;
        }

        private void combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (cbi0Disabled.IsSelected)
            {
                m_brakeType = 0;
            }
            else if (cbi1EnabledRail.IsSelected)
            {
                m_brakeType = 1;
            }
            else if (cbi2EnabledRebel.IsSelected)
            {
                m_brakeType = 2;
            }
            else
            {
                m_brakeType = -1;
            }

            // For example, clearing the selection gives -1, which is kept in the field but never
            // passed to the callback.
            if (m_brakeType >= 0)
            {
                ValueChanged?.Invoke(m_brakeType);
            }
        }
    }
}
