/*
 * Edits a firmware referencing-type value with a combo box whose five fixed items stand for the
 * values 0 to 4. Assigning ReferencingType from code selects the matching item and raises no
 * ValueChanged. A selection made in the combo box stores the new value and raises ValueChanged
 * with it. A value outside 0 to 4 clears the selection.
 */
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.FirmwareParameter.AmpParamV2 {
    /// <summary>
    /// Interaction logic for AmpParamV2ReferencingTypes.xaml
    /// </summary>
    public partial class AmpParamV2ReferencingTypes : UserControl, IAmpParamV2ExtraElement {

        /// <summary>
        /// -1 means no type is selected.
        /// </summary>
        private long m_referencingType = -1;

        public long ReferencingType {
            get {
                return this.m_referencingType;
            }
            set {
                // Assigning the current value does nothing, so UpdateComboBox runs only on a real
                // change.
                if (this.m_referencingType != value) {
                    this.m_referencingType = value;
                    UpdateComboBox();
                }
            }
        }

        public delegate void ValueChange(long value);

        public event ValueChange ValueChanged;

        /// <summary>
        /// Same as assigning ReferencingType; it never raises ValueChanged.
        /// </summary>
        public void SetValue(long value) {
            ReferencingType = value;
        }

        public AmpParamV2ReferencingTypes(long value = -1, ValueChange callback = null) {
            this.InitializeComponent();
            // The value is applied before the callback is subscribed, so the constructor itself
            // never calls the callback.
            ReferencingType = value;
            if (callback != null) {
                this.ValueChanged += callback;
            }
        }

        /* Internal method to update the control based on new parameter value */
        private void UpdateComboBox() {
            /* Remove event handler */
            this.combo.SelectionChanged -= this.combo_SelectionChanged;

            /* Update shown content */
            switch (this.ReferencingType) {
                // The selection handler is removed above, so these selections made in code are not
                // reported back as user changes.
                case 0:
                    this.cbi0Zero.IsSelected = true;
                    break;
                case 1:
                    this.cbi1Straight.IsSelected = true;
                    break;
                case 2:
                    this.cbi2Sinus.IsSelected = true;
                    break;
                case 3:
                    this.cbi3HalfDisc.IsSelected = true;
                    break;
                case 4:
                    this.cbi4GearEncoder.IsSelected = true;
                    break;
                default:
                    // Any other value, e.g. -1 or 7, leaves no item selected.
                    this.combo.SelectedItem = null;
                    break;
            }

            /* Re-add event handler */
            this.combo.SelectionChanged += this.combo_SelectionChanged;
        }

        /* Selection in combo box changed */
        private void combo_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            /* Get current selection */
            if (this.cbi0Zero.IsSelected) {
                // The value comes from which fixed item is selected, not from the event arguments.
                // The field is written directly, so the setter does not run UpdateComboBox again.
                this.m_referencingType = 0;
            }
            else if (this.cbi1Straight.IsSelected) {
                this.m_referencingType = 1;
            }
            else if (this.cbi2Sinus.IsSelected) {
                this.m_referencingType = 2;
            }
            else if (this.cbi3HalfDisc.IsSelected) {
                this.m_referencingType = 3;
            }
            else if (this.cbi4GearEncoder.IsSelected) {
                this.m_referencingType = 4;
            }
            else {
                this.m_referencingType = -1;
            }

            /* Call callback */
            if (this.m_referencingType >= 0) {
                this.ValueChanged?.Invoke(this.m_referencingType);
            }
        }
    }
}
