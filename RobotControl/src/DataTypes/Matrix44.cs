using System;

namespace RobotControl.DataTypes
{
    /// <summary>
    /// 4x4 homogeneous transform, stored row by row in mat (mat[4 * r + c]). Columns 0 to 2 hold
    /// the rotated axes, column 3 the translation; a point is transformed as m * v.
    /// The product a * b applies a first and then b (a in the frame given by b), so a chain is
    /// written local * parent, e.g. transMat[1] * transMat[0] * basePose.
    /// </summary>
    public class Matrix44
    {
        public double[] mat = new double[16];

        /// <summary>Identity.</summary>
        public Matrix44()
        {
            mat[0] = 1.0;
            mat[5] = 1.0;
            mat[10] = 1.0;
            mat[15] = 1.0;
        }

        public Matrix44(Matrix44 orig)
        {
            for (int i = 0; i < 16; i++)
            {
                mat[i] = orig.mat[i];
            }
        }

        /// <summary>Translation trans and rotation oriABC (A, B, C in degrees, see SetRotationABCDeg).</summary>
        public Matrix44(Vector3 trans, Vector3 oriABC) : this()
        {
            SetRotationABCDeg(oriABC);
            SetTranslation(trans);
        }

        /// <summary>Matrix with the given column vectors; row 3 is (0, 0, 0, 1).</summary>
        public Matrix44(Vector3 c0, Vector3 c1, Vector3 c2, Vector3 c3) : this()
        {
            SetColumnVector(0, c0);
            SetColumnVector(1, c1);
            SetColumnVector(2, c2);
            SetColumnVector(3, c3);
        }

        /// <summary>A new identity matrix on every call.</summary>
        public static Matrix44 Identity
        {
            get
            {
                return new Matrix44();
            }
        }

        /// <summary>
        /// Pose from a translation t and the angles o (degrees) the way the OpenGL scene applies
        /// an object offset: about z by o.x first, then about y by o.y, then about x by o.z (fixed
        /// axes), i.e. R = Rx(o.z) * Ry(o.y) * Rz(o.x). This is the placement that
        /// CreateRotationY(o.x), CreateRotationZ(-o.y), CreateRotationX(o.z) give in render axes.
        /// </summary>
        public static Matrix44 FromOpenGLConvention(Vector3 t, Vector3 o)
        {
            double[] r = Multiply(Multiply(Rotation(Axis.X, o.z), Rotation(Axis.Y, o.y)), Rotation(Axis.Z, o.x));
            Matrix44 m = new Matrix44();
            m.SetRotation(r);
            m.SetTranslation(t);
            return m;
        }

        public double this[int r, int c]
        {
            get
            {
                if (r < 0 || r > 3 || c < 0 || c > 3)
                {
                    throw new IndexOutOfRangeException();
                }
                return mat[4 * r + c];
            }
            set
            {
                if (r < 0 || r > 3 || c < 0 || c > 3)
                {
                    throw new IndexOutOfRangeException();
                }
                mat[4 * r + c] = value;
            }
        }

        /// <summary>Translation x.</summary>
        public float X
        {
            get
            {
                return (float)mat[3];
            }
        }

        /// <summary>Translation y.</summary>
        public float Y
        {
            get
            {
                return (float)mat[7];
            }
        }

        /// <summary>Translation z.</summary>
        public float Z
        {
            get
            {
                return (float)mat[11];
            }
        }

        /// <summary>Rows 0 to 2 of column col.</summary>
        public Vector3 GetColumnVector(int col)
        {
            return new Vector3(this[0, col], this[1, col], this[2, col]);
        }

        /// <summary>Sets rows 0 to 2 of column col.</summary>
        public void SetColumnVector(int col, Vector3 v)
        {
            this[0, col] = v.x;
            this[1, col] = v.y;
            this[2, col] = v.z;
        }

        public Vector3 GetTranslation()
        {
            return GetColumnVector(3);
        }

        public void SetTranslation(double x, double y, double z)
        {
            mat[3] = x;
            mat[7] = y;
            mat[11] = z;
        }

        public void SetTranslation(Vector3 t)
        {
            SetColumnVector(3, t);
        }

        /// <summary>
        /// Sets the rotation part from A, B, C in degrees: about z by A, y by B and x by C, in
        /// the moving frame (R = Rz(A) * Ry(B) * Rx(C)). The translation is kept.
        /// </summary>
        public void SetRotationABCDeg(double a, double b, double c)
        {
            SetRotation(Multiply(Multiply(Rotation(Axis.Z, a), Rotation(Axis.Y, b)), Rotation(Axis.X, c)));
        }

        /// <summary>abc holds A, B, C in x, y, z.</summary>
        public void SetRotationABCDeg(Vector3 abc)
        {
            SetRotationABCDeg(abc.x, abc.y, abc.z);
        }

        /// <summary>A, B, C in degrees (in x, y, z) of the rotation part, the inverse of SetRotationABCDeg.</summary>
        public Vector3 GetABCDeg()
        {
            GetABCDeg(out float a, out float b, out float c);
            return new Vector3(a, b, c);
        }

