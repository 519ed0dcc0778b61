namespace RobotControl.Hardware
{
    /// <summary>
    /// prozesweit möglicher Board-Typ
    /// </summary>
    public enum BoardType { NotConnected, Unknown, Phytec, Raspberry };
}
