/*
 * Builds a flat rectangular grid of lines, made of a border plus evenly spaced lines parallel to
 * each axis, uploads it as a vertex buffer and draws it in one color with the Grid shader it
 * registers. SetPosition updates the bounds and line spacing under a write lock and sets
 * m_needsMeshUpdate. The next Draw sees that flag and rebuilds the buffers through Unload and
 * Load. Load must have succeeded once before Draw does anything, and RegisterDefaultShaders must
 * run before Load. Grid coordinates are stored with y and z swapped, and z is negated at draw
 * time, so the grid lies in the model XZ plane at height PositionZ.
 */
using System;
using System.Threading;
using System.Linq;
using System.Collections.Generic;
using System.Windows;

using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;

using RobotControl.DataTypes;
using RobotControl.Visualization.Material;
using RobotControl.Scene;

using Vector3 = RobotControl.DataTypes.Vector3;
using Matrix4 = OpenTK.Matrix4;

namespace RobotControl.Visualization
{
    /// <summary>
    /// A grid shows x and y axis lines
    /// </summary>
    public class Grid : IRenderable
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Key shared by RegisterDefaultShaders, Load and Draw; Beam also draws with the shader
        /// stored under this ID.
        /// </summary>
        private static readonly string ShaderID = "Grid";

        /// <summary>
        /// True only between a successful Load and the next Unload; Draw does nothing while it is
        /// false, including after Load returned early because the shader was missing.
        /// </summary>
        private bool m_isLoaded;

        #region Render Settings
        /// <summary>
        /// The lowest boundary of the position of the level
        /// </summary>
        public float PositionXMin { get; private set; } = -1000;

        /// <summary>
        /// The highest boundary of the position of the level
        /// </summary>
        public float PositionXMax { get; private set; } = 1000;

        /// <summary>
        /// The lowest boundary of the position of the level
        /// </summary>
        public float PositionYMin { get; private set; } = -1000;

        /// <summary>
        /// The highest boundary of the position of the level
        /// </summary>
        public float PositionYMax { get; private set; } = 1000;

        /// <summary>
        /// Height of the grid plane; after the y/z swap in AddLine it becomes the vertex Y
        /// coordinate. Setting it does not set m_needsMeshUpdate, so the new height reaches the
        /// buffer only at the next rebuild.
        /// </summary>
        public float PositionZ { get; set; }

        /// <summary>
        /// Interval between each grid line
        /// </summary>
        public float LineInterval { get; set; } = 100;

        /// <summary>
        /// Line color, r,g,b in [0..1]
        /// </summary>
        public Vector3 LineColor { get; set; } = new Vector3(0, 0, 0);

        /// <summary>
        /// Line width in pixels
        /// </summary>
        public float LineWidth { get; set; } = 1;
        #endregion

        public Grid()
        {
            ResetPosition();
        }

        /// <summary>
        /// Requires a running WPF Application whose resources contain Branding_HighlightColor; each
        /// byte channel is scaled to [0..1], so 255 becomes 1.0 and 51 becomes 0.2.
        /// </summary>
        public void UseBrandingColor()
        {
            System.Windows.Media.Color colorBranding = (System.Windows.Media.Color)System.Windows.Application.Current.FindResource("Branding_HighlightColor");
            LineColor = new Vector3(colorBranding.R / 255.0f, colorBranding.G / 255.0f, colorBranding.B / 255.0f);
        }

        public void ResetPosition()
        {
            // Restores a 2000 by 2000 square centered on the origin, which yields a line interval
            // of 100.
            SetPosition(-1000, 1000, -1000, 1000, true);
        }

