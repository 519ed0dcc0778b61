/*
 * Turns joystick button and axis readings into robot actions, and loads and saves each binding as
 * an XML element. A caller passes every reading to Pressed or Released on the base class. That
 * class keeps a pressed flag for each instance, fires OnPressed and OnReleased only when a reading
 * crosses the 0.5 threshold, and passes every reading on to OnKeepPressed. The jog binding
 * overrides OnKeepPressed to write readings into its AxisDeltaValues; the other bindings override
 * the edge hooks to act on the robot from KinematicsManager.Instance or on the program editor.
 * ParseXml picks a subclass by element name, and each ToXml writes the attribute names its FromXml
 * reads.
 */
using RobotControl.Hardware;
using RobotControl.Kinematic;
using RobotControl.ProgramEditor;
using System;
using System.Linq;
using System.Xml;
using static RobotControl.PkgUserInterface.Joystick.JogAction;

namespace RobotControl.PkgUserInterface.Joystick
{
    /// <summary>
    /// Base for one binding. It turns a stream of readings into a pressed or released edge plus a
    /// continuous value. Each subclass decides which of the three hooks it overrides, and how it
    /// reads and writes its own XML attributes.
    /// </summary>
    public abstract class JoystickAction
    {
        /// <summary>
        /// Edge-detection state for this instance only. Two bindings on the same button therefore
        /// track their edges separately. It starts false, so the first reading at or above 0.5
        /// always counts as a press.
        /// </summary>
        private bool WasPressed = false;
        public abstract string XmlName { get; }

        public abstract void FromXml(XmlElement element);
        public abstract void ToXml(XmlTextWriter writer);

        /// <summary>
        /// Accepts digital readings (the default of 1) or analog ones. A reading of 0.5 or more
        /// while not yet pressed fires OnPressed once. Further high readings fire nothing new. A
        /// reading below 0.5 while pressed fires OnReleased. For example, readings 0.7, 0.9, 0.3
        /// give OnPressed on 0.7 and OnReleased on 0.3. Negative deflections are always below 0.5,
        /// so they never count as a press, yet they still reach OnKeepPressed.
        /// </summary>
        public void Pressed(double value=1)
        {
            if (value >= 0.5)
            {
                if (!WasPressed)
                {
                    WasPressed = true;
                    this.OnPressed();
                }
            }
            else if (WasPressed)
            {
                WasPressed = false;
                this.OnReleased();
            }
            // Runs on every call, after any edge hook and whether or not the state changed.
            // Continuous consumers such as jogging therefore see the raw value, including values
            // below the threshold and negative ones.
            this.OnKeepPressed(value);
        }

        /// <summary>
        /// Ends a press if one is active, then reports 0 to OnKeepPressed. A continuous consumer
        /// such as jogging is reset to zero, not left at the last reading.
        /// </summary>
        public void Released()
        {
            if (WasPressed)
            {
                WasPressed = false;
                this.OnReleased();
            }
            this.OnKeepPressed(0);
        }

        protected virtual void OnKeepPressed(double value) { }
        protected virtual void OnPressed() { }
        protected virtual void OnReleased() { }

        /// <summary>
        /// Builds a binding from one XML element. Returns null for an element name that no case
        /// handles, and in that case FromXml is not called. The case labels match the XmlName
        /// values of the shown subclasses, so an element written by their ToXml maps back to the
        /// same type.
        /// </summary>
        public static JoystickAction? ParseXml(XmlElement element)
        {
            JoystickAction? action = null;
            // The element name is matched case-sensitively. The attribute values that the
            // subclasses parse are lower-cased first.
            switch (element.Name)
            {
                case "Jog": action = new JogAction(); break;
                case "JogMode": action = new JogModeAction(); break;
                case "JogFrame": action = new JogFrameAction(); break;
                case "DOut": action = new DOutAction(); break;
                case "Gripper": action = new GripperAction(); break;
                case "GSig": action = new GSigAction(); break;
                case "ProgramControl": action = new ProgramControlAction(); break;
                case "ProgramEdit": action = new ProgramEditAction(); break;
                case "MissionEdit": action = new MissionEditAction(); break;
                case "Override": action = new OverrideAction(); break;
                case "AltJoints": action = new AlternativeJointsAction(false); break;
            }
            if (action != null)
            {
                action.FromXml(element);
            }
            return action;
        }
    }

