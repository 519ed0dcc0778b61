/*
 * The gamepad of this PC and its layout. The layout maps analog axes (keys 0-5) and buttons
 * (keys 0-9 and the pad 1000-1003) to JoystickActions; without a custom layout the fallback layout
 * is used. The gamepad configuration page edits the layout, the dead zone (DefaultBias, in 1/256 of
 * the full deflection) and the debug flag, and sends them to the robot control as XML (ToXml).
 * Connect looks for a gamepad through the Multimedia library; IsConnectedChanged tells the ribbon.
 * While connected, the gamepad is read every 20 ms on the UI thread: each axis beyond its dead zone
 * and each button drives its actions, and the sum of the jog actions is sent as the jog vector,
 * read in the robot's jog mode (joints, Cartesian X Y Z A B C, or platform X, Y, rotation).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Reflection;
using System.Xml;
using log4net;
using System.Windows.Threading;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface.Message;

namespace RobotControl.PkgUserInterface.Joystick
{
    /// <summary>
    /// Singleton for the gamepad connection and its button layout.
    /// </summary>
    public class Joystick
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Dead zone used when none is set: a quarter of the full deflection, in 1/256 steps.
        /// </summary>
        public const double BIAS_DEFAULT_VALUE = 64;

        /// <summary>
        /// Actions of one analog axis and its own dead zone; a negative Bias uses DefaultBias.
        /// </summary>
        public class AnalogAxisInfo
        {
            public List<JoystickAction> Actions = new List<JoystickAction>();
            public double Bias;

            public AnalogAxisInfo(double bias)
            {
                Bias = bias;
            }
        }

        public static Joystick Instance { get; } = new Joystick();

        private readonly object m_lock = new object();
        private bool m_isConnected;
        private DispatcherTimer m_pollTimer;
        private AxisDelta m_lastDelta = new AxisDelta();

        public event ChangedHandler IsConnectedChanged;

        /// <summary>
        /// Dead zone of all axes without their own, in 1/256 of the full deflection.
        /// </summary>
        public double DefaultBias { get; set; } = BIAS_DEFAULT_VALUE;

        /// <summary>
        /// Makes the robot control log the gamepad input.
        /// </summary>
        public bool DebugMode { get; set; }

        /// <summary>
        /// True when AnalogAxes and DigitalButtons hold a layout of the user rather than the
        /// fallback layout.
        /// </summary>
        public bool HasCustomConfiguration { get; set; }

        /// <summary>
        /// Actions per analog axis number.
        /// </summary>
        public Dictionary<int, AnalogAxisInfo> AnalogAxes { get; } = new Dictionary<int, AnalogAxisInfo>();

        /// <summary>
        /// Actions per button number.
        /// </summary>
        public Dictionary<int, List<JoystickAction>> DigitalButtons { get; } = new Dictionary<int, List<JoystickAction>>();

        private Joystick()
        {
            UseFallbackConfiguration();
        }

        public bool IsConnected
        {
            get
            {
                lock (m_lock)
                {
                    return m_isConnected;
                }
            }
        }

        /// <summary>
        /// Connects to the first gamepad found. Without one the gamepad stays disconnected and,
        /// unless silent, the user is told.
        /// </summary>
        public void Connect(bool silent)
        {
            int count = global::Multimedia.Joystick.JoystickDevices.Count;
            if (count == 0)
            {
                log.Info("No gamepad found.");
                if (!silent)
                {
                    MessageDialog.ShowInfo("No gamepad was found. Plug in a gamepad and connect again.", "Gamepad");
                }
                return;
            }

            log.InfoFormat("Gamepad connected ({0} found).", count);
            SetConnected(true);
            m_pollTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(20) };
            m_pollTimer.Tick += (sender, e) => Poll();
            m_pollTimer.Start();
        }

        /// <summary>
        /// Reads the gamepad once, drives the actions of its axes and buttons and sends a changed
        /// jog vector; a gamepad that can no longer be read is disconnected.
        /// </summary>
        private void Poll()
        {
            if (!global::Multimedia.Joystick.JoystickDevices.TryGetState(0, out double[] axes, out ICollection<int> buttons))
            {
                Disconnect(true);
                return;
            }

            bool alternative = DigitalButtons.Values.SelectMany(actions => actions).OfType<AlternativeJointsAction>().Any(action => action.UseAlternative);
            // Keys that share one entry (the right stick) drive it with the larger deflection.
            foreach (IGrouping<AnalogAxisInfo, int> axis in AnalogAxes.GroupBy(entry => entry.Value, entry => entry.Key))
            {
                double value = axis.Where(key => key < axes.Length).Select(key => axes[key]).OrderByDescending(Math.Abs).FirstOrDefault();
                double bias = (axis.Key.Bias < 0 ? DefaultBias : axis.Key.Bias) / 256.0;
                foreach (JoystickAction action in axis.Key.Actions)
                {
                    if (Math.Abs(value) > bias && (!(action is JogAction jog) || jog.IsAlternativeAssignment == alternative))
                        action.Pressed(value);
                    else
                        action.Released();
                }
            }
            foreach (KeyValuePair<int, List<JoystickAction>> button in DigitalButtons)
            {
                foreach (JoystickAction action in button.Value)
                {
                    if (buttons.Contains(button.Key) && (!(action is JogAction jog) || jog.IsAlternativeAssignment == alternative))
                        action.Pressed();
                    else
                        action.Released();
                }
            }

            AxisDelta delta = AnalogAxes.Values.SelectMany(axis => axis.Actions).Concat(DigitalButtons.Values.SelectMany(actions => actions))
                .OfType<JogAction>().Distinct().Aggregate(new AxisDelta(), (sum, jog) => sum + jog.AxisDeltaValues);
            delta.Limit();
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (delta.Equals(m_lastDelta) || robot?.IsConnected != true)
            {
                return;
            }
            m_lastDelta = delta;
            double[] jogValues = new double[9];
            switch (robot.JogMode)
            {
                case MotionType.Joint:
                    Array.Copy(delta.Joints, jogValues, jogValues.Length);
                    break;
                case MotionType.Platform:
                    jogValues[0] = delta.PlatformX;
                    jogValues[1] = delta.PlatformY;
                    jogValues[2] = delta.PlatformOri;
                    break;
                default:
                    jogValues[0] = delta.CartTrans.x;
                    jogValues[1] = delta.CartTrans.y;
                    jogValues[2] = delta.CartTrans.z;
                    jogValues[3] = delta.CartOri.x;
                    jogValues[4] = delta.CartOri.y;
                    jogValues[5] = delta.CartOri.z;
                    break;
            }
            robot.CYVIREL.SetJogValues(jogValues);
        }

        /// <summary>
        /// Disconnects the gamepad; the actions held at that moment are released.
        /// </summary>
        public void Disconnect(bool silent)
        {
            if (!IsConnected)
            {
                return;
            }

            foreach (AnalogAxisInfo axis in AnalogAxes.Values)
            {
                axis.Actions.ForEach(action => action.Released());
            }
            foreach (List<JoystickAction> actions in DigitalButtons.Values)
            {
                actions.ForEach(action => action.Released());
            }
            m_pollTimer?.Stop();
            m_pollTimer = null;
            if (!m_lastDelta.Equals(new AxisDelta()))
            {
                m_lastDelta = new AxisDelta();
                KinematicsManager.Instance.Robot?.CYVIREL.SetJogValues(new double[9]);
            }
            log.Info("Gamepad disconnected.");
            SetConnected(false);
        }

        private void SetConnected(bool connected)
        {
            lock (m_lock)
            {
                if (m_isConnected == connected)
                {
                    return;
                }
                m_isConnected = connected;
            }
            IsConnectedChanged?.Invoke();
        }

        /// <summary>
        /// Replaces the layout by the fallback layout: the left stick jogs X/Y (joints 1/2, while
        /// button 4 is held joints 5/6; platform X/Y), the right stick Z and C (joints 3/4,
        /// platform rotation), the buttons switch the jog mode and frame, the gripper, the
        /// override and the program.
        /// </summary>
        public void UseFallbackConfiguration()
        {
            AnalogAxes.Clear();
            DigitalButtons.Clear();

            AnalogAxes[0] = new AnalogAxisInfo(-1.0)
            {
                Actions =
                {
                    new JogAction(0, JogAction.CartAxis.Y, JogAction.PlatformAxis.Y, false, false, true, true),
                    new JogAction(4, JogAction.CartAxis.None, JogAction.PlatformAxis.None, true)
                }
            };
            AnalogAxes[1] = new AnalogAxisInfo(-1.0)
            {
                Actions =
                {
                    new JogAction(1, JogAction.CartAxis.X, JogAction.PlatformAxis.X, false, true, true, true),
                    new JogAction(5, JogAction.CartAxis.None, JogAction.PlatformAxis.None, true, true)
                }
            };
            // The right stick is reported as axis 2 or 3 (vertical) and 4 or 5 (horizontal),
            // depending on the gamepad; both keys share one entry.
            AnalogAxisInfo rightVertical = new AnalogAxisInfo(-1.0)
            {
                Actions = { new JogAction(2, JogAction.CartAxis.Z, JogAction.PlatformAxis.None, false, true, true) }
            };
            AnalogAxisInfo rightHorizontal = new AnalogAxisInfo(-1.0)
            {
                Actions = { new JogAction(3, JogAction.CartAxis.C, JogAction.PlatformAxis.Rot, false, false, true, true) }
            };
            AnalogAxes[2] = rightVertical;
            AnalogAxes[3] = rightVertical;
            AnalogAxes[4] = rightHorizontal;
            AnalogAxes[5] = rightHorizontal;

            DigitalButtons[0] = new List<JoystickAction> { new GripperAction(GripperAction.Change.Toggle) };
            DigitalButtons[1] = new List<JoystickAction> { new JogModeAction(JogModeAction.JogMode.Next) };
            DigitalButtons[2] = new List<JoystickAction> { new JogModeAction(JogModeAction.JogMode.Prev) };
            DigitalButtons[3] = new List<JoystickAction> { new JogFrameAction(JogFrameAction.UserFrameMode.Next) };
            DigitalButtons[4] = new List<JoystickAction> { new AlternativeJointsAction(false) };
            DigitalButtons[5] = new List<JoystickAction> { new JogFrameAction(JogFrameAction.UserFrameMode.Prev) };
            DigitalButtons[6] = new List<JoystickAction> { new ProgramControlAction(ProgramControlAction.Mode.Stop) };
            DigitalButtons[7] = new List<JoystickAction> { new ProgramControlAction(ProgramControlAction.Mode.Start) };
            DigitalButtons[8] = new List<JoystickAction> { new ProgramControlAction(ProgramControlAction.Mode.Pause) };
            DigitalButtons[9] = new List<JoystickAction> { new JogFrameAction(JogFrameAction.UserFrameMode.Base) };
            DigitalButtons[1000] = new List<JoystickAction> { new OverrideAction(OverrideAction.ChangeMode.Higher) };
            DigitalButtons[1001] = new List<JoystickAction> { new JogAction(4, JogAction.CartAxis.A, JogAction.PlatformAxis.None) };
            DigitalButtons[1002] = new List<JoystickAction> { new OverrideAction(OverrideAction.ChangeMode.Lower) };
            DigitalButtons[1003] = new List<JoystickAction> { new JogAction(4, JogAction.CartAxis.A, JogAction.PlatformAxis.None, false, true, true) };
        }

        /// <summary>
        /// Writes the layout as Axis and Button elements (attributes Num and, for an axis, Bias)
        /// holding their actions, into the element the writer has open.
        /// </summary>
        public void ToXml(XmlTextWriter writer)
        {
            foreach (KeyValuePair<int, AnalogAxisInfo> axis in AnalogAxes)
            {
                writer.WriteStartElement("Axis");
                writer.WriteAttributeString("Num", axis.Key.ToString(CultureInfo.InvariantCulture));
                writer.WriteAttributeString("Bias", axis.Value.Bias.ToString(CultureInfo.InvariantCulture));
                foreach (JoystickAction action in axis.Value.Actions)
                {
                    action.ToXml(writer);
                }
                writer.WriteEndElement();
            }

            foreach (KeyValuePair<int, List<JoystickAction>> button in DigitalButtons)
            {
                writer.WriteStartElement("Button");
                writer.WriteAttributeString("Num", button.Key.ToString(CultureInfo.InvariantCulture));
                foreach (JoystickAction action in button.Value)
                {
                    action.ToXml(writer);
                }
                writer.WriteEndElement();
            }
        }
    }
}
