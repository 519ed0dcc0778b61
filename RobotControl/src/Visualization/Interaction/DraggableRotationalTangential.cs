/*
 * Turns mouse movement into a signed turn of a joint handle about one axis. The owner passes the
 * joint's model-to-world matrix to UpdateTransformation, which stores the world origin and the
 * rotation axis. DragStart records the grabbed point; each Drag or DragPX call takes the direction
 * in which that point would move when the joint turns positively (the tangent axis x radius,
 * right-handed), projects it to the screen and measures how far the mouse lies along it. A point
 * grabbed on the axis itself has no tangent and gives no movement. After DragStop, drags return 0.
 * A ReaderWriterLockSlim guards the shared state as in DraggableLinear.
 */
using OpenTK;
using RobotControl.Scene;
using RobotControl.Visualization.Material;
using System;

namespace RobotControl.Visualization.Interaction
{
    /// <summary>
    /// A draggable object turning about a single axis, dragged along the tangent of the grabbed point
    /// </summary>
    public class DraggableRotationalTangential : IDraggable
    {
        /// <summary>
        /// Lock for thread safety
        /// </summary>
        private readonly System.Threading.ReaderWriterLockSlim m_lock = new System.Threading.ReaderWriterLockSlim();

        /// <summary>
        /// True if dragging was started
        /// </summary>
        private bool m_isDraggingStarted = false;

        /// <summary>
        /// True if the local to world space transformation is set
        /// </summary>
        private bool m_isWorldSpaceAvailable = false;

        /// <summary>
        /// The rotation axis in model space (w = 0)
        /// </summary>
        private readonly Vector4 m_modelSpaceAxis;

        /// <summary>
        /// The origin of the joint in world space
        /// </summary>
        private Vector4 m_worldSpacePosition;

        /// <summary>
        /// The rotation axis in world space
        /// </summary>
        private Vector4 m_worldSpaceAxis;

        /// <summary>
        /// Grabbed point in world space
        /// </summary>
        private Vector3 m_worldSpaceClickPoint;

        /// <summary>
        /// Model to world space transformation
        /// </summary>
        private Matrix4 m_modelTrafo = Matrix4.Identity;

        /// <summary>
        /// Debug renderer for the rotation axis
        /// </summary>
        private readonly Beam m_debugRenderer;

        /// <summary>
        /// Construct a new draggable turning about a given model space axis
        /// </summary>
        /// <param name="axisX">The x part of the rotation axis in model space</param>
        /// <param name="axisY">The y part of the rotation axis in model space</param>
        /// <param name="axisZ">The z part of the rotation axis in model space</param>
        public DraggableRotationalTangential(float axisX, float axisY, float axisZ)
        {
            // Robot axes (x, y, z) become render axes (x, z, -y), as in DraggableLinear.
            m_modelSpaceAxis = new Vector4(axisX, axisZ, -axisY, 0);

            m_debugRenderer = new Beam(new Vector3(), new Vector3(200 * m_modelSpaceAxis));
        }

        /// <summary>
        /// Update the transformation from model to world space
        /// </summary>
        /// <param name="modelToWorld">Model to world space transformation</param>
        public void UpdateTransformation(Matrix4 modelToWorld)
        {
            m_lock.EnterWriteLock();
            try
            {
                m_worldSpacePosition = new Vector4(0, 0, 0, 1) * modelToWorld;
                m_worldSpaceAxis = m_modelSpaceAxis * modelToWorld;
                m_modelTrafo = modelToWorld;
                m_isWorldSpaceAvailable = true;
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Called when dragging starts
        /// </summary>
        /// <param name="projection">Current camera projection info</param>
        /// <param name="intersectionPoint">Click position in world space</param>
        public void DragStart(ProjectionInfo projection, DataTypes.Vector3 intersectionPoint)
        {
            m_lock.EnterWriteLock();
            try
            {
                m_worldSpaceClickPoint = intersectionPoint.ToOpenGL().ToOpenTK();
                m_isDraggingStarted = true;
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Called when dragging stopped
        /// </summary>
        public void DragStop()
        {
            m_lock.EnterWriteLock();
            try
            {
                m_isDraggingStarted = false;
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Turn the draggable based on a pixel offset
        /// </summary>
        /// <param name="projection">Projection matrix and other camera parameters that uniquely define the current view</param>
        /// <param name="mouseX">Mouse position in X direction on screen</param>
        /// <param name="mouseY">Mouse position in Y direction on screen</param>
        /// <returns>Mouse offset in pixels along the projected tangent, positive for a positive turn</returns>
        public float DragPX(ProjectionInfo projection, double mouseX, double mouseY)
        {
            m_lock.EnterUpgradeableReadLock();
            try
            {
                if (!m_isDraggingStarted || !m_isWorldSpaceAvailable || !projection.IsSet)
                {
                    return 0;
                }

                // Tangent at the grabbed point: axis x (point - nearest point on the axis), so a
                // positive right-handed turn moves the point along it.
                Vector3 axis = new Vector3(m_worldSpaceAxis).Normalized();
                Vector3 radius = m_worldSpaceClickPoint - new Vector3(m_worldSpacePosition);
                radius -= Vector3.Dot(radius, axis) * axis;
                Vector3 tangent = Vector3.Cross(axis, radius);
                if (tangent.LengthSquared < 1e-6f)
                {
                    return 0;
                }
                tangent.Normalize();

                Vector4 dragPoint = new Vector4(m_worldSpaceClickPoint, 1);
                Vector3 centerClickSS = projection.ToScreenSpace(dragPoint);
                Vector2 mouseOffsetSS = new Vector2((float)mouseX, (float)mouseY) - new Vector2(centerClickSS.X, centerClickSS.Y);

                Vector3 movePointSS = projection.ToScreenSpace(dragPoint + new Vector4(10 * tangent, 0)) - centerClickSS;
                movePointSS.Z = 0;
                movePointSS.Normalize();

                float delta = Vector2.Dot(mouseOffsetSS, new Vector2(movePointSS.X, movePointSS.Y));

                // A tangent pointing straight at the camera has no length on screen.
                if (float.IsNaN(delta))
                    return 0;

                return delta;
            }
            finally
            {
                m_lock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Turn the draggable based on a pixel offset
        /// </summary>
        /// <param name="projection">Projection matrix and other camera parameters that uniquely define the current view</param>
        /// <param name="mouseX">Mouse position in X direction on screen</param>
        /// <param name="mouseY">Mouse position in Y direction on screen</param>
        /// <returns>Delta movement in range [-1, 1] (normalized for slider control)</returns>
        public float Drag(ProjectionInfo projection, double mouseX, double mouseY)
        {
            float delta = DragPX(projection, mouseX, mouseY);

            // As in DraggableLinear: a quarter of the shorter viewport side is full deflection.
            int minDimension = Math.Min(projection.ScreenWidth, projection.ScreenHeight);
            delta = delta / (0.25f * minDimension);

            return Math.Min(1, Math.Max(-1, delta));
        }

        /// <summary>
        /// Draw the debug rendering (the rotation axis) of this draggable
        /// </summary>
        /// <param name="trafoBuffer">Transformation buffer</param>
        /// <param name="modelToWorld">Model to world transformation</param>
        public void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            m_debugRenderer?.Draw(trafoBuffer, m_modelTrafo * modelToWorld);
        }

        /// <summary>
        /// Load the renderer
        /// </summary>
        public void Load()
        {
            m_debugRenderer?.Load();
        }

        /// <summary>
        /// Unload the renderer
        /// </summary>
        public void Unload()
        {
            m_debugRenderer?.Unload();
        }
    }
}
