using RobotControl.Hardware;
using System;
using System.Collections.Generic;
using System.Text;

namespace RobotControl.Hardware
{
    /// <summary>
    /// Base class for all hardware modules.
    /// </summary>
    public class HardwareModule
    {
        /// <summary>
        /// Unique message ID, for this packet, used for low level communication.
        /// </summary>
        public int MessageID { get; set; }
        /// <summary>
        /// Error Bit mask/flags, for hardware error indicator.
        /// </summary>
        public int ErrorCode { get; set; }

        /// <summary>
        /// Humanreadable representation of ErrorCode.
        /// </summary>
        public string ErrorCodeStringShort
        {
            get
            {
                return DecodeErrorCodeShort(ErrorCode);
            }
        }

        public static string DecodeErrorCodeShort(int code)
        {
            StringBuilder ret = new StringBuilder();
            if ((code & 0x0001) != 0) ret.Append(" TEMP");
            if ((code & 0x0002) != 0) ret.Append(" LOWV");
            if ((code & 0x0004) != 0) ret.Append(" MNE");
            if ((code & 0x0008) != 0) ret.Append(" COM");
            if ((code & 0x0010) != 0) ret.Append(" LAG");
            if ((code & 0x0020) != 0) ret.Append(" ENC");
            if ((code & 0x0040) != 0) ret.Append(" OC");
            if ((code & 0x0080) != 0) ret.Append(" DRV");
            if ((code & 0x0100) != 0) ret.Append(" BUS");
            if ((code & 0x0200) != 0) ret.Append(" DEAD");
            if ((code & 0x1000) != 0) ret.Append(" NOTREADY");
            

            if(code == 0 ) ret.Append("No Error");
            else if ((code & ~0x13FF) != 0) ret.Append(" ERR");

            return ret.ToString().Trim();
        }

        /// <summary>
        /// Create a generice hardware module.
        /// </summary>
        /// <param name="messageID">Unique ID, normally set by first call.</param>
        public HardwareModule(int messageID = 0)
        {
            MessageID = messageID;
        }
    }


    /// <summary>
    /// Hardware module for a robot axis.
    /// </summary>
    public class AxisModule : HardwareModule
    {
        /// <summary>
        /// Define in which mode an axis should be driven.
        /// </summary>
        public enum JointMode
        {
             /// <summary>
             /// Drive joint via position.
             /// </summary>
             Position = 0,

             /// <summary>
             /// Drive joint via torque control.
             /// </summary>
             Torque = 1,

             /// <summary>
             /// Drive joint via torque zero control.
             /// </summary>
             ZeroTorque = 2,
             /// <summary>
             /// Drive joint via velocity control.
             /// </summary>
             Velocity = 3
        }
        /// <summary>
        /// Joint control mode.
        /// </summary>
        public JointMode Mode;
        /// <summary>
        /// Target set-point position.
        /// </summary>
        public double SetPointPosition;
        /// <summary>
        /// Target set-point velocity.
        /// </summary>
        public double SetPointVelocity;
        /// <summary>
        /// Measured joint position.
        /// </summary>
        public double Position;
        /// <summary>
        /// Measured joint velocity.
        /// </summary>
        public double Velocity;
        /// <summary>
        /// Maximum velocity of joint.
        /// </summary>
        public double VelocityMax;
        /// <summary>
        /// Measured electrical current.
        /// </summary>
        public double Current;
        /// <summary>
        /// Measured power supply voltage.
        /// </summary>
        public double VoltagePower;
        /// <summary>
        /// Measured board temperature.
        /// </summary>
        public double TemperatureBoard;
        /// <summary>
        /// Measured motor temperature (may not work with all hardware concepts). 
        /// </summary>
        public double TemperatureMotor;
        /// <summary>
        /// Available Momentum.
        /// </summary>
        public double Momentum;
        /// <summary>
        /// Minimum Position Threshold.
        /// </summary>
        public double PositionMin = double.NegativeInfinity;
        /// <summary>
        /// Maximum Position Threshold.
        /// </summary>
        public double PositionMax = double.PositiveInfinity;

        public AxisModule() : base(0) {  }
    }

/// <summary>
/// Hardware module for digital I/O modules.
/// </summary>
public class DigitalIOModule : HardwareModule
{
        /// <summary>
        /// Amount of digital inputs.
        /// </summary>
        public int InputCount { get { return DigitalInputs.Count; } }
        /// <summary>
        /// Amount of digital outputs.
        /// </summary>
        public int OutputCount { get { return DigitalOutputs.Count; } }
        /// <summary>
        /// Index of the first digital input.
        /// </summary>
        public int FirstInput { get; set; }
        /// <summary>
        /// Index of the first digital output.
        /// </summary>
        public int FirstOutput { get; set; }

        /// <summary> Measured digital inputs.</summary>
        public List<bool> DigitalInputs = new List<bool>();
        /// <summary> Target outputs.</summary>
        public List<bool> DigitalOutputs = new List<bool>();



    /// <summary>
    /// Create new Digital I/O module.
    /// </summary>
    /// <param name="inputCount">amount of inputs</param>
    /// <param name="outputCount">amount of outputs</param>
    /// <param name="messageID">unique id</param>
    /// <param name="firstInput">index of first input</param>
    /// <param name="firstOutput">index of first output</param>
    public DigitalIOModule(int messageID, int inputCount = 0, int outputCount = 0, int firstInput = 0, int firstOutput = 0) : base(messageID)
    {
        for (int i = 0; i < inputCount; i++) DigitalInputs.Add(false);
        for (int i = 0; i < outputCount; i++) DigitalOutputs.Add(false);
        FirstInput = firstInput;
        FirstOutput = firstOutput;
    }
}
}