        public void SetPosition(float xMin, float xMax, float yMin, float yMax, bool updateLineInterval = true)
        {
            // The write lock keeps Draw's rebuild, which runs under the read lock, from reading
            // the bounds while they are half updated.
            m_MeshUpdateLock.EnterWriteLock();
            try
            {
                PositionXMin = xMin;
                PositionXMax = xMax;

                // Bounds given in reverse order are swapped, so xMin 500 with xMax -500 yields
                // -500..500; the geometry loops rely on Min <= Max.
                if (PositionXMin > PositionXMax)
                {
                    float tmp = PositionXMin;
                    PositionXMin = PositionXMax;
                    PositionXMax = tmp;
                }

                PositionYMin = yMin;
                PositionYMax = yMax;

                if (PositionYMin > PositionYMax)
                {
                    float tmp = PositionYMin;
                    PositionYMin = PositionYMax;
                    PositionYMax = tmp;
                }

                // Update line interval
                if (updateLineInterval)
                    UpdateLineInterval();

                // The mesh is not rebuilt here; the rebuild happens in the next Draw, on the
                // thread that issues the GL calls.
                m_needsMeshUpdate = true;
            }
            finally
            {
                m_MeshUpdateLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Chooses the spacing from each extent: a span over 5000 gives 1000, over 2500 gives 500,
        /// otherwise 100, and the larger of the two results is used in both directions. For
        /// example, an x span of 6000 and a y span of 2000 give 1000 and 100, so 1000 is used.
        /// </summary>
        public void UpdateLineInterval()
        {
            float delta_x = PositionXMax - PositionXMin;
            float delta_y = PositionYMax - PositionYMin;

            float lineI_x;
            if (delta_x > 5000)
                lineI_x = 1000;
            else if (delta_x > 2500)
                lineI_x = 500;
            else
                lineI_x = 100;

            float lineI_y;
            if (delta_y > 5000)
                lineI_y = 1000;
            else if (delta_y > 2500)
                lineI_y = 500;
            else
                lineI_y = 100;

            LineInterval = Math.Max(lineI_x, lineI_y);
        }

        #region IRenderable
        public void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            // A grid that was never loaded stays invisible even while it is marked for a mesh
            // update.
            if (!m_isLoaded)
                return;

            if (m_needsMeshUpdate)
            {
                // Readers only exclude the writer in SetPosition, so the bounds cannot change
                // while the rebuild reads them.
                m_MeshUpdateLock.EnterReadLock();
                try
                {
                    // Unload clears m_isLoaded, and Load sets it again after building fresh
                    // buffers from the current bounds. If Load fails, later Draw calls return at
                    // the first check.
                    Unload();
                    Load();
                    m_needsMeshUpdate = false;
                }
                finally
                {
                    m_MeshUpdateLock.ExitReadLock();
                }
            }

            // Flip z
            modelToWorld = OpenTK.Matrix4.CreateScale(1, 1, -1) * modelToWorld;

            SceneManager sceneManager = SceneManager.Instance;

            string shader_id = Grid.ShaderID;
            var shader = sceneManager.ShaderManager.Get(shader_id);
            if (shader == null)
            {
                log.ErrorFormat("Could not draw Grid, shader \"{0}\" not found!", shader_id);
                return;
            }

            shader.Use();
            shader.SetTransformModelToWorld(modelToWorld);
            shader.BindUniformBlockToBindingPoint("Transformations", UniformBufferObject.BINDING_POINT_TRANSFORMATIONS);
            // Attaches the caller's buffer so the vertex shader's Transformations block gets view
            // and projection from it.
            GL.BindBufferBase(BufferRangeTarget.UniformBuffer, UniformBufferObject.BINDING_POINT_TRANSFORMATIONS, trafoBuffer.Index);

            shader.SetUniform3("lineColor", LineColor);

            // Specify that use the vertex buffer
            GL.BindBuffer(BufferTarget.ArrayBuffer, m_vertexBufferObject);
            // Specify that use the vertex array object
            GL.BindVertexArray(m_vertexArrayObject);

            // Line width is global GL state, so it is set again on every draw.
            GL.LineWidth(LineWidth);

            // Vertex count with two vertices per line; the default bounds give 88.
            GL.DrawArrays(PrimitiveType.Lines, 0, m_vertexBufferSize);
        }

        /// <summary>
        /// GL object handles; -1 means the object has not been created yet.
        /// </summary>
        private int m_vertexBufferObject = -1;
        private int m_vertexArrayObject = -1;
        /// <summary>
        /// Counts vertices, not floats or bytes: the float count divided by 3.
        /// </summary>
        private int m_vertexBufferSize;

        /// <summary>
        /// Load does not clear this flag, so the first Draw after Load rebuilds the buffers once
        /// more.
        /// </summary>
        private bool m_needsMeshUpdate = true;

        /// <summary>
        /// Guards the bounds and LineInterval between SetPosition, the writer, and the rebuild in
        /// Draw, the reader.
        /// </summary>
        private readonly System.Threading.ReaderWriterLockSlim m_MeshUpdateLock = new System.Threading.ReaderWriterLockSlim();

        /// <summary>
        /// Each call appends two vertices, 6 floats, with y and z exchanged: grid point (x, y,
        /// PositionZ) is stored as (x, PositionZ, y). Draw then negates the stored z, so grid y
        /// ends up along negative model Z.
        /// </summary>
        private void AddLine(ref LinkedList<float> list, float x1, float y1, float z1, float x2, float y2, float z2)
        {
            list.AddLast(x1);
            // Switch y and z
            list.AddLast(z1);
            list.AddLast(y1);
            list.AddLast(x2);
            list.AddLast(z2);
            list.AddLast(y2);
        }

        /// <summary>
        /// Adds the border first, then the interior lines. Each loop starts at the first multiple
        /// of LineInterval not below Min and stops before Max, so the line at Min duplicates the
        /// border while Max is covered only by the border. For example, -1000..1000 with interval
        /// 100 gives x_i from -10 to 9, which is 20 lines in each direction; with the 4 border
        /// lines that makes 44 lines, 88 vertices and 264 floats.
        /// </summary>
        private float[] CreateGeometry()
        {
            LinkedList<float> data = new LinkedList<float>();

            // corners
            AddLine(ref data, PositionXMin, PositionYMin, PositionZ, PositionXMin, PositionYMax, PositionZ);
            AddLine(ref data, PositionXMin, PositionYMin, PositionZ, PositionXMax, PositionYMin, PositionZ);
            AddLine(ref data, PositionXMax, PositionYMax, PositionZ, PositionXMin, PositionYMax, PositionZ);
            AddLine(ref data, PositionXMax, PositionYMax, PositionZ, PositionXMax, PositionYMin, PositionZ);

            // x = const lines
            for (int x_i = (int)Math.Ceiling(PositionXMin / LineInterval); x_i * LineInterval < PositionXMax; ++x_i)
            {
                AddLine(ref data, x_i * LineInterval, PositionYMin, PositionZ, x_i * LineInterval, PositionYMax, PositionZ);
            }

            // y = const lines
            for (int y_i = (int)Math.Ceiling(PositionYMin / LineInterval); y_i * LineInterval < PositionYMax; ++y_i)
            {
                AddLine(ref data, PositionXMin, y_i * LineInterval, PositionZ, PositionXMax, y_i * LineInterval, PositionZ);
            }

            return data.ToArray();
        }

        public void Load()
        {
            if (!m_isLoaded)
            {
                // The shader is needed to find the inPosition attribute location; without it
                // nothing is created and m_isLoaded stays false.
                Shader shader = SceneManager.Instance.ShaderManager.Get(Grid.ShaderID);
                if (shader == null)
                {
                    log.ErrorFormat("Could not load CADModel, shader \"{0}\" not found!", Grid.ShaderID);
                    return;
                }

                // Buffer geometry data
                float[] points = CreateGeometry();
                m_vertexBufferSize = points.Length / 3;
                m_vertexBufferObject = GL.GenBuffer();
                GL.BindBuffer(BufferTarget.ArrayBuffer, m_vertexBufferObject);
                // The buffer is never updated in place; a changed grid gets a new buffer through
                // Unload and Load.
                GL.BufferData(BufferTarget.ArrayBuffer, points.Length * sizeof(float), points, BufferUsageHint.StaticDraw);

                // Create vertex array object information
                m_vertexArrayObject = GL.GenVertexArray();
                // The VAO must be bound before VertexAttribPointer so it records the attribute
                // layout together with the array buffer bound at that moment.
                GL.BindVertexArray(m_vertexArrayObject);

                // Enable attributes
                int positionAttributeIndex = GL.GetAttribLocation(shader.ProgramIndex, "inPosition");
                // Three tightly packed floats per vertex, starting at offset 0.
                GL.VertexAttribPointer(positionAttributeIndex, 3, VertexAttribPointerType.Float, false, 3 * sizeof(float), 0);
                GL.EnableVertexAttribArray(positionAttributeIndex);

                m_isLoaded = true;
            }
        }
        public void Unload()
        {
            if (m_isLoaded)
            {
                // Mark as unloaded BEFORE deleting, so no one tries to acces deleted objects and crashes
                m_isLoaded = false;

                // Reset OpenGL state to default
                GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
                GL.BindVertexArray(0);
                GL.UseProgram(0);

                // The handles keep their old values after deletion; the next Load overwrites them.
                if (m_vertexBufferObject >= 0)
                    GL.DeleteBuffer(m_vertexBufferObject);

                if (m_vertexArrayObject >= 0)
                    GL.DeleteVertexArray(m_vertexArrayObject);
            }
        }
        #endregion

        /// <summary>
        /// Registers shaders to be accessed through ShaderManager
        /// </summary>
        /// <param name="shaderManager"></param>
        public static void RegisterDefaultShaders(ShaderManager shaderManager)
        {
            // Failures are logged, not rethrown, so a missing Grid shader shows up later as Load
            // and Draw errors.
            try
            {
                Shader shaderGrid = new Shader(ShaderID, m_vertexShaderCode, m_fragmentShaderCode);
                shaderManager.Set(shaderGrid.ID, shaderGrid);
            }
            catch (Exception ex)
            {
                log.Error(string.Format("Could not register shader \"{0}\"", ShaderID), ex);
            }
        }

        #region Shader Code
        // Shader code is embedded to the assembly. Nobody needs any shader file
        private static readonly string m_vertexShaderCode = @"
            #version 140

            in vec3 inPosition;

            uniform mat4 model;

            layout(std140) uniform Transformations
            {
	            mat4 view;
	            mat4 projection;
            };

            void main(void)
            {
                gl_Position = projection * view * model * vec4(inPosition, 1.0);
            }
        ";

        /// <summary>
        /// Writes lineColor unchanged for every fragment, with no lighting or gamma step; the
        /// vertex shader above transforms inPosition by model, then by view and projection from the
        /// Transformations block.
        /// </summary>
        private static readonly string m_fragmentShaderCode = @"
            #version 140

            out vec4 outputColor;

            uniform vec3 lineColor;

            void main(void)
            {
                outputColor = vec4(lineColor, 1.0);
            }
        ";
        #endregion
    }
}
