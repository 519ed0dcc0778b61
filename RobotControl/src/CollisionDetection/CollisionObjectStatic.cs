/*
 * Holds a set of mesh primitives and answers collision, segment-intersection and drawing requests
 * by looping over them. The constructor starts with one mesh named after the object, and
 * SetNumberOfMeshes can replace it with a given count. Segment tests report the nearest positive
 * hit, and UpdatePosition passes one pose matrix to every primitive.
 */
using System;
using RobotControl.DataTypes;
using DataTypes = RobotControl.DataTypes;

namespace CollisionDetection
{
    public class CollisionObjectStatic : CollisionObject
    {
        public CollisionObjectStatic(string nm, string ty)
        {
            name = nm;
            type = ty;
            CollisionPrimitive cp = new CollisionPrimitiveMesh();
            cp.name = name;
            primitives.Add(cp);
        }

        public void SetNumberOfMeshes(int nr)
        {
            // Drops the constructor's mesh and any earlier ones; a count of zero or less leaves no
            // primitives. Names get the index appended, so "box" with 2 gives "box0" and "box1".
            primitives.Clear();
            for (int i = 0; i < nr; i++)
            {
                CollisionPrimitive cp = new CollisionPrimitiveMesh();
                cp.name = name + i.ToString();
                primitives.Add(cp);
            }
        }

        public override int TestCollision(CollisionObject co)
        {
            // Testing against itself is skipped; otherwise results live only on the primitives,
            // since 0 is returned in every case.
            if (co == this)
            {
                return 0;
            }
            int nrProm = co.primitives.Count;
            for (int i = 0; i < nrProm; i++)
            {
                foreach (CollisionPrimitive cp in primitives)
                    lock (cp)
                        cp.TestCollision(co.primitives[i]);
            }
            return 0;
        }

       

        public override int TestIntersectionSegment(DataTypes.Vector3 start, DataTypes.Vector3 end, ref  DataTypes.Vector3 intsectp)
        {
            Vector3 isp = new Vector3();
            int i = TestPrimitives(start, end, ref isp);
            if (i < 0) return i;
            intsectp = isp;
            return i + 1; // counted from 1 like the other collision objects; SceneElement takes 0 as no hit
        }

        public void TestMouseOver(DataTypes.Vector3 start, DataTypes.Vector3 end)
        {
            return;
            
        }

        public int TestPrimitives(DataTypes.Vector3 start, DataTypes.Vector3 end, ref Vector3 isp)
        {
            // Distances of zero or less count as no hit, and only values below 999999.9 are kept.
            // For distances 5, -1 and 3 the result is index 2; with no hit it is -1.
            int retVal = -1;
            double msaf = 999999.9;
            double saf = 0;

            int no = primitives.Count;
            Vector3 isint = new Vector3();
            for (int i = 0; i < no; i++)
            {
                Vector3 _isp = new Vector3();
                saf = primitives[i].TestIntersectionWithSegment(start, end,ref _isp);
                // Clears each primitive's hit mark on every test, whether or not it was hit.
                primitives[i].hit = -1;
                if ((saf > 0.0) && (saf < msaf))
                {
                    msaf = saf;
                    retVal = i;
                    isint = new Vector3(_isp);
                }
            }
            saf = msaf;
            isp = new Vector3(isint);
            return retVal;
        }

        public override void UpdatePosition(DataTypes.Vector3 t, DataTypes.Vector3 o)
        {
            // The offsets are stored before the matrix is built, so they stay updated even if a
            // later step throws and is ignored.
            try
            {
                OffsetTrans = t;
                OffsetOri = o;
                Matrix44 m44 = new Matrix44(t, o);
                int np = primitives.Count;
                for (int i = 0; i < np; i++)
                {
                        primitives[i].SetPosition(m44);
                }
            }
            catch (Exception)
            {
            }
        }

        public override void Draw(RobotControl.Visualization.Material.TransformationBuffer trafoBuffer, OpenTK.Matrix4 modelToWorld)
        {
            
            foreach (CollisionPrimitive cp in primitives)
                cp?.Draw(trafoBuffer, modelToWorld);
        }
    }
}
