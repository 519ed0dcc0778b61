/*
 * Collision model of the RebelKid arm. Its configuration and meshes are those of the five-axis
 * articulated arm: Kinematic lz0 to lz5 stack the joints along the link axis, Joint0.obj to
 * Joint5.obj are the base and the five links, and lz5 places the tool. So Init, the slot layout and
 * the two-axis table come from CollisionObjectRobotArticulatedArm5Axis; only the joint axes differ.
 * The RebelKid's joints turn alternately about Z and Y (Z, Y, Z, Y, Z), as its visualization draws
 * them.
 */
using RobotControl.DataTypes;

namespace CollisionDetection
{
    public class CollisionObjectRobotRebelKid : CollisionObjectRobotArticulatedArm5Axis
    {
        public CollisionObjectRobotRebelKid(string nm, string ty) : base(nm, ty)
        {
        }

        public override void SetPosition(RobotState p)
        {
            Matrix44 tmat = Matrix44.FromOpenGLConvention(OffsetTrans, OffsetOri);
            AddLinearAxisPositionOffset(p.axis, ref tmat);
            primitives[0].SetPosition(tmat);

            // Link i + 1 rides on joint i: the offset lz_i, then the turn by axis[i] degrees.
            for (int i = 0; i < 5; i++)
            {
                transMat[i].SetRotationDeg(i % 2 == 0 ? Axis.Z : Axis.Y, p.axis[i]);
                tmat = transMat[i] * tmat;
                primitives[i + 1].SetPosition(tmat);
            }

            // tool, lz5 beyond the last joint
            tmat = transMat[5] * tmat;
            primitives[6].SetPosition(tmat);

            SetPositionLinearAxis(p);
            SetPositionTwoAxisTable(p);
        }
    }
}
