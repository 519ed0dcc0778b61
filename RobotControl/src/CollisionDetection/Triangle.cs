/*
 * One triangle of a collision mesh, corners a, b and c. CollideWithTriangle tells whether two
 * triangles touch or cross (boundaries included): after a box and two plane rejections, two
 * triangles in different planes meet exactly when an edge of one passes through the other, and
 * two triangles in one plane are compared in 2D. IntersectWithSegment returns the crossing of a
 * segment with the triangle as barycentric weights (u, v, w on a, b, c) and the segment parameter
 * s, so that Barycentrics.FromBarycentric(a, b, c, u, v, w) is the point. All work is done in
 * double from the current corners, so moving a corner needs no other update.
 */
using System;
using RobotControl.DataTypes;

namespace CollisionDetection
{
    public class Triangle
    {
        public Vector3 a;
        public Vector3 b;
        public Vector3 c;

        /// <summary>
        /// Set by whoever moves the corners (CollisionPrimitiveMesh.SetPosition). The tests here
        /// always read a, b and c directly and do not depend on it.
        /// </summary>
        public bool flagCenterChanged = true;

        /// <summary>
        /// Tolerance for barycentric weights and segment parameters, so that hits on an edge or a
        /// corner count.
        /// </summary>
        private const double ParamEps = 1e-7;

        public Triangle()
        {
            a = new Vector3();
            b = new Vector3();
            c = new Vector3();
        }

        /// <summary>
        /// The corners are copied.
        /// </summary>
        public Triangle(Vector3 a, Vector3 b, Vector3 c)
        {
            this.a = new Vector3(a);
            this.b = new Vector3(b);
            this.c = new Vector3(c);
        }

