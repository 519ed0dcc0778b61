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

    /// <summary>
    /// Robot axis error bits under the names the user interface uses; the shared bits are those of <see cref="ErrorCode"/>.
    /// </summary>
    public static class RobotKinematicInfo
    {
        [System.Flags]
        public enum RobotAxisErrorCode
        {
            EmergencyStop_OverTemperature = ErrorCode.Overtemp,
            EmergencyStop_LowVoltage = ErrorCode.EStop,
            MainsNotExisting = ErrorCode.MotorNotEnabled,
            CommunicationError = ErrorCode.ComWatchdog,
            PositionLag = ErrorCode.PositionLag,
            EncoderError = ErrorCode.Encoder,
            OverCurrent = ErrorCode.Overcurrent,
            DriverGeneric = ErrorCode.DriverError,
            BusDead = 0x100,
            ModuleDead = 0x200,
            NotReady = 0x1000,
        }
    }
}
