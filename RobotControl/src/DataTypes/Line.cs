/*
 * Models a line through two points, keeping the start p, the end q and the direction d = q - p.
 * Its methods return parameters t, where p + t*d is the point nearest to another line or to a
 * given point.
 */
using System;
using System.Windows.Media.Media3D;

namespace RobotControl.DataTypes
{
    public class Line
    {
        public Vector3 p = new Vector3();
        public Vector3 q = new Vector3();
        public Vector3 d = new Vector3();

        public Line(Vector3 p1, Vector3 p2)
        {
            p = new Vector3(p1);
            q = new Vector3(p2);
            d = new Vector3(p2 - p1);
        }

        /// <summary>
        /// Returns only the parameter t1 on this line where it comes closest to l2, using the
        /// standard two-line formula. denom = a*e - b*b shrinks to zero as the directions become
        /// parallel, so the method throws below a fixed threshold.
        /// </summary>
        public double ClosestPoint(Line l2)
        {
            double a = Vector3.Dot(this.d, this.d);
            double b = Vector3.Dot(this.d, l2.d);
            double c = Vector3.Dot(this.d, this.p - l2.p);
            double e = Vector3.Dot(l2.d, l2.d);
            double f = Vector3.Dot(l2.d, this.p - l2.p);

            double denom = a * e - b * b;
            if (denom < 0.000001)
            {
                throw new Exception("lines are parallel");
            }
            double t1 = (b * f - c * e) / denom;
            return t1;
        }

        /// <summary>
        /// Projects c onto d and clamps t to [0,1]. For example, p=(0,0,0), d=(2,0,0), c=(3,1,0)
        /// gives t=6/4=1.5, which is clamped to 1, so res=(2,0,0).
        /// </summary>
        public void ClosestPointToSegment(Vector3 c, ref float t, ref Vector3 res)
        {
            t = Vector3.Dot(c - p, d) / Vector3.Dot(d, d);
            if (t < 0f)
            {
                t = 0;
            }
            if (t > 1)
            {
                t = 1;
            }
            res = new Vector3(p + t * d);
        }

        /// <summary>
        /// Same projection without clamping, so t may fall outside [0,1].
        /// </summary>
        public void ClosestPointToLine(Vector3 c, ref float t, ref Vector3 res)
        {
            t = Vector3.Dot(c - p, d) / Vector3.Dot(d, d);
            res = new Vector3(p + t * d);
        }
    }
}
