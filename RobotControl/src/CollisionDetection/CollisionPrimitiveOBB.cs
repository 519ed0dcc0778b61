/*
 * Represents an oriented box by centre c, axes u and half-extents e, keeping its eight corners in
 * ep for extents and drawing. SetPosition takes the centre from the translation column and the
 * axes from the rotation columns, then ComputeEdgePoints rebuilds the corners; code that sets c, u
 * or e directly must call ComputeEdgePoints itself, as the mesh's InitBoundingBox does. Box-box,
 * box-triangle and box-segment tests use separating-axis checks and return 1 on contact, 0 or -1
 * otherwise. Successful box and segment tests stamp hitTime.
 */
using System;
using System.Collections.Generic;

using log4net;
using System.Reflection;

using RobotControl.DataTypes;

namespace CollisionDetection {
public class CollisionPrimitiveOBB : CollisionPrimitive {

    /// <summary>
    /// Centre in world coordinates, taken from column 3 of the pose.
    /// </summary>
    public Vector3 c = new Vector3(0, 0, 0);
    /// <summary>
    /// Box axes, one per pose column; the separating-axis tests treat them as an orthonormal frame.
    /// </summary>
    public Vector3[] u = new Vector3[3];
    /// <summary>
    /// Half-extents along u[0], u[1], u[2]; corners lie at c plus or minus e along each axis.
    /// </summary>
    public Vector3 e = new Vector3(0, 0, 0);
    //Edge points
    private readonly Vector3[] ep = new Vector3[8];

    public CollisionPrimitiveOBB() {
        type = CollPrimitiveTypes.OBB;
        u[0] = new Vector3(1, 0, 0);
        u[1] = new Vector3(0, 1, 0);
        u[2] = new Vector3(0, 0, 1);

        //initialize points
        for (int i = 0; i < 8; i++) {
            ep[i] = new Vector3();
        }

        hitTime = System.DateTime.Now;
        // Corners are computed here so a new box can be drawn or measured before any pose is set.
        ComputeEdgePoints();
    }

    /// <summary>
    /// Only centre and axes change; e is kept, and any scale in the matrix columns passes straight
    /// into u.
    /// </summary>
    public override void SetPosition(Matrix44 m) {
        c.x = (float)m[0, 3];
        c.y = (float)m[1, 3];
        c.z = (float)m[2, 3];
        u[0].x = (float)m[0, 0];
        u[0].y = (float)m[1, 0];
        u[0].z = (float)m[2, 0];
        u[1].x = (float)m[0, 1];
        u[1].y = (float)m[1, 1];
        u[1].z = (float)m[2, 1];
        u[2].x = (float)m[0, 2];
        u[2].y = (float)m[1, 2];
        u[2].z = (float)m[2, 2];
        ComputeEdgePoints();
    }
    public void ComputeEdgePoints()
    {
        Matrix33 R = new Matrix33(u[0], u[1], u[2]);
        Vector3 v = new Vector3(e);

        // rotates then translates the vertices
        ep[0] = c + R * v; 
        // Sign flips walk the corners: ep0..ep3 are (+,+,+), (-,+,+), (-,-,+), (+,-,+) on the +z
        // face and ep4..ep7 are (+,+,-), (-,+,-), (-,-,-), (+,-,-) on the -z face, so ep[i] and
        // ep[i+4] differ only in z.
        v.x *= -1; ep[1] = c + R * v;
        v.y *= -1; ep[2] = c + R * v;
        v.x *= -1; ep[3] = c + R * v;
        v.y *= -1; v.z *= -1; 
        ep[4] = c + R * v;
        v.x *= -1; ep[5] = c + R * v;
        v.y *= -1; ep[6] = c + R * v;
        v.x *= -1; ep[7] = c + R * v;

        // Every corner change queues a redraw of the wireframe.
        QueueUpdateVisualization();
    }

    public override void GetMinMax(out float xMin, out float xMax, out float yMin, out float yMax, out float zMin, out float zMax) {
        // Starting from the extreme float values lets the first corner set both bounds of each
        // axis.
        xMin = yMin = zMin = float.MaxValue;
        xMax = yMax = zMax = float.MinValue; 
        foreach(Vector3 v in ep) {
            if (xMin > v.x) xMin = v.x; if (xMax < v.x) xMax = v.x;
            if (yMin > v.y) yMin = v.y; if (yMax < v.y) yMax = v.y;
            if (zMin > v.z) zMin = v.z; if (zMax < v.z) zMax = v.z;
        }
    }