    /// <summary>
    /// Jog binding: one input can drive a joint, a Cartesian axis and a platform axis at the same
    /// time. Each of the three targets has its own inversion flag.
    /// </summary>
    public class JogAction : JoystickAction
    {
        public override string XmlName => "Jog";

        /// <summary>
        /// -1 means no joint. OnKeepPressed only writes indexes from 0 to Joints.Length - 1, so any
        /// other value drives no joint.
        /// </summary>
        public int JointAxis { get; private set; } = -1;
        public CartAxis CartesianAxis { get; private set; } = CartAxis.None;
        public PlatformAxis PlatfAxis { get; private set; } = PlatformAxis.None;

        public enum CartAxis { X, Y, Z, A, B, C, None }
        public enum PlatformAxis { X, Y, Rot, None }

        /// <summary>
        /// Case-insensitive, so the "X" that ToXml writes maps back to X. Null, "none" or any
        /// unknown text gives None, and OnKeepPressed then writes no Cartesian value.
        /// </summary>
        private CartAxis ParseCartAxis(string? str)
        {
            if (str == null) { str = ""; }
            switch (str.ToLower())
            {
                case "x": return CartAxis.X;
                case "y": return CartAxis.Y;
                case "z": return CartAxis.Z;
                case "a": return CartAxis.A;
                case "b": return CartAxis.B;
                case "c": return CartAxis.C;
                default: return CartAxis.None;
            }
        }

        /// <summary>
        /// Accepts both "rot" and "rotcw" for rotation, case-insensitively. ToXml writes "Rot",
        /// which maps back here.
        /// </summary>
        private PlatformAxis ParsePlatformAxis(string? str)
        {
            if (str == null) { str = ""; }
            switch (str.ToLower())
            {
                case "x": return PlatformAxis.X;
                case "y": return PlatformAxis.Y;
                case "rotcw": return PlatformAxis.Rot;
                case "rot": return PlatformAxis.Rot;
                default: return PlatformAxis.None;
            }
        }

        public bool InvertJoint { get; private set; } = false;
        public bool InvertCartesian { get; private set; } = false;
        public bool InvertPlatform { get; private set; } = false;

        public bool IsAlternativeAssignment { get; set; } = false;

        /// <summary>
        /// The jog values this binding produces, kept in one object per instance. The field is
        /// readonly, so the reference never changes, while OnKeepPressed overwrites its entries on
        /// every reading.
        /// </summary>
        public readonly AxisDelta AxisDeltaValues = new AxisDelta();

        public JogAction() { }

        public JogAction(int jointAxis, CartAxis cartAxis, PlatformAxis platfAxis, bool isAlternative = false, bool invertJoint = false, bool invertCartesian = false, bool invertPlatform = false)
        {
            JointAxis = jointAxis;
            CartesianAxis = cartAxis;
            PlatfAxis = platfAxis;
            IsAlternativeAssignment = isAlternative;
            InvertJoint = invertJoint;
            InvertCartesian = invertCartesian;
            InvertPlatform = invertPlatform;
        }

        /// <summary>
        /// Negates the reading separately for each target. For example, 0.8 with InvertJoint set
        /// and the other flags clear gives -0.8 to the joint and 0.8 to the Cartesian and platform
        /// axes. The entry keeps the latest value until the next reading; Released drives it to 0.
        /// </summary>
        protected override void OnKeepPressed(double value)
        {
            double qValue = InvertJoint ? -value : value;
            double cValue = InvertCartesian ? -value : value;
            double pValue = InvertPlatform ? -value : value;
            if (JointAxis >= 0 && JointAxis < this.AxisDeltaValues.Joints.Length)
            {
                this.AxisDeltaValues.Joints[JointAxis] = qValue;
            }
            switch (CartesianAxis)
            {
                // The Cartesian entries are floats, so the double reading is narrowed. X, Y and Z
                // go to the translation; A, B and C go to the orientation's x, y and z.
                case CartAxis.X: this.AxisDeltaValues.CartTrans.x = (float)cValue; break;
                case CartAxis.Y: this.AxisDeltaValues.CartTrans.y = (float)cValue; break;
                case CartAxis.Z: this.AxisDeltaValues.CartTrans.z = (float)cValue; break;
                case CartAxis.A: this.AxisDeltaValues.CartOri.x = (float)cValue; break;
                case CartAxis.B: this.AxisDeltaValues.CartOri.y = (float)cValue; break;
                case CartAxis.C: this.AxisDeltaValues.CartOri.z = (float)cValue; break;
            }
            switch (PlatfAxis)
            {
                case PlatformAxis.X: this.AxisDeltaValues.PlatformX = pValue; break;
                case PlatformAxis.Y: this.AxisDeltaValues.PlatformY = pValue; break;
                case PlatformAxis.Rot: this.AxisDeltaValues.PlatformOri = pValue; break;
            }
        }

