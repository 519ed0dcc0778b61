/*
 * Base of the collision shapes (oriented box, triangle mesh). A shape is posed with SetPosition,
 * answers the collision test against another shape and the segment test used for picking. The
 * pair test is a double dispatch: TestCollision looks at the kind of the other shape and calls
 * TestCollisionWithMesh or TestCollisionWithOBB on this one; a contact sets flagCollisionOccured on
 * both. The wireframe drawing (Draw, UpdateGraphics, Unload) is kept apart from the geometry: a
 * pose change only marks the line buffer as outdated through QueueUpdateVisualization, and the
 * buffer is rebuilt from BuildVertexBuffer by the next Draw on the render thread.
 */
using System;
using System.Collections.Generic;
using OpenTK.Graphics.OpenGL;
using RobotControl.DataTypes;
using RobotControl.Scene;
using RobotControl.Visualization.Material;

namespace CollisionDetection
{
    public abstract class CollisionPrimitive
    {
        public string name = "";
        public CollPrimitiveTypes type;

        /// <summary>
        /// Index of the triangle hit by the last segment test, -1 for none.
        /// </summary>
        public int hit = -1;
        public DateTime hitTime = DateTime.Now;
        /// <summary>
        /// Nearest point found by the last segment test that hit, and the corner of the hit
        /// triangle nearest to it.
        /// </summary>
        public Vector3 hitPoint = new Vector3();
        public Vector3 hitPointEdge = new Vector3();

        /// <summary>
        /// Pose of the last SetPosition; null until the first one, so that the first pose is
        /// always applied, also the identity.
        /// </summary>
        public Matrix44 position;

        /// <summary>
        /// Set by a contact in TestCollision; cleared by the caller before a new test round.
        /// </summary>
        public bool flagCollisionOccured;

        public abstract void SetPosition(Matrix44 m);

        public abstract void GetMinMax(out float xMin, out float xMax, out float yMin, out float yMax, out float zMin, out float zMax);

        public abstract int TestCollisionWithMesh(CollisionPrimitiveMesh cpm);

        public abstract int TestCollisionWithOBB(CollisionPrimitiveOBB cpobb);

        /// <summary>
        /// Distance from start to the nearest hit of the segment, or a negative value for none.
        /// </summary>
        public abstract double TestIntersectionWithSegment(Vector3 start, Vector3 end, ref Vector3 intsectp);

        /// <summary>
        /// Returns 1 when this shape touches cp, else 0. A mesh without triangles touches nothing
        /// (its box would be a point at its origin).
        /// </summary>
        public int TestCollision(CollisionPrimitive cp)
        {
            if (cp == null || IsEmptyMesh(this) || IsEmptyMesh(cp))
            {
                return 0;
            }

            int result = 0;
            if (cp is CollisionPrimitiveMesh mesh)
            {
                result = TestCollisionWithMesh(mesh);
            }
            else if (cp is CollisionPrimitiveOBB box)
            {
                result = TestCollisionWithOBB(box);
            }

            if (result > 0)
            {
                flagCollisionOccured = true;
                cp.flagCollisionOccured = true;
                return 1;
            }
            return 0;
        }

        private static bool IsEmptyMesh(CollisionPrimitive cp)
        {
            return cp is CollisionPrimitiveMesh mesh && mesh.tris.Count == 0;
        }

        #region Visualization

        /// <summary>
        /// Shader of the scene that draws plain coloured lines (position only, colour uniform).
        /// </summary>
        private static readonly string ShaderID = "Grid";

        private volatile bool m_isVisualizationOutdated = true;
        private int m_vertexBufferObject = -1;
        private int m_vertexArrayObject = -1;
        private int m_vertexCount;

        /// <summary>
        /// Line list of the posed shape, three floats per point in the axes of the OpenGL scene.
        /// </summary>
        protected abstract List<float> BuildVertexBuffer();

        /// <summary>
        /// Appends the line a-b in the axes of the OpenGL scene: robot (x, y, z) becomes (x, z, -y).
        /// </summary>
        protected void AddLine(ref List<float> buffer, Vector3 a, Vector3 b)
        {
            buffer.Add(a.x);
            buffer.Add(a.z);
            buffer.Add(-a.y);
            buffer.Add(b.x);
            buffer.Add(b.z);
            buffer.Add(-b.y);
        }

