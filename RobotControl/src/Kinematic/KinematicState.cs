/*
 * Enumerates kinematic states: Normal for no error, and error states that each have a fixed
 * numeric code.
 */
namespace RobotControl.Kinematic
{
    public enum KinematicState
    {
        Normal = 0,

        ErrGeneral = -1,

        /// <summary>
        /// Codes are explicit and not consecutive (15, 16, 20, 27 and 29 are unused), so the stored
        /// integer, not member order, identifies a state.
        /// </summary>
        ErrLinkageLimited = 12,
        ErrJointLimitMin = 13,
        ErrJointLimitMax = 14,
        ErrJointDiffMin = 17,
        ErrJointDiffMax = 18,
        ErrJointRollover = 19,
        ErrCenterSingularity = 21,
        ErrOutOfReach = 22,
        ErrWristSingularity = 23,
        ErrOutOfWorkingSpace = 24,
        ErrGenericSingularity = 25,
        ErrNoConvergence = 26,
        ErrTrilateration = 28,
        /// <summary>
        /// Six virtual box errors, one per axis direction, take codes 30 to 35.
        /// </summary>
        ErrVirtualBoxXPos = 30,
        ErrVirtualBoxXNeg = 31,
        ErrVirtualBoxYPos = 32,
        ErrVirtualBoxYNeg = 33,
        ErrVirtualBoxZPos = 34,
        ErrVirtualBoxZNeg = 35,

        ErrJointNAN = 50,
        ErrVelocityLimitExceeded = 51,

        ErrVariableNotFound = 61,

        ErrBrakeActive = 98,
        ErrMotionNotAllowed = 99
    }
}
