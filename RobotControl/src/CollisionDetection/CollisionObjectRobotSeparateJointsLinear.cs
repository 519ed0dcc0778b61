/*
 * Separate linear joints (kinematic types SeparateJointsLinear and SeparateJoints): the moving part
 * of each module slides along X by the joint value in millimetres.
 */
using RobotControl.DataTypes;

namespace CollisionDetection
{
    public class CollisionObjectRobotSeparateJointsLinear : CollisionObjectRobotSeparateJoints
    {
        public CollisionObjectRobotSeparateJointsLinear(string nm, string ty) : base(nm, ty)
        {
        }

        protected override Matrix44 JointMotion(double jointValue)
        {
            Matrix44 m = new Matrix44();
            m.SetTranslation(jointValue, 0, 0);
            return m;
        }
    }
}
