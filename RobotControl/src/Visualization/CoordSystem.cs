/*
 * Draws a coordinate frame as three lines of the given length from its origin: x red, y green and
 * z blue. SetPosition places the frame at a translation and the orientation A, B, C in degrees
 * (the convention of Matrix44.SetRotationABCDeg) in robot axes; Draw puts that pose in front of the
 * modelToWorld matrix it gets. The lines are Beams and use the scene's "Grid" shader, so Load must
 * run with an OpenGL context before Draw shows anything.
 */
using OpenTK;
using RobotControl.Visualization.Material;

namespace RobotControl.Visualization
{
    public class CoordSystem : IRenderable
    {
        /// <summary>
        /// Directions of x, y and z of the robot in render axes (robot (x, y, z) is (x, z, -y)).
        /// </summary>
        protected static readonly Vector3[] AxisDirections = { new Vector3(1, 0, 0), new Vector3(0, 0, -1), new Vector3(0, 1, 0) };

        /// <summary>
        /// Colours of x, y and z.
        /// </summary>
        protected static readonly DataTypes.Vector3[] AxisColors = { new DataTypes.Vector3(0.9, 0.0, 0.0), new DataTypes.Vector3(0.0, 0.7, 0.0), new DataTypes.Vector3(0.0, 0.0, 0.9) };

        protected readonly float m_length;

        /// <summary>
        /// Pose of the frame in render axes, as set by SetPosition.
        /// </summary>
        protected Matrix4 m_pose = Matrix4.Identity;

        private readonly Beam[] m_axes = new Beam[3];

        public CoordSystem(float length)
        {
            m_length = length;
            for (int i = 0; i < m_axes.Length; i++)
            {
                m_axes[i] = new Beam(new Vector3(), length * AxisDirections[i]) { LineColor = AxisColors[i], LineWidth = 2 };
            }
        }

        /// <summary>
        /// Places the frame at t, turned by abcDeg (A, B, C in degrees in x, y, z: about z by A,
        /// then the new y by B, then the new x by C).
        /// </summary>
        public void SetPosition(DataTypes.Vector3 t, DataTypes.Vector3 abcDeg)
        {
            // Each matrix is put in front, so the frame is turned about x by C first, then about
            // y (render -z) by B and z (render y) by A, and is then moved.
            Matrix4 pose = Matrix4.CreateTranslation(t.x, t.z, -t.y);
            pose = Matrix4.CreateRotationY(MathHelper.DegreesToRadians(abcDeg.x)) * pose;
            pose = Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(-abcDeg.y)) * pose;
            pose = Matrix4.CreateRotationX(MathHelper.DegreesToRadians(abcDeg.z)) * pose;
            m_pose = pose;
        }

        public virtual void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            Matrix4 trafo = m_pose * modelToWorld;
            foreach (Beam axis in m_axes)
            {
                axis.Draw(trafoBuffer, trafo);
            }
        }

        public virtual void Load()
        {
            foreach (Beam axis in m_axes)
            {
                axis.Load();
            }
        }

        public virtual void Unload()
        {
            foreach (Beam axis in m_axes)
            {
                axis.Unload();
            }
        }
    }
}
