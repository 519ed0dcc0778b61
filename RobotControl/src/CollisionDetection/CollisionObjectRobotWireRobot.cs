/*
 * Models a fixed frame as five box primitives and two named mesh primitives, all built once in the
 * constructor. SetPosition later moves only the Center box, placing it at the translation of the
 * base transform shifted by the linear axis value. The stand boxes keep their constructor values.
 * TestCollision runs the pair test for every primitive here against every primitive of the other
 * object.
 */
using System;
using RobotControl.DataTypes;

namespace CollisionDetection
{
    public class CollisionObjectRobotWireRobot : CollisionObject
    {
        //For this robot only the position of the linear axis is upated automatically but is not used, because it doesn´t move

        public CollisionObjectRobotWireRobot(string nm, string ty)
        {
            name = nm;
            type = ty;

            CollisionPrimitiveOBB box;
            box = new CollisionPrimitiveOBB();
            box.name = "Stand01" + name;
            box.c = new Vector3(-9500, 7000, 4000);
            box.e = new Vector3(300, 300, 4000);
            // Edge points are recomputed after the box fields are set, as SetPosition also does
            // when it moves a box.
            box.ComputeEdgePoints();
            primitives.Add(box);

            box = new CollisionPrimitiveOBB();
            box.name = "Stand02" + name;
            box.c = new Vector3(9500, 7000, 4000);
            box.e = new Vector3(300, 300, 4000);
            box.ComputeEdgePoints();
            primitives.Add(box);

            box = new CollisionPrimitiveOBB();
            box.name = "Stand03" + name;
            box.c = new Vector3(9500, -7000, 4000);
            box.e = new Vector3(300, 300, 4000);
            box.ComputeEdgePoints();
            primitives.Add(box);

            box = new CollisionPrimitiveOBB();
            box.name = "Stand04" + name;
            box.c = new Vector3(-9500, -7000, 4000);
            box.e = new Vector3(300, 300, 4000);
            box.ComputeEdgePoints();
            primitives.Add(box);

            // The Center box is the fifth box added, and SetPosition reaches it by the fixed index
            // 4, so reordering or inserting boxes above it would move a different primitive.
            box = new CollisionPrimitiveOBB();
            box.name = "Center" + name;
            box.c = new Vector3(0, 0, 3300);
            box.e = new Vector3(500, 500, 300);
            box.ComputeEdgePoints();
            primitives.Add(box);

            // Collision objects that mode with external axis without rotation
            externalAxisFirstIdx = primitives.Count;
            // These meshes follow the boxes, starting at externalAxisFirstIdx, which is recorded
            // before they are added.
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2"));
        }

        public override int TestCollision(CollisionObject co)
        {
            // An object is not tested against itself.
            if (co == this)
            {
                return 0;
            }
            for (int i = 0; i < primitives.Count; i++)
            {
                for (int j = co.primitives.Count, k = 0; k < j; k++)
                {
                    // Results of the pair tests are not gathered, so the method returns 0 in every
                    // case.
                    primitives[i].TestCollision(co.primitives[k]);
                }
            }
            return 0;
        }


        public override void SetPosition(RobotState p)
        {
            Matrix44 baseTrafo = Matrix44.FromOpenGLConvention(OffsetTrans, OffsetOri);
            // The axis value from p.axis is folded into baseTrafo by reference, so the translation
            // column read next already includes it.
            AddLinearAxisPositionOffset(p.axis, ref baseTrafo);
            //For elevator
            Vector3 pos = new Vector3(baseTrafo.GetColumnVector(3));
            //For elevator with 8 stands
            pos.z += 300;

            ((CollisionPrimitiveOBB)primitives[4]).c = new Vector3(pos);
            ((CollisionPrimitiveOBB)primitives[4]).ComputeEdgePoints();

            //SetPosition of LinearAxis does not have any effect because it does not move - we have fixed postion ()
            SetPositionLinearAxis(p);
        }

       
    }
}
