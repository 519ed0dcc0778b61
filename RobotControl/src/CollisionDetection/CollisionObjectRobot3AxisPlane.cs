/*
 * Collision model of the three-axis plane gantry (kinematic types Cartesian3AxisPlane and
 * BELBEFEN3AxisPlane). It is the machine CollisionObjectRobotCartesian3Axis models, read from the
 * same configuration elements and meshes, so this class adds nothing.
 */
namespace CollisionDetection
{
    /// <summary>
    /// Collision model of the three-axis plane gantry; see CollisionObjectRobotCartesian3Axis.
    /// </summary>
    public class CollisionObjectRobot3AxisPlane : CollisionObjectRobotCartesian3Axis
    {
        public CollisionObjectRobot3AxisPlane(string nm, string ty) : base(nm, ty)
        {
        }
    }
}
