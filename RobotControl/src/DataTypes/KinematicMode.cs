namespace RobotControl.DataTypes
{
    /// <summary>
    /// Kinematic (operation) mode number reported in field 100 of the controller's STATUS message.
    /// </summary>
    public enum KinematicMode
    {
        NoLimit = 0,
        Limited = 1,
        NoMotion = 2,
        NotUsed = 3
    }
}
