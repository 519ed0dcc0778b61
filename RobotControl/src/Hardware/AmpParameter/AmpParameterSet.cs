/*
 * One amplifier parameter set: the parameters of the motor module at one CAN id. A version 1 set
 * (stepper modules, ParameterVer1Basic) keeps its values in the named fields below, which the
 * module reads and writes fill through ref arguments. A version 2 set keeps a list of indexed
 * parameters (FwParameterV2) in objLibrary instead. Both carry the CAN id and the firmware
 * version of the module they came from.
 */
using System.Collections.Generic;

namespace RobotControl.Hardware.AmpParameter
{
    /// <summary>
    /// The parameters of one motor module, as read from the module or from a backup file.
    /// </summary>
    public class AmpParameterSet
    {
        /// <summary>
        /// CAN id of the module.
        /// </summary>
        public int canId;

        /// <summary>
        /// Firmware version (major, minor, fix) of the module; -1 marks a part that is not known,
        /// for example the fix version, which the module ping does not report.
        /// </summary>
        public (int, int, int) fw_versionV1 = (-1, -1, -1);

        /// <summary>
        /// True for a set of named version 1 fields, false for a set of indexed version 2
        /// parameters in objLibrary.
        /// </summary>
        public bool IsParameterV1 { get; }

        /// <summary>
        /// The indexed parameters of a version 2 set in module order; empty for a version 1 set.
        /// </summary>
        public List<FwParameterV2> objLibrary;

        // Error limits
        public int comTimeOut;
        public int maxLag;
        public int maxCurrent;
        public int minSupplyVoltage;
        public int maxTemp;
        public int encErrorDetection;

        // Position control gains
        public float posP;
        public float posI;
        public float posD;
        public float posAWU;

        // Stepper flags
        public bool encoder;
        public bool swapEncDir;
        public bool endSwitchRising;
        public bool stopOnEndSwitch;
        public bool useIndexAsRef;
        public bool useIniAndIndexAsRef;
        public bool refStraight;
        public bool refSinus;
        public bool refHalf;
        public bool refFromBothSides;
        public int microstepping;

        // Stepper motor currents and stall detection
        public int sgThreshold;
        public int csLoad;
        public int csStart;
        public int csRef;
        public int csIdle;
        public int startArea;
        public int slowMotionConfig;

        // Referencing
        public int sinusRefTics;
        public int sinusRefMaxCycles;
        public int offset;
        public int refSpeed;
        public int refSpeedSlow;

        /// <summary>
        /// A version 2 set of the given parameters. A null identifier leaves the firmware version
        /// unknown.
        /// </summary>
        public AmpParameterSet(int canId, HardwareProtocol.ModuleIdentifier identifier, List<FwParameterV2> parameters)
            : this(canId, identifier, false)
        {
            objLibrary = parameters;
        }

        private AmpParameterSet(int canId, HardwareProtocol.ModuleIdentifier identifier, bool isParameterV1)
        {
            this.canId = canId;
            fw_versionV1 = identifier?.FirmwareVersion ?? (-1, -1, -1);
            IsParameterV1 = isParameterV1;
            objLibrary = new List<FwParameterV2>();
        }

        /// <summary>
        /// A version 1 set for the module at canId with the firmware version of identifier; every
        /// parameter field starts at 0 or false.
        /// </summary>
        public static AmpParameterSet CreateParametersV1Set(int canId, HardwareProtocol.ModuleIdentifier identifier)
        {
            return new AmpParameterSet(canId, identifier, true);
        }

        /// <summary>
        /// The firmware version (major, minor, fix) this set was made for.
        /// </summary>
        public (int, int, int) GetFWVersionFromParams()
        {
            return fw_versionV1;
        }
    }
}
