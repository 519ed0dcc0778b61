/*
 * Gathers per-axis motion increments for joints, Cartesian translation and orientation, and
 * platform motion. Separate inputs are summed with the + operator, which builds a new instance.
 * Limit then clamps every axis in place to -1..1, and Equals compares the axes one by one within
 * 0.001. For example, joint deltas 0.6 and 0.7 sum to 1.3, which Limit cuts to 1.0.
 */
using System;
using RobotControl.DataTypes;

namespace RobotControl.PkgUserInterface.Joystick
{
    public class AxisDelta :  IEquatable<AxisDelta>
    {
        // Deltas of the motion axis, to be changed by a joystick or otherwise input
        // The arrays SHOULD be of size MAX_TOOLS or more, and not all elements necessarily used!
        public readonly double[] Joints = new double[16];       // up to 16 servos only
        public Vector3 CartTrans = new Vector3();
        public Vector3 CartOri = new Vector3();
        public double PlatformX;          // differences are in MM or DEG/SEC
        public double PlatformY;
        public double PlatformOri;

        // ---------------------------------------
        public static AxisDelta operator +(AxisDelta a, AxisDelta b)
        {
            // The result is a fresh instance, so the joint and platform sums leave both operands
            // unchanged.
            AxisDelta cd= new AxisDelta();

            // The loop bound comes from a, but both arrays are always 16 long because the readonly
            // field is set only by its initializer.
            for (int iJoint= 0; iJoint < a.Joints.Length; iJoint++)
                cd.Joints[iJoint]= a.Joints[iJoint] + b.Joints[iJoint];

            cd.CartTrans= a.CartTrans + b.CartTrans;
            cd.CartOri= a.CartOri + b.CartOri;
            cd.PlatformX= a.PlatformX + b.PlatformX;
            cd.PlatformY= a.PlatformY + b.PlatformY;
            cd.PlatformOri= a.PlatformOri + b.PlatformOri;

            return cd;
        }

        // ---------------------------------------
        // Limits for input rates... the joystick should stay withing -1 to +1 ratio anyway
        // ---------------------------------------
        double Clamp(double value, double min, double max)
        {
            // A NaN value fails both comparisons and is returned unchanged.
            if (value > max)
                return max;

            if (value < min)
                return min;

            return value;
        }

        // ---------------------------------------
        float Clamp(float value, float min, float max)
        {
            if (value > max)
                return max;

            if (value < min)
                return min;

            return value;
        }

        // ---------------------------------------
        public void Limit()
        {
            // Clamping is done in place: 1.7 becomes 1.0, while -0.3 is kept.
            for (int i = 0; i < Joints.Length; i++)
                Joints[i] = Clamp(Joints[i], -1.0, 1.0);

            CartTrans.x = Clamp(CartTrans.x, -1f, 1f);
            CartTrans.y = Clamp(CartTrans.y, -1f, 1f);
            CartTrans.z = Clamp(CartTrans.z, -1f, 1f);

            CartOri.x = Clamp(CartOri.x, -1f, 1f);
            CartOri.y = Clamp(CartOri.y, -1f, 1f);
            CartOri.z = Clamp(CartOri.z, -1f, 1f);

            PlatformX = Clamp(PlatformX, -1.0, 1.0);
            PlatformY = Clamp(PlatformY, -1.0, 1.0);
            PlatformOri = Clamp(PlatformOri, -1.0, 1.0);
        }

        // ---------------------------------------
        public bool Equals(AxisDelta other)
        {
            // Any single axis beyond the 0.001 tolerance makes the instances unequal; 0.5005
            // against 0.5 differs by only 0.0005, so it still counts as equal.
            for (int i = 0; i < Joints.Length; i++)
                if (Math.Abs(Joints[i] - other.Joints[i]) > 0.001) return false;
            // The vector parts compare each component of the difference against the same 0.001
            // limit.
            if (Math.Abs(CartTrans.x - other.CartTrans.x) > 0.001 || Math.Abs(CartTrans.y - other.CartTrans.y) > 0.001 || Math.Abs(CartTrans.z - other.CartTrans.z) > 0.001) return false;
            if (Math.Abs(CartOri.x - other.CartOri.x) > 0.001 || Math.Abs(CartOri.y - other.CartOri.y) > 0.001 || Math.Abs(CartOri.z - other.CartOri.z) > 0.001) return false;
            if (Math.Abs(PlatformX - other.PlatformX) > 0.001) return false;
            if (Math.Abs(PlatformY - other.PlatformY) > 0.001) return false;
            if (Math.Abs(PlatformOri - other.PlatformOri) > 0.001) return false;

            return true;
        }
    };
}
