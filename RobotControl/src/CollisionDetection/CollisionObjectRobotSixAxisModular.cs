/*
 * Collision model of the modular six-axis arm (kinematic type
 * RobotKinematicGeneric_LCA_BASICS_0103). It has the joint layout and configuration of the
 * articulated six-axis arm, so this class adds nothing to CollisionObjectRobotArticulatedArm6Axis.
 */
namespace CollisionDetection
{
    /// <summary>
    /// Collision model of the modular six-axis arm; see CollisionObjectRobotArticulatedArm6Axis.
    /// </summary>
    public class CollisionObjectRobotSixAxisModular : CollisionObjectRobotArticulatedArm6Axis
    {
        public CollisionObjectRobotSixAxisModular(string nm, string ty) : base(nm, ty)
        {
        }
    }
}
