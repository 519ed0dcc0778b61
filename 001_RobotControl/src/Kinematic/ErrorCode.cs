using System.Text;

namespace RobotControl.Kinematic
{
    /// <summary>
    /// Defines the Errorcode of the currently active error
    /// </summary>
    public enum ErrorCode
    {
        None = 0x00,
        Overtemp = 0x01,
        EStop = 0x02,
        MotorNotEnabled = 0x04,
        ComWatchdog = 0x08,
        PositionLag = 0x10,
        Encoder = 0x20,
        Overcurrent = 0x40,
        DriverError = 0x80,
    }
}
