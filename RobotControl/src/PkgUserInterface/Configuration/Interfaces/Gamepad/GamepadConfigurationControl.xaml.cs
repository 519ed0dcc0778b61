/*
 * Loads the joystick singleton's bias, debug flag and optional per-axis and per-button mapping
 * into the panel's controls on the UI thread, then reports whether the controls differ from the
 * singleton and, on apply, writes them back and sends the result as XML to a connected robot.
 * InitAsync must run first: until it finds a connected robot, IsConfigInitialized stays false,
 * which keeps the whole control disabled and makes IsChanged report nothing. Bias is held on the
 * joystick in units 256 times larger than the number in the up-down box.
 */
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Joystick;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

namespace RobotControl.PkgUserInterface.Configuration.Interfaces.Gamepad
{
    /// <summary>
    /// Interaction logic for GamepadConfigurationControl.xaml
    /// </summary>
    public partial class GamepadConfigurationControl : UserControl, IConfigurationSection
    {
        /// <summary>
        /// Backing field, mirrored into IsEnabled by the setter.
        /// </summary>
        private bool m_isConfigInitialized;

        public bool IsConfigInitialized
        {
            get { return m_isConfigInitialized; }
            // Acts only on a real change. Off the UI thread the IsEnabled update is queued with
            // BeginInvoke, so it may take effect after the setter returns.
            protected set 
            {
                if (m_isConfigInitialized != value)
                {
                    m_isConfigInitialized = value;

                    if (!this.Dispatcher.CheckAccess())
                        this.Dispatcher.BeginInvoke(new Action(() =>
                        {
                            this.IsEnabled = m_isConfigInitialized;
                        }));
                    else 
                        this.IsEnabled = m_isConfigInitialized;
                }
            }
        }

        public GamepadConfigurationControl()
        {
            InitializeComponent();
            // Stays disabled until InitAsync sees a connected robot.
            IsEnabled = false;
        }
        public void ResetInitialized()
        {
            IsConfigInitialized = false;
        }
        public Task InitAsync()
        {
            // The returned task completes once the queued delegate has run on the dispatcher
            // thread.
            return Dispatcher.BeginInvoke(new Action(() =>
            {
                Joystick.Joystick joystick = Joystick.Joystick.Instance;
                // Example: a DefaultBias of 128 shows as 0.5.
                nbDefaultBiasPercent.Value = joystick.DefaultBias / 256.0;
                cbDebugMode.IsChecked = joystick.DebugMode;
                cbUseCustomLayout.IsChecked = joystick.HasCustomConfiguration;

                // Every row is reset before mapping, so a row with no entry in the joystick's
                // dictionaries shows its reset state rather than earlier values.
                foreach (GamepadButtonControl ctrl in spAnalog.Children.OfType<GamepadButtonControl>().ToArray())
                {
                    ctrl.Reset();
                }

                foreach (GamepadButtonControl ctrl in spButtons.Children.OfType<GamepadButtonControl>().ToArray())
                {
                    ctrl.Reset();
                }

                // Entries are matched to rows by ButtonNumber; keys without a row, such as 3 and 4
                // that Apply fills, are skipped, and only the first matching row is used.
                foreach (KeyValuePair<int, Joystick.Joystick.AnalogAxisInfo> axis in joystick.AnalogAxes)
                {
                    IEnumerable<GamepadButtonControl> ctrls = spAnalog.Children.OfType<GamepadButtonControl>().Where(x => x.ButtonNumber == axis.Key);
                    if (ctrls.Count() > 0)
                    {
                        GamepadButtonControl ctrl = ctrls.First();
                        ctrl.SetConfiguration(axis.Value.Actions);
                        ctrl.SetBias(axis.Value.Bias);
                    }
                }

                foreach (KeyValuePair<int, List<JoystickAction>> axis in joystick.DigitalButtons)
                {
                    IEnumerable<GamepadButtonControl> ctrls = spButtons.Children.OfType<GamepadButtonControl>().Where(x => x.ButtonNumber == axis.Key);
                    if (ctrls.Count() > 0)
                    {
                        GamepadButtonControl ctrl = ctrls.First();
                        ctrl.SetConfiguration(axis.Value);
                    }
                }

                // A null robot counts as not connected.
                IsConfigInitialized = KinematicsManager.Instance.Robot?.IsConnected ?? false;
            })).Task;
        }

