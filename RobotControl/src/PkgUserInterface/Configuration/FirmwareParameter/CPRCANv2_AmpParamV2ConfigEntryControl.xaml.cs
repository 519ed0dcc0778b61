/*
 * Displays and edits one firmware parameter as a row: its index and subindex, name, unit and a
 * numeric value box, plus an optional extra editor for some parameters. The parameter constructor
 * keeps its own FwParameterV2 built from the passed one and picks the extra editor from the index
 * and subindex. Value changes flow both ways: the extra editor's callback writes into the numeric
 * box, and the box's change handler pushes the value back to the editor. GetParameter returns a
 * new parameter carrying the edited value, and the Show methods collapse the row by comparing a
 * static per-parameter level against the requested level.
 */
using RobotControl.Hardware.AmpParameter;
using RobotControl.PkgUserInterface.Configuration.FirmwareParameter.AmpParamV2;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static RobotControl.PkgUserInterface.Configuration.FirmwareParameter.AmpParamV2.AmpParamV2Boolean;

namespace RobotControl.PkgUserInterface.Configuration.FirmwareParameter
{
    /// <summary>
    /// Interaktionslogik für CPRCANv2_AmpParamV2ConfigEntryControl.xaml
    /// </summary>
    public partial class CPRCANv2_AmpParamV2ConfigEntryControl : UserControl
    {
        /// <summary>
        /// Supplies Index, SubIndex and the other fields for GetParameter and for the visibility
        /// filter; the value shown in the box is kept separately.
        /// </summary>
        private readonly FwParameterV2 m_originalParameter;

        /// <summary>
        /// Stays null unless the created extra control implements IAmpParamV2ExtraElement; only
        /// then are numeric box changes mirrored into it.
        /// </summary>
        private IAmpParamV2ExtraElement? m_extraElement = null;

        public CPRCANv2_AmpParamV2ConfigEntryControl()
        {
            InitializeComponent();

            // The parameterless constructor fills placeholder texts and adds no extra element.
            m_originalParameter = new FwParameterV2();
            tbIndex.Text = "0.00";
            tbDescription.Text = "n/a";
            tbUnit.Text = "unit";
        }

        public CPRCANv2_AmpParamV2ConfigEntryControl(FwParameterV2 parameter)
        {
            InitializeComponent();

            // A new FwParameterV2 is built from the argument rather than keeping the caller's
            // reference.
            m_originalParameter = new FwParameterV2(parameter);

            // SubIndex is padded to two digits, so index 2 and subindex 5 show as "2.05".
            tbIndex.Text = $"{parameter.Index}.{parameter.SubIndex:D2}";
            tbDescription.Text = parameter.Name;
            tbUnit.Text = parameter.Unit;
            nbValueInt.Value = parameter.Value;
            // Read-only parameters are both marked read-only and disabled in the box.
            nbValueInt.IsReadOnly = parameter.IsReadOnly();
            nbValueInt.IsEnabled = !parameter.IsReadOnly();

            InitAdditionalElements(parameter);
        }

        private void InitAdditionalElements(FwParameterV2 parameter)
        {
            UserControl? extraElement = null;

            // Only 1.9, 1.10, 1.15, 2.1, 2.5, 2.7 and 2.12 get an extra control; all other
            // parameters show just the numeric box.
            if (parameter.Index == 1)
            {
                switch (parameter.SubIndex)
                {
                    case 9:
                        extraElement = new AmpParamV2Boolean(parameter.Value, new ValueChange(ExtraElementValueChanged));
                        break;

                    case 10:
                        extraElement = new AmpParamV2Boolean(parameter.Value, new ValueChange(ExtraElementValueChanged));
                        break;
                    case 15:
                        extraElement = new AmpParamV2Boolean(parameter.Value, new ValueChange(ExtraElementValueChanged));
                        break;
                }
            }
            else if (parameter.Index == 2)
            {
                switch (parameter.SubIndex)
                {
                    case 1: // ReferencingType (Homing method)
                        extraElement = new AmpParamV2ReferencingTypes(parameter.Value, new AmpParamV2ReferencingTypes.ValueChange(ExtraElementValueChanged));
                        break;
                    case 5: // ReferencingSwitchType
                        extraElement = new AmpParamV2ReferencingSwitchType(parameter.Value, new AmpParamV2ReferencingSwitchType.ValueChange(ExtraElementValueChanged));
                        break;
                    case 7: // Brake Logic
                        extraElement = new AmpParamV2BrakeTypes(parameter.Value, new AmpParamV2BrakeTypes.ValueChange(ExtraElementValueChanged));
                        break;
                    case 12: // Invert endswitches
                        extraElement = new AmpParamV2Boolean(parameter.Value, new ValueChange(ExtraElementValueChanged));
                        break;
                }
            }

            if (extraElement != null)
            {
                ParameterGrid.Children.Add(extraElement);
                // The extra control goes into column 4 of ParameterGrid, next to the other fields
                // of the row.
                Grid.SetColumn(extraElement, 4);

                // Check if we found an additional element which we can use later
                if (extraElement is IAmpParamV2ExtraElement)
                {
                    m_extraElement = (IAmpParamV2ExtraElement)extraElement;
                }
            }
        }

