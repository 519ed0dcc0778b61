/*
 * Converts DOutTargetState values to and from a two-bit unsigned code, a fixed text form and
 * localized display text. Any input a converter does not recognize falls back to NO_CHANGE, so
 * ToUInt/FromUInt and ToString/FromString round-trip every one of the three states.
 */
using System;

namespace RobotControl.DataTypes
{
    public class DOutTargetStateHelper
    {
        /// <summary>
        /// Codes are TRUE 1, FALSE 0, NO_CHANGE 2; the trailing return covers any enum value
        /// outside the three cases.
        /// </summary>
        static public uint ToUInt(DOutTargetState state)
        {
            switch (state)
            {
                case DOutTargetState.TRUE:
                    return 1;
                case DOutTargetState.FALSE:
                    return 0;
                case DOutTargetState.NO_CHANGE:
                    return 2;
            }
            return 2;
        }
        static public DOutTargetState FromUInt(uint value)
        {
            // Only the low two bits count, so 5 (binary 101) gives TRUE and both 2 and 3 give
            // NO_CHANGE.
            switch (value & 3)
            {
                case 1:
                    return DOutTargetState.TRUE;
                case 0:
                    return DOutTargetState.FALSE;
                default:
                    return DOutTargetState.NO_CHANGE;
            }
        }
        static public string ToString(DOutTargetState state)
        {
            switch (state)
            {
                case DOutTargetState.TRUE:
                    return "True";
                case DOutTargetState.FALSE:
                    return "False";
                case DOutTargetState.NO_CHANGE:
                    return "NoChange";
            }
            return "NoChange";
        }
        static public DOutTargetState FromString(string str)
        {
            // Matching ignores case, so "TRUE" and "nochange" both parse; str must not be null
            // because ToLower is called on it, and unknown text yields NO_CHANGE.
            switch (str.ToLower())
            {
                case "false":
                    return DOutTargetState.FALSE;
                case "true":
                    return DOutTargetState.TRUE;
                case "nochange":
                    return DOutTargetState.NO_CHANGE;
            }
            return DOutTargetState.NO_CHANGE;
        }
        static public string ToUIString(DOutTargetState state)
        {
            switch (state)
            {
                case DOutTargetState.TRUE:
                    // Display text is looked up by resource key through App.LoadString, whereas
                    // ToString returns fixed text, which is what FromString reads back.
                    return App.LoadString("DOutTargetState_True");
                case DOutTargetState.FALSE:
                    return App.LoadString("DOutTargetState_False");
                case DOutTargetState.NO_CHANGE:
                    return App.LoadString("DOutTargetState_NoChange");
            }
            return App.LoadString("DOutTargetState_NoChange");
        }
    }

}