        /// <summary>
        /// Returns 1 when the two triangles share at least one point, else 0.
        /// </summary>
        public int CollideWithTriangle(Triangle t)
        {
            // Separated bounding boxes (checked on the floats first, this rejects most pairs)
            double size = 0;
            for (int k = 0; k < 3; k++)
            {
                double pMin = Math.Min(a[k], Math.Min(b[k], c[k]));
                double pMax = Math.Max(a[k], Math.Max(b[k], c[k]));
                double qMin = Math.Min(t.a[k], Math.Min(t.b[k], t.c[k]));
                double qMax = Math.Max(t.a[k], Math.Max(t.b[k], t.c[k]));
                double boxEps = 1e-6 * Math.Max(1.0, Math.Max(pMax - pMin, qMax - qMin));
                if (pMin > qMax + boxEps || qMin > pMax + boxEps)
                {
                    return 0;
                }
                size = Math.Max(size, Math.Max(pMax - pMin, qMax - qMin));
            }
            // Tolerance for distances, relative to the size of the pair
            double distEps = 1e-6 * Math.Max(1.0, size);

            double[] p0 = ToArray(a), p1 = ToArray(b), p2 = ToArray(c);
            double[] q0 = ToArray(t.a), q1 = ToArray(t.b), q2 = ToArray(t.c);

            // The other triangle lies wholly on one side of the plane of this one (or the other way
            // round): no contact.
            double[] np = Cross(Sub(p1, p0), Sub(p2, p0));
            double[] nq = Cross(Sub(q1, q0), Sub(q2, q0));
            bool pFlat = !Normalize(np);
            bool qFlat = !Normalize(nq);
            bool coplanar = false;
            if (!pFlat)
            {
                double d0 = Dot(np, Sub(q0, p0)), d1 = Dot(np, Sub(q1, p0)), d2 = Dot(np, Sub(q2, p0));
                if (OneSide(d0, d1, d2, distEps))
                {
                    return 0;
                }
                coplanar = Math.Abs(d0) <= distEps && Math.Abs(d1) <= distEps && Math.Abs(d2) <= distEps;
            }
            if (!qFlat)
            {
                double d0 = Dot(nq, Sub(p0, q0)), d1 = Dot(nq, Sub(p1, q0)), d2 = Dot(nq, Sub(p2, q0));
                if (OneSide(d0, d1, d2, distEps))
                {
                    return 0;
                }
                coplanar = coplanar || (Math.Abs(d0) <= distEps && Math.Abs(d1) <= distEps && Math.Abs(d2) <= distEps);
            }

            if (coplanar)
            {
                return CoplanarOverlap(pFlat ? nq : np, p0, p1, p2, q0, q1, q2) ? 1 : 0;
            }

            // Different planes: the common segment ends on an edge of one of the triangles.
            if (EdgeHits(p0, p1, q0, q1, q2) || EdgeHits(p1, p2, q0, q1, q2) || EdgeHits(p2, p0, q0, q1, q2) ||
                EdgeHits(q0, q1, p0, p1, p2) || EdgeHits(q1, q2, p0, p1, p2) || EdgeHits(q2, q0, p0, p1, p2))
            {
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Returns 1 when the segment from start to end meets the triangle (either side, boundary
        /// included), else 0. On a hit u, v and w are the weights of a, b and c (u = 1 - v - w) and
        /// s is the position along the segment (0 at start, 1 at end). A segment lying in the
        /// plane of the triangle gives 0.
        /// </summary>
        public int IntersectWithSegment(Vector3 start, Vector3 end, ref float u, ref float v, ref float w, ref float s)
        {
            if (SegmentTriangle(ToArray(start), ToArray(end), ToArray(a), ToArray(b), ToArray(c), out double bv, out double bw, out double bs))
            {
                u = (float)(1.0 - bv - bw);
                v = (float)bv;
                w = (float)bw;
                s = (float)bs;
                return 1;
            }
            return 0;
        }

        private static bool EdgeHits(double[] e0, double[] e1, double[] t0, double[] t1, double[] t2)
        {
            return SegmentTriangle(e0, e1, t0, t1, t2, out _, out _, out _);
        }

        /// <summary>
        /// Segment-triangle crossing after Moeller and Trumbore; v and w are the weights of t1 and
        /// t2, s the segment parameter.
        /// </summary>
        private static bool SegmentTriangle(double[] s0, double[] s1, double[] t0, double[] t1, double[] t2,
            out double v, out double w, out double s)
        {
            v = w = s = 0;
            double[] dir = Sub(s1, s0);
            double[] e1 = Sub(t1, t0);
            double[] e2 = Sub(t2, t0);
            double[] p = Cross(dir, e2);
            double det = Dot(e1, p);
            double scale = Length(e1) * Length(e2) * Length(dir);
            if (scale <= 0 || Math.Abs(det) <= 1e-12 * scale)
            {
                // Segment parallel to the plane, or a degenerate triangle or segment
                return false;
            }
            double inv = 1.0 / det;
            double[] tv = Sub(s0, t0);
            v = Dot(tv, p) * inv;
            if (v < -ParamEps || v > 1 + ParamEps)
            {
                return false;
            }
            double[] q = Cross(tv, e1);
            w = Dot(dir, q) * inv;
            if (w < -ParamEps || v + w > 1 + ParamEps)
            {
                return false;
            }
            s = Dot(e2, q) * inv;
            return s >= -ParamEps && s <= 1 + ParamEps;
        }

        /// <summary>
        /// Both triangles lie in the plane with normal n: they overlap when two edges cross or a
        /// corner of one lies inside the other. Works in the coordinate plane the normal is most
        /// upright to.
        /// </summary>
        private static bool CoplanarOverlap(double[] n, double[] p0, double[] p1, double[] p2, double[] q0, double[] q1, double[] q2)
        {
            int i0, i1;
            double ax = Math.Abs(n[0]), ay = Math.Abs(n[1]), az = Math.Abs(n[2]);
            if (ax >= ay && ax >= az)
            {
                i0 = 1; i1 = 2;
            }
            else if (ay >= az)
            {
                i0 = 0; i1 = 2;
            }
            else
            {
                i0 = 0; i1 = 1;
            }

            double[][] p = { new[] { p0[i0], p0[i1] }, new[] { p1[i0], p1[i1] }, new[] { p2[i0], p2[i1] } };
            double[][] q = { new[] { q0[i0], q0[i1] }, new[] { q1[i0], q1[i1] }, new[] { q2[i0], q2[i1] } };

            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    if (SegmentsCross2D(p[i], p[(i + 1) % 3], q[j], q[(j + 1) % 3]))
                    {
                        return true;
                    }
                }
            }
            return PointInTriangle2D(p[0], q[0], q[1], q[2]) || PointInTriangle2D(q[0], p[0], p[1], p[2]);
        }

        private static bool SegmentsCross2D(double[] a0, double[] a1, double[] b0, double[] b1)
        {
            double d1 = Orient2D(b0, b1, a0);
            double d2 = Orient2D(b0, b1, a1);
            double d3 = Orient2D(a0, a1, b0);
            double d4 = Orient2D(a0, a1, b1);
            double eps = 1e-12 * Math.Max(1.0, Math.Max(Math.Abs(d1) + Math.Abs(d2), Math.Abs(d3) + Math.Abs(d4)));
            if (((d1 > eps && d2 < -eps) || (d1 < -eps && d2 > eps)) &&
                ((d3 > eps && d4 < -eps) || (d3 < -eps && d4 > eps)))
            {
                return true;
            }
            // Touching or collinear cases
            return (Math.Abs(d1) <= eps && OnSegment2D(b0, b1, a0)) ||
                   (Math.Abs(d2) <= eps && OnSegment2D(b0, b1, a1)) ||
                   (Math.Abs(d3) <= eps && OnSegment2D(a0, a1, b0)) ||
                   (Math.Abs(d4) <= eps && OnSegment2D(a0, a1, b1));
        }

        private static bool OnSegment2D(double[] s0, double[] s1, double[] pt)
        {
            return pt[0] >= Math.Min(s0[0], s1[0]) && pt[0] <= Math.Max(s0[0], s1[0]) &&
                   pt[1] >= Math.Min(s0[1], s1[1]) && pt[1] <= Math.Max(s0[1], s1[1]);
        }

        private static bool PointInTriangle2D(double[] pt, double[] t0, double[] t1, double[] t2)
        {
            double d0 = Orient2D(t0, t1, pt);
            double d1 = Orient2D(t1, t2, pt);
            double d2 = Orient2D(t2, t0, pt);
            bool hasNeg = d0 < 0 || d1 < 0 || d2 < 0;
            bool hasPos = d0 > 0 || d1 > 0 || d2 > 0;
            return !(hasNeg && hasPos);
        }

        private static double Orient2D(double[] o, double[] p, double[] q)
        {
            return (p[0] - o[0]) * (q[1] - o[1]) - (p[1] - o[1]) * (q[0] - o[0]);
        }

        /// <summary>
        /// True when all three signed distances lie beyond eps on the same side.
        /// </summary>
        private static bool OneSide(double d0, double d1, double d2, double eps)
        {
            return (d0 > eps && d1 > eps && d2 > eps) || (d0 < -eps && d1 < -eps && d2 < -eps);
        }

        private static double[] ToArray(Vector3 v)
        {
            return new double[] { v.x, v.y, v.z };
        }

        private static double[] Sub(double[] p, double[] q)
        {
            return new[] { p[0] - q[0], p[1] - q[1], p[2] - q[2] };
        }

        private static double[] Cross(double[] p, double[] q)
        {
            return new[] { p[1] * q[2] - p[2] * q[1], p[2] * q[0] - p[0] * q[2], p[0] * q[1] - p[1] * q[0] };
        }

        private static double Dot(double[] p, double[] q)
        {
            return p[0] * q[0] + p[1] * q[1] + p[2] * q[2];
        }

        private static double Length(double[] p)
        {
            return Math.Sqrt(Dot(p, p));
        }

        /// <summary>
        /// Scales n to unit length; false (n unchanged) when it is (nearly) zero.
        /// </summary>
        private static bool Normalize(double[] n)
        {
            double len = Length(n);
            if (len <= 1e-12)
            {
                return false;
            }
            n[0] /= len;
            n[1] /= len;
            n[2] /= len;
            return true;
        }
    }
}