        /// <summary>
        /// Callback handed to each extra control; setting the box value may raise the box's change
        /// handler, which then sends the value back to the extra element.
        /// </summary>
        private void ExtraElementValueChanged(long value)
        {
            nbValueInt.Value = value;
        }

        private void nbValueInt_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            if (m_extraElement != null)
            {
                // A cleared box sends 0 to the extra element.
                m_extraElement.SetValue(nbValueInt.Value ?? 0);
            }
        }

        public FwParameterV2 GetParameter()
        {
            // Builds a new parameter from the stored original, so repeated calls do not change
            // m_originalParameter; a cleared box yields value 0.
            FwParameterV2 newParameter = new FwParameterV2(m_originalParameter);

            newParameter.Value = nbValueInt.Value ?? 0;

            return newParameter;
        }

        public void ShowAll()
        {
            // Outside expert mode the threshold is 0, so the parameters returning -1 (1.7, 4.1,
            // 4.2) are hidden; expert mode lowers it to -1 and shows every row.
            int filterLevel = RobotControl.DataTypes.Blackboard.Instance.ExpertMode ? -1 : 0;

            Filter(filterLevel);
        }

        public void ShowAdvanced()
        {
            // Filter level 1 means, that values below 1 should be hidden
            Filter(1);
        }

        public void ShowBasic()
        {
            // Filter level 2 means, that values below 2 should be hidden
            Filter(2);
        }

        /// <summary>
        /// The row is visible when its level reaches the threshold: 2.1 has level 2, so ShowBasic
        /// keeps it (2 &gt;= 2), while 1.10 has level 0 and is collapsed by ShowAdvanced (0 &lt;
        /// 1).
        /// </summary>
        private void Filter(int level)
        {
            var filterLevel = GetFilterLevel(m_originalParameter.Index, m_originalParameter.SubIndex);
            var visible = filterLevel >= level;
            Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Return the min. filter level of the parameter
        /// 1 = Advanced parameter
        /// 2 = Expert parameter (very rarely)
        /// 0 = Base parameter
        /// </summary>
        private static int GetFilterLevel(UInt32 index, UInt32 subindex)
        {
            switch (index)
            {
                case 0:
                    switch (subindex)
                    {
                        case 0: return 1; // MappedParameterType
                        case 1: return 1; // Mapping parameter value
                        case 2: return 1; // DataDirection
                        case 3: return 1; // StaticValue
                        case 4: return 1; // SourceIndex
                    }
                    break;
                case 1:
                    switch (subindex)
                    {
                        case 0: return 1; // DriveControlWord
                        case 4: return 1; // SetMotorCurrentPercent
                        case 5: return 1; // RatedMotorCurrentmA
                        case 6: return 2; // Total resistance for motor phase (Motor winding resistance (Ohm))
                        // Level -1 falls below every threshold except the expert-mode ShowAll one.
                        case 7: return -1; // Total inductance for motor phase (Motor winding inductance (Henry))
                        case 10: return 0; // InvertMotorDirection
                        case 11: return 2; // Minimum current threshold for cogging startup
                        case 12: return 2; // Current multiplier for cogging start-up at low speeds
                        case 13: return 2; // Ramp time for current multiplier
                    }
                    break;
                case 2:
                    switch (subindex)
                    {
                        case 0: return 0; // DriveFollowConfig

                            // Homing
                        case 1: return 2; // ReferencingType (Homing method: 1 = ForceRef; 2 = ForceLimitRef; 3 = HomeSwitch; 7 = Home+IndexProbe (CiA402))
                        case 2: return 2; // ReferencingCurrent (mA)
                        case 3: return 2; // ReferencingSpeed (1/100 encoder counts per second)
                        case 4: return 2; // ReferencingTimeout (ms?)
                        case 5: return 2; // ReferencingSwitchType
                        case 6: return 1; // OffsetAfterHomingIndexCounts
                        case 7: return 2; // BrakeReleaseDelayTimeMs
                        case 8: return 2; // ExtendedFollowingErrorCounts
                        case 9: return 2; // ExtendedFollowingErrorTimeoutMs

                        case 12: return 0; // InvertEndswitches
                        case 13: return 1; // Absolute encoder: 0=off; 1=TLE5012B
                    }
                    break;
                case 4:
                    switch (subindex)
                    {
                        case 1: return -1; // Configuration raw register
                        case 2: return -1; // Configuration mapping
                    }
                    break;
            }

            // Combinations not listed, such as 1.9 or index 3, get level 0: shown by ShowAll but
            // collapsed by ShowAdvanced and ShowBasic.
            return 0;
        }
    }
}
