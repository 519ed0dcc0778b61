namespace RobotControl.DataTypes
{
    /// <summary>
    /// Notification without arguments that something changed.
    /// </summary>
    public delegate void ChangedHandler();
}
