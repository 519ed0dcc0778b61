namespace RobotControl.DataTypes
{
    /// <summary>
    /// User coordinate frame as the controller defines it: the three taught points (origin, a
    /// point on the x axis, a point in the xy plane) and the frame's transform.
    /// </summary>
    public class UserFrame
    {
        private readonly string m_name;
        private readonly Vector3 m_origin;
        private readonly Vector3 m_xAxis;
        private readonly Vector3 m_xyPlane;
        private readonly Matrix44 m_userToBase;

        /// <summary>userToBase maps user-frame coordinates to base-frame coordinates.</summary>
        public UserFrame(string name, Vector3 origin, Vector3 xAxis, Vector3 xyPlane, Matrix44 userToBase)
        {
            m_name = name;
            m_origin = new Vector3(origin);
            m_xAxis = new Vector3(xAxis);
            m_xyPlane = new Vector3(xyPlane);
            m_userToBase = new Matrix44(userToBase);
        }

        public string Name
        {
            get
            {
                return m_name;
            }
        }

        /// <summary>Transform from user-frame to base-frame coordinates (a copy).</summary>
        public Matrix44 UserToBase
        {
            get
            {
                return new Matrix44(m_userToBase);
            }
        }

        /// <summary>Position and A, B, C (degrees) in this frame of the base-frame pose basePose.</summary>
        public void GetUserPose(Matrix44 basePose, out Vector3 position, out Vector3 orientation)
        {
            Matrix44 userPose = basePose * m_userToBase.Inverse();
            position = userPose.GetTranslation();
            orientation = userPose.GetABCDeg();
        }

        /// <summary>Position and A, B, C (degrees) in the base frame of the pose userPose given in this frame.</summary>
        public void GetBasePose(Matrix44 userPose, out Vector3 position, out Vector3 orientation)
        {
            Matrix44 basePose = userPose * m_userToBase;
            position = basePose.GetTranslation();
            orientation = basePose.GetABCDeg();
        }

        /// <summary>Same name, points and transform.</summary>
        public bool Equals(UserFrame other)
        {
            return other != null
                && m_name == other.m_name
                && m_origin == other.m_origin
                && m_xAxis == other.m_xAxis
                && m_xyPlane == other.m_xyPlane
                && m_userToBase.Equals(other.m_userToBase);
        }
    }
}
