/*
 * Renders a loaded CAD mesh with an unlit fragment shader that can replace every surface color
 * with one uniform color, and registers that shader under its own ID. The constructor selects this
 * shader, and Draw looks it up through the scene's ShaderManager on every frame. Draw then wires
 * the shared transformation block and the per-model uniforms and issues one triangle draw per
 * material range. RegisterDefaultShaders must have run before drawing; otherwise Draw logs an
 * error and draws nothing. The color that wins is chosen inside the shader from the vizMode
 * uniform: mode 6 uses WhiteoutColor, and other modes use the material or vertex colors.
 */
using System;
using System.Linq;

using OpenTK;
using OpenTK.Graphics;
using SharpDX;
using OpenTK.Graphics.OpenGL;

using RobotControl.DataTypes;
using RobotControl.Visualization.Material;
using RobotControl.Scene;

using Matrix3 = OpenTK.Matrix3;
using Vector3 = RobotControl.DataTypes.Vector3;
using Matrix4 = OpenTK.Matrix4;
using Color4 = OpenTK.Graphics.Color4;

namespace RobotControl.Visualization
{
    /// <summary>
    /// Draws CADModels with a flat shader that can paint them in a uniform whiteout color
    /// </summary>
    public class CADModelWhiteout : CADModel
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Key under which RegisterDefaultShaders stores the whiteout shader; the constructor and
        /// the lighting check in Draw compare against this same string.
        /// </summary>
        public static readonly string ShaderIDFlatWhiteout = "CADModelFlatWhiteout";

        /// <summary>
        /// RGB color sent to the shader as whiteoutColor on every draw; it only becomes visible
        /// when the fragment shader receives vizMode 6.
        /// </summary>
        public Vector3 WhiteoutColor = new Vector3(1, 1, 1);