        public override void FromXml(XmlElement element)
        {
            // If Joint is missing or not an integer, TryParse yields 0. JointAxis then becomes 0,
            // not the -1 that the constructor default uses.
            int.TryParse(element.Attributes["Joint"]?.Value, out int joint);
            JointAxis = joint;
            CartesianAxis = ParseCartAxis(element.Attributes["Cartesian"].Value);
            PlatfAxis = ParsePlatformAxis(element.Attributes["Platform"].Value);
            // bool.TryParse ignores case, so the "True" and "False" that ToXml writes round-trip.
            // A missing or unreadable flag becomes false.
            bool.TryParse(element.Attributes["Alternative"]?.Value, out bool IsAlternative);
            bool.TryParse(element.Attributes["InvertJoint"]?.Value, out bool invertJoint);
            bool.TryParse(element.Attributes["InvertCartesian"]?.Value, out bool invertCartesian);
            bool.TryParse(element.Attributes["InvertPlatform"]?.Value, out bool invertPlatform);
            IsAlternativeAssignment = IsAlternative;
            InvertJoint = invertJoint;
            InvertCartesian = invertCartesian;
            InvertPlatform = invertPlatform;
        }

        public override void ToXml(XmlTextWriter writer)
        {
            // The enum names and bool text written here are the forms that FromXml's parsers
            // accept.
            writer.WriteStartElement(XmlName);
            writer.WriteAttributeString("Alternative", IsAlternativeAssignment.ToString());
            writer.WriteAttributeString("Joint", JointAxis.ToString());
            writer.WriteAttributeString("Cartesian", CartesianAxis.ToString());
            writer.WriteAttributeString("Platform", PlatfAxis.ToString());
            writer.WriteAttributeString("InvertJoint", InvertJoint.ToString());
            writer.WriteAttributeString("InvertCartesian", InvertCartesian.ToString());
            writer.WriteAttributeString("InvertPlatform", InvertPlatform.ToString());
            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Switches the robot's jog mode once per press, either to a fixed mode or by stepping through
    /// the modes.
    /// </summary>
    public class JogModeAction : JoystickAction
    {
        public override string XmlName => "JogMode";

        public JogMode Mode { get; private set; }

        public JogModeAction() { }

        public JogModeAction(JogMode mode)
        {
            Mode = mode;
        }

        public enum JogMode { Joint, CartBase, CartTool, Platform, Next, Prev };

        /// <summary>
        /// Null or unknown text falls back to Joint. This is also the value Mode holds without
        /// parsing, since Joint is the first enum member.
        /// </summary>
        private JogMode ParseJogMode(string? str)
        {
            if (str == null) { str = ""; }
            switch (str.ToLower())
            {
                case "joint": return JogMode.Joint;
                case "cartbase": return JogMode.CartBase;
                case "carttool": return JogMode.CartTool;
                case "platform": return JogMode.Platform;
                case "next": return JogMode.Next;
                case "prev": return JogMode.Prev;
                default: return JogMode.Joint;
            }
        }

        protected override void OnPressed()
        {
            // Nothing happens without a robot. The mode change is applied on the press edge only,
            // so holding the button steps one mode at a time.
            RobotMaster? robot = KinematicsManager.Instance.Robot;
            if (null != robot)
            {
                switch (this.Mode)
                {
                    case JogMode.Joint: robot.JogMode = MotionType.Joint; break;
                    case JogMode.CartBase: robot.JogMode = MotionType.CartBase; break;
                    case JogMode.CartTool: robot.JogMode = MotionType.CartTool; break;
                    case JogMode.Platform: robot.JogMode = MotionType.Platform; break;
                    // Forward cycle: Joint, CartBase, CartTool, then Platform only when the robot
                    // has one, then back to Joint. Any other current mode restarts at Joint.
                    case JogMode.Next:
                        switch (robot.JogMode)
                        {
                            case MotionType.Joint: robot.JogMode = MotionType.CartBase; break;
                            case MotionType.CartBase: robot.JogMode = MotionType.CartTool; break;
                            case MotionType.CartTool:
                                if (robot.HasPlatform)
                                {
                                    robot.JogMode = MotionType.Platform;
                                }
                                else
                                {
                                    robot.JogMode = MotionType.Joint;
                                }
                                break;
                            default:
                            case MotionType.Platform:
                                robot.JogMode = MotionType.Joint;
                                break;
                        }
                        break;
                    // Reverse of the Next cycle. From Joint it goes to Platform if present,
                    // otherwise to CartTool, so Platform is skipped in both directions on robots
                    // without one. Any other current mode falls back to Joint.
                    case JogMode.Prev:
                        switch (robot.JogMode)
                        {
                            case MotionType.Joint:
                                if (robot.HasPlatform)
                                {
                                    robot.JogMode = MotionType.Platform;
                                }
                                else
                                {
                                    robot.JogMode = MotionType.CartTool;
                                }

                                break;
                            default:
                            case MotionType.CartBase: robot.JogMode = MotionType.Joint; break;
                            case MotionType.CartTool: robot.JogMode = MotionType.CartBase; break;
                            case MotionType.Platform: robot.JogMode = MotionType.CartTool; break;
                        }
                        break;
                }
            }
        }

        public override void FromXml(XmlElement element)
        {
            this.Mode = ParseJogMode(element.Attributes["Mode"]?.Value);
        }

        public override void ToXml(XmlTextWriter writer)
        {
            writer.WriteStartElement(XmlName);
            writer.WriteAttributeString("Mode", Mode.ToString());
            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Selects the active user frame on the robot's CYVIREL, either directly as the base or tool
    /// frame or by stepping through all frames.
    /// </summary>
    public class JogFrameAction : JoystickAction
    {
        public override string XmlName => "JogFrame";

        public UserFrameMode Mode { get; private set; } = UserFrameMode.Base;

        public JogFrameAction() { }

        public JogFrameAction(UserFrameMode mode)
        {
            Mode = mode;
        }

        public enum UserFrameMode { Next, Prev, Base, Tool }

        /// <summary>
        /// "#base" and "base" both give Base, and likewise for tool. Null or unknown text gives
        /// Base, which matches the property's initial value.
        /// </summary>
        private UserFrameMode ParseUserFrameMode(string? str)
        {
            if (str == null) { str = ""; }
            switch (str.ToLower())
            {
                case "#base": return UserFrameMode.Base;
                case "#tool": return UserFrameMode.Tool;
                case "base": return UserFrameMode.Base;
                case "tool": return UserFrameMode.Tool;
                case "next": return UserFrameMode.Next;
                case "prev": return UserFrameMode.Prev;
                default: return UserFrameMode.Base;
            }
        }

        /// <summary>
        /// Steps forward through a list of BaseFrame, then ToolFrame, then the user frame keys in
        /// their enumeration order, wrapping at the end. With keys F1 and F2 the list is Base,
        /// Tool, F1, F2; an active F2 at index 3 becomes 4, which wraps to 0 and selects Base. If
        /// the active frame is not in the list, the index goes from -1 to 0, which also selects
        /// Base. Nothing is sent unless the robot is connected.
        /// </summary>
        private void NextUserFrame(RobotMaster robot)
        {
            if(robot.IsConnected)
            {
                var frames = robot.CYVIREL.GetUserFrames();
                var activeFrame = robot.CYVIREL.ActiveUserFrame;
                // Each Prepend puts its item in front, so BaseFrame, prepended last, ends up
                // first.
                var list = frames.Keys.Prepend(LorviRel.ToolFrame).Prepend(LorviRel.BaseFrame).ToArray();
                if (list.Length == 0) { return; }

                int index = -1;
                for (int i = 0; i < list.Length; i++)
                {
                    if (list[i] == activeFrame)
                    {
                        index = i;
                        break;
                    }
                }
                index++;
                if(index >= list.Length)
                {
                    index = 0;
                }
                robot.CYVIREL.SendCmdSelectUserFrame(list[index]);
            }
        }

        /// <summary>
        /// Same list as NextUserFrame, walked backwards. With Base, Tool, F1, F2 and Base active,
        /// the index goes from 0 to -1 and wraps to 3, selecting F2. If the active frame is not
        /// found, -1 becomes -2, which wraps to the last entry.
        /// </summary>
        private void PrevUserFrame(RobotMaster robot)
        {
            if (robot.IsConnected)
            {
                var frames = robot.CYVIREL.GetUserFrames();
                var activeFrame = robot.CYVIREL.ActiveUserFrame;
                var list = frames.Keys.Prepend(LorviRel.ToolFrame).Prepend(LorviRel.BaseFrame).ToArray();
                if (list.Length == 0) { return; }

                int index = -1;
                for (int i = 0; i < list.Length; i++)
                {
                    if (list[i] == activeFrame)
                    {
                        index = i;
                        break;
                    }
                }
                index--;
                if (index < 0)
                {
                    index = list.Length - 1;
                }
                robot.CYVIREL.SendCmdSelectUserFrame(list[index]);
            }
        }

        private void SetUserFrame(RobotMaster robot, string frame)
        {
            if (robot.IsConnected)
            {
                robot.CYVIREL.SendCmdSelectUserFrame(frame);
            }
        }

        /// <summary>
        /// Acts on the press edge only. The frame helpers each check IsConnected, so presses while
        /// disconnected do nothing.
        /// </summary>
        protected override void OnPressed()
        {
            RobotMaster? robot = KinematicsManager.Instance.Robot;
            if (null != robot)
            {
                switch (this.Mode)
                {
                    case UserFrameMode.Base: SetUserFrame(robot, LorviRel.BaseFrame); break;
                    case UserFrameMode.Tool: SetUserFrame(robot, LorviRel.ToolFrame); break;
                    case UserFrameMode.Next: NextUserFrame(robot); break;
                    case UserFrameMode.Prev: PrevUserFrame(robot); break;
                }
            }
        }

        public override void FromXml(XmlElement element)
        {
            Mode = ParseUserFrameMode(element.Attributes["Mode"]?.Value);
        }

        public override void ToXml(XmlTextWriter writer)
        {
            writer.WriteStartElement(XmlName);
            writer.WriteAttributeString("Mode", Mode.ToString());
            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Drives one numbered digital output. Hold modes set the output while pressed and restore the
    /// opposite level on release; the other modes act on press only.
    /// </summary>
    public class DOutAction : JoystickAction
    {
        public override string XmlName => "DOut";

        /// <summary>
        /// Output number, -1 when built with the parameterless constructor and not yet read from
        /// XML.
        /// </summary>
        public int Number = -1;

        public Change Mode { get; private set; }

        public enum Change { Toggle, SetHigh, SetLow, HoldHigh, HoldLow };

        public DOutAction() { }

        public DOutAction(Change mode, int number)
        {
            this.Mode = mode;
            this.Number = number;
        }

        /// <summary>
        /// Case-insensitive, so the enum names that ToXml writes round-trip. Null or unknown text
        /// gives Toggle.
        /// </summary>
        private Change ParseChange(string? str)
        {
            if (str == null) { str = ""; }
            switch (str.ToLower())
            {
                case "toggle": return Change.Toggle;
                case "sethigh": return Change.SetHigh;
                case "setlow": return Change.SetLow;
                case "holdhigh": return Change.HoldHigh;
                case "holdlow": return Change.HoldLow;
                default: return Change.Toggle;
            }
        }

        protected override void OnPressed()
        {
            RobotMaster? robot = KinematicsManager.Instance.Robot;
            if (null != robot)
            {
                switch (this.Mode)
                {
                    // Reads the current output state and writes the inverse. Each press edge flips
                    // the output once.
                    case Change.Toggle:
                        robot.SetDigitalOutputState(Number, !robot.GetDigitalOutputState(Number));
                        break;
                    case Change.SetHigh:
                        robot.SetDigitalOutputState(Number, true);
                        break;
                    case Change.SetLow:
                        robot.SetDigitalOutputState(Number, false);
                        break;
                    case Change.HoldHigh:
                        robot.SetDigitalOutputState(Number, true);
                        break;
                    case Change.HoldLow:
                        robot.SetDigitalOutputState(Number, false);
                        break;
                }
            }
        }

        /// <summary>
        /// Only the hold modes undo their press here. SetHigh, SetLow and Toggle leave the output
        /// as the press left it.
        /// </summary>
        protected override void OnReleased()
        {
            RobotMaster? robot = KinematicsManager.Instance.Robot;
            if (null != robot)
            {
                switch (this.Mode)
                {
                    case Change.HoldHigh:
                        robot.SetDigitalOutputState(Number, false);
                        break;
                    case Change.HoldLow:
                        robot.SetDigitalOutputState(Number, true);
                        break;
                }
            }
        }

        public override void FromXml(XmlElement element)
        {
            // A missing or non-integer Num sets Number to 0 through TryParse, replacing the -1
            // default.
            int.TryParse(element.Attributes["Num"]?.Value, out this.Number);
            this.Mode = ParseChange(element.Attributes["Mode"]?.Value);
        }

        public override void ToXml(XmlTextWriter writer)
        {
            writer.WriteStartElement(XmlName);
            writer.WriteAttributeString("Num", this.Number.ToString());
            writer.WriteAttributeString("Mode", Mode.ToString());
            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Opens, closes or toggles the robot tool through CYVIREL.SetToolState on each press edge.
    /// Open sends 100 and Close sends 0.
    /// </summary>
    public class GripperAction : JoystickAction
    {
        public override string XmlName => "Gripper";
        public Change Mode { get; private set; }
        public enum Change { Toggle, Open, Close };

        public GripperAction() { }

        public GripperAction(Change mode)
        {
            this.Mode = mode;
        }

        /// <summary>
        /// Null or unknown text gives Toggle. The case-insensitive match lets ToXml's "Open" and
        /// "Close" round-trip.
        /// </summary>
        private Change ParseChange(string? str)
        {
            if (str == null) { str = ""; }
            switch (str.ToLower())
            {
                case "toggle": return Change.Toggle;
                case "close": return Change.Close;
                case "open": return Change.Open;
                default: return Change.Toggle;
            }
        }

        protected override void OnPressed()
        {
            RobotMaster? robot = KinematicsManager.Instance.Robot;
            if (null != robot)
            {
                switch (this.Mode)
                {
                    case Change.Toggle:
                        // Sends 100, the Open value, only when a tool is present and reports not
                        // open. An open tool, or no tool at all, compares as not false and sends
                        // 0, the Close value.
                        robot.CYVIREL.SetToolState(robot.Tool?.IsOpen() == false ? 100 : 0);
                        break;
                    case Change.Open:
                        robot.CYVIREL.SetToolState(100);
                        break;
                    case Change.Close:
                        robot.CYVIREL.SetToolState(0);
                        break;
                }
            }
        }

        protected override void OnReleased()
        {
        }

        public override void FromXml(XmlElement element)
        {
            this.Mode = ParseChange(element.Attributes["Mode"]?.Value);
        }

        public override void ToXml(XmlTextWriter writer)
        {
            writer.WriteStartElement(XmlName);
            writer.WriteAttributeString("Mode", Mode.ToString());
            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Same pattern as DOutAction, applied to numbered global signals through SetGlobalSignalState
    /// and GetGlobalSignalState.
    /// </summary>
    public class GSigAction : JoystickAction
    {
        public override string XmlName => "GSig";

        public int Number = -1;
        public Change Mode { get; private set; }
        public enum Change { Toggle, SetHigh, SetLow, HoldHigh, HoldLow };

        public GSigAction() { }

        public GSigAction(Change mode, int number)
        {
            this.Mode = mode;
            this.Number = number;
        }

        private Change ParseChange(string? str)
        {
            if (str == null) { str = ""; }
            switch (str.ToLower())
            {
                case "toggle": return Change.Toggle;
                case "sethigh": return Change.SetHigh;
                case "setlow": return Change.SetLow;
                case "holdhigh": return Change.HoldHigh;
                case "holdlow": return Change.HoldLow;
                default: return Change.Toggle;
            }
        }

        protected override void OnPressed()
        {
            RobotMaster? robot = KinematicsManager.Instance.Robot;
            if (null != robot)
            {
                switch (this.Mode)
                {
                    // Inverts the signal's current state once per press edge.
                    case Change.Toggle:
                        robot.SetGlobalSignalState(Number, !robot.GetGlobalSignalState(Number));
                        break;
                    case Change.SetHigh:
                        robot.SetGlobalSignalState(Number, true);
                        break;
                    case Change.SetLow:
                        robot.SetGlobalSignalState(Number, false);
                        break;
                    case Change.HoldHigh:
                        robot.SetGlobalSignalState(Number, true);
                        break;
                    case Change.HoldLow:
                        robot.SetGlobalSignalState(Number, false);
                        break;
                }
            }
        }

        /// <summary>
        /// Restores the opposite level when a hold mode is released. The other modes do nothing on
        /// release.
        /// </summary>
        protected override void OnReleased()
        {
            RobotMaster? robot = KinematicsManager.Instance.Robot;
            if (null != robot)
            {
                switch (this.Mode)
                {
                    case Change.HoldHigh:
                        robot.SetGlobalSignalState(Number, false);
                        break;
                    case Change.HoldLow:
                        robot.SetGlobalSignalState(Number, true);
                        break;
                }
            }
        }

        public override void FromXml(XmlElement element)
        {
            // A missing or non-integer Num gives 0, replacing the -1 default.
            int.TryParse(element.Attributes["Num"]?.Value, out this.Number);
            this.Mode = ParseChange(element.Attributes["Mode"]?.Value);
        }

        public override void ToXml(XmlTextWriter writer)
        {
            writer.WriteStartElement(XmlName);
            writer.WriteAttributeString("Num", this.Number.ToString());
            writer.WriteAttributeString("Mode", Mode.ToString());
            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Starts, pauses or stops the robot program through CYVIREL, once per press edge.
    /// </summary>
    public class ProgramControlAction : JoystickAction
    {
        public override string XmlName => "ProgramControl";

        public Mode ProgramMode { get; private set; }
        public enum Mode { Start, Pause, Stop };

        public ProgramControlAction() { }

        public ProgramControlAction(Mode mode)
        {
            this.ProgramMode = mode;
        }

        /// <summary>
        /// Null or unknown text gives Start, which is also the property's value when nothing sets
        /// it.
        /// </summary>
        private Mode ParseMode(string? str)
        {
            if (str == null) { str = ""; }
            switch (str.ToLower())
            {
                case "start": return Mode.Start;
                case "pause": return Mode.Pause;
                case "stop": return Mode.Stop;
                default: return Mode.Start;
            }
        }

        protected override void OnPressed()
        {
            RobotMaster? robot = KinematicsManager.Instance.Robot;
            if (null != robot)
            {
                switch (ProgramMode)
                {
                    case Mode.Start:
                        robot.CYVIREL.StartProgram();
                        break;
                    case Mode.Pause:
                        robot.CYVIREL.PauseProgram();
                        break;
                    case Mode.Stop:
                        robot.CYVIREL.StopProgram();
                        break;
                }
            }
        }

        public override void FromXml(XmlElement element)
        {
            this.ProgramMode = ParseMode(element.Attributes["Mode"]?.Value);
        }

        public override void ToXml(XmlTextWriter writer)
        {
            writer.WriteStartElement(XmlName);
            writer.WriteAttributeString("Mode", ProgramMode.ToString());
            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Sends editing and navigation commands to the program editor from ProgramEditorSingleton on
    /// each press edge.
    /// </summary>
    public class ProgramEditAction : JoystickAction
    {
        public override string XmlName => "ProgramEdit";

        /// <summary>
        /// Starts as Last when built with the parameterless constructor. FromXml replaces it with
        /// Next when Change is missing or unknown.
        /// </summary>
        public Change ProgramChange { get; private set; } = Change.Last;
        public enum Change { First, Last, Next, Prev, TouchUp, AddJoint, AddLinear, Remove, Save };

        public ProgramEditAction() { }

        public ProgramEditAction(Change change)
        {
            ProgramChange = change;
        }

        /// <summary>
        /// Case-insensitive, so names written by ToXml such as "TouchUp" and "AddJoint" map back.
        /// Any other text gives Next.
        /// </summary>
        private Change ParseChange(string? str)
        {
            if (str == null) { str = ""; }
            switch (str.ToLower())
            {
                case "first": return Change.First;
                case "last": return Change.Last;
                case "next": return Change.Next;
                case "prev": return Change.Prev;
                case "touchup": return Change.TouchUp;
                case "addjoint": return Change.AddJoint;
                case "addlinear": return Change.AddLinear;
                case "remove": return Change.Remove;
                case "save": return Change.Save;
                default: return Change.Next;
            }
        }

        protected override void OnPressed()
        {
            var editor = ProgramEditorSingleton.Instance.ProgramEditor;
            // Without an open editor every change is ignored, including the two add commands that
            // go through the singleton itself.
            if (editor == null) { return; }

            switch (ProgramChange)
            {
                case Change.First: editor.SelectFirstCommand(); break;
                case Change.Last: editor.SelectLastCommand(); break;
                case Change.Next: editor.SelectNextCommand(); break;
                case Change.Prev: editor.SelectPreviousCommand(); break;
                case Change.TouchUp: editor.TouchUpCurrentCommand(); break;
                // The add commands are routed through the singleton instead of the editor
                // instance; the other changes call the editor directly.
                case Change.AddJoint: ProgramEditorSingleton.Instance.AddJointCommand(); break;
                case Change.AddLinear: ProgramEditorSingleton.Instance.AddLinearCommand(); break;
                case Change.Remove: editor.DeleteSelectedCommand(); break;
                case Change.Save: editor.SaveCurrentProgram(); break;
            }
        }

        public override void FromXml(XmlElement element)
        {
            this.ProgramChange = ParseChange(element.Attributes["Change"]?.Value);
        }

        public override void ToXml(XmlTextWriter writer)
        {
            writer.WriteStartElement(XmlName);
            writer.WriteAttributeString("Change", ProgramChange.ToString());
            writer.WriteEndElement();
        }
    }

    /// <summary>
    /// Loads and saves a mission-edit choice as the Change attribute. The choice lives in a private
    /// field set by the constructor or by FromXml.
    /// </summary>
    public class MissionEditAction : JoystickAction
    {
        public override string XmlName => "MissionEdit";

        private Change MissionChange = Change.WaypointAddPosOri;
        public enum Change { WaypointAddPos, WaypointAddPosOri, Remove, Save };

        public MissionEditAction() { }

        public MissionEditAction(Change change)
        {
            MissionChange = change;
        }

        /// <summary>
        /// Accepts short and long spellings, "addpos" as well as "waypointaddpos". ToXml writes the
        /// long enum name, which maps back here. Null or unknown text gives WaypointAddPosOri,
        /// which is also the field's initial value.
        /// </summary>
        private Change ParseChange(string? str)
        {
            if (str == null) { str = ""; }
            switch (str.ToLower())
            {
                case "addpos": return Change.WaypointAddPos;
                case "addposori": return Change.WaypointAddPosOri;
                case "waypointaddpos": return Change.WaypointAddPos;
                case "waypointaddposori": return Change.WaypointAddPosOri;
                case "remove": return Change.Remove;
                case "save": return Change.Save;
                default: return Change.WaypointAddPosOri;
            }
        }

        protected override void OnPressed()
        {
        }

        public override void FromXml(XmlElement element)
        {
            this.MissionChange = ParseChange(element.Attributes["Change"]?.Value);
        }

        /// <summary>
        /// Writes the enum member name, for example "WaypointAddPos", in the Change attribute that
        /// FromXml reads.
        /// </summary>
        public override void ToXml(XmlTextWriter writer)
        {
            writer.WriteStartElement(XmlName);
            writer.WriteAttributeString("Change", MissionChange.ToString());
            writer.WriteEndElement();
        }
    }
}