        public bool IsChanged()
        {
            // Before initialization nothing counts as changed.
            if (!IsConfigInitialized) return false;

            Joystick.Joystick joystick = Joystick.Joystick.Instance;

            // An indeterminate check box counts as custom.
            bool hasCustomConfigurtion = cbUseCustomLayout.IsChecked != false;
            // The ?? applies to the divided constant, so an empty box yields exactly
            // BIAS_DEFAULT_VALUE after multiplying back; a box value of 0.5 yields 128, compared
            // by exact equality.
            double defaultBias = 256.0 * (nbDefaultBiasPercent.Value ?? Joystick.Joystick.BIAS_DEFAULT_VALUE / 256.0);
            if (joystick.HasCustomConfiguration == hasCustomConfigurtion && joystick.DefaultBias == defaultBias && joystick.DebugMode == (cbDebugMode.IsChecked ?? false))
            {
                // Row edits only count while the custom layout is on.
                if (hasCustomConfigurtion)
                {
                    foreach (var ctrl in spAnalog.Children.OfType<GamepadButtonControl>())
                    {
                        if (ctrl.IsConfigChanged()) return true;
                    }
                    foreach (var ctrl in spButtons.Children.OfType<GamepadButtonControl>())
                    {
                        if (ctrl.IsConfigChanged()) return true;
                    }
                    return false;
                }
                else
                {
                    return false;
                }
            }

            return true;
        }
        public void Apply(ref bool requiresRestartCore, ref bool requiresRestartGUI)
        {
            Joystick.Joystick joystick = Joystick.Joystick.Instance;

            bool hasCustomConfigurtion = cbUseCustomLayout.IsChecked != false;
            joystick.HasCustomConfiguration = hasCustomConfigurtion;
            // Uses the same conversions as IsChanged, so right after Apply the top-level values
            // compare equal.
            joystick.DefaultBias = 256.0 * (nbDefaultBiasPercent.Value ?? Joystick.Joystick.BIAS_DEFAULT_VALUE / 256.0);
            joystick.DebugMode = cbDebugMode.IsChecked ?? false;

            // Both dictionaries are rebuilt from scratch, from the rows or from the fallback.
            joystick.AnalogAxes.Clear();
            joystick.DigitalButtons.Clear();
            if (hasCustomConfigurtion)
            {
                foreach (var ctrl in spAnalog.Children.OfType<GamepadButtonControl>())
                {
                    Joystick.Joystick.AnalogAxisInfo axisInfo = new(-1.0);
                    axisInfo.Actions = ctrl.GetConfig();
                    axisInfo.Bias = ctrl.GetBias();
                    // Clears the row's changed state so IsChanged returns false for it afterwards.
                    ctrl.ResetChanged();
                    joystick.AnalogAxes[ctrl.ButtonNumber] = axisInfo;
                    // The right vertical row is also stored under axis 3 and the right horizontal
                    // row under axis 4, as the same AnalogAxisInfo object shared by both keys.
                    if (ctrl.ButtonNumber == 2)
                    {
                        joystick.AnalogAxes[3] = axisInfo;
                    }
                    else 
                    if (ctrl.ButtonNumber == 5)
                    {
                        joystick.AnalogAxes[4] = axisInfo;
                    }
                }
                foreach (var ctrl in spButtons.Children.OfType<GamepadButtonControl>())
                {
                    joystick.DigitalButtons[ctrl.ButtonNumber] = ctrl.GetConfig();
                    ctrl.ResetChanged();
                }
            }
            else
            {
                // Runs after the clear, so the fallback fills empty dictionaries.
                joystick.UseFallbackConfiguration();
            }

            RobotMaster robot = KinematicsManager.Instance.Robot;
            // Nothing is sent when there is no robot or it is not connected.
            if (robot?.IsConnected == true)
            {
                using MemoryStream ms = new MemoryStream();
                using (XmlTextWriter wr = new XmlTextWriter(ms, System.Text.Encoding.ASCII))
                {
                    // Root Joypad element with Bias and Debug attributes; invariant culture keeps
                    // the decimal point as a dot and the flag as True or False.
                    wr.WriteStartElement("Joypad");
                    wr.WriteAttributeString("Bias", joystick.DefaultBias.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    wr.WriteAttributeString("Debug", joystick.DebugMode.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    if (hasCustomConfigurtion)
                    {
                        // The per-axis and per-button mapping is written only for a custom layout.
                        joystick.ToXml(wr);
                    }
                    wr.WriteEndElement();
                }
                // The writer was disposed at the end of the using block, which flushes its output
                // into the stream before ToArray reads it.
                string json = Encoding.ASCII.GetString(ms.ToArray());
                robot.CYVIREL.SendGamepadConfig(json);
            }
        }

        private void cbUseCustomLayout_Unchecked(object sender, RoutedEventArgs e)
        {
            // The rows keep their values while disabled; Apply ignores them unless the custom
            // layout is checked.
            spAnalog.IsEnabled = false;
            spButtons.IsEnabled = false;
        }

        private void cbUseCustomLayout_Checked(object sender, RoutedEventArgs e)
        {
            spAnalog.IsEnabled = true;
            spButtons.IsEnabled = true;
        }
    }
}
