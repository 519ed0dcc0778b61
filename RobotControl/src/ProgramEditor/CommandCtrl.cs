/*
 * Serves as the abstract base for WPF controls that edit a single program command, holding the
 * robot's kinematic description passed in at construction. Subclasses expose their command through
 * GenericCommand and refresh their fields in UpdateLogic. Undo and redo restore the command from
 * an XML snapshot and then call UpdateLogic. The CaptionChanged, BeginEdit and EndEdit events are
 * raised only while IsUpdating is false. The joint helpers turn a joint index into a step size and
 * position limits, with indices 0 to 5 for robot axes and 6 to 8 for external axes.
 */
using Fluent;

using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Xml;

using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.Programs;

namespace RobotControl.ProgramEditor
{
    public abstract class CommandCtrl : UserControl
    {
        protected KinematicInfo KinematicInfo { get; private set; }

        protected CommandCtrl(KinematicInfo kinematicInfo)
        {
            KinematicInfo = kinematicInfo;
        }

        private bool MyIsUpdatingFlag = false;
        /// <summary>
        /// Because SignalCaptionChanged checks this flag, setting it to true raises nothing, and
        /// setting it back to false raises CaptionChanged once when the update ends.
        /// </summary>
        protected bool IsUpdating
        {
            get
            {
                return MyIsUpdatingFlag;
            }
            set
            {
                MyIsUpdatingFlag = value;
                SignalCaptionChanged();
            }
        }

        public virtual string Caption
        {
            get { return ""; }
        }

        public event ChangedHandler CaptionChanged;
        public event ChangedHandler BeginEdit;
        public event ChangedHandler EndEdit;

        /// <summary>
        /// While IsUpdating is true, this and the two signals below raise no event.
        /// </summary>
        protected void SignalBeginEdit()
        {
            if (!IsUpdating)
            {
                BeginEdit?.Invoke();
            }
        }

        protected void SignalEndEdit()
        {
            if (!IsUpdating)
            {
                EndEdit?.Invoke();
            }
        }

        protected void SignalCaptionChanged()
        {
            if (!IsUpdating)
            {
                CaptionChanged?.Invoke();
            }
        }

        public abstract Command GenericCommand { get; }

        /// <summary>
        /// Parses the snapshot with external resolution disabled and moves to its first content
        /// node, then lets the command read its own state and calls UpdateLogic so the control
        /// shows the restored values. Does nothing when GenericCommand is null.
        /// </summary>
        public virtual void UndoEdit(string xml)
        {
            if (GenericCommand != null)
            {
                using (StringReader reader = new StringReader(xml))
                {
                    var text = new XmlTextReader(reader);
                    text.XmlResolver = null;
                    text.MoveToContent();

                    GenericCommand.ReadXML(text, true);
                    UpdateLogic();
                }
            }
        }

        /// <summary>
        /// Same steps as UndoEdit.
        /// </summary>
        public virtual void RedoEdit(string xml)
        {
            if (GenericCommand != null)
            {
                using (StringReader reader = new StringReader(xml))
                {
                    var text = new XmlTextReader(reader);
                    text.XmlResolver = null;
                    text.MoveToContent();

                    GenericCommand.ReadXML(text, true);
                    UpdateLogic();
                }
            }
        }

        protected abstract void UpdateLogic();

        public virtual bool CanTouchUp { get { return false; } }
        /// <summary>
        /// The base does nothing here, and CanTouchUp reports false.
        /// </summary>
        public virtual void TouchUpCommand()
        {
        }

        /// <summary>
        /// Indices 0 to 5 use the robot axis if that many axes exist, and 6 to 8 use
        /// ExternalAxes[index - 6]. For example, index 7 uses ExternalAxes[1] when there are at
        /// least two. Without a matching axis the unit stays Units.
        /// </summary>
        protected double JointIncrement(int jointNum)
        {
            var unit = KinematicInfo.AxisInfo.Unit.Units;
            if (jointNum >= 0 && jointNum < 6)
            {
                if (jointNum < KinematicInfo.RobotAxes.Count)
                {
                    unit = KinematicInfo.RobotAxes[jointNum].PositionUnit;
                }
            }
            else if (jointNum < 9 && (jointNum - 6) < KinematicInfo.ExternalAxes.Count)
            {
                unit = KinematicInfo.ExternalAxes[jointNum - 6].PositionUnit;
            }

            // Degrees and millimeters step by 1, Units by 0.1, and any other unit by 1.
            switch (unit)
            {
                case KinematicInfo.AxisInfo.Unit.Degrees:
                case KinematicInfo.AxisInfo.Unit.Millimeter:
                    return 1;

                case KinematicInfo.AxisInfo.Unit.Units:
                    return 0.1;
                default:
                    return 1;
            }
        }

        /// <summary>
        /// Axis lookup matches JointIncrement.
        /// </summary>
        protected double JointMax(int jointNum)
        {
            var min = double.NegativeInfinity;
            var max = double.PositiveInfinity;

            if (jointNum >= 0 && jointNum < 6)
            {
                if (jointNum < KinematicInfo.RobotAxes.Count)
                {
                    min = KinematicInfo.RobotAxes[jointNum].PositionMin;
                    max = KinematicInfo.RobotAxes[jointNum].PositionMax;
                }
            }
            else if (jointNum < 9 && (jointNum - 6) < KinematicInfo.ExternalAxes.Count)
            {
                min = KinematicInfo.ExternalAxes[jointNum - 6].PositionMin;
                max = KinematicInfo.ExternalAxes[jointNum - 6].PositionMax;
            }
            // Limits that both lie within 0.001 of zero count as unlimited. Min 0 and max 0 return
            // positive infinity, while min -170 and max 170 return 170. An unmatched index also
            // yields positive infinity.
            if (min > -0.001 && max < 0.001)
            {
                return double.PositiveInfinity;
            }
            else
            {
                return max;
            }
        }

        protected double JointMin(int jointNum)
        {
            var min = double.NegativeInfinity;
            var max = double.PositiveInfinity;

            if (jointNum >= 0 && jointNum < 6)
            {
                if (jointNum < KinematicInfo.RobotAxes.Count)
                {
                    min = KinematicInfo.RobotAxes[jointNum].PositionMin;
                    max = KinematicInfo.RobotAxes[jointNum].PositionMax;
                }
            }
            else if (jointNum < 9 && (jointNum - 6) < KinematicInfo.ExternalAxes.Count)
            {
                min = KinematicInfo.ExternalAxes[jointNum - 6].PositionMin;
                max = KinematicInfo.ExternalAxes[jointNum - 6].PositionMax;
            }
            // Mirrors JointMax: limits near zero, or an unmatched index, give negative infinity.
            if (min > -0.001 && max < 0.001)
            {
                return double.NegativeInfinity;
            }
            else
            {
                return min;
            }
        }

        /// <summary>
        /// The base draws nothing and returns the incoming pose unchanged.
        /// </summary>
        public virtual Pose Draw(Canvas canvas, Pose pose, int activeCmd, bool last, bool draw)
        {
            return pose;
        }
    }
}
