using System;

namespace RobotControl.DataTypes
{
    /// <summary>
    /// Mapping of the controller's PLC interface: which digital input starts which function and
    /// which digital output reports which state. Channels are zero-based, -1 means "not used".
    /// Filled from CONFIG PLCInterface / PLCInterfaceEnabled and sent back with SetPLCInterface.
    /// </summary>
    public class PLCInterfaceConfig : IEquatable<PLCInterfaceConfig>
    {
        /// <summary>
        /// Whether the controller evaluates the PLC interface at all.
        /// </summary>
        public bool flagActive = false;

        // Inputs
        public int InEnable = -1;
        public int InRequestReference = -1;
        public int InPlay = -1;
        public int InPause = -1;
        public int InAltStart = -1;
        public int InAltStop = -1;
        public int InStartPlatformMission = -1;
        public int InShutdown = -1;
        public int InAddJointCommand = -1;
        public int InAddLinearCommand = -1;

        // Outputs
        public int OutNoError = -1;
        public int OutError = -1;
        public int OutProgramRunning = -1;
        public int OutProgramNotRunning = -1;
        public int OutRobotIsReferenced = -1;
        public int OutPlatformMissionRunning = -1;

        /// <summary>
        /// Value equality over the active flag and all channels; used to detect edits.
        /// </summary>
        public bool Equals(PLCInterfaceConfig other)
        {
            if (other is null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return flagActive == other.flagActive
                && InEnable == other.InEnable
                && InRequestReference == other.InRequestReference
                && InPlay == other.InPlay
                && InPause == other.InPause
                && InAltStart == other.InAltStart
                && InAltStop == other.InAltStop
                && InStartPlatformMission == other.InStartPlatformMission
                && InShutdown == other.InShutdown
                && InAddJointCommand == other.InAddJointCommand
                && InAddLinearCommand == other.InAddLinearCommand
                && OutNoError == other.OutNoError
                && OutError == other.OutError
                && OutProgramRunning == other.OutProgramRunning
                && OutProgramNotRunning == other.OutProgramNotRunning
                && OutRobotIsReferenced == other.OutRobotIsReferenced
                && OutPlatformMissionRunning == other.OutPlatformMissionRunning;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PLCInterfaceConfig);
        }

        public override int GetHashCode()
        {
            int hash = flagActive ? 1 : 0;
            foreach (int channel in new[] { InEnable, InRequestReference, InPlay, InPause, InAltStart, InAltStop,
                InStartPlatformMission, InShutdown, InAddJointCommand, InAddLinearCommand, OutNoError, OutError,
                OutProgramRunning, OutProgramNotRunning, OutRobotIsReferenced, OutPlatformMissionRunning })
            {
                hash = hash * 31 + channel;
            }
            return hash;
        }
    }
}
