/*
 * Builds a collapsible panel from an amplifier parameter set, with one entry control per firmware
 * parameter stacked in spParameters and a Separator inserted wherever the parameter Index changes.
 * The labeled constructor stores the CAN id and a module identifier derived from the set's
 * firmware version, so that GetConfiguration can wrap the entries' current values into a new set
 * for the same module. ShowAll, ShowAdvanced and ShowBasic pass the filter on to every entry and
 * then re-run UpdateSeparatorVisibility, which hides separators that would frame no visible entry.
 * The header and the +/- buttons toggle the content area.
 */
using RobotControl.Hardware.AmpParameter;
using static RobotControl.Hardware.HardwareProtocol;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.FirmwareParameter
{
    /// <summary>
    /// Interaction logic for CPRCANv2_AmpParamv2ConfigControl.xaml
    /// </summary>
    public partial class CPRCANv2_AmpParamV2ConfigControl : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Set only by the labeled constructor, so after the parameterless one GetConfiguration
        /// builds a set with CAN id 0 and a null identifier.
        /// </summary>
        private int m_canID;
        private ModuleIdentifier m_moduleIdentifier;


        public CPRCANv2_AmpParamV2ConfigControl()
        {
            this.InitializeComponent();
        }

        public CPRCANv2_AmpParamV2ConfigControl(String label, AmpParameterSet parameterSet)
        {
            this.InitializeComponent();
            // The XAML header text is the format string "{0}", so this replaces it with the label.
            this.tbHeader.Text = String.Format(this.tbHeader.Text.ToString(), label);
            ((CPRCANv2_AmpParamV2ConfigControl_ViewModel)this.DataContext).SetFromParameters(parameterSet);
            m_canID = parameterSet.canId;
            ValueTuple<int, int, int> fwversion = parameterSet.GetFWVersionFromParams();
            m_moduleIdentifier = new ModuleIdentifier(parameterSet.canId, fwversion.Item1, fwversion.Item2, fwversion.Item3, -1);

            // Starting at 0 adds a separator before the first group unless its Index is 0; indices
            // 1,1,2 give separator, entry, entry, separator, entry.
            UInt32 currentIndex = 0;
            foreach (FwParameterV2 parameter in parameterSet.objLibrary)
            {
                if (currentIndex != parameter.Index)
                {
                    currentIndex = parameter.Index;
                    Separator separator = new Separator() { Margin = new Thickness(0, 4, 0, 4) };
                    this.spParameters.Children.Add(separator);
                }
                CPRCANv2_AmpParamV2ConfigEntryControl control = new CPRCANv2_AmpParamV2ConfigEntryControl(parameter);
                this.spParameters.Children.Add(control);
            }
        }

        public AmpParameterSet GetConfiguration()
        {
            List<FwParameterV2> parameterList = new List<FwParameterV2>();
            // Separators fail the cast and are skipped, so the list keeps the entries in their
            // original parameter order.
            foreach (Object o in this.spParameters.Children)
            {
                CPRCANv2_AmpParamV2ConfigEntryControl control = o as CPRCANv2_AmpParamV2ConfigEntryControl;
                if (control != null)
                {
                    parameterList.Add(control.GetParameter());
                }
            }
            return new AmpParameterSet(m_canID, m_moduleIdentifier, parameterList);
        }

        public void ShowAll()
        {
            foreach (Object o in this.spParameters.Children)
            {
                CPRCANv2_AmpParamV2ConfigEntryControl control = o as CPRCANv2_AmpParamV2ConfigEntryControl;
                if (control != null)
                {
                    control.ShowAll();
                }
            }
            UpdateSeparatorVisibility();
        }

        public void ShowAdvanced()
        {
            foreach (Object o in this.spParameters.Children)
            {
                CPRCANv2_AmpParamV2ConfigEntryControl control = o as CPRCANv2_AmpParamV2ConfigEntryControl;
                if (control != null)
                {
                    control.ShowAdvanced();
                }
            }
            UpdateSeparatorVisibility();
        }

        public void ShowBasic()
        {
            foreach (Object o in this.spParameters.Children)
            {
                CPRCANv2_AmpParamV2ConfigEntryControl control = o as CPRCANv2_AmpParamV2ConfigEntryControl;
                if (control != null)
                {
                    control.ShowBasic();
                }
            }
            UpdateSeparatorVisibility();
        }

        /// <summary>
        /// The flag records whether a visible entry appeared since the previous separator; a later
        /// separator collapses the one before it when that section had none. Example: separator S1,
        /// group A visible, S2, group B all hidden gives S1 collapsed (nothing before it), S2 first
        /// set visible, then collapsed at the end, so A shows without separators.
        /// </summary>
        private void UpdateSeparatorVisibility()
        {
            Separator lastSeparator = null;
            Boolean lastSeperatorVis = false;
            foreach (Object o in this.spParameters.Children)
            {
                CPRCANv2_AmpParamV2ConfigEntryControl control = o as CPRCANv2_AmpParamV2ConfigEntryControl;
                if (control != null)
                {
                    // Hidden and Collapsed entries both count as absent.
                    if (control.Visibility == Visibility.Visible)
                    {
                        lastSeperatorVis = true;
                    }
                }
                else
                {
                    Separator separator = o as Separator;
                    if (separator != null)
                    {
                        separator.Visibility = lastSeperatorVis ? Visibility.Visible : Visibility.Collapsed;
                        if (lastSeparator != null)
                        {
                            if (lastSeperatorVis == false)
                            {
                                lastSeparator.Visibility = Visibility.Collapsed;
                            }
                            // The flag is not reset at the first separator, so entries before it
                            // still count towards the next one.
                            lastSeperatorVis = false;
                        }
                        lastSeparator = separator;
                    }
                }
            }
            // Overrides the value set in the loop, so the last separator depends on the entries
            // after it.
            if (lastSeparator != null)
            {
                lastSeparator.Visibility = lastSeperatorVis ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private void bHide_Click(object sender, RoutedEventArgs e)
        {
            this.spContent.Visibility = Visibility.Collapsed;
            this.bShow.Visibility = Visibility.Visible;
            this.bHide.Visibility = Visibility.Collapsed;
        }

        private void bShow_Click(object sender, RoutedEventArgs e)
        {
            this.spContent.Visibility = Visibility.Visible;
            this.bShow.Visibility = Visibility.Collapsed;
            this.bHide.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Unlike the buttons, a click on the header only expands and never collapses.
        /// </summary>
        private void tbHeader_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            this.spContent.Visibility = Visibility.Visible;
            this.bShow.Visibility = Visibility.Collapsed;
            this.bHide.Visibility = Visibility.Visible;
        }
    }
}