        /// <summary>
        /// A, B, C in degrees of the rotation part, the inverse of SetRotationABCDeg, with B in
        /// -90..90. At B = +-90 only A - C (or A + C) is defined; C is then 0.
        /// </summary>
        public void GetABCDeg(out float a, out float b, out float c)
        {
            double r00 = this[0, 0];
            double r10 = this[1, 0];
            double r20 = this[2, 0];
            double cosB = Math.Sqrt(r00 * r00 + r10 * r10);
            double bRad = Math.Atan2(-r20, cosB);
            double aRad;
            double cRad;
            if (cosB > 1e-6)
            {
                aRad = Math.Atan2(r10, r00);
                cRad = Math.Atan2(this[2, 1], this[2, 2]);
            }
            else
            {
                aRad = Math.Atan2(-this[0, 1], this[1, 1]);
                cRad = 0.0;
            }
            a = (float)(aRad * 180.0 / Math.PI);
            b = (float)(bRad * 180.0 / Math.PI);
            c = (float)(cRad * 180.0 / Math.PI);
        }

        /// <summary>Sets the rotation part to a rotation about axis by angle degrees; the translation is kept.</summary>
        public void SetRotationDeg(Axis axis, double angle)
        {
            SetRotation(Rotation(axis, angle));
        }

        /// <summary>
        /// Inverse transform: the 3x3 part inverted (scaled parts allowed) and the translation
        /// -R^-1 * t. Throws if the 3x3 part is singular.
        /// </summary>
        public Matrix44 Inverse()
        {
            double a = this[0, 0], b = this[0, 1], c = this[0, 2];
            double d = this[1, 0], e = this[1, 1], f = this[1, 2];
            double g = this[2, 0], h = this[2, 1], k = this[2, 2];
            double det = a * (e * k - f * h) - b * (d * k - f * g) + c * (d * h - e * g);
            if (Math.Abs(det) < 1e-12)
            {
                throw new InvalidOperationException("matrix is not invertible");
            }
            double[] inv =
            {
                (e * k - f * h) / det, (c * h - b * k) / det, (b * f - c * e) / det,
                (f * g - d * k) / det, (a * k - c * g) / det, (c * d - a * f) / det,
                (d * h - e * g) / det, (b * g - a * h) / det, (a * e - b * d) / det
            };
            double tx = this[0, 3], ty = this[1, 3], tz = this[2, 3];
            Matrix44 m = new Matrix44();
            for (int r = 0; r < 3; r++)
            {
                for (int col = 0; col < 3; col++)
                {
                    m[r, col] = inv[3 * r + col];
                }
                m[r, 3] = -(inv[3 * r] * tx + inv[3 * r + 1] * ty + inv[3 * r + 2] * tz);
            }
            return m;
        }

        /// <summary>Value equality of all 16 entries; false for null.</summary>
        public bool Equals(Matrix44 other)
        {
            if (other is null)
            {
                return false;
            }
            for (int i = 0; i < 16; i++)
            {
                if (mat[i] != other.mat[i])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// a applied first, then b: the result is the matrix product b * a in column-vector terms,
        /// so (a * b) * v == b * (a * v).
        /// </summary>
        public static Matrix44 operator *(Matrix44 a, Matrix44 b)
        {
            Matrix44 m = new Matrix44();
            for (int r = 0; r < 4; r++)
            {
                for (int c = 0; c < 4; c++)
                {
                    double sum = 0.0;
                    for (int i = 0; i < 4; i++)
                    {
                        sum += b.mat[4 * r + i] * a.mat[4 * i + c];
                    }
                    m.mat[4 * r + c] = sum;
                }
            }
            return m;
        }

        /// <summary>Transforms the point v (rotation, then translation).</summary>
        public static Vector3 operator *(Matrix44 m, Vector3 v)
        {
            return new Vector3(
                m[0, 0] * v.x + m[0, 1] * v.y + m[0, 2] * v.z + m[0, 3],
                m[1, 0] * v.x + m[1, 1] * v.y + m[1, 2] * v.z + m[1, 3],
                m[2, 0] * v.x + m[2, 1] * v.y + m[2, 2] * v.z + m[2, 3]);
        }

        /// <summary>Sets the 3x3 part from a row-major 3x3 array.</summary>
        private void SetRotation(double[] r)
        {
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 3; col++)
                {
                    this[row, col] = r[3 * row + col];
                }
            }
        }

        /// <summary>Row-major 3x3 rotation about axis by angleDeg (counter-clockwise seen from the axis tip).</summary>
        private static double[] Rotation(Axis axis, double angleDeg)
        {
            double rad = angleDeg * Math.PI / 180.0;
            double c = Math.Cos(rad);
            double s = Math.Sin(rad);
            switch (axis)
            {
                case Axis.X:
                    return new double[] { 1, 0, 0, 0, c, -s, 0, s, c };
                case Axis.Y:
                    return new double[] { c, 0, s, 0, 1, 0, -s, 0, c };
                default:
                    return new double[] { c, -s, 0, s, c, 0, 0, 0, 1 };
            }
        }

        private static double[] Multiply(double[] a, double[] b)
        {
            double[] m = new double[9];
            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                {
                    m[3 * r + c] = a[3 * r] * b[c] + a[3 * r + 1] * b[3 + c] + a[3 * r + 2] * b[6 + c];
                }
            }
            return m;
        }
    }
}
