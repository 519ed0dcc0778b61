/*
 * Edits the settings of one gamepad button. The header shows the label, an optional ID and a
 * symbol glyph. Analog buttons also get an optional dead-zone bias. Below these sits a stack of
 * function panels, one for each recognised Joystick action. SetConfiguration builds a panel per
 * action, and GetConfig reads the actions back in panel order. SetBias, SetConfiguration and
 * ResetChanged record baselines, and IsConfigChanged compares the live state against them,
 * matching actions by their XML text. Each panel receives OnRemoveFunctionRequest, so its own
 * remove button takes it out of spFunctions.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RobotControl.PkgUserInterface.Configuration.Interfaces.Gamepad
{
    /// <summary>
    /// Interaction logic for GamepadButtonControl.xaml
    /// </summary>
    public partial class GamepadButtonControl : UserControl
    {
        #region Fields
        /* Configuration */
        private bool m_isAnalogButton = false;
        /// <summary>
        /// -1 until a number is assigned; the header shows this value as it stands when
        /// ShowButtonID is on.
        /// </summary>
        private int m_buttonNumber = -1;
        private string m_buttonLabel = "";
        private Symbol m_symbol = Symbol.None;
        /// <summary>
        /// Registered as a dependency property, so it can be set or bound from XAML. It defaults to
        /// false, and any change rebuilds the header text through OnShowButtonIDChanged.
        /// </summary>
        public static readonly DependencyProperty ShowButtonIDProperty = DependencyProperty.Register("ShowButtonID", typeof(bool), typeof(GamepadButtonControl), new PropertyMetadata(false, OnShowButtonIDChanged));

        private static void OnShowButtonIDChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((GamepadButtonControl)d).UpdateButtonLabel();
        }

        /// <summary>
        /// Baseline for the override checkbox, set by SetBiasOverridden and by ResetChanged.
        /// IsConfigChanged compares the live checkbox against it.
        /// </summary>
        private bool m_isBiasOverriddenOrig = false;
        /// <summary>
        /// Baseline for nbBias in its displayed unit, which is the bias divided by 256, so a bias
        /// of 128 is stored as 0.5. It stays -1 until SetBias or ResetChanged runs, so until then
        /// any nbBias value, including null, counts as a change.
        /// </summary>
        private double m_biasOrig = -1;

        /// <summary>
        /// Action list captured by SetConfiguration or ResetChanged. IsConfigChanged compares the
        /// result of GetConfig against it item by item.
        /// </summary>
        private List<Joystick.JoystickAction> m_currentConfiguration = new List<Joystick.JoystickAction>();
        #endregion
        
        #region Constructor and property wrappers
        public GamepadButtonControl()
        {
            // InitializeComponent must run first, because the three Update calls write to the
            // named elements it creates.
            InitializeComponent();
            UpdateButtonType();
            UpdateButtonLabel();
            UpdateSymbol();
        }

        public bool IsAnalogButton
        {
            get => m_isAnalogButton;
            set
            {
                // Only a real change refreshes the visibility of the bias panel.
                if (m_isAnalogButton != value)
                {
                    m_isAnalogButton = value;
                    UpdateButtonType();
                }
            }
        }

        public int ButtonNumber
        {
            get => m_buttonNumber;
            set
            {
                if (m_buttonNumber != value)
                {
                    m_buttonNumber = value;
                    UpdateButtonLabel();
                }
            }
        }

        public string ButtonLabel
        {
            get => m_buttonLabel;
            set
            {
                if (m_buttonLabel != value)
                {
                    m_buttonLabel = value;
                    UpdateButtonLabel();
                }
            }
        }

        public enum Symbol
        {
            None,
            ButtonA,
            ButtonB,
            ButtonX,
            ButtonY,
            LeftStick,
            RightStick,
            TriggerLeft,
            TriggerRight,
            BumperLeft,
            BumperRight,
            Dpad
        }
        public Symbol ButtonSymbol
        {
            get => m_symbol;
            set
            {
                if (m_symbol != value)
                {
                    m_symbol = value;
                    // HeaderSymbol is written only when IsInitialized is true; otherwise only the
                    // field changes here.
                    if (IsInitialized)
                        UpdateSymbol();
                }
            }
        }

        private void UpdateSymbol()
        {
            // Writes a fixed glyph string for each symbol into HeaderSymbol. None writes nothing
            // and leaves any previous text in place, but the element is collapsed below, so it
            // does not show.
            switch (m_symbol)
            {
                case Symbol.ButtonA: HeaderSymbol.Text = "\uF093"; break;
                case Symbol.ButtonB: HeaderSymbol.Text = "\uF094"; break;
                case Symbol.ButtonX: HeaderSymbol.Text = "\uF095"; break;
                case Symbol.ButtonY: HeaderSymbol.Text = "\uF096"; break;
                case Symbol.LeftStick: HeaderSymbol.Text = "\uF108"; break;
                case Symbol.RightStick: HeaderSymbol.Text = "\uF109"; break;
                case Symbol.TriggerLeft: HeaderSymbol.Text = "\uF10A"; break;
                case Symbol.TriggerRight: HeaderSymbol.Text = "\uF10B"; break;
                case Symbol.BumperLeft: HeaderSymbol.Text = "\uF10C"; break;
                case Symbol.BumperRight: HeaderSymbol.Text = "\uF10D"; break;
                case Symbol.Dpad: HeaderSymbol.Text = "\uF10E"; break;
                case Symbol.None:
                default: break;
            }

            HeaderSymbol.Visibility = m_symbol == Symbol.None ? Visibility.Collapsed : Visibility.Visible;
        }

        public bool ShowButtonID
        {
            get => (bool)GetValue(ShowButtonIDProperty);
            set => SetValue(ShowButtonIDProperty, value);
        }

        private bool IsBiasOverridden()
        {
            // An indeterminate checkbox counts as not overridden.
            return cbOverwriteDeadZone.IsChecked.GetValueOrDefault();
        }

        private void SetBiasOverridden(bool overrideDeadzone)
        {
            m_isBiasOverriddenOrig = overrideDeadzone;
            cbOverwriteDeadZone.IsChecked = overrideDeadzone;
        }

        /// <summary>
        /// Returns -1 when the override is unchecked, which matches the convention SetBias accepts.
        /// Otherwise it scales the displayed value back up by 256, so 0.5 gives 128. An empty
        /// nbBias falls back to BIAS_DEFAULT_VALUE/256, and the multiplication turns that back into
        /// BIAS_DEFAULT_VALUE.
        /// </summary>
        public double GetBias()
        {
            if (!IsBiasOverridden())
                return -1;
            return 256 * (nbBias.Value ?? Joystick.Joystick.BIAS_DEFAULT_VALUE / 256d);
        }

        public void SetBias(double bias)
        {
            // < 0 means the deadzone is not overwritten
            if (bias < 0)
            {
                // A negative input clears the override: the box shows 0, that 0 becomes the bias
                // baseline, and both the checkbox and its baseline record no override.
                nbBias.Value = m_biasOrig = 0;
                SetBiasOverridden(false);
            }
            else
            {
                // The box shows bias/256, so 128 appears as 0.5, and the same value becomes the
                // baseline for IsConfigChanged.
                nbBias.Value = m_biasOrig = bias / 256;
                SetBiasOverridden(true);
            }
        }
        #endregion

        private void UpdateButtonType()
        {
            spBias.Visibility = IsAnalogButton ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateButtonLabel()
        {
            if (ShowButtonID)
            {
                Header.Text = $"{ButtonLabel} (ID {ButtonNumber})";
            }
            else
            {
                Header.Text = ButtonLabel;
            }
        }

        public void Reset()
        {
            // ToArray copies the matching children first, so removing them does not modify the
            // collection being enumerated. Children that do not implement IGamepadConfig stay in
            // place, and the baselines are left untouched.
            foreach (IGamepadConfig uc in spFunctions.Children.OfType<IGamepadConfig>().ToArray())
            {
                spFunctions.Children.Remove((UserControl)uc);
            }
        }

        public bool IsConfigChanged()
        {
            // A null value in nbBias compares unequal to any baseline, so emptying the box counts
            // as a change.
            if (cbOverwriteDeadZone.IsChecked != m_isBiasOverriddenOrig || nbBias.Value != m_biasOrig)
                return true;

            // Getting the configuration always returns the same list of actions
            // So we need to serialize them and compare the strings
            var config = GetConfig();
            // Lists of different lengths mean a panel was added or removed. Otherwise actions are
            // compared position by position.
            if (config.Count != m_currentConfiguration.Count)
                return true;
            for (int i = 0; i < config.Count; i++)
            {
                Joystick.JoystickAction action1 = config[i];
                Joystick.JoystickAction action2 = m_currentConfiguration[i];

                string action1Str;
                string action2Str;

                // Each action is written with ToXml into its own ASCII stream. The writer is
                // disposed before the bytes are read, so its output has been flushed into the
                // stream, and ToArray still works after the MemoryStream is closed.
                using (var stream = new System.IO.MemoryStream())
                {
                    using (var writer = new System.Xml.XmlTextWriter(stream, System.Text.Encoding.ASCII))
                    {
                        action1.ToXml(writer);
                    }
                    action1Str = System.Text.Encoding.ASCII.GetString(stream.ToArray());
                }
                using (var stream = new System.IO.MemoryStream())
                {
                    using (var writer = new System.Xml.XmlTextWriter(stream, System.Text.Encoding.ASCII))
                    {
                        action2.ToXml(writer);
                    }

                    action2Str = System.Text.Encoding.ASCII.GetString(stream.ToArray());
                }

                if (action1Str != action2Str)
                    return true;
            }

            return false;
        }

        public void ResetChanged()
        {
            // Makes the current UI state the new baseline, so IsConfigChanged returns false until
            // something is edited again. An empty nbBias is stored as 0.
            m_currentConfiguration = GetConfig();
            m_isBiasOverriddenOrig = cbOverwriteDeadZone.IsChecked.GetValueOrDefault();
            m_biasOrig = nbBias.Value.GetValueOrDefault();
        }

        #region Configuration control handling
        private void OnRemoveFunctionRequest(IGamepadConfig config)
        {
            // Removes the panel only while it is still a child of spFunctions, so a repeated
            // request does nothing.
            if (config is UserControl uc && spFunctions.Children.Contains(uc))
                spFunctions.Children.Remove(uc);
        }

        public void SetConfiguration(List<Joystick.JoystickAction> functions)
        {
            // The list passed in is kept as the baseline itself. New panels are appended after any
            // existing children, which only Reset removes. Action types with no matching case
            // below get no panel and are skipped silently.
            m_currentConfiguration = functions;
            foreach (Joystick.JoystickAction action in functions)
            {
                switch (action)
                {
                    case Joystick.AlternativeJointsAction ajAction:
                        spFunctions.Children.Add(new GamepadAltJointsControl(ajAction, OnRemoveFunctionRequest));
                        break;
                    case Joystick.DOutAction dOutAction:
                        spFunctions.Children.Add(new GamepadDOutControl(dOutAction, OnRemoveFunctionRequest));
                        break;
                    case Joystick.GSigAction gSigAction:
                        spFunctions.Children.Add(new GamepadGSigControl(gSigAction, OnRemoveFunctionRequest));
                        break;
                    case Joystick.JogAction jogAction:
                        spFunctions.Children.Add(new GamepadJogControl(jogAction, OnRemoveFunctionRequest));
                        break;
                    case Joystick.JogFrameAction jogFrameAction:
                        spFunctions.Children.Add(new GamepadJogFrameControl(jogFrameAction, OnRemoveFunctionRequest));
                        break;
                    case Joystick.JogModeAction jogModeAction:
                        spFunctions.Children.Add(new GamepadJogModeControl(jogModeAction, OnRemoveFunctionRequest));
                        break;
                    case Joystick.OverrideAction overrideAction:
                        spFunctions.Children.Add(new GamepadOverrideControl(overrideAction, OnRemoveFunctionRequest));
                        break;
                    case Joystick.ProgramControlAction programControlAction:
                        spFunctions.Children.Add(new GamepadProgramControl(programControlAction, OnRemoveFunctionRequest));
                        break;
                    case Joystick.ProgramEditAction programEditAction:
                        spFunctions.Children.Add(new GamepadProgramEditControl(programEditAction, OnRemoveFunctionRequest));
                        break;
                    case Joystick.GripperAction gripperAction:
                        spFunctions.Children.Add(new GamepadGripperControl(gripperAction, OnRemoveFunctionRequest));
                        break;
                }
            }
        }

        public List<Joystick.JoystickAction> GetConfig()
        {
            var actions = new List<Joystick.JoystickAction>();
            // Builds a new list on every call by asking each panel for its action, in the order
            // the panels appear. Children of any other type contribute nothing.
            foreach (object child in spFunctions.Children)
            {
                switch (child)
                {
                    case GamepadAltJointsControl alternativeJointsControl:
                        actions.Add(alternativeJointsControl.GetConfig());
                        break;
                    case GamepadDOutControl dOutControl:
                        actions.Add(dOutControl.GetConfig());
                        break;
                    case GamepadGSigControl gSigControl:
                        actions.Add(gSigControl.GetConfig());
                        break;
                    case GamepadJogControl jogControl:
                        actions.Add(jogControl.GetConfig());
                        break;
                    case GamepadJogFrameControl jogFrameControl:
                        actions.Add(jogFrameControl.GetConfig());
                        break;
                    case GamepadJogModeControl jogModeControl:
                        actions.Add(jogModeControl.GetConfig());
                        break;
                    case GamepadOverrideControl overrideControl:
                        actions.Add(overrideControl.GetConfig());
                        break;
                    case GamepadProgramControl programControl:
                        actions.Add(programControl.GetConfig());
                        break;
                    case GamepadProgramEditControl programEditControl:
                        actions.Add(programEditControl.GetConfig());
                        break;
                    case GamepadGripperControl gripperControl:
                        actions.Add(gripperControl.GetConfig());
                        break;
                }
            }
            return actions;
        }
        #endregion


        #region Add a function handlers
        private void ButtonAddFunction_Click(object sender, RoutedEventArgs e)
        {
            // Opens the function menu to the left of the add button. Each handler below appends
            // one empty panel and closes the menu again.
            PopupAddFunction.PlacementTarget = ButtonAddFunction;
            PopupAddFunction.Placement = System.Windows.Controls.Primitives.PlacementMode.Left;
            PopupAddFunction.IsOpen = true;
        }

        private void ButtonAddSwitchAltJoints_Click(object sender, RoutedEventArgs e)
        {
            spFunctions.Children.Add(new GamepadAltJointsControl(OnRemoveFunctionRequest));
            PopupAddFunction.IsOpen = false;
        }

        private void ButtonAddDigitalOutput_Click(object sender, RoutedEventArgs e)
        {
            spFunctions.Children.Add(new GamepadDOutControl(OnRemoveFunctionRequest));
            PopupAddFunction.IsOpen = false;
        }

        private void ButtonAddGlobalSignal_Click(object sender, RoutedEventArgs e)
        {
            spFunctions.Children.Add(new GamepadGSigControl(OnRemoveFunctionRequest));
            PopupAddFunction.IsOpen = false;
        }

        private void ButtonAddJogMotion_Click(object sender, RoutedEventArgs e)
        {
            // Counts the existing jog panels and passes true for every second one. With 0 existing
            // panels the new one gets false, with 1 it gets true, and with 2 it gets false again.
            int jogCount = spFunctions.Children.OfType<GamepadJogControl>().Count();
            spFunctions.Children.Add(new GamepadJogControl(OnRemoveFunctionRequest, (jogCount % 2) == 1));
            PopupAddFunction.IsOpen = false;
        }

        private void ButtonAddChangeReferenceFrame_Click(object sender, RoutedEventArgs e)
        {
            spFunctions.Children.Add(new GamepadJogFrameControl(OnRemoveFunctionRequest));
            PopupAddFunction.IsOpen = false;
        }

        private void ButtonAddChangeJogMotion_Click(object sender, RoutedEventArgs e)
        {
            spFunctions.Children.Add(new GamepadJogModeControl(OnRemoveFunctionRequest));
            PopupAddFunction.IsOpen = false;
        }

        private void ButtonAddChangeVelocity_Click(object sender, RoutedEventArgs e)
        {
            spFunctions.Children.Add(new GamepadOverrideControl(OnRemoveFunctionRequest));
            PopupAddFunction.IsOpen = false;
        }

        private void ButtonAddControlProgram_Click(object sender, RoutedEventArgs e)
        {
            spFunctions.Children.Add(new GamepadProgramControl(OnRemoveFunctionRequest));
            PopupAddFunction.IsOpen = false;
        }

        private void ButtonAddEditProgram_Click(object sender, RoutedEventArgs e)
        {
            spFunctions.Children.Add(new GamepadProgramEditControl(OnRemoveFunctionRequest));
            PopupAddFunction.IsOpen = false;
        }

        private void ButtonAddGripperState_Click(object sender, RoutedEventArgs e)
        {
            spFunctions.Children.Add(new GamepadGripperControl(OnRemoveFunctionRequest));
            PopupAddFunction.IsOpen = false;
        }
        #endregion
    }
}
