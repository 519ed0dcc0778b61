namespace RobotControl.SensorDefinitions
{
    /// <summary>
    /// Description of one sensor of the controller; the CYVIREL client keeps these by sensor name.
    /// No member is read yet.
    /// </summary>
    public class SensorInformation
    {
    }
}