        public CADModelWhiteout()
        {
            // Makes the whiteout shader the active one, so Draw uses it and skips lighting unless
            // ActiveShaderID is changed later.
            ActiveShaderID = ShaderIDFlatWhiteout;
        }

        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld, VizMode vizMode = VizMode.Smooth)
        {
            if (m_isLoaded)
            {
                SceneManager sceneManager = SceneManager.Instance;
                // The scale matrix is multiplied in front, so it acts in model space before
                // modelToWorld; a Scale of (2,2,2) doubles the mesh around its own origin, not
                // around the world origin.
                modelToWorld = OpenTK.Matrix4.CreateScale(Scale.X, Scale.Y, Scale.Z) * modelToWorld;

                ShaderManager shaderManager = sceneManager.ShaderManager;
                Shader shader = shaderManager.Get(ActiveShaderID);

                // The shader is missing, for example when RegisterDefaultShaders caught an
                // exception; the model is then skipped and the error is logged again on every
                // frame.
                if (shader == null)
                {
                    log.ErrorFormat("Could not draw CADModel, shader not found!");
                    return;
                }

                shader.Use();
                
                shader.SetTransformModelToWorld(modelToWorld);
                shader.BindUniformBlockToBindingPoint("Transformations", UniformBufferObject.BINDING_POINT_TRANSFORMATIONS);
                // Attaches the caller's transformation buffer to the binding point that the
                // Transformations block was just bound to, so the shader reads from it.
                GL.BindBufferBase(BufferRangeTarget.UniformBuffer, UniformBufferObject.BINDING_POINT_TRANSFORMATIONS, trafoBuffer.Index);
                
                // Only the block binding is set here; this method attaches no buffer to the
                // material binding point.
                shader.BindUniformBlockToBindingPoint("Material", UniformBufferObject.BINDING_POINT_MATERIAL);
                // The shader's mode numbers come from VizModeToShader; the fragment shader below
                // reacts to modes 4, 5 and 6.
                shader.SetUniform1("vizMode", VizModeToShader(vizMode));
                
                // For lighting
                if (ActiveShaderID != ShaderIDFlat && ActiveShaderID != ShaderIDFlatWhiteout) // No lighting shader
                {
                    // Runs only if ActiveShaderID was switched to a lit shader; both flat IDs skip
                    // the light data, the normal matrix and the camera position.
                    shader.BindUniformBlockToBindingPoint("SceneLights", UniformBufferObject.BINDING_POINT_LIGHTS);
                    GL.BindBufferBase(BufferRangeTarget.UniformBuffer, UniformBufferObject.BINDING_POINT_LIGHTS, sceneManager.LightBuffer.Index);

                    // The inverse of modelToWorld, uploaded transposed, gives the
                    // inverse-transpose that keeps normals perpendicular under a non-uniform
                    // Scale.
                    Matrix3 normalTrafo = new Matrix3(modelToWorld.Inverted());
                    shader.SetUniformMatrix3("normalTrafo", true, ref normalTrafo);
                    shader.SetUniform3("viewPos", sceneManager.Camera.Position.ToOpenGL());
                }

                shader.SetUniform3("whiteoutColor", WhiteoutColor);

                // Specify that use the vertex buffer
                GL.BindBuffer(BufferTarget.ArrayBuffer, m_vertexBufferObject);
                // Specify that use the vertex array object
                GL.BindVertexArray(m_vertexArrayObject);

                // Back face culling
                if (IsCullingEnabled)
                {
                    GL.Enable(EnableCap.CullFace);
                    GL.CullFace(CullFaceMode.Back);

                    // When m_isMeshFlipped is set, counter-clockwise triangles count as front
                    // faces instead of clockwise ones, so the opposite side gets culled.
                    if (m_isMeshFlipped)
                        GL.FrontFace(FrontFaceDirection.Ccw);
                    else
                        GL.FrontFace(FrontFaceDirection.Cw);
                }
                else
                {
                    // Culling is global GL state that an earlier draw may have left enabled, so it
                    // is switched off explicitly.
                    GL.Disable(EnableCap.CullFace);
                }

                // Draw materials
                foreach (var kvp in m_materialIndices)
                {
                    var renderMaterial = kvp.Key;                
                    renderMaterial.Use();

                    // Each entry maps a material to a (first vertex, vertex count) range in the
                    // vertex buffer; for example (300, 600) draws vertices 300 to 899 as 200
                    // triangles.
                    int index = kvp.Value.Item1;
                    int length = kvp.Value.Item2;

                    // Draw
                    GL.DrawArrays(PrimitiveType.Triangles, index, length);
                }
            }
        }

        /// <summary>
        /// Registers shaders to be accessed through ShaderManager
        /// </summary>
        /// <param name="shaderManager"></param>
        new public static void RegisterDefaultShaders(ShaderManager shaderManager)
        {
            // Errors from creating or storing the shader are logged and swallowed, so a missing
            // shader only shows up later as Draw errors.
            try
            {
                // Pairs the base class's vertex shader with the whiteout fragment shader; the new
                // modifier hides the base RegisterDefaultShaders, so calling this method registers
                // only the whiteout shader.
                Shader shaderFlat = new Shader(ShaderIDFlatWhiteout, m_defaultVertexShaderCode, m_flatWhiteoutFragmentShaderCode);
                shaderManager.Set(shaderFlat.ID, shaderFlat);
            }
            catch (Exception ex)
            {
                log.Error("Could not register shader " + ShaderIDFlatWhiteout, ex);
            }
        }

        /// <summary>
        /// Picks a base color, converts it to linear with gamma 2.2, scales it by the hover or
        /// selection multiplier, tone-maps it with c/(c+1) and converts it back. For example, white
        /// at multiplier 1 becomes 0.5 after tone mapping and about 0.73 after gamma, so whiteout
        /// renders light gray; at multiplier 4 it becomes 0.8 and then about 0.90. The Material
        /// block still supplies diffuseCol and useVertexColors.
        /// </summary>
        private static readonly string m_flatWhiteoutFragmentShaderCode = @"
            #version 140

            out vec4 outputColor;

            in vec2 texCoord;
            in vec3 vertColor;
            in vec3 normal;
            // position of the fragment in world space
            in vec3 fragPos;

            layout(std140) uniform Material
            {
	            // Phong
	            vec3 ambientCol; // ambient
	            vec3 diffuseCol; // diffuse
	            vec3 specularCol; // specular
	            float specularExponent; // specular exponent

	            // PBR
	            float roughness;
	            float metallic;

                int useVertexColors;
            };

            // shading mode: highlighted etc.
            uniform int vizMode;
            uniform vec3 whiteoutColor;

            void main(void)
            {
                // Visualization mode, e.g. highlighted etc.
                float lightMultiplier = 1.0;
                if(vizMode == 4) // selected (mouse dragging)
                {
                    lightMultiplier = 4;
                }
                else if(vizMode == 5) // highlighted (mouse hovering over)
                {
                    lightMultiplier = 2;
                }

                vec3 color;
                if(vizMode == 6)
                    color = whiteoutColor;
                else if(useVertexColors == 0)
                    color = diffuseCol;
                else
                    color = vertColor;

                // gamma correction
                color = pow(color, vec3(2.2));

                // Apply vizmode
	            color = lightMultiplier * color;

	            // gamma correction
                color = color / (color + vec3(1.0));
                color = pow(color, vec3(1.0/2.2));

                outputColor = vec4(color, 1.0);
            }
        ";
    }
}
