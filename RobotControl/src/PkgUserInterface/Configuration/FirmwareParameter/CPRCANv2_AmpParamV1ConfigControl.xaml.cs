/*
 * Hosts a collapsible editor for one amplifier parameter set and keeps all editing state in the
 * view model that the XAML creates as DataContext. Every method casts DataContext back to that
 * view model type. The parameterized constructor formats the header label, loads the parameter set
 * into the view model, and then passes in gear scaling, current scaling and the units label. The
 * gear scale also converts the tick fields' limits into matching limits for the unit fields.
 * GetConfiguration reads the edited set back, the Show methods pick a detail level, and the
 * buttons and header fold the content.
 */
using System.Windows;
using System.Windows.Controls;
using RobotControl.Hardware.AmpParameter;

namespace RobotControl.PkgUserInterface.Configuration.FirmwareParameter
{
    public partial class CPRCANv2_AmpParamV1ConfigControl : UserControl
    {
        /// <summary>
        /// Leaves the header showing the raw {0} placeholder and the view model as constructed,
        /// with no gear scale applied.
        /// </summary>
        public CPRCANv2_AmpParamV1ConfigControl()
        {
            InitializeComponent();
        }

        public CPRCANv2_AmpParamV1ConfigControl(string label, AmpParameterSet parameterSet, string unitsString = "", double gearScale = 1.0, double currentScale = 1.0, double currentOffset = 0.0)
        {
            // InitializeComponent must run first, because it creates the named controls and the
            // DataContext view model that the following lines use.
            InitializeComponent();

            // Show custom label
            tbHeader.Text = string.Format(tbHeader.Text.ToString(), label);

            // Write amp configuration 
            CPRCANv2_AmpParamV1ConfigControl_ViewModel champvm = (CPRCANv2_AmpParamV1ConfigControl_ViewModel) this.DataContext;
            champvm.SetFromParameters(parameterSet);

            // Set domain related scaling factors and config flags
            SetGearScale(gearScale);
            // Current scale, current offset and the units label are only handed to the view model;
            // unlike the gear scale, this control applies them to no limits.
            champvm.CurrentScale = currentScale;
            champvm.CurrentOffset = currentOffset;
            champvm.UnitsString = unitsString;
        }

        /// <summary>
        /// Derives each unit field's limits from its tick partner by dividing by gearScale. It
        /// reads the tick limits as they are at this call, so later changes to the tick limits are
        /// not carried over. Example: ticks -1000..1000 with gearScale 4 give units -250..250.
        /// </summary>
        private void SetGearScale(double gearScale)
        {
            CPRCANv2_AmpParamV1ConfigControl_ViewModel champvm = (CPRCANv2_AmpParamV1ConfigControl_ViewModel)this.DataContext;
            champvm.GearScale = gearScale;
            // A zero scale marks the gear scale as unset, and the branch below also keeps every
            // division from dividing by zero.
            champvm.IsGearScalesSet = gearScale != 0.0;
            if (gearScale != 0.0) {
                // Show settings in [units]
                nbOffsetUnits.Minimum = (nbOffsetTicks.Minimum == null) ? null : (nbOffsetTicks.Minimum / gearScale);
                // An unset (null) tick bound leaves the matching unit bound unset, since an int?
                // divided by a double yields a double?.
                nbOffsetUnits.Maximum = (nbOffsetTicks.Maximum == null) ? null : (nbOffsetTicks.Maximum / gearScale);
                // Switch min/max when gearScale is inverting (gearScale < 0)
                if (nbOffsetUnits.Minimum > nbOffsetUnits.Maximum && nbOffsetUnits.Minimum != null && nbOffsetUnits.Maximum != null) {
                    // Example: ticks -1000..1000 with gearScale -4 give min 250 and max -250,
                    // which are swapped to -250..250. The swap runs only when both bounds are set
                    // and out of order.
                    var swap = nbOffsetUnits.Maximum;
                    nbOffsetUnits.Maximum = nbOffsetUnits.Minimum;
                    nbOffsetUnits.Minimum = swap;
                }

                // Same conversion and ordering for the sinus reference distance.
                nbSinusRefUnits.Minimum = (nbSinusRefTicks.Minimum == null) ? null : (nbSinusRefTicks.Minimum / gearScale);
                nbSinusRefUnits.Maximum = (nbSinusRefTicks.Maximum == null) ? null : (nbSinusRefTicks.Maximum / gearScale);
                // Switch min/max when gearScale is inverting (gearScale < 0)
                if (nbSinusRefUnits.Minimum > nbSinusRefUnits.Maximum && nbSinusRefUnits.Minimum != null && nbSinusRefUnits.Maximum != null) {
                    var swap = nbSinusRefUnits.Maximum;
                    nbSinusRefUnits.Maximum = nbSinusRefUnits.Minimum;
                    nbSinusRefUnits.Minimum = swap;
                }

                // Same conversion for the position lag limit.
                nbPosLagUnits.Minimum = (nbPosLagTicks.Minimum == null) ? null : (nbPosLagTicks.Minimum / gearScale);
                nbPosLagUnits.Maximum = (nbPosLagTicks.Maximum == null) ? null : (nbPosLagTicks.Maximum / gearScale);
                // Switch min/max when gearScale is inverting (gearScale < 0)
                if (nbPosLagUnits.Minimum > nbPosLagUnits.Maximum && nbPosLagUnits.Minimum != null && nbPosLagUnits.Maximum != null) {
                    var swap = nbPosLagUnits.Maximum;
                    nbPosLagUnits.Maximum = nbPosLagUnits.Minimum;
                    nbPosLagUnits.Minimum = swap;
                }

                // Same conversion for the encoder error limit.
                nbEncoderErrorUnits.Minimum = (nbEncoderErrorTicks.Minimum == null) ? null : (nbEncoderErrorTicks.Minimum / gearScale);
                nbEncoderErrorUnits.Maximum = (nbEncoderErrorTicks.Maximum == null) ? null : (nbEncoderErrorTicks.Maximum / gearScale);
                // Switch min/max when gearScale is inverting (gearScale < 0)
                if (nbEncoderErrorUnits.Minimum > nbEncoderErrorUnits.Maximum && nbEncoderErrorUnits.Minimum != null && nbEncoderErrorUnits.Maximum != null) {
                    var swap = nbEncoderErrorUnits.Maximum;
                    nbEncoderErrorUnits.Maximum = nbEncoderErrorUnits.Minimum;
                    nbEncoderErrorUnits.Minimum = swap;
                }
            }
            else {
                // If gearScale = 0.0, then hide GUI elements presenting values in [units]
                // by setting their UI limits to zero
                nbOffsetUnits.Minimum = 0.0;
                // With both bounds set to zero, each unit field can hold only the value 0.
                nbOffsetUnits.Maximum = 0.0;
                nbSinusRefUnits.Minimum = 0.0;
                nbSinusRefUnits.Maximum = 0.0;
                nbPosLagUnits.Minimum = 0.0;
                nbPosLagUnits.Maximum = 0.0;
                nbEncoderErrorUnits.Minimum = 0.0;
                nbEncoderErrorUnits.Maximum = 0.0;
            }
        }