    public override int TestCollisionWithMesh(CollisionPrimitiveMesh cpm) {
        int ret = 0;
        // The mesh's bounding box is posed with the mesh, so a miss there rules out every
        // triangle.
        if (TestCollisionWithOBB(cpm.bbox) == 0) {
            return 0;
        }

        int numTris = cpm.tris.Count;
        // All triangles are checked even after a hit; the result is 1 if any of them touches.
        for (int i = 0; i < numTris; i++) {
            if (TestTriangleOBB(cpm.tris[i]) == 1) {
                ret = 1;
            }
        }
        return ret;
    }
    
    /// <summary>
    /// Returns 1 unless one of four axes separates triangle and box: the triangle normal and the
    /// three box axes. B holds the corners and BB[0], BB[1] the edges from B[0].
    /// </summary>
    private int TestTriangleOBB(Triangle tri) {
        Vector3 c = this.c;
        Vector3[] A = new Vector3[3];
        A[0] = new Vector3(u[0]);
        A[1] = new Vector3(u[1]);
        A[2] = new Vector3(u[2]);
        float[] d = new float[3];
        d[0] = e.x; d[1] = e.y; d[2] = e.z;
        Vector3[] B = new Vector3[3];
        B[0] = new Vector3(tri.a);
        B[1] = new Vector3(tri.b);
        B[2] = new Vector3(tri.c);

        Vector3[] BB = new Vector3[3];
        BB[0] = B[1] - B[0];
        BB[1] = B[2] - B[0];
        BB[2] = BB[1] - BB[0];

        Vector3 Ax = Vector3.Cross(BB[0], BB[1]);
        // If Normalize throws, the triangle counts as not touching.
        try {
            Ax.Normalize();
        } catch {
            return 0;
        }

        // l is the first corner relative to the box centre; the box projects onto the normal
        // within plus or minus rhs, each half-extent weighted by its axis's alignment with the
        // normal.
        Vector3 l = B[0] - c;
        float dlAx = Vector3.Dot(Ax, l);
        float rhs = d[0] * Math.Abs(Vector3.Dot(Ax, A[0])) +
            d[1] * Math.Abs(Vector3.Dot(Ax, A[1])) +
            d[2] * Math.Abs(Vector3.Dot(Ax, A[2]));
        if (Math.Abs(dlAx) > rhs) {
            return 0;
        }

        float dlAi, dAiB1, dAiB2;
        for (int i = 0; i < 3; i++) {
            // On axis i the corners project to dlAi, dlAi + dAiB1 and dlAi + dAiB2; the branches
            // pick the one nearest the box and compare it with d[i]. Example: d[i]=1, dlAi=3,
            // dAiB1=-1, dAiB2=-2.5 takes the dAiB2 branch, and 3 - 2.5 = 0.5 is not above 1, so
            // this axis does not separate.
            dlAi = Vector3.Dot(A[i], l);
            dAiB1 = Vector3.Dot(A[i], BB[0]);
            dAiB2 = Vector3.Dot(A[i], BB[1]);
            rhs = d[i];
            if (dlAi > rhs) {
                if (dAiB1 >= 0) {
                    if (dAiB2 >= 0) {
                        return 0;
                    } else {
                        if ((dlAi + dAiB2) > rhs) {
                            return 0;
                        }
                    }
                } else {
                    if (dAiB2 <= dAiB1) {
                        if ((dlAi + dAiB2) > rhs) {
                            return 0;
                        }
                    } else {
                        if ((dlAi + dAiB1) > rhs) {
                            return 0;
                        }
                    }
                }
            } else {
                // Mirror case for a triangle past the negative face: the largest corner projection
                // must still reach -d[i].
                if (dlAi < (-rhs)) {
                    if (dAiB1 <= 0) {
                        if (dAiB2 <= 0) {
                            return 0;
                        } else {
                            if ((dlAi + dAiB2) < (-rhs)) {
                                return 0;
                            }
                        }
                    } else {
                        if (dAiB2 >= dAiB1) {
                            if ((dlAi + dAiB2) < (-rhs)) {
                                return 0;
                            }
                        } else {
                            if ((dlAi + dAiB1) < (-rhs)) {
                                return 0;
                            }
                        }
                    }
                }
            }
        }
        return 1;
    }

