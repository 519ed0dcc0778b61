/*
 * Lists the two joint kinds a kinematic joint can be: Angular or Linear.
 */
namespace RobotControl.Kinematic
{
    public enum JointType
    { 
        Angular,
        Linear
    }
}
