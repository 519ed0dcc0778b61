/*
 * Two joystick actions that each read their setting from one XML attribute and write it back under
 * the same attribute name. The override action steps the current robot's Override value up or
 * down, with coarser steps at high values and finer steps near zero. The alternative-joints action
 * sets the public UseAlternative flag, either only while held or flipping it on each press.
 */
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Xml;

namespace RobotControl.PkgUserInterface.Joystick
{
    public class OverrideAction : JoystickAction
    {
        public enum ChangeMode { Higher, Lower }

        public override string XmlName => "Override";

        public ChangeMode Change { get; private set; }

        public OverrideAction(){}            

        public OverrideAction(ChangeMode change)
        {
            Change = change;
        }


        /// <summary>
        /// A null input is treated as empty text. The match ignores case, and any text other than
        /// "lower" falls to Higher, so a missing attribute yields Higher.
        /// </summary>
        private ChangeMode ParseChangeMode(string str)
        {
            if (str == null)
            {
                str = "";
            }
            switch (str.ToLower())
            {
                case "lower":
                    return ChangeMode.Lower;
                case "higher":
                default:
                    return ChangeMode.Higher;
            }
        }


        protected override void OnPressed()
        {
            RobotControl.Kinematic.RobotMaster master = RobotControl.Kinematic.KinematicsManager.Instance.Robot;
            // When no robot is present the press does nothing.
            if (master != null)
            {
                double ov = master.Override;
                switch (Change)
                {
                    case ChangeMode.Higher:
                        {
                            // Example: 15 rises to 20, then 30 on the next press, and 95 becomes
                            // 105, which is clamped to 100. At 100 or above no branch matches, so
                            // the value stays the same.
                            if(ov < 100 && ov >= 20)
                            {
                                ov += 10;
                            }
                            else if(ov >= 10 && ov < 20)
                            {
                                ov += 5;
                            }
                            else if(ov < 10)
                            {
                                ov += 1;
                            }

                            //Clamp value
                            ov = Math.Min(ov, 100);
                            master.Override = ov;

                            break;
                        }
                    case ChangeMode.Lower:
                        {
                            // Example: 20 drops to 10, then 5, then 4. At 0 nothing is subtracted,
                            // and above 100 no branch matches.
                            if (ov <= 100 && ov >= 20)
                            {
                                ov -= 10;
                            }
                            else if (ov >= 10 && ov < 20)
                            {
                                ov -= 5;
                            }
                            else if (ov > 0 && ov < 10)
                            {
                                ov -= 1;
                            }

                            //Clamp value
                            ov = Math.Max(ov, 0);
                            master.Override = ov;

                            break;
                        }
                }
            }
        }

        public override void FromXml(XmlElement element)
        {
            // An absent Change attribute yields Higher.
            Change = ParseChangeMode(element.Attributes["Change"]?.Value);
        }

        public override void ToXml(XmlTextWriter writer)
        {
            writer.WriteStartElement(XmlName);
            // Enum names "Higher" and "Lower" are written here, and ParseChangeMode reads them
            // back regardless of case.
            writer.WriteAttributeString("Change", Change.ToString());
            writer.WriteEndElement();
        }
    }
    public class AlternativeJointsAction : JoystickAction
    {
        /// <summary>
        /// This flag is written by the handlers below, not read here.
        /// </summary>
        public bool UseAlternative = false;

        public override string XmlName => "AltJoints";

        public bool IsToggle { get; private set; }


        public AlternativeJointsAction(bool isToggle = false)
        {
            IsToggle = isToggle;
        }

        protected override void OnPressed()
        {
            if (IsToggle)
            {
                //Toggle
                UseAlternative = !UseAlternative;
            }
            else
            {
                UseAlternative = true;
            }
        }

        protected override void OnReleased()
        {
            // In toggle mode the release is ignored, so the flag keeps the value set on press.
            if (!IsToggle)
            {
                UseAlternative = false;
            }
        }

        public override void FromXml(XmlElement element)
        {
            // If the attribute is missing or is not "true" or "false", TryParse leaves val false,
            // so the action is momentary.
            bool.TryParse(element.Attributes["Toggle"]?.Value, out bool val);

            IsToggle = val;
        }

        public override void ToXml(XmlTextWriter writer)
        {
            writer.WriteStartElement(XmlName);
            writer.WriteAttributeString("Toggle", IsToggle.ToString());
            writer.WriteEndElement();
        }
    }
}