        /// <summary>
        /// Marks the wireframe as outdated; the next Draw rebuilds it. Touches no scene object, so
        /// the geometry can be posed on any thread and without a scene.
        /// </summary>
        protected void QueueUpdateVisualization()
        {
            m_isVisualizationOutdated = true;
        }

        /// <summary>
        /// Draws the wireframe in world coordinates (red after a contact, green otherwise). Needs the
        /// OpenGL context of the scene.
        /// </summary>
        public void Draw(TransformationBuffer trafoBuffer, OpenTK.Matrix4 modelToWorld)
        {
            Shader shader = SceneManager.Instance.ShaderManager.Get(ShaderID);
            if (shader == null)
            {
                return;
            }

            if (m_vertexBufferObject < 0)
            {
                m_vertexBufferObject = GL.GenBuffer();
                m_vertexArrayObject = GL.GenVertexArray();
                GL.BindBuffer(BufferTarget.ArrayBuffer, m_vertexBufferObject);
                GL.BindVertexArray(m_vertexArrayObject);
                int positionAttributeIndex = GL.GetAttribLocation(shader.ProgramIndex, "inPosition");
                GL.VertexAttribPointer(positionAttributeIndex, 3, VertexAttribPointerType.Float, false, 3 * sizeof(float), 0);
                GL.EnableVertexAttribArray(positionAttributeIndex);
                m_isVisualizationOutdated = true;
            }

            if (m_isVisualizationOutdated)
            {
                m_isVisualizationOutdated = false;
                float[] points;
                lock (this)
                {
                    points = BuildVertexBuffer().ToArray();
                }
                m_vertexCount = points.Length / 3;
                GL.BindBuffer(BufferTarget.ArrayBuffer, m_vertexBufferObject);
                GL.BufferData(BufferTarget.ArrayBuffer, points.Length * sizeof(float), points, BufferUsageHint.DynamicDraw);
            }

            if (m_vertexCount == 0)
            {
                return;
            }

            shader.Use();
            shader.SetTransformModelToWorld(modelToWorld);
            shader.BindUniformBlockToBindingPoint("Transformations", UniformBufferObject.BINDING_POINT_TRANSFORMATIONS);
            GL.BindBufferBase(BufferRangeTarget.UniformBuffer, UniformBufferObject.BINDING_POINT_TRANSFORMATIONS, trafoBuffer.Index);
            shader.SetUniform3("lineColor", flagCollisionOccured ? new Vector3(1, 0, 0) : new Vector3(0, 0.8, 0));

            GL.BindBuffer(BufferTarget.ArrayBuffer, m_vertexBufferObject);
            GL.BindVertexArray(m_vertexArrayObject);
            GL.LineWidth(1);
            GL.DrawArrays(PrimitiveType.Lines, 0, m_vertexCount);
        }

        /// <summary>
        /// Draws the wireframe with the fixed-function pipeline into the current matrix stack.
        /// </summary>
        public void UpdateGraphics(bool depthTest)
        {
            List<float> points;
            lock (this)
            {
                points = BuildVertexBuffer();
            }

            if (!depthTest)
            {
                GL.Disable(EnableCap.DepthTest);
            }
            GL.Disable(EnableCap.Lighting);
            if (flagCollisionOccured)
            {
                GL.Color3(1.0f, 0.0f, 0.0f);
            }
            else
            {
                GL.Color3(0.0f, 0.8f, 0.0f);
            }
            GL.Begin(PrimitiveType.Lines);
            for (int i = 0; i + 2 < points.Count; i += 3)
            {
                GL.Vertex3(points[i], points[i + 1], points[i + 2]);
            }
            GL.End();
            GL.Enable(EnableCap.DepthTest);
        }

        /// <summary>
        /// Releases the OpenGL buffers of the wireframe; the next Draw creates them again.
        /// </summary>
        public void Unload()
        {
            if (m_vertexBufferObject >= 0)
            {
                GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
                GL.BindVertexArray(0);
                GL.DeleteBuffer(m_vertexBufferObject);
                GL.DeleteVertexArray(m_vertexArrayObject);
                m_vertexBufferObject = -1;
                m_vertexArrayObject = -1;
            }
        }

        #endregion
    }
}
