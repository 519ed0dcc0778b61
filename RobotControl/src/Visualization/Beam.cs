using System;

using OpenTK;
using OpenTK.Graphics.OpenGL;

using RobotControl.DataTypes;
using RobotControl.Visualization.Material;
using RobotControl.Scene;

using Vector3 = OpenTK.Vector3;
using Matrix4 = OpenTK.Matrix4;

namespace RobotControl.Visualization
{
    /// <summary>
    /// A Beam is a simple definition of a linepiece in virtual space which can be drawn independently using a beam shader.
    /// </summary>
    public class Beam : IRenderable
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private bool m_isLoaded;

        /// <summary>
        /// Determines beam width
        /// </summary>
        public float LineWidth { get; set; } = 1;

        /// <summary>
        /// Defines the start point of the beam
        /// </summary>
        public Vector3 StartPoint
        {
            get => m_startPoint;
            set
            {
                if (m_startPoint != value)
                {
                    m_startPoint = value;
                    m_needsReload = true;
                }
            }
        }
        private Vector3 m_startPoint;

        /// <summary>
        /// Defines the end point of the beam
        /// </summary>
        public Vector3 EndPoint
        {
            get => m_endPoint;
            set
            {
                if (m_endPoint != value)
                {
                    m_endPoint = value;
                    m_needsReload = true;
                }
            }
        }
        private Vector3 m_endPoint;

        private bool m_needsReload = true;

        /// <summary>
        /// Line color, r,g,b in [0..1]
        /// </summary>
        public RobotControl.DataTypes.Vector3 LineColor = new RobotControl.DataTypes.Vector3(1, 0, 0);

        

        private static readonly string ShaderID = "Grid";

        // OpenGL Objects:
        private int m_vertexBufferObject = -1;
        private int m_vertexArrayObject = -1;

        /// <summary>
        /// Create a new beam using start and end point in space
        /// </summary>
        /// <param name="startPoint"></param>
        /// <param name="endPoint"></param>
        public Beam(Vector3 startPoint, Vector3 endPoint)
        {
            StartPoint = startPoint;
            EndPoint = endPoint;
        }

        /// <summary>
        /// Creates a new beam using a line position, its direction and a length
        /// </summary>
        /// <param name="point"></param>
        /// <param name="direction"></param>
        /// <param name="length"></param>
        public Beam(Vector3 point, Vector3 direction, float length)
        {
            StartPoint = point + length * direction / 2;
            EndPoint = point - length * direction / 2;
        }

        #region IRenderable
        public void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            if (!m_isLoaded)
                return;

            if (m_needsReload)
            {
                Unload();
                Load();
            }

            SceneManager sceneManager = SceneManager.Instance;

            string shader_id = ShaderID;
            var shader = sceneManager.ShaderManager.Get(shader_id);
            if (shader == null)
            {
                log.ErrorFormat("Could not draw Grid, shader \"{0}\" not found!", shader_id);
                return;
            }

            shader.Use();
            shader.SetTransformModelToWorld(modelToWorld);
            shader.BindUniformBlockToBindingPoint("Transformations", UniformBufferObject.BINDING_POINT_TRANSFORMATIONS);
            GL.BindBufferBase(BufferRangeTarget.UniformBuffer, UniformBufferObject.BINDING_POINT_TRANSFORMATIONS, trafoBuffer.Index);

            shader.SetUniform3("lineColor", LineColor);

            // Specify that use the vertex buffer
            GL.BindBuffer(BufferTarget.ArrayBuffer, m_vertexBufferObject);
            // Specify that use the vertex array object
            GL.BindVertexArray(m_vertexArrayObject);

            GL.LineWidth(LineWidth);

            GL.DrawArrays(PrimitiveType.Lines, 0, 2);
        }

        public void Load()
        {
            if (!m_isLoaded)
            {
                Shader shader = SceneManager.Instance.ShaderManager.Get(ShaderID);
                if (shader == null)
                {
                    log.ErrorFormat("Could not load CADModel, shader \"{0}\" not found!", ShaderID);
                    return;
                }

                // Buffer geometry data
                float[] points = new float[] { StartPoint.X, StartPoint.Y, StartPoint.Z, 
                                                EndPoint.X, EndPoint.Y, EndPoint.Z };
                m_vertexBufferObject = GL.GenBuffer();
                GL.BindBuffer(BufferTarget.ArrayBuffer, m_vertexBufferObject);
                GL.BufferData(BufferTarget.ArrayBuffer, points.Length * sizeof(float), points, BufferUsageHint.DynamicDraw);

                // Create vertex array object information
                m_vertexArrayObject = GL.GenVertexArray();
                GL.BindVertexArray(m_vertexArrayObject);

                // Enable attributes
                int positionAttributeIndex = GL.GetAttribLocation(shader.ProgramIndex, "inPosition");
                GL.VertexAttribPointer(positionAttributeIndex, 3, VertexAttribPointerType.Float, false, 3 * sizeof(float), 0);
                GL.EnableVertexAttribArray(positionAttributeIndex);

                m_needsReload = false;
                m_isLoaded = true;
            }
        }
        public void Unload()
        {
            if (m_isLoaded)
            {
                m_isLoaded = false;

                // Reset OpenGL state to default
                GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
                GL.BindVertexArray(0);
                GL.UseProgram(0);

                if (m_vertexBufferObject >= 0)
                    GL.DeleteBuffer(m_vertexBufferObject);

                if (m_vertexArrayObject >= 0)
                    GL.DeleteVertexArray(m_vertexArrayObject);
            }
        }
        #endregion
    }
}
