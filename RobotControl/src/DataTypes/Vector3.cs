using System;

namespace RobotControl.DataTypes
{
    /// <summary>
    /// Point or direction in robot coordinates (z up), in mm. A class: copies are made with the
    /// copy constructor.
    /// </summary>
    public class Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3()
        {
        }

        public Vector3(double x, double y, double z)
        {
            this.x = (float)x;
            this.y = (float)y;
            this.z = (float)z;
        }

        public Vector3(Vector3 orig)
        {
            x = orig.x;
            y = orig.y;
            z = orig.z;
        }

        /// <summary>A new zero vector on every call.</summary>
        public static Vector3 Zero
        {
            get
            {
                return new Vector3();
            }
        }

        public float this[int i]
        {
            get
            {
                switch (i)
                {
                    case 0:
                        return x;
                    case 1:
                        return y;
                    case 2:
                        return z;
                    default:
                        throw new IndexOutOfRangeException();
                }
            }
            set
            {
                switch (i)
                {
                    case 0:
                        x = value;
                        break;
                    case 1:
                        y = value;
                        break;
                    case 2:
                        z = value;
                        break;
                    default:
                        throw new IndexOutOfRangeException();
                }
            }
        }

        public static float Dot(Vector3 a, Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(
                a.y * b.z - a.z * b.y,
                a.z * b.x - a.x * b.z,
                a.x * b.y - a.y * b.x);
        }

        /// <summary>
        /// Angle between a and b in radians (0..pi). Throws if either vector has zero length.
        /// </summary>
        public static double Angle(Vector3 a, Vector3 b)
        {
            double ma = a.Magnitude();
            double mb = b.Magnitude();
            if (ma < 1e-12 || mb < 1e-12)
            {
                throw new InvalidOperationException("angle of a zero-length vector");
            }
            double cos = Dot(a, b) / (ma * mb);
            return Math.Acos(Math.Max(-1.0, Math.Min(1.0, cos)));
        }

        /// <summary>Squared length.</summary>
        public float MagnitudeQ()
        {
            return x * x + y * y + z * z;
        }

        public float Magnitude()
        {
            return (float)Math.Sqrt((double)x * x + (double)y * y + (double)z * z);
        }

        /// <summary>Scales to unit length; throws if the length is zero.</summary>
        public void Normalize()
        {
            double m = Magnitude();
            if (m < 1e-12)
            {
                throw new InvalidOperationException("cannot normalize a zero-length vector");
            }
            x = (float)(x / m);
            y = (float)(y / m);
            z = (float)(z / m);
        }

        /// <summary>Unit-length copy; throws if the length is zero.</summary>
        public Vector3 Normalized()
        {
            Vector3 v = new Vector3(this);
            v.Normalize();
            return v;
        }

        /// <summary>Rotates this vector about the z axis (counter-clockwise seen from +z).</summary>
        public void RotateZRad(double angle)
        {
            double c = Math.Cos(angle);
            double s = Math.Sin(angle);
            double nx = c * x - s * y;
            double ny = s * x + c * y;
            x = (float)nx;
            y = (float)ny;
        }

        public void RotateZDeg(double angle)
        {
            RotateZRad(angle * Math.PI / 180.0);
        }

        /// <summary>Rotates this vector about the y axis (counter-clockwise seen from +y).</summary>
        public void RotateYDeg(double angle)
        {
            double a = angle * Math.PI / 180.0;
            double c = Math.Cos(a);
            double s = Math.Sin(a);
            double nx = c * x + s * z;
            double nz = -s * x + c * z;
            x = (float)nx;
            z = (float)nz;
        }

        /// <summary>
        /// Rotates this vector about the given axis through the origin (Rodrigues' formula). The
        /// axis need not be of unit length; throws if it has zero length.
        /// </summary>
        public void RotateFreeRad(Vector3 axis, double angle)
        {
            Vector3 k = axis.Normalized();
            double c = Math.Cos(angle);
            double s = Math.Sin(angle);
            double kv = Dot(k, this);
            Vector3 kxv = Cross(k, this);
            double nx = x * c + kxv.x * s + k.x * kv * (1 - c);
            double ny = y * c + kxv.y * s + k.y * kv * (1 - c);
            double nz = z * c + kxv.z * s + k.z * kv * (1 - c);
            x = (float)nx;
            y = (float)ny;
            z = (float)nz;
        }

        /// <summary>
        /// The same point in the axes of the OpenGL scene (y up): robot (x, y, z) becomes
        /// (x, z, -y).
        /// </summary>
        public Vector3 ToOpenGL()
        {
            return new Vector3(x, z, -y);
        }

        /// <summary>ToOpenGL as an array { x, z, -y }.</summary>
        public float[] ToOpenGLArray()
        {
            return new float[] { x, z, -y };
        }

        /// <summary>The components unchanged, as an OpenTK vector.</summary>
        public OpenTK.Vector3 ToOpenTK()
        {
            return new OpenTK.Vector3(x, y, z);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3 { x = a.x + b.x, y = a.y + b.y, z = a.z + b.z };
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3 { x = a.x - b.x, y = a.y - b.y, z = a.z - b.z };
        }

        public static Vector3 operator *(double s, Vector3 v)
        {
            return new Vector3(s * v.x, s * v.y, s * v.z);
        }

        public static Vector3 operator *(Vector3 v, double s)
        {
            return new Vector3(s * v.x, s * v.y, s * v.z);
        }

        /// <summary>Component-wise equality; two nulls are equal.</summary>
        public static bool operator ==(Vector3 a, Vector3 b)
        {
            if (ReferenceEquals(a, b))
            {
                return true;
            }
            if (a is null || b is null)
            {
                return false;
            }
            return a.x == b.x && a.y == b.y && a.z == b.z;
        }

        public static bool operator !=(Vector3 a, Vector3 b)
        {
            return !(a == b);
        }

        public override bool Equals(object obj)
        {
            return obj is Vector3 v && this == v;
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int h = x.GetHashCode();
                h = h * 397 ^ y.GetHashCode();
                h = h * 397 ^ z.GetHashCode();
                return h;
            }
        }
    }
}
