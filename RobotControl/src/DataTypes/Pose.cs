using System;

namespace RobotControl.DataTypes
{
    /// <summary>
    /// Pose of the mobile platform in the map plane: position x, y and heading (stored in
    /// radians, counter-clockwise from the x axis).
    /// </summary>
    public class Pose
    {
        public double x;
        public double y;
        private double m_headingRad;

        public Pose()
        {
        }

        /// <summary>headingRad in radians.</summary>
        public Pose(double x, double y, double headingRad)
        {
            this.x = x;
            this.y = y;
            m_headingRad = headingRad;
        }

        public Pose(Pose orig)
        {
            x = orig.x;
            y = orig.y;
            m_headingRad = orig.m_headingRad;
        }

        /// <summary>Position from x and y of v (z is ignored), heading 0.</summary>
        public Pose(Vector3 position) : this(position, 0.0)
        {
        }

        /// <summary>Position from x and y of v (z is ignored), headingRad in radians.</summary>
        public Pose(Vector3 position, double headingRad)
        {
            x = position.x;
            y = position.y;
            m_headingRad = headingRad;
        }

        public double HeadingRad
        {
            get
            {
                return m_headingRad;
            }
            set
            {
                m_headingRad = value;
            }
        }

        public double HeadingDeg
        {
            get
            {
                return m_headingRad * 180.0 / Math.PI;
            }
            set
            {
                m_headingRad = value * Math.PI / 180.0;
            }
        }

        /// <summary>(x, y, 0) as a new vector; setting takes x and y of the value.</summary>
        public Vector3 Position
        {
            get
            {
                return new Vector3(x, y, 0.0);
            }
            set
            {
                x = value.x;
                y = value.y;
            }
        }

        /// <summary>Distance of the two positions in the plane; the headings are ignored.</summary>
        public static double Distance(Pose a, Pose b)
        {
            double dx = a.x - b.x;
            double dy = a.y - b.y;
            return Math.Sqrt(dx * dx + dy * dy);
        }
    }
}
