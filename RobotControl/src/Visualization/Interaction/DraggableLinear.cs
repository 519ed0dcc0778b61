/*
 * Turns mouse movement into signed movement along one axis of a 3D handle, which Drag scales into
 * a slider value. The owner first passes the handle's model-to-world matrix to
 * UpdateTransformation, which stores the world origin and axis. DragStart then records where on
 * the handle the click landed, and each Drag or DragPX call projects that point and the axis to
 * the screen and measures how far the mouse lies along the projected axis. After DragStop, drags
 * return 0. A ReaderWriterLockSlim guards the shared position, axis and drag state so that
 * transformation updates and drag calls on different threads see consistent values.
 */
using OpenTK;
using RobotControl.Scene;
using RobotControl.Visualization.Material;
using System;
using System.Linq;

namespace RobotControl.Visualization.Interaction
{
    /// <summary>
    /// A draggable object with linear movement on a single axis
    /// </summary>
    public class DraggableLinear : IDraggable, IRenderable
    {
        /// <summary>
        /// Logger for this class
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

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
        /// The movement direction in model space
        /// </summary>
        private readonly Vector4 m_modelSpaceDirection;

        /// <summary>
        /// The position of the draggable in world space
        /// </summary>
        private Vector4 m_worldSpacePosition;

        /// <summary>
        /// The movement direction in world space
        /// </summary>
        private Vector4 m_worldSpaceDirection;

        /// <summary>
        /// Start of the dragging in world space
        /// </summary>
        private Vector3 m_worldSpaceClickOffset;

        /// <summary>
        /// Model to world space transformation
        /// </summary>
        private Matrix4 m_modelTrafo = Matrix4.Identity;

        /// <summary>
        /// Debug renderer for the movement direction
        /// </summary>
        private readonly Beam m_debugRenderer;

        /// <summary>
        /// Construct a new draggable in a given model space direction
        /// </summary>
        /// <param name="modelSpaceDirection">The movement direction in model space</param>
        public DraggableLinear(DataTypes.Vector3 modelSpaceDirection)
        {
            // w = 0 marks a direction, so the translation part of the model-to-world matrix later
            // leaves it unaffected.
            m_modelSpaceDirection = new Vector4(modelSpaceDirection.ToOpenGL().ToOpenTK(), 0);

            // The debug beam runs from the model origin 200 units along the axis, so its length
            // grows with the length of the given direction.
            m_debugRenderer = new Beam(new Vector3(), new Vector3(200 * m_modelSpaceDirection));
        }

        /// <summary>
        /// Construct a new draggable in a given model space direction
        /// </summary>
        /// <param name="dirX">The x part of the movement direction in model space</param>
        /// <param name="dirY">The y part of the movement direction in model space</param>
        /// <param name="dirZ">The z part of the movement direction in model space</param>
        public DraggableLinear(float dirX, float dirY, float dirZ)
        {
            // Components are rearranged directly to (x, z, -y): for example (0, 0, 1) becomes (0,
            // 1, 0) and (0, 1, 0) becomes (0, 0, -1); w = 0 as in the other constructor.
            m_modelSpaceDirection = new Vector4(dirX, dirZ, -dirY, 0);

            m_debugRenderer = new Beam(new Vector3(), new Vector3(200 * m_modelSpaceDirection));
        }