    /// <summary>
    /// Tests 15 axes: the three axes of each box and the nine cross products of an axis pair. Work
    /// happens in this box's frame, where R[i, j] = u[i]·b.u[j] expresses b's axes and t is the
    /// centre offset; the first separating axis returns 0.
    /// </summary>
    public override int TestCollisionWithOBB(CollisionPrimitiveOBB b) {
        float eps = 0.000001f;
        float ra;
        float rb;
        Matrix33 R = new Matrix33();
        Matrix33 abseps = new Matrix33();
        Vector3 t;

        for (int i = 0; i < 3; ++i) {
            for (int j = 0; j < 3; ++j) {
                R[i, j] = Vector3.Dot(u[i], b.u[j]);
            }
        }
        t = b.c - c;
        // Projecting onto this box's axes puts the offset in its local frame.
        t = new Vector3(Vector3.Dot(t, u[0]), Vector3.Dot(t, u[1]), Vector3.Dot(t, u[2]));

        // compute common subexpressions, add in an espilon term to counteract arithmetic errors
        // when two edges are parallel and their cross product is (near) null
        for (int i = 0; i < 3; ++i) {
            for (int j = 0; j < 3; ++j) {
                abseps[i, j] = Math.Abs(R[i, j]) + eps;
            }
        }

        for (int i = 0; i < 3; ++i) {
            ra = e[i];
            // This box's axes: its radius is e[i], and b's radius is its half-extents weighted by
            // row i of abseps. Example: two identical axis-aligned boxes with e = 1 give ra + rb
            // of about 2, so centres more than about 2 apart along x separate.
            rb = b.e[0] * abseps[i, 0] + b.e[1] * abseps[i, 1] + b.e[2] * abseps[i, 2];
            if (Math.Abs(t[i]) > ra + rb) {
                return 0;
            }
        }

        for (int i = 0; i < 3; ++i) {
            ra = e[0] * abseps[0, i] + e[1] * abseps[1, i] + e[2] * abseps[2, i];
            rb = b.e[i];
            // b's axes: the offset is projected through column i of R, and this box's radius uses
            // the same column.
            if (Math.Abs(t[0] * R[0, i] + t[1] * R[1, i] + t[2] * R[2, i]) > ra + rb) {
                return 0;
            }
        }

        // test the 9 cross products
        // A0 X B0
        ra = e[1] * abseps[2, 0] + e[2] * abseps[1, 0];
        rb = b.e[1] * abseps[0, 2] + b.e[2] * abseps[0, 1];
        // Each cross-product block compares the offset projected on that axis with both boxes'
        // radii, built from the R and abseps entries of the two axes involved.
        if (Math.Abs(t[2] * R[1, 0] - t[1] * R[2, 0]) > ra + rb) {
            return 0;
        }
        // A0 X B1
        ra = e[1] * abseps[2, 1] + e[2] * abseps[1, 1];
        rb = b.e[0] * abseps[0, 2] + b.e[2] * abseps[0, 0];
        if (Math.Abs(t[2] * R[1, 1] - t[1] * R[2, 1]) > ra + rb) {
            return 0;
        }
        // A0 X B2
        ra = e[1] * abseps[2, 2] + e[2] * abseps[1, 2];
        rb = b.e[0] * abseps[0, 1] + b.e[1] * abseps[0, 0];
        if (Math.Abs(t[2] * R[1, 2] - t[1] * R[2, 2]) > ra + rb) {
            return 0;
        }
        // A1 X B0
        ra = e[0] * abseps[2, 0] + e[2] * abseps[0, 0];
        rb = b.e[1] * abseps[1, 2] + b.e[2] * abseps[1, 1];
        if (Math.Abs(t[0] * R[2, 0] - t[2] * R[0, 0]) > ra + rb) {
            return 0;
        }
        // A1 X B1
        ra = e[0] * abseps[2, 1] + e[2] * abseps[0, 1];
        rb = b.e[0] * abseps[1, 2] + b.e[2] * abseps[1, 0];
        if (Math.Abs(t[0] * R[2, 1] - t[2] * R[0, 1]) > ra + rb) {
            return 0;
        }
        // A1 X B2
        ra = e[0] * abseps[2, 2] + e[2] * abseps[0, 2];
        rb = b.e[0] * abseps[1, 1] + b.e[1] * abseps[1, 0];
        if (Math.Abs(t[0] * R[2, 2] - t[2] * R[0, 2]) > ra + rb) {
            return 0;
        }
        // A2 X B0
        ra = e[0] * abseps[1, 0] + e[1] * abseps[0, 0];
        rb = b.e[1] * abseps[2, 2] + b.e[2] * abseps[2, 1];
        if (Math.Abs(t[1] * R[0, 0] - t[0] * R[1, 0]) > ra + rb) {
            return 0;
        }
        // A2 X B1
        ra = e[0] * abseps[1, 1] + e[1] * abseps[0, 1];
        rb = b.e[0] * abseps[2, 2] + b.e[2] * abseps[2, 0];
        if (Math.Abs(t[1] * R[0, 1] - t[0] * R[1, 1]) > ra + rb) {
            return 0;
        }

        // A2 X B2
        ra = e[0] * abseps[1, 2] + e[1] * abseps[0, 2];
        rb = b.e[0] * abseps[2, 1] + b.e[1] * abseps[2, 0];
        if (Math.Abs(t[1] * R[0, 2] - t[0] * R[1, 2]) > ra + rb) {
            return 0;
        }

        // hitTime is stamped only when no axis separates.
        hitTime = System.DateTime.Now;
        return 1;
    }

