namespace RobotControl.DataTypes
{
    /// <summary>
    /// Notification that a boolean state changed, with its new value.
    /// </summary>
    public delegate void BoolChangedHandler(bool value);
}
