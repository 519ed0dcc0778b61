namespace RobotControl.DataTypes
{
    /// <summary>
    /// State a digital output takes on reset or on error. The values are the two-bit codes of
    /// CONFIG DOutDefaults (see DOutTargetStateHelper).
    /// </summary>
    public enum DOutTargetState
    {
        FALSE = 0,
        TRUE = 1,
        NO_CHANGE = 2
    }

    /// <summary>
    /// Instance-style access to DOutTargetStateHelper, e.g. state.ToUInt().
    /// </summary>
    public static class DOutTargetStateExtensions
    {
        public static uint ToUInt(this DOutTargetState state)
        {
            return DOutTargetStateHelper.ToUInt(state);
        }
    }
}
