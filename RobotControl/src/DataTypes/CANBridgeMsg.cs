using System;

namespace RobotControl.DataTypes
{
    /// <summary>
    /// Last CAN frame seen on one CAN id through the controller's CAN bridge. A struct, so the
    /// receive buffer is one array whose elements are written in place.
    /// </summary>
    public struct CANBridgeMsg
    {
        /// <summary>
        /// Set when a frame arrived since the buffer was initialised.
        /// </summary>
        public bool flagNewData;
        public int id;
        /// <summary>
        /// Frame data, 8 bytes; only the first <see cref="length"/> are valid.
        /// </summary>
        public byte[] data;
        public int length;
        /// <summary>
        /// Receive time stamp of the controller's CAN driver.
        /// </summary>
        public long time;
        /// <summary>
        /// System time of the controller when the frame was received.
        /// </summary>
        public long systemTime;
        /// <summary>
        /// Local time when the frame reached this program.
        /// </summary>
        public DateTime winTime;
    }
}
