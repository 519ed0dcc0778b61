/*
 * Holds a Fairino arm's status as a 64-bit flag word, one bit per StatusBits value, built either
 * from a raw number or by parsing an underscore-separated status string. Merge combines states
 * from several sources by bitwise OR, so a flag that is set stays set. Most query methods test
 * State against a fixed mask. IsError and IsWarning each check a group of flags, while the
 * connection, drag and referencing checks look at one or two bits.
 */
using System;
using System.Linq.Expressions;
using static RobotControl.PkgHardware.HardwareState.HardwareStateFairino;

namespace RobotControl.PkgHardware.HardwareState
{
    /// <summary>
    /// Hardware state flags of a Fairino robot arm
    /// </summary>
    public class HardwareStateFairino : IHardwareState
    {
        /// <summary>
        /// Each value is a bit position in State, from 0 to 27. STATUS_CNT comes out as 28, which
        /// fits within the 64 bits of a ulong.
        /// </summary>
        public enum StatusBits
        {
            IS_NOT_CONNECTED = 0,
            IS_CONNECTING = 1,
            IS_NOT_ENABLED = 2,
            IS_NOT_SERVO_MOTION_ENABLED = 3,
            IS_DRAGGED = 4,
            IS_ERROR_CODE = 5,
            IS_EXTENSION_AXIS_ERROR_CODE = 6,
            IS_SERVO_AXIS_ERROR_CODE = 7,
            IS_ESTOP = 8,
            IS_RESTART_REQD = 9,
            IS_JOINT_LIMIT = 10,
            IS_LICENSE_EXPIRED = 11,
            IS_IN_SINGULARITY = 12,
            IS_COMMAND_POINT_ERROR_OTHER = 13,
            IS_DRIVE_FAULT_OTHER = 14,
            IS_SOFT_LIMIT_EXCEEDED_OTHER = 15,
            IS_COLLISION_FAULT_OTHER = 16,
            IS_ACTION_SLAVE_COUNT_ERROR_OTHER = 17,
            IS_SLAVE_ERROR_OTHER = 18,
            IS_IO_ERROR_OTHER = 19,
            IS_GRIPPER_ERROR_OTHER = 20,
            IS_FILE_ERROR_OTHER = 21,
            IS_SINGULAR_POSE_OTHER = 22,
            IS_DRIVE_COMMUNICATION_ERROR_OTHER = 23,
            IS_EXTERNAL_AXIS_SOFT_LIMIT_OTHER = 24,
            IS_PARAMETER_SETTING_ERROR_OTHER = 25,
            IS_UNKNOWN_MAIN_CODE = 26,
            IS_HOMING_NEEDED = 27,
            STATUS_CNT,
        }
        /// <summary>
        /// Bit n set means flag n is active. A State of 0 reads as connected, enabled, referenced
        /// and without error or warning.
        /// </summary>
        public ulong State { get; set; }

        /// <summary>Flag of a status bit in <see cref="State"/>.</summary>
        private static ulong Mask(StatusBits bit) => 1UL << (int)bit;

        /// <summary>
        /// Stores the word as given. Bits above 27 are kept, but no query reads them.
        /// </summary>
        public HardwareStateFairino(ulong state)
        {
            this.State = state;
        }
        public HardwareStateFairino(string status)
        {
            this.State = 0;
            // Lowercasing makes token matching case-insensitive. For example, "RNE_ESTOP" splits
            // into "rne" and "estop", which set bits 2 and 8, giving State = 4 + 256 = 260.
            foreach (string s in status.ToLowerInvariant().Split(new char[] { '_' }))
            {
                switch (s)
                {
                    case "connecting":
                        this.State |= Mask(StatusBits.IS_CONNECTING);
                        break;
                    // ("SNE") All Axes Servo Not Enabled
                    // ("RNE") Robot Not Enabled
                    // ("DRAGGED") Manual Dragging
                    // ("ESTOP") Emergency Stop
                    // ("RESTART") Restart Required
                    // ("JOINTLIMIT") Joint Limit

                    case "rne":
                        this.State |= Mask(StatusBits.IS_NOT_ENABLED);
                        break;
                    // This token sets the same IS_NOT_ENABLED bit as "rne", so State cannot tell
                    // the two apart.
                    case "sne":
                        this.State |= Mask(StatusBits.IS_NOT_ENABLED);
                        break;
                    case "dragged":
                        this.State |= Mask(StatusBits.IS_DRAGGED);
                        break;
                    case "estop":
                        this.State |= Mask(StatusBits.IS_ESTOP);
                        break;
                    case "restart":
                        this.State |= Mask(StatusBits.IS_RESTART_REQD);
                        break;
                    case "jointlimit":
                        this.State |= Mask(StatusBits.IS_JOINT_LIMIT);
                        break;
                    case "singularity":
                        this.State |= Mask(StatusBits.IS_IN_SINGULARITY);
                        break;

                    // Matching is by prefix, so "FRERR12" sets only bit 5 (value 32) and the
                    // trailing number is dropped. Unrecognised tokens add nothing. This includes
                    // the empty token that an empty string or doubled underscores produce.
                    default:
                        // alarm with error code
                        if (s.StartsWith("frerr"))
                        {
                            this.State |= Mask(StatusBits.IS_ERROR_CODE);
                        }
                        // ext axis error
                        else if (s.StartsWith("exterr"))
                        {
                            this.State |= Mask(StatusBits.IS_EXTENSION_AXIS_ERROR_CODE);
                        }
                        // servo error
                        else if (s.StartsWith("servoerr"))
                        {
                            this.State |= Mask(StatusBits.IS_SERVO_AXIS_ERROR_CODE);
                        }
                        break;
                }
            }
        }
        /// <summary>
        /// OR-ing only adds flags and never clears them. Any other IHardwareState implementation,
        /// and null, fails the type test and throws.
        /// </summary>
        public void Merge(IHardwareState other)
        {
            if (other is HardwareStateFairino otherState)
            {
                this.State |= otherState.State;
            }
            else
            {
                // If the parameter is not of this type, throw an ArgumentException
                throw new ArgumentException("wrong hardware state type");
            }
        }
        public bool IsEnabled()
        {
            // True only when neither not-enabled bit (2 or 3) is set. State 260 from the parsing
            // example gives false.
            return (State & (Mask(StatusBits.IS_NOT_ENABLED) | Mask(StatusBits.IS_NOT_SERVO_MOTION_ENABLED))) == 0;
        }

