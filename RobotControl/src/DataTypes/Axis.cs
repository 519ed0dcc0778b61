namespace RobotControl.DataTypes
{
    /// <summary>Coordinate axis, e.g. the axis of a joint rotation.</summary>
    public enum Axis
    {
        X,
        Y,
        Z
    }
}
