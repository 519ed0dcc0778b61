namespace RobotControl.DataTypes
{
    /// <summary>
    /// State of the robot at one moment: joint values, the TCP pose in the base frame and in the
    /// active user frame, tool and mobile platform.
    /// </summary>
    public class RobotState
    {
        /// <summary>Length of axis: 0-5 robot joints, 6-8 external axes, then further axes (e.g. a two-axis table).</summary>
        public static readonly int maxAxes = 16;

        /// <summary>Joint values (degrees or mm).</summary>
        public double[] axis = new double[maxAxes];

        /// <summary>TCP pose in the base frame.</summary>
        public Matrix44 mat = new Matrix44();

        /// <summary>TCP pose in the active user frame.</summary>
        public Matrix44 matUser = new Matrix44();

        /// <summary>Orientation of mat, A, B, C in degrees (see Matrix44.SetRotationABCDeg).</summary>
        public double A;
        public double B;
        public double C;

        /// <summary>Orientation of matUser, A, B, C in degrees.</summary>
        public double A_User;
        public double B_User;
        public double C_User;

        /// <summary>Tool state, e.g. gripper opening in percent.</summary>
        public double toolState;

        /// <summary>Joint values of the mobile platform (wheels).</summary>
        public double[] platformJoints = new double[maxAxes];

        /// <summary>Platform pose from odometry.</summary>
        public Pose platformPosition = new Pose();

        /// <summary>Platform pose from the localisation sensor.</summary>
        public Pose platformPositionSensor = new Pose();

        /// <summary>Cartesian TCP velocity.</summary>
        public double CartVelocity;

        /// <summary>False until the state holds real data.</summary>
        public bool IsValid;

        public RobotState()
        {
        }

        /// <summary>Deep copy.</summary>
        public RobotState(RobotState orig)
        {
            axis = (double[])orig.axis.Clone();
            mat = new Matrix44(orig.mat);
            matUser = new Matrix44(orig.matUser);
            A = orig.A;
            B = orig.B;
            C = orig.C;
            A_User = orig.A_User;
            B_User = orig.B_User;
            C_User = orig.C_User;
            toolState = orig.toolState;
            platformJoints = (double[])orig.platformJoints.Clone();
            platformPosition = new Pose(orig.platformPosition);
            platformPositionSensor = new Pose(orig.platformPositionSensor);
            CartVelocity = orig.CartVelocity;
            IsValid = orig.IsValid;
        }

        /// <summary>TCP at (x, y, z) without rotation.</summary>
        public RobotState(double x, double y, double z)
        {
            mat.SetTranslation(x, y, z);
        }

        /// <summary>TCP at (x, y, z) with the orientation a, b, c in degrees.</summary>
        public RobotState(double x, double y, double z, double a, double b, double c)
        {
            mat.SetRotationABCDeg(a, b, c);
            mat.SetTranslation(x, y, z);
            A = a;
            B = b;
            C = c;
        }

        /// <summary>TCP at position without rotation.</summary>
        public RobotState(Vector3 position)
        {
            mat.SetTranslation(position);
        }

        /// <summary>Sets A, B, C from the rotation of mat.</summary>
        public void UpdateABC()
        {
            mat.GetABCDeg(out float a, out float b, out float c);
            A = a;
            B = b;
            C = c;
        }
    }
}