    /// <summary>
    /// Returns 1 when the segment overlaps the box and -1 otherwise; intsectp is never written, so
    /// callers get only a yes or no.
    /// </summary>
    public override double TestIntersectionWithSegment(Vector3 start, Vector3 end, ref Vector3 intsectp) {
        try {

            // Axis matrix with zero translation; its inverse rotates world offsets into the box
            // frame.
            Matrix44 R = new Matrix44(u[0], u[1], u[2], new Vector3(0, 0, 0));
            Matrix44 Rinv = R.Inverse();


            // Transform segment start and end in the local coordinates of bbox
            Vector3 apt0 = start - c;
            // Rotation is about the centre: subtract c, rotate, add c back, so the box stays at c
            // but is axis-aligned in these coordinates.
            apt0 = Rinv * apt0;
            apt0 = apt0 + c;
            Vector3 aptEnd = end - c;
            aptEnd = Rinv * aptEnd;
            aptEnd = aptEnd + c;


            Vector3 localC = c;
            Vector3 localE = e;

            // Segment as midpoint plus half-vector d: from (0,0,0) to (4,0,0) gives aMid (2,0,0)
            // and d (2,0,0), before the centre is subtracted.
            Vector3 aMid = 0.5 * (aptEnd + apt0);
            Vector3 d = aptEnd - aMid;
            aMid = aMid - localC;
            float adx = Math.Abs(d.x);
            // Face axes: the midpoint must lie within the half-extent plus the segment's own
            // half-reach along that axis.
            if (Math.Abs(aMid.x) > localE.x + adx)
                return -1;
            float ady = Math.Abs(d.y);
            if (Math.Abs(aMid.y) > localE.y + ady)
                return -1;
            float adz = Math.Abs(d.z);
            if (Math.Abs(aMid.z) > localE.z + adz)
                return -1;

            // The epsilon keeps the cross-axis radii from reaching zero when the segment runs
            // parallel to a box axis.
            adx += 1e-05f; ady += 1e-05f; adz += 1e-05f;
            // Cross products of d with each box axis catch segments that pass beside an edge while
            // overlapping every face slab.
            if (Math.Abs(aMid.y * d.z - aMid.z * d.y) > localE.y * adz + localE.z * ady) return -1;
            if (Math.Abs(aMid.z * d.x - aMid.x * d.z) > localE.x * adz + localE.z * adx) return -1;
            if (Math.Abs(aMid.x * d.y - aMid.y * d.x) > localE.x * ady + localE.y * adx) return -1;
                        
            hitTime = System.DateTime.Now;
            return 1;
        }catch(Exception ex) {
            log.ErrorFormat("CollisionPrimitiveOBB.TestIntersectionWithSegment() failed: {0}", ex.Message);
            return -1;
        }
    }

    /// <summary>
    /// Rings ep0..ep3 and ep4..ep7 give the z faces; the rings 0-1-5-4 and 3-2-6-7 add the four
    /// connecting edges, drawing edges 0-1, 4-5, 2-3 and 6-7 twice.
    /// </summary>
    protected override List<float> BuildVertexBuffer() {
        List<float> buffer = new List<float>();
        AddLine(ref buffer, ep[0], ep[1]);
        AddLine(ref buffer, ep[1], ep[2]);
        AddLine(ref buffer, ep[2], ep[3]);
        AddLine(ref buffer, ep[3], ep[0]);
        AddLine(ref buffer, ep[4], ep[5]);
        AddLine(ref buffer, ep[5], ep[6]);
        AddLine(ref buffer, ep[6], ep[7]);
        AddLine(ref buffer, ep[7], ep[4]);
        AddLine(ref buffer, ep[0], ep[1]);
        AddLine(ref buffer, ep[1], ep[5]);
        AddLine(ref buffer, ep[5], ep[4]);
        AddLine(ref buffer, ep[4], ep[0]);
        AddLine(ref buffer, ep[3], ep[2]);
        AddLine(ref buffer, ep[2], ep[6]);
        AddLine(ref buffer, ep[6], ep[7]);
        AddLine(ref buffer, ep[7], ep[3]);
        return buffer;
    }
    /// <summary>
    /// Logger for the class; the segment test's error path writes to it.
    /// </summary>
    static readonly ILog log =
    LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
} }
