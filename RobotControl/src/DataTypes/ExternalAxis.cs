using System;

namespace RobotControl.DataTypes
{
    /// <summary>
    /// Configuration of one external axis as exchanged with the controller
    /// (CONFIG ExternalAxis / SetExternalAxis).
    /// </summary>
    public class ExternalAxis
    {
        /// <summary>
        /// How the axis moves relative to the robot. Independent axes move on their own;
        /// the Linear* modes carry the robot base along that direction of the robot's base frame.
        /// </summary>
        public enum MotionModeType
        {
            Independent,
            LinearX,
            LinearY,
            LinearZ
        }

        /// <summary>
        /// Kind of motor controller that drives the axis.
        /// </summary>
        public enum ControllerType
        {
            CAN,
            CANopen
        }

        /// <summary>
        /// Zero-based number of the external axis.
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// Bus id of the axis module.
        /// </summary>
        public int ID { get; set; }

        public MotionModeType MotionMode { get; set; } = MotionModeType.Independent;

        public double GearScale { get; set; } = 1.0;

        /// <summary>
        /// Position limits in the axis unit (mm or deg).
        /// </summary>
        public double Min { get; set; }

        public double Max { get; set; }

        public double VelMax { get; set; }

        public double Acc { get; set; }

        public double AccInc { get; set; }

        /// <summary>
        /// Conversion of the raw temperature reading: value = raw * scale + zero.
        /// </summary>
        public double TemperatureScale { get; set; } = 1.0;

        public double TemperatureZero { get; set; } = 0.0;

        /// <summary>
        /// Conversion of the raw current reading: value = raw * scale + zero.
        /// </summary>
        public double CurrentScale { get; set; } = 1.0;

        public double CurrentZero { get; set; } = 0.0;

        public ControllerType Controller { get; set; } = ControllerType.CAN;

        /// <summary>
        /// Direction of the robot base frame along which a LinearX/Y/Z axis carries the robot; zero
        /// for an independent axis.
        /// </summary>
        public Vector3 LinearDirection => new Vector3(MotionMode == MotionModeType.LinearX ? 1 : 0,
            MotionMode == MotionModeType.LinearY ? 1 : 0, MotionMode == MotionModeType.LinearZ ? 1 : 0);

        /// <summary>
        /// Parses the motion mode word of the controller message (case-insensitive); unknown words
        /// give Independent.
        /// </summary>
        public static MotionModeType MotionModeFromString(string str)
        {
            if (!string.IsNullOrEmpty(str) && Enum.TryParse(str.Trim(), true, out MotionModeType mode)
                && Enum.IsDefined(typeof(MotionModeType), mode))
            {
                return mode;
            }
            return MotionModeType.Independent;
        }

        /// <summary>
        /// Parses the controller word of the controller message (case-insensitive); unknown words
        /// give CAN.
        /// </summary>
        public static ControllerType ControllerTypeFromString(string str)
        {
            if (!string.IsNullOrEmpty(str) && str.Trim().Equals("canopen", StringComparison.OrdinalIgnoreCase))
            {
                return ControllerType.CANopen;
            }
            return ControllerType.CAN;
        }

        /// <summary>
        /// Word for the controller type as sent in CONFIG SetExternalAxis.
        /// </summary>
        public static string ControllerTypeToString(ControllerType type)
        {
            switch (type)
            {
                case ControllerType.CANopen:
                    return "CANopen";
                default:
                    return "CAN";
            }
        }

        /// <summary>
        /// Sets the controller type when the controller did not report it: controllers that do
        /// not send the field only drive the CAN modules.
        /// </summary>
        public void DetectControllerType()
        {
            Controller = ControllerType.CAN;
        }
    }
}
