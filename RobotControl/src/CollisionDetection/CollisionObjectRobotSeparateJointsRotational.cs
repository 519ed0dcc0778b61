/*
 * Separate rotational joints (kinematic type SeparateJointsRotational): the moving part of each
 * module turns about Z by the joint value in degrees.
 */
using RobotControl.DataTypes;

namespace CollisionDetection
{
    public class CollisionObjectRobotSeparateJointsRotational : CollisionObjectRobotSeparateJoints
    {
        public CollisionObjectRobotSeparateJointsRotational(string nm, string ty) : base(nm, ty)
        {
        }

        protected override Matrix44 JointMotion(double jointValue)
        {
            Matrix44 m = new Matrix44();
            m.SetRotationDeg(Axis.Z, jointValue);
            return m;
        }
    }
}
