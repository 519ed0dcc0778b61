/*
 * Holds a triangle mesh read from an OBJ or STL file, with an oriented bounding box used as a
 * cheap first test. LoadFromFile and Resize fill or scale trisOriginal in mesh-local coordinates
 * and rebuild the box through InitBoundingBox. SetPosition then transforms every original vertex
 * into tris and moves the box to match. Collision and segment queries read only tris and the box,
 * so they see the mesh at its last pose, and tris holds placeholder triangles until SetPosition
 * runs. SetPosition and the segment query lock the same instance, so a scan never sees
 * half-updated triangles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using RobotControl.DataTypes;
using RobotControl.Visualization;

using log4net;
using System.Reflection;



namespace CollisionDetection {
public class CollisionPrimitiveMesh : CollisionPrimitive {

    /// <summary>
    /// Vertices as read from the file, in mesh-local coordinates; Resize scales these in place.
    /// </summary>
    public List<Triangle> trisOriginal;
    /// <summary>
    /// Same count and order as trisOriginal, holding posed coordinates; entry i is written from
    /// trisOriginal[i] by SetPosition.
    /// </summary>
    public List<Triangle> tris;
    public CollisionPrimitiveOBB bbox;
    /// <summary>
    /// Centre of the bounding box in mesh-local coordinates, kept so SetPosition can carry it
    /// through the pose.
    /// </summary>
    private Vector3 bbOffset = new Vector3();
    private bool poseStale = true;

    public CollisionPrimitiveMesh() {
        type = CollPrimitiveTypes.mesh;
        trisOriginal = new List<Triangle>();
        tris = new List<Triangle>();
        bbox = new CollisionPrimitiveOBB();
    }

    public CollisionPrimitiveMesh(string name) {
        this.name = name;
        type = CollPrimitiveTypes.mesh;
        trisOriginal = new List<Triangle>();
        tris = new List<Triangle>();
        bbox = new CollisionPrimitiveOBB();
    }

    public override void GetMinMax(out float xMin, out float xMax, out float yMin, out float yMax, out float zMin, out float zMax) {
        bbox.GetMinMax(out xMin, out xMax, out yMin, out yMax, out zMin, out zMax);
    }

    /// <summary>
    /// Returns the number of triangles held, or 0 when the name or extension is rejected. Triangles
    /// are appended, so a second call adds to the ones already loaded.
    /// </summary>
    public int LoadFromFile(string fn1) {
        if (fn1 == null || fn1.Length < 4 || fn1[fn1.Length - 4] != '.') {
            log.Warn("Can not load collision CAD file: empty or invalid file name");
            return 0;
        }

        // A variant with Coll before the extension is preferred: for arm.stl (length 7) the insert
        // at index 3 gives armColl.stl.
        int p = fn1.Length;
        string fn2 = fn1.Insert(p - 4, "Coll");

        // select CAD file reader
        CADReader cad;
        string[] tokensFn = fn2.Split('.');
        if (tokensFn.Length < 1) {
            return 0;
        }
        // Only the exact spellings obj, OBJ, stl and STL pick a reader; mixed case such as Obj
        // returns 0.
        string tokFnEnd = tokensFn[tokensFn.Count() - 1];
        if (tokFnEnd == "obj" || tokFnEnd == "OBJ") {
            cad = new CADReaderOBJ();
        } else if (tokFnEnd == "stl" || tokFnEnd == "STL") {
            cad = new CADReaderSTL();
        } else {
            return 0;
        }

        if (cad != null) {
            bool collVariantRead = false;
            // The plain file is read when the Coll variant is missing or its ReadFile returns
            // false.
            if (File.Exists(fn2)) {
                collVariantRead = cad.ReadFile(fn2);
            }
            if (!collVariantRead) {
                cad.ReadFile(fn1);
            }
        }

        // Only the first three vertices of each polygon are taken, so every poly is treated as a
        // triangle.
        int triPatchNumber = cad.Patches.Count;
        for (int n = 0; n < triPatchNumber; n++) {
            int nt = cad.Patches[n].polys.Count;
            for (int i = 0; i < nt; i++) {
                Vector3 a = new Vector3();
                Vector3 b = new Vector3();
                Vector3 c = new Vector3();
                a.x = cad.Patches[n].polys[i].Verts[0].Pos.x;
                a.y = cad.Patches[n].polys[i].Verts[0].Pos.y;
                a.z = cad.Patches[n].polys[i].Verts[0].Pos.z;
                b.x = cad.Patches[n].polys[i].Verts[1].Pos.x;
                b.y = cad.Patches[n].polys[i].Verts[1].Pos.y;
                b.z = cad.Patches[n].polys[i].Verts[1].Pos.z;
                c.x = cad.Patches[n].polys[i].Verts[2].Pos.x;
                c.y = cad.Patches[n].polys[i].Verts[2].Pos.y;
                c.z = cad.Patches[n].polys[i].Verts[2].Pos.z;
                Triangle t = new Triangle();
                t.a = new Vector3(a);
                t.b = new Vector3(b);
                t.c = new Vector3(c);
                trisOriginal.Add(t);
                // Placeholder kept index-aligned with trisOriginal; SetPosition fills its corners.
                tris.Add(new Triangle());
            }
        }

        InitBoundingBox();
        return trisOriginal.Count;
    }

    /// <summary>
    /// Scales about the mesh-local origin: percent 50 becomes factor 0.5 and halves every
    /// coordinate. tris keep their previous posed values until SetPosition recomputes them.
    /// </summary>
    public void Resize(double percent) {
        percent /= 100;
        for (int n = 0; n < trisOriginal.Count; n++) {
            trisOriginal[n].a *= percent;
            trisOriginal[n].b *= percent;
            trisOriginal[n].c *= percent;
        }
        InitBoundingBox();
    }

    public void InitBoundingBox() {
        // Bounds start at zero rather than at the first vertex, so the box always spans the local
        // origin: x values all in [2, 4] give dim[0]=0, dim[1]=4, centre 2 and half-extent 2.
        double[] dim = new double[6] { 0, 0, 0, 0, 0, 0 };

        double val;
        for (int i = 0; i < trisOriginal.Count; i++) {
            val = trisOriginal[i].a.x;
            if (val < dim[0]) dim[0] = val;
            if (val > dim[1]) dim[1] = val;
            val = trisOriginal[i].a.y;
            if (val < dim[2]) dim[2] = val;
            if (val > dim[3]) dim[3] = val;
            val = trisOriginal[i].a.z;
            if (val < dim[4]) dim[4] = val;
            if (val > dim[5]) dim[5] = val;

            val = trisOriginal[i].b.x;
            if (val < dim[0]) dim[0] = val;
            if (val > dim[1]) dim[1] = val;
            val = trisOriginal[i].b.y;
            if (val < dim[2]) dim[2] = val;
            if (val > dim[3]) dim[3] = val;
            val = trisOriginal[i].b.z;
            if (val < dim[4]) dim[4] = val;
            if (val > dim[5]) dim[5] = val;

            val = trisOriginal[i].c.x;
            if (val < dim[0]) dim[0] = val;
            if (val > dim[1]) dim[1] = val;
            val = trisOriginal[i].c.y;
            if (val < dim[2]) dim[2] = val;
            if (val > dim[3]) dim[3] = val;
            val = trisOriginal[i].c.z;
            if (val < dim[4]) dim[4] = val;
            if (val > dim[5]) dim[5] = val;
        }
        // A new box replaces the old one, so it stays axis-aligned until the next SetPosition
        // moves it.
        bbox = new CollisionPrimitiveOBB();
        bbox.name = name + "-BoundingBox";
        bbox.c.x = (float)((dim[0] + dim[1]) / 2);
        bbox.c.y = (float)((dim[2] + dim[3]) / 2);
        bbox.c.z = (float)((dim[4] + dim[5]) / 2);
        bbox.e.x = (float)((dim[1] - dim[0]) / 2);
        bbox.e.y = (float)((dim[3] - dim[2]) / 2);
        bbox.e.z = (float)((dim[5] - dim[4]) / 2);
        bbox.ComputeEdgePoints();
        bbOffset.x = bbox.c.x;
        bbOffset.y = bbox.c.y;
        bbOffset.z = bbox.c.z;
        poseStale = true;
    }

    public override int TestCollisionWithMesh(CollisionPrimitiveMesh cpm) {
        // Box against box first; only overlapping boxes pay for the N by NN triangle pair loop.
        int coll = bbox.TestCollisionWithOBB(cpm.bbox);
        if (coll == 0)
            return 0;
        // tests triangle of M1 against triangle of MM
        int N = tris.Count;
        int NN = cpm.tris.Count;
        for (int n = 0; n < N; n++) {
            for (int nn = 0; nn < NN; nn++) {
                coll = tris[n].CollideWithTriangle(cpm.tris[nn]);
                if (coll == 1) {
                    flagCollisionOccured = true;
                    cpm.flagCollisionOccured = true;
                    return 1;
                }
            }
        }
        // With no triangle hit, coll holds the last pair result; if either mesh has no triangles
        // it still holds the nonzero box result.
        return coll;
    }
    /// <summary>
    /// A mesh never reports contact with a box from this side; the box's own TestCollisionWithMesh
    /// checks box against triangles.
    /// </summary>
    public override int TestCollisionWithOBB(CollisionPrimitiveOBB cpobb) {
        return 0;
    }

    public override double TestIntersectionWithSegment(Vector3 start, Vector3 end, ref Vector3 intsectp) {
        // Locks against SetPosition so tris are not rewritten during the scan.
        lock (this) {

            // A box miss rules out every triangle; intsectp is not written by the box test.
            if (bbox.TestIntersectionWithSegment(start, end, ref intsectp) < 0) {
                return -1;
            }

            hit = -1;
            // Sentinel larger than any expected distance; the value returned is the Euclidean
            // distance from start to the hit point, not a segment parameter.
            double timeFirst = 99999999999.9;
            double tempTime = 0;
            Vector3 temp = new Vector3();
            int numTris = tris.Count;
            float s = 0;
            float u = 0;
            float v = 0;
            float w = s;
            for (int i = 0; i < numTris; i++) {
                if (tris[i].IntersectWithSegment(start, end, ref u, ref v, ref w, ref s) == 1) {

                    // The hit point is rebuilt from the barycentric weights u, v, w that
                    // IntersectWithSegment filled.
                    temp = Barycentrics.FromBarycentric(tris[i].a, tris[i].b, tris[i].c, u, v, w);
                    tempTime = (start - temp).Magnitude();

                    if (tempTime < timeFirst) {
                        timeFirst = tempTime;
                        hitPoint = temp;
                        intsectp = hitPoint;
                        hit = i;
                        hitTime = System.DateTime.Now;

                    }


                }
            }

            // hitPointEdge becomes the triangle corner nearest the hit point; with a tie for
            // nearest, none of the strict comparisons hold and it keeps its previous value.
            if (hit >= 0) {

                double distA = (hitPoint - tris[hit].a).Magnitude();
                double distB = (hitPoint - tris[hit].b).Magnitude();
                double distC = (hitPoint - tris[hit].c).Magnitude();
                if (distA < distB && distA < distC) {
                    hitPointEdge = new Vector3(tris[hit].a);
                }
                if (distB < distA && distB < distC) {
                    hitPointEdge = new Vector3(tris[hit].b);
                }
                if (distC < distA && distC < distB) {
                    hitPointEdge = new Vector3(tris[hit].c);
                }
                return timeFirst;
            }
            return -1;

        }
    }

    public override void SetPosition(Matrix44 m) {

        // Skipping an unchanged pose avoids re-transforming every vertex and queuing a redraw.
        if (!poseStale && m.Equals(position)) {
            return;
        }

        lock (this) {
            position = new Matrix44(m);
            poseStale = false;
            int numTris = tris.Count;
            for (int i = 0; i < numTris; i++) {
                // Always recomputed from trisOriginal, so repeated poses never accumulate
                // rounding.
                tris[i].a = position * trisOriginal[i].a;
                tris[i].b = position * trisOriginal[i].b;
                tris[i].c = position * trisOriginal[i].c;
                tris[i].flagCenterChanged = true;
            }
        }

        // The box keeps the mesh rotation, but its centre is the local offset carried through the
        // pose: with bbOffset (0,0,1) and a pure translation to (5,0,0), the box centre lands at
        // (5,0,1).
        Matrix44 temp = new Matrix44(position);
        Vector3 tempv3 = position * bbOffset;
        temp[0, 3] = tempv3.x;
        temp[1, 3] = tempv3.y;
        temp[2, 3] = tempv3.z;
        bbox.SetPosition(temp);
        QueueUpdateVisualization();
    }

    /// <summary>
    /// Draws each triangle's three edges as separate lines, so edges shared by neighbouring
    /// triangles appear twice.
    /// </summary>
    protected override List<float> BuildVertexBuffer() {
        List<float> buffer = new List<float>();
        int N = tris.Count;
        for (int n = 0; n < N; n++) {

            AddLine(ref buffer, tris[n].a, tris[n].b);
            AddLine(ref buffer, tris[n].b, tris[n].c);
            AddLine(ref buffer, tris[n].c, tris[n].a);

        }

        return buffer;
    }

    static readonly ILog log =
    LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
} }