        public bool IsServoMotionEnabled()
        {
            return (State & (Mask(StatusBits.IS_NOT_ENABLED) | Mask(StatusBits.IS_NOT_SERVO_MOTION_ENABLED))) == 0;
        }

        /// <summary>
        /// Losing the connection (bit 0) counts as an error, alongside the error-code bits 5 to 7
        /// and the "OTHER" fault bits 13 to 26.
        /// </summary>
        public bool IsError()
        {
            return (State & (Mask(StatusBits.IS_NOT_CONNECTED) | Mask(StatusBits.IS_ERROR_CODE) |
            Mask(StatusBits.IS_EXTENSION_AXIS_ERROR_CODE) | Mask(StatusBits.IS_SERVO_AXIS_ERROR_CODE) |
            Mask(StatusBits.IS_COMMAND_POINT_ERROR_OTHER) | Mask(StatusBits.IS_DRIVE_FAULT_OTHER) |
            Mask(StatusBits.IS_SOFT_LIMIT_EXCEEDED_OTHER) | Mask(StatusBits.IS_COLLISION_FAULT_OTHER) |
            Mask(StatusBits.IS_ACTION_SLAVE_COUNT_ERROR_OTHER) | Mask(StatusBits.IS_SLAVE_ERROR_OTHER) |
            Mask(StatusBits.IS_IO_ERROR_OTHER) | Mask(StatusBits.IS_GRIPPER_ERROR_OTHER) |
            Mask(StatusBits.IS_FILE_ERROR_OTHER) | Mask(StatusBits.IS_SINGULAR_POSE_OTHER) |
            Mask(StatusBits.IS_DRIVE_COMMUNICATION_ERROR_OTHER) | Mask(StatusBits.IS_EXTERNAL_AXIS_SOFT_LIMIT_OTHER) |
            Mask(StatusBits.IS_PARAMETER_SETTING_ERROR_OTHER) | Mask(StatusBits.IS_UNKNOWN_MAIN_CODE))) != 0;
        }
        /// <summary>
        /// Bits here are disjoint from the IsError mask. State 260 is a warning but not an error.
        /// </summary>
        public bool IsWarning()
        {
            return (State & (Mask(StatusBits.IS_NOT_ENABLED) | Mask(StatusBits.IS_NOT_SERVO_MOTION_ENABLED) |
            Mask(StatusBits.IS_ESTOP) |
            Mask(StatusBits.IS_RESTART_REQD) | Mask(StatusBits.IS_JOINT_LIMIT) |
            Mask(StatusBits.IS_IN_SINGULARITY) | Mask(StatusBits.IS_HOMING_NEEDED))) != 0;
        }
        /// <summary>
        /// Reports false regardless of State.
        /// </summary>
        public bool IsModuleDead()
        {
            return false;
        }
        /// <summary>
        /// IsBusDead and IsConnected read the same bit with opposite results, so exactly one of
        /// them is true.
        /// </summary>
        public bool IsBusDead()
        {
            return (State & Mask(StatusBits.IS_NOT_CONNECTED)) != 0;
        }
        public bool IsConnected()
        {
            return (State & Mask(StatusBits.IS_NOT_CONNECTED)) == 0;
        }
        public bool IsDragged()
        {
            return (State & Mask(StatusBits.IS_DRAGGED)) != 0;
        }
        /// <summary>
        /// Needs both connection and no pending homing. The string constructor never sets bit 0 or
        /// bit 27, so a state parsed from text always counts as referenced.
        /// </summary>
        public bool IsReferenced()
        {
            return (State & (Mask(StatusBits.IS_NOT_CONNECTED) | Mask(StatusBits.IS_HOMING_NEEDED))) == 0;
        }
    }

}
