using System;

namespace RobotControl.Hardware
{
    /// <summary>
    /// Value of a position variable of the controller: the Cartesian pose X, Y, Z, A, B, C and the
    /// joints A1-A6 and E1-E3, in this order in the 15 values of GetValues.
    /// </summary>
    public class PositionVariable
    {
        private const int CartesianCount = 6;
        private const int JointCount = 9;

        private readonly double[] m_cartesian = new double[CartesianCount];

        /// <summary>A1-A6, then E1-E3.</summary>
        public double[] joints = new double[JointCount];

        public PositionVariable()
        {
        }

        /// <summary>values in the order of GetValues; missing values stay 0.</summary>
        public PositionVariable(double[] values)
        {
            for (int i = 0; i < values.Length && i < CartesianCount + JointCount; i++)
            {
                if (i < CartesianCount)
                {
                    m_cartesian[i] = values[i];
                }
                else
                {
                    joints[i - CartesianCount] = values[i];
                }
            }
        }

        public double X { get { return m_cartesian[0]; } set { m_cartesian[0] = value; } }
        public double Y { get { return m_cartesian[1]; } set { m_cartesian[1] = value; } }
        public double Z { get { return m_cartesian[2]; } set { m_cartesian[2] = value; } }
        public double A { get { return m_cartesian[3]; } set { m_cartesian[3] = value; } }
        public double B { get { return m_cartesian[4]; } set { m_cartesian[4] = value; } }
        public double C { get { return m_cartesian[5]; } set { m_cartesian[5] = value; } }

        public double A1 { get { return joints[0]; } set { joints[0] = value; } }
        public double A2 { get { return joints[1]; } set { joints[1] = value; } }
        public double A3 { get { return joints[2]; } set { joints[2] = value; } }
        public double A4 { get { return joints[3]; } set { joints[3] = value; } }
        public double A5 { get { return joints[4]; } set { joints[4] = value; } }
        public double A6 { get { return joints[5]; } set { joints[5] = value; } }
        public double E1 { get { return joints[6]; } set { joints[6] = value; } }
        public double E2 { get { return joints[7]; } set { joints[7] = value; } }
        public double E3 { get { return joints[8]; } set { joints[8] = value; } }

        /// <summary>The 15 values X, Y, Z, A, B, C, A1-A6, E1-E3 (a new array).</summary>
        public double[] GetValues()
        {
            double[] values = new double[CartesianCount + JointCount];
            Array.Copy(m_cartesian, values, CartesianCount);
            Array.Copy(joints, 0, values, CartesianCount, Math.Min(joints.Length, JointCount));
            return values;
        }

        /// <summary>Same 15 values; false for null.</summary>
        public bool Equals(PositionVariable other)
        {
            if (other == null)
            {
                return false;
            }
            double[] a = GetValues();
            double[] b = other.GetValues();
            for (int i = 0; i < a.Length; i++)
            {
                if (a[i] != b[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