        /// <summary>
        /// Returns the set that the view model builds from its current state; the control keeps no
        /// copy of its own.
        /// </summary>
        public AmpParameterSet GetConfiguration()
        {
            CPRCANv2_AmpParamV1ConfigControl_ViewModel champvm = (CPRCANv2_AmpParamV1ConfigControl_ViewModel)this.DataContext;
            return champvm.ToAmpParameterSet();
        }

        /// <summary>
        /// Three detail levels come from two flags: basic collapses both, advanced shows only
        /// VisibilityAdvanced, and all shows both.
        /// </summary>
        public void ShowAll()
        {
            CPRCANv2_AmpParamV1ConfigControl_ViewModel champvm = (CPRCANv2_AmpParamV1ConfigControl_ViewModel)this.DataContext;
            champvm.VisibilityAll = Visibility.Visible;
            champvm.VisibilityAdvanced = Visibility.Visible;
        }

        public void ShowAdvanced()
        {
            CPRCANv2_AmpParamV1ConfigControl_ViewModel champvm = (CPRCANv2_AmpParamV1ConfigControl_ViewModel)this.DataContext;
            champvm.VisibilityAll = Visibility.Collapsed;
            champvm.VisibilityAdvanced = Visibility.Visible;
        }

        public void ShowBasic()
        {
            CPRCANv2_AmpParamV1ConfigControl_ViewModel champvm = (CPRCANv2_AmpParamV1ConfigControl_ViewModel)this.DataContext;
            champvm.VisibilityAll = Visibility.Collapsed;
            champvm.VisibilityAdvanced = Visibility.Collapsed;
        }


        /// <summary>
        /// Folding only swaps visibility and touches no values, so edits survive collapsing and
        /// expanding.
        /// </summary>
        private void bHide_Click(object sender, RoutedEventArgs e)
        {
            spContent.Visibility = Visibility.Collapsed;
            bShow.Visibility = Visibility.Visible;
            bHide.Visibility = Visibility.Collapsed;
        }

        private void bShow_Click(object sender, RoutedEventArgs e)
        {
            spContent.Visibility = Visibility.Visible;
            bShow.Visibility = Visibility.Collapsed;
            bHide.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A header click only ever expands the panel, like bShow_Click; collapsing needs the minus
        /// button.
        /// </summary>
        private void tbHeader_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            spContent.Visibility = Visibility.Visible;
            bShow.Visibility = Visibility.Collapsed;
            bHide.Visibility = Visibility.Visible;
        }
    }
}