        /// <summary>
        /// Update the transformation from model to world space
        /// </summary>
        /// <param name="modelToWorld">Model to world space transformation</param>
        public void UpdateTransformation(Matrix4 modelToWorld)
        {
            // Write lock, because DragPX reads these fields under the same lock and must not see a
            // half-updated position and axis.
            m_lock.EnterWriteLock();
            try
            {
                // OpenTK multiplies row vectors from the left, so the origin with w = 1 picks up
                // the translation of modelToWorld and yields the handle's world position.
                m_worldSpacePosition = new Vector4(0, 0, 0, 1) * modelToWorld;
                // With w = 0 only rotation and scale apply; the result is not normalized, which
                // DragPX tolerates because it normalizes the projected axis.
                m_worldSpaceDirection = m_modelSpaceDirection * modelToWorld;

                // Kept for Draw, which positions the debug beam with this matrix.
                m_modelTrafo = modelToWorld;

                // Until the first call here, DragPX returns 0 because there is no world position
                // to project.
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
                m_isDraggingStarted = false;

                // The click point is converted to OpenGL axes and stored relative to the handle's
                // origin, so drags measure from the point actually grabbed; before any
                // UpdateTransformation the origin is the zero vector.
                m_worldSpaceClickOffset = intersectionPoint.ToOpenGL().ToOpenTK() - new Vector3(m_worldSpacePosition);

                // Dragging counts as started even without a world transformation, but DragPX still
                // returns 0 until UpdateTransformation has run.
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
                // From here on, every DragPX and Drag call returns 0 until the next DragStart.
                m_isDraggingStarted = false;
            }
            finally
            {
                m_lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Move the draggable based on a pixel offset
        /// </summary>
        /// <param name="projection">Projection matrix and other camera parameters that uniquely define the current view</param>
        /// <param name="mouseX">Pixel offset in X direction on screen</param>
        /// <param name="mouseY">Pixel offset in Y direction on screen</param>
        /// <returns>Delta movement</returns>
        public float DragPX(ProjectionInfo projection, double mouseX, double mouseY)
        {
            // An upgradeable read lock admits only one holder at a time, so concurrent DragPX
            // calls run one after another and UpdateTransformation and DragStart wait until this
            // one finishes.
            m_lock.EnterUpgradeableReadLock();
            try
            {
                // Not dragging? -> No movement
                if (!m_isDraggingStarted || !m_isWorldSpaceAvailable || !projection.IsSet)
                {
                    // Returning 0 in every not-ready case lets callers invoke this on each mouse
                    // move without checking state first.
                    return 0;
                }

                // Center of the draggable in screen space
                Vector4 dragPoint = m_worldSpacePosition + new Vector4(m_worldSpaceClickOffset, 0);
                // dragPoint is the grabbed point in world space; its screen position is the
                // reference for the mouse offset, so mouseX and mouseY must be in the same screen
                // coordinates that ToScreenSpace returns.
                Vector3 centerClickSS = projection.ToScreenSpace(dragPoint);

                // Screen space mouse coordinates relative to the center of the draggable in world space
                Vector2 mouseOffsetSS = new Vector2((float)mouseX, (float)mouseY) - new Vector2(centerClickSS.X, centerClickSS.Y);


                // Project a point on the axis of the draggable into screen space
                Vector3 movePointSS = projection.ToScreenSpace(dragPoint + 10 * m_worldSpaceDirection) - centerClickSS;
                // Depth is dropped so that only the on-screen direction of the axis remains before
                // normalizing.
                movePointSS.Z = 0;
                // With a unit screen axis, the dot product below is the mouse offset in pixels
                // along it: an axis pointing right on screen, (1, 0), with the mouse 30 px right
                // of and 40 px below the grabbed point gives delta 30.
                movePointSS.Normalize();

                // Projected movement onto the axis of the draggable
                float delta = Vector2.Dot(mouseOffsetSS, new Vector2(movePointSS.X, movePointSS.Y));

                // When the axis points straight at the camera its projection has zero length,
                // normalizing gives NaN, and the drag counts as no movement.
                if (float.IsNaN(delta))
                    return 0;

                // Positive means movement in the axis direction as drawn on screen, negative means
                // against it.
                return delta;
            }
            finally
            {
                m_lock.ExitUpgradeableReadLock();
            }
        }

        /// <summary>
        /// Move the draggable based on a pixel offset
        /// </summary>
        /// <param name="projection">Projection matrix and other camera parameters that uniquely define the current view</param>
        /// <param name="mouseX">Pixel offset in X direction on screen</param>
        /// <param name="mouseY">Pixel offset in Y direction on screen</param>
        /// <returns>Delta movement in range [-1, 1] (normalized for slider control)</returns>
        public float Drag(ProjectionInfo projection, double mouseX, double mouseY)
        {
            float delta = DragPX(projection, mouseX, mouseY);

            // Normalize delta to [-1, 1] based on 25% of the shorter viewport dimension
            int minDimension = Math.Min(projection.ScreenWidth, projection.ScreenHeight);
            // A quarter of the shorter screen side maps to full deflection: on an 800 × 600 screen
            // that is 0.25 × 600 = 150 px, so a 75 px drag yields 0.5.
            delta = delta / (0.25f * minDimension);

            // Clamp to [-1, 1] for slider control
            delta = Math.Min(1, Math.Max(-1, delta));
            
            // Longer drags are clamped: 300 px on the same screen would be 2.0 and comes back as
            // 1, or -1 in the other direction.
            return delta;
        }

        /// <summary>
        /// Draw the debug rendering of this draggable
        /// </summary>
        /// <param name="trafoBuffer">Transformation buffer</param>
        /// <param name="modelToWorld">Model to world transformation</param>
        public void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            // Under OpenTK's row-vector order the stored handle transform is applied first and the
            // caller's modelToWorld second, so the beam follows the handle inside whatever frame
            // the caller draws in.
            Matrix4 usedTrafo = m_modelTrafo * modelToWorld;

            m_debugRenderer?.Draw(trafoBuffer, usedTrafo);
        }

        /// <summary>
        /// Load the renderer
        /// </summary>
        public void Load()
        {
            // Load and Unload only manage the debug beam; the drag calculation itself uses no GL
            // resources.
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
