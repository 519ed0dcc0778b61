/*
 * Loads a mesh from an OBJ or STL file into patches, packs those patches into one interleaved
 * float buffer grouped by material, uploads it to an OpenGL vertex buffer and vertex array, and
 * draws each material's vertex range with one of three GLSL programs registered here. ReadFile or
 * ReadFileAsync fills Patches first. Load then needs a shader registered under ActiveShaderID and
 * builds the GPU buffers once. Draw renders only after a successful Load, and Unload frees the GL
 * objects while keeping Patches so Load can rebuild them. BoundingBox collects the axis-aligned
 * extents that the readers report.
 */
using log4net;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using RobotControl.Scene;
using RobotControl.Visualization.Material;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace RobotControl.Visualization
{
    /// <summary>
    /// Axis-aligned box kept as six public extents; the constructor leaves them all at zero, so a
    /// box filled by Update alone always contains the origin.
    /// </summary>
    public class BoundingBox
    {
        public double XMin;
        public double XMax;
        public double YMin;
        public double YMax;
        public double ZMin;
        public double ZMax;

        public BoundingBox()
        {
        }

        /// <summary>
        /// Inverts every extent so that the first Update sets both the minimum and the maximum; for
        /// example SetMax then Update(2, 5, -1) gives XMin = XMax = 2 and ZMin = ZMax = -1.
        /// </summary>
        public void SetMax()
        {
            XMin = double.MaxValue;
            XMax = double.MinValue;
            YMin = double.MaxValue;
            YMax = double.MinValue;
            ZMin = double.MaxValue;
            ZMax = double.MinValue;
        }

        /// <summary>
        /// Widens each axis on its own; a coordinate already inside the current range leaves that
        /// axis unchanged.
        /// </summary>
        public void Update(double x, double y, double z)
        {
            if (x > XMax) XMax = x;
            if (x < XMin) XMin = x;
            if (y > YMax) YMax = y;
            if (y < YMin) YMin = y;
            if (z > ZMax) ZMax = z;
            if (z < ZMin) ZMin = z;
        }
    }

    /// <summary>
    /// Owns the loaded patches, the material-to-vertex-range table and the GL handles; m_isLoaded
    /// decides whether Draw does anything.
    /// </summary>
    public class CADModel
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // Shader
        public static readonly string ShaderIDDefault = "CADModelDefault";
        /// <summary>
        /// The default ID gets no program of its own; RegisterDefaultShaders maps it to the same
        /// PBR program object.
        /// </summary>
        public static readonly string ShaderIDFlat = "CADModelFlat";
        public static readonly string ShaderIDSimple = "CADModelSimple";
        public static readonly string ShaderIDPBR = "CADModelPBR";
        /// <summary>
        /// Load queries vertex attribute locations from the shader with this ID, and Draw looks up
        /// the shader with this ID again on every call.
        /// </summary>
        public string ActiveShaderID = ShaderIDDefault;

        // Size of the vbo buffer (depends on the number of information per vertex: position, normal, color, texcoord, etc.)
        private static readonly int m_vboSize = 3 + 3 + 3 + 2;

        // CAD model
        public List<Patch> Patches { get; } = new List<Patch>();
        // Enable/disable back-face culling
        public bool IsCullingEnabled { get; set; } = true;

        // Color/texture
        protected Dictionary<ShaderMaterial, Tuple<int, int>> m_materialIndices = new Dictionary<ShaderMaterial, Tuple<int, int>>();

        /// <summary>
        /// Only read by Draw, where it picks clockwise instead of counter-clockwise front faces for
        /// culling; the vertex data itself is not changed.
        /// </summary>
        protected bool m_isMeshFlipped = false;
        /// <summary>
        /// Uniform scale that Draw folds into the model matrix, so Resize takes effect on the next
        /// frame without reloading.
        /// </summary>
        protected Vector3 Scale = new Vector3(1.0f, 1.0f, 1.0f);

        // Rendering
        protected int m_vertexBufferObject = -1;
        /// <summary>
        /// Both handles stay -1 until Load creates them; Unload deletes only handles that are zero
        /// or above.
        /// </summary>
        protected int m_vertexArrayObject = -1;
        /// <summary>
        /// Set at the end of Load and cleared at the start of Unload, so Draw and Load skip work in
        /// the wrong state.
        /// </summary>
        protected bool m_isLoaded = false;

        public CADModel()
        {
        }

        // Read CAD file
        public bool ReadFile(string filename, out BoundingBox boundingBox, bool flipMesh = false)
        {
            // The flip flag is stored before reading and is not passed to the reader; it only
            // affects culling at draw time.
            m_isMeshFlipped = flipMesh;
            return ReadFile(filename, 0, out boundingBox);
        }

        /// <summary>
        /// Same as the overload above, but the bounding box the reader reports is discarded.
        /// </summary>
        public bool ReadFile(string filename, bool flipMesh = false)
        {
            m_isMeshFlipped = flipMesh;
            return ReadFile(filename, 0, out BoundingBox bb);
        }

        /// <summary>
        /// Picks a reader by file extension and appends its patches to Patches; nothing is cleared,
        /// so a second successful call adds a second mesh to the same model.
        /// </summary>
        private bool ReadFile(string filename, int partNr, out BoundingBox boundingBox)
        {
            // Requires a dot exactly four characters from the end, so only three-letter extensions
            // pass: "arm.stl" has its dot at index 3 of 7 and passes, while "arm.step" is rejected
            // here.
            if (filename == null || filename.Length < 4 || filename[filename.Length - 4] != '.')
            {
                log.Warn("Can not load CAD file: empty or invalid file name");
                boundingBox = new BoundingBox();
                return false;
            }

            string[] fileNameParts = filename.Split('.');
            if (fileNameParts.Length < 1)
            {
                boundingBox = new BoundingBox();
                return false;
            }
            // After the check above this is the three characters after the last dot, e.g.
            // "robot.base.OBJ" gives "OBJ"; mixed case such as "Obj" matches neither branch and
            // ends in the error below.
            string extention = fileNameParts[fileNameParts.Length - 1];

            if (extention == "obj" || extention == "OBJ")
            {
                CADReader objReader = new CADReaderOBJ();

                // The reader fills boundingBox itself; on failure Patches is left as it was.
                if (!objReader.ReadFile(filename, partNr, out boundingBox))
                {
                    return false;
                }

                // Copies the reader's patches into this model's list in reader order.
                int len = objReader.Patches.Count;
                for (int i = 0; i < len; i++)
                {
                    Patches.Add(objReader.Patches[i]);
                }
            }
            else if (extention == "stl" || extention == "STL")
            {
                CADReader stlReader = new CADReaderSTL();
                // The STL reader runs with flagProcessData set; the OBJ reader above does not.
                stlReader.flagProcessData = true;

                if (!stlReader.ReadFile(filename, partNr, out boundingBox))
                {
                    return false;
                }

                int len = stlReader.Patches.Count;
                for (int i = 0; i < len; i++)
                {
                    Patches.Add(stlReader.Patches[i]);
                }
            }
            else
            {
                log.ErrorFormat("Can not load CAD file {0}: wrong format (supported are .obj, .stl, .igs)", filename);
                boundingBox = new BoundingBox();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs the synchronous read on a thread-pool task and turns a false result into an
        /// exception in the faulted task. Patches is filled from that thread, so the task must
        /// finish before Load reads it.
        /// </summary>
        public Task ReadFileAsync(string file, bool flipMesh)
        {
            return Task.Factory.StartNew(() =>
            {
                if (!ReadFile(file, flipMesh))
                {
                    throw new Exception(string.Format("Failed to load CAD model '{0}'", file));
                }
            });
        }

        /// <summary>
        /// Takes a percentage, so 150 becomes a uniform scale of 1.5 and 100 restores the original
        /// size.
        /// </summary>
        public void Resize(double percent)
        {
            percent /= 100.0;
            Scale = new Vector3((float)percent, (float)percent, (float)percent);
        }

        /// <summary>
        /// Changes only the winding used for culling on later Draw calls; no reload is needed.
        /// </summary>
        public void FlipMesh(bool fm)
        {
            m_isMeshFlipped = fm;
        }

        /// <summary>
        /// Draw the CAD model.
        /// </summary>
        /// <param name="trafoBuffer">The transformation UBO to bind.</param>
        /// <param name="modelToWorld">The model to world transformation.</param>
        /// <param name="vizMode">The visualization mode.</param>
        public virtual void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld, VizMode vizMode = VizMode.Smooth)
        {
            // Nothing is drawn until Load has built the buffers.
            if (m_isLoaded == false)
            {
                return;
            }

            var sceneMgr = SceneManager.Instance;
            // OpenTK multiplies row vectors, so the scale is applied in model space before the
            // model-to-world transform.
            modelToWorld = Matrix4.CreateScale(Scale.X, Scale.Y, Scale.Z) * modelToWorld;

            // Shader
            var shader = sceneMgr.ShaderManager.Get(ActiveShaderID);
            // A missing shader skips the whole draw for this frame after logging.
            if (shader == null)
            {
                log.ErrorFormat("Could not draw CADModel, shader not found!");
                return;
            }

            // Activate shader and bind transformations
            shader.Use();
            // The Transformations block is tied to its binding point and the caller's UBO is bound
            // to the same point, which is how view and projection reach the vertex shader.
            shader.SetTransformModelToWorld(modelToWorld);
            shader.BindUniformBlockToBindingPoint("Transformations", UniformBufferObject.BINDING_POINT_TRANSFORMATIONS);
            GL.BindBufferBase(BufferRangeTarget.UniformBuffer, UniformBufferObject.BINDING_POINT_TRANSFORMATIONS, trafoBuffer.Index);

            // Material
            // Bind the material uniform buffer to the binding point which is used by the material uniform block
            shader.BindUniformBlockToBindingPoint("Material", UniformBufferObject.BINDING_POINT_MATERIAL);

            // Set other parameters
            shader.SetUniform1("vizMode", VizModeToShader(vizMode));

            // The flat program skips the lights block, the normal matrix and the camera position,
            // so none of them is set for it.
            if (ActiveShaderID != ShaderIDFlat)
            {
                // The flat shader uses no lighting and has no normals
                shader.BindUniformBlockToBindingPoint("SceneLights", UniformBufferObject.BINDING_POINT_LIGHTS);
                // Supplies the light positions, colors, count and ambient strength read by the
                // simple and PBR programs.
                GL.BindBufferBase(BufferRangeTarget.UniformBuffer, UniformBufferObject.BINDING_POINT_LIGHTS, sceneMgr.LightBuffer.Index);

                // norma = mat3(transpose(inverse(transform)));
                var transform_mat3 = new Matrix3(modelToWorld.Inverted());
                // Transpose=true ist wichtig, da OpenTK beim Speichern von Matrix4 in Matrix3 die Matrix transponiert!
                shader.SetUniformMatrix3("normalTrafo", true, ref transform_mat3);
                // The camera position gives the view direction for specular and Fresnel terms.
                shader.SetUniform3("viewPos", sceneMgr.Camera.Position.ToOpenGL());
            }

            // Buffer
            GL.BindBuffer(BufferTarget.ArrayBuffer, m_vertexBufferObject);
            // Binding the VAO restores the attribute layout that Load recorded for this buffer.
            GL.BindVertexArray(m_vertexArrayObject);

            // Back-Face-Culling:
            // Glatte / flache Normalen
            if (IsCullingEnabled)
            {
                GL.Enable(EnableCap.CullFace);
                GL.CullFace(CullFaceMode.Back);
                // With the flip flag set, clockwise triangles count as front faces, so back-face
                // culling removes the opposite set of triangles.
                GL.FrontFace(m_isMeshFlipped ? FrontFaceDirection.Cw : FrontFaceDirection.Ccw);
            }
            else
            {
                // With culling off, both sides of every triangle are rasterized.
                GL.Disable(EnableCap.CullFace);
            }

            // Draw vertices of all materials
            // (materials with shared texture maps are already grouped together)
            foreach (var matIndexPair in m_materialIndices)
            {
                // Each material is activated, then its contiguous vertex range from
                // BuildVertexBuffer is drawn as triangles, three vertices per triangle.
                matIndexPair.Key.Use();
                var start = matIndexPair.Value.Item1;
                var count = matIndexPair.Value.Item2;
                GL.DrawArrays(PrimitiveType.Triangles, start, count);
            }
        }

        /// <summary>
        /// Builds GPU data only on the first call after construction or Unload; later changes to
        /// Patches are not uploaded until Unload and Load run again.
        /// </summary>
        public void Load()
        {
            if (m_isLoaded == false)
            {
                // The shader is needed here only to look up attribute locations in its program.
                var shader = SceneManager.Instance.ShaderManager.Get(ActiveShaderID);

                if (shader == null)
                {
                    log.ErrorFormat("Could not load CADModel, shader \"{0}\" not found!", ActiveShaderID);
                    return;
                }

                // BuildVertexBuffer also replaces m_materialIndices, which keeps the draw ranges
                // in step with the data uploaded next.
                float[] vertices = BuildVertexBuffer().ToArray();

                // Vertex array
                m_vertexBufferObject = GL.GenBuffer();

                GL.BindBuffer(BufferTarget.ArrayBuffer, m_vertexBufferObject);
                // The size is in bytes: for example 300 vertices times 11 floats times 4 bytes
                // gives 13200 bytes.
                GL.BufferData(BufferTarget.ArrayBuffer, vertices.Length * sizeof(float), vertices, BufferUsageHint.StaticDraw);

                // Generate vertex array object
                m_vertexArrayObject = GL.GenVertexArray();
                // The VAO is bound while the VBO is still bound to ArrayBuffer, so the attribute
                // pointers below are recorded in the VAO against this buffer.
                GL.BindVertexArray(m_vertexArrayObject);


                // Get attribute locations, build vertex attributes and enable them
                var attrib_position = GL.GetAttribLocation(shader.ProgramIndex, "inPosition");
                var attrib_normal = GL.GetAttribLocation(shader.ProgramIndex, "inNormal");
                var attrib_vertColor = GL.GetAttribLocation(shader.ProgramIndex, "inVertColor");
                // Each location comes from the program of the active shader, so the layout matches
                // that program's input names.
                var attrib_texCoord = GL.GetAttribLocation(shader.ProgramIndex, "inTexCoord");
                // Stride is 11 floats (44 bytes); position, normal, color and texcoord start at
                // byte offsets 0, 12, 24 and 36.
                GL.VertexAttribPointer(attrib_position, 3, VertexAttribPointerType.Float, false, m_vboSize*sizeof(float), 0);
                GL.VertexAttribPointer(attrib_normal, 3, VertexAttribPointerType.Float, false, m_vboSize*sizeof(float), 3*sizeof(float));
                GL.VertexAttribPointer(attrib_vertColor, 3, VertexAttribPointerType.Float, false, m_vboSize*sizeof(float), 6*sizeof(float));
                GL.VertexAttribPointer(attrib_texCoord, 2, VertexAttribPointerType.Float, false, m_vboSize*sizeof(float), 9*sizeof(float));
                GL.EnableVertexAttribArray(attrib_position);
                GL.EnableVertexAttribArray(attrib_normal);
                GL.EnableVertexAttribArray(attrib_vertColor);
                GL.EnableVertexAttribArray(attrib_texCoord);

                // Set only after every GL object and attribute is in place; an early return above
                // leaves the model unloaded.
                m_isLoaded = true;
            }
        }

        /// <summary>
        /// Groups patches by material, interleaves 11 floats per vertex into one list, and records
        /// each material's start vertex and vertex count.
        /// </summary>
        private List<float> BuildVertexBuffer()
        {
            // Combine all mesh parts of same material;
            // materials with shared textures can be already drawn;
            // therefore only switch textures when needed

            var fallbackMaterial = MaterialManager.Instance.FallbackMaterial;

            // Patches without a material share the fallback material's group. A HashSet per
            // material means a patch equal to one already in its group is emitted only once.
            Dictionary<ShaderMaterial, HashSet<Patch>> meshPartsByMaterial = new Dictionary<ShaderMaterial, HashSet<Patch>>();
            foreach (Patch patch in Patches)
            {
                ShaderMaterial mat = patch.material;
                // The material is read again here rather than through mat, and a null material is
                // replaced by the fallback.
                if (patch.material == null)
                {
                    mat = fallbackMaterial;
                }

                // The first patch seen for a material creates that material's group.
                if (!meshPartsByMaterial.ContainsKey(mat))
                {
                    meshPartsByMaterial.Add(mat, new HashSet<Patch>());
                }
                meshPartsByMaterial[mat].Add(patch);
            }

            Dictionary<ShaderMaterial, Tuple<int, int>> materialIndices = new Dictionary<ShaderMaterial, Tuple<int, int>>();
            List<float> result = new List<float>();
            // Each group's vertices are written as one contiguous block, so one DrawArrays call
            // per material covers all of its patches.
            foreach (var kvp in meshPartsByMaterial)
            {
                var material = kvp.Key;
                var parts = kvp.Value;

                // One index specifies an array of m_vboSize floats.
                // (int)result.Count/m_vboSize returns the current index.
                int startIndex = result.Count / m_vboSize;

                // Every vertex of every polygon is written in order, so each polygon is expected
                // to contribute whole triangles.
                foreach (var part in parts)
                {
                    foreach (var poly in part.polys)
                    {
                        foreach (var vert in poly.Verts)
                        {
                            // Position is stored as (x, z, -y), a rotation about the X axis that
                            // turns the source Z axis into the GL Y axis; (1, 2, 3) becomes (1, 3,
                            // -2).
                            result.Add(vert.Pos.x);
                            result.Add(vert.Pos.z);
                            result.Add(-vert.Pos.y);
                            // Normals get the same swap as positions so lighting stays consistent
                            // with the rotated geometry.
                            result.Add(vert.Nor.x);
                            result.Add(vert.Nor.z);
                            result.Add(-vert.Nor.y);
                            // Vertex color is copied unchanged; the shaders use it when the
                            // material sets useVertexColors.
                            result.Add(vert.Col.x);
                            result.Add(vert.Col.y);
                            result.Add(vert.Col.z);
                            // Texture coordinates are always written as zero.
                            result.Add(0.0f);
                            result.Add(0.0f);
                        }
                    }
                }

                // Example: 264 floats before this group gives start 24; adding 9 vertices makes
                // 363 floats, 363 / 11 = 33, so the count is 9.
                var numVertsForMaterial = result.Count / m_vboSize - startIndex;

                // Draw of OpenGL
                if (numVertsForMaterial > 0)
                {
                    // Materials whose patches have no vertices get no entry, so Draw never
                    // activates them.
                    materialIndices.Add(material, new Tuple<int, int>(startIndex, numVertsForMaterial));
                }
            }

            // Replaced as a whole rather than merged, so entries from an earlier build cannot
            // survive.
            m_materialIndices = materialIndices;
            return result;
        }

        /// <summary>
        /// Releases the GL objects but keeps Patches and the material ranges, so a later Load can
        /// rebuild from the same data.
        /// </summary>
        public void Unload()
        {
            if (m_isLoaded)
            {
                // Cleared first so that Draw stops using the handles that are deleted below.
                m_isLoaded = false;

                // Finally, unbind all buffers before deleting them
                GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
                GL.BindVertexArray(0);
                // Also unbinds the shader program that Draw left active.
                GL.UseProgram(0);

                if (m_vertexBufferObject >= 0)
                {
                    GL.DeleteBuffer(m_vertexBufferObject);
                }
                if (m_vertexArrayObject >= 0)
                {
                    GL.DeleteVertexArray(m_vertexArrayObject);
                }
            }
        }

        /// <summary>
        /// Map the VizMode enumeration to the integer values that are interpreted by the shader.
        /// </summary>
        /// <param name="vizMode"></param>
        /// <returns></returns>
        protected static int VizModeToShader(VizMode vizMode)
        {
            // These integers are the codes the fragment shaders compare against; the shaders here
            // react only to 4 (selected) and 5 (highlighted).
            switch (vizMode)
            {
                case VizMode.Smooth: return 0;
                case VizMode.Solid: return 1;
                case VizMode.WireFrame: return 2;
                case VizMode.XRay: return 3;
                case VizMode.Selected: return 4;
                case VizMode.Highlighted: return 5;
                case VizMode.Whiteout: return 6;
            }
            // Any value without a case maps to 0, the smooth mode.
            return 0;
        }

        /// <summary>
        /// Builds three programs that share one vertex shader and registers them plus the default
        /// ID. All three are constructed before any Set call, so an exception during construction
        /// leaves none registered; it is logged and not rethrown.
        /// </summary>
        public static void RegisterDefaultShaders(ShaderManager shaderManager)
        {
            try
            {
                // Create new shaders
                var shaderDefaultFlat = new Shader(ShaderIDFlat, m_defaultVertexShaderCode, m_flatFragmentShaderCode);
                var shaderDefaultSimple = new Shader(ShaderIDSimple, m_defaultVertexShaderCode, m_simpleFragmentShaderCode);
                var shaderPBR = new Shader(ShaderIDPBR, m_defaultVertexShaderCode, m_PBRFragmentShaderCode);

                // Add shader to shader dictionary
                shaderManager.Set(shaderDefaultFlat.ID, shaderDefaultFlat);
                shaderManager.Set(shaderDefaultSimple.ID, shaderDefaultSimple);
                shaderManager.Set(shaderPBR.ID, shaderPBR);
                // The default ID points to the same PBR shader instance, not to a copy.
                shaderManager.Set(ShaderIDDefault, shaderPBR);
            }
            catch (Exception e)
            {
                log.Error("Could not register default CADModel shaders", e);
            }
        }

        // Default Shaders
        protected static readonly string m_defaultVertexShaderCode = @"
            #version 140

            in vec3 inPosition;
            in vec2 inTexCoord;
            in vec3 inVertColor;
            in vec3 inNormal;

            uniform mat4 model;
            // model to view matrix for the normals
            uniform mat3 normalTrafo;

            layout(std140) uniform Transformations
            {
	            mat4 view;
	            mat4 projection;
            };

            out vec2 texCoord;
            out vec3 vertColor;
            out vec3 normal;
            // position of the fragment in world space
            out vec3 fragPos;

            void main(void)
            {
	            gl_Position = projection * view * model * vec4(inPosition, 1.0);
	            fragPos = vec3(model * vec4(inPosition, 1.0));

	            normal = normalTrafo * inNormal;

	            texCoord = inTexCoord;
	            vertColor = inVertColor;
            }
        ";

        /// <summary>
        /// Unlit shading: the color is the material diffuse or the vertex color, raised to 2.2,
        /// scaled by 4 when selected or 2 when highlighted, then tone-mapped with c/(c+1) and
        /// raised to 1/2.2. A white surface in normal mode therefore shows at about 0.73, because
        /// 1/(1+1) = 0.5 and 0.5^(1/2.2) ≈ 0.73.
        /// </summary>
        private static readonly string m_flatFragmentShaderCode = @"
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
                if(useVertexColors == 0)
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

        /// <summary>
        /// Phong shading over up to 10 lights: ambientStrength times ambient, plus per-light
        /// diffuse and 0.1-weighted specular, divided by the squared light distance measured in
        /// units of 1000, so a light 2000 units away contributes at 0.25. In vertex-color mode the
        /// diffuse and ambient colors come from the vertex and specular is 0.2 of it. The base
        /// multiplier is 0.5 before the selected or highlighted boost, followed by the same tone
        /// mapping and gamma as the flat shader.
        /// </summary>
        private static readonly string m_simpleFragmentShaderCode = @"
            #version 140

            out vec4 outputColor;

            in vec2 texCoord;
            in vec3 vertColor;
            in vec3 normal;
            // position of the fragment in world space
            in vec3 fragPos;

            // lights
            layout(std140) uniform SceneLights
            {
	            vec3 lightPositions[10];
	            vec3 lightColors[10];
	            int lightCount;
	            float ambientStrength;
            };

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
            // camera position
            uniform vec3 viewPos;

            void main(void)
            {
	            // Visualization mode, e.g. highlighted etc.
                // Das Licht ist im Vergleich zum PBR-Shader zu hell, daher ein geringerer Startwert
                float lightMultiplier = 0.5;
                if(vizMode == 4) // selected (mouse dragging)
                {
                    lightMultiplier *= 4;
                }
                else if(vizMode == 5) // highlighted (mouse hovering over)
                {
                    lightMultiplier *= 2;
                }

	            // Shading: Phong
                // https://learnopengl.com/Lighting/Basic-Lighting
	            vec3 norm = normalize(normal);

	            vec3 ambient = ambientCol;
	            vec3 diffuse = diffuseCol;
	            vec3 specular = specularCol;

                // Fallback: Use vertex colors if material is not defined
                if(useVertexColors != 0)
                {
                    diffuse = vertColor;
                    ambient = diffuse;
                    specular = 0.2 * diffuse;
                }

                // gamma correct colors
                ambient = pow(ambient, vec3(2.2));
	            diffuse = pow(diffuse, vec3(2.2));
	            specular = pow(specular, vec3(2.2));

	            vec3 viewDir = normalize(viewPos - fragPos);

	            vec3 color = ambientStrength * ambient;
	            for(int i = 0; i < lightCount; ++i)
                {
		            // Light distance falloff
		            float distance    = length(lightPositions[i] - fragPos) / 1000;
                    float attenuation = 1.0 / (distance * distance);

		            // diffuse
		            vec3 lightDir = normalize(lightPositions[i] - fragPos);
		            float diff = max(dot(norm, lightDir), 0.0);
		            vec3 diffuseLight = diff * lightColors[i] * diffuse;

		            // specular
		            vec3 reflectDir = reflect(-lightDir, norm);
		            float spec = pow(max(dot(viewDir, reflectDir), 0.0), specularExponent);
		            vec3 specularLight = 0.1 * spec * lightColors[i] * specular;

		            color += (diffuseLight + specularLight) * attenuation;
	            }

	            // Apply vizmode
	            color = lightMultiplier * color;

	            // gamma correction
                color = color / (color + vec3(1.0));
                color = pow(color, vec3(1.0/2.2));

                outputColor = vec4(color, 1.0);
            }
        ";

        /// <summary>
        /// Cook-Torrance shading with a GGX distribution, a Smith geometry term using k =
        /// (roughness + 1)^2 / 8, and Schlick Fresnel whose base reflectance 0.04 moves toward the
        /// albedo by metallic. Light attenuation, the 0.0001 term that keeps the specular
        /// denominator above zero, the constant ambient occlusion of 1, and the tone mapping and
        /// gamma steps shape the final color; the selected and highlighted multipliers match the
        /// flat shader.
        /// </summary>
        private static readonly string m_PBRFragmentShaderCode = @"
            #version 140

            out vec4 outputColor;

            in vec2 texCoord;
            in vec3 vertColor;
            in vec3 normal;
            // position of the fragment in world space
            in vec3 fragPos;

            // lights
            layout(std140) uniform SceneLights
            {
	            vec3 lightPositions[10];
	            vec3 lightColors[10];
	            int lightCount;
	            float ambientStrength;
            };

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
            float ao = 1; // ambient occlusion factor

            // shading mode: highlighted etc.
            uniform int vizMode;
            // camera position
            uniform vec3 viewPos;

            const float PI = 3.14159265359;

            float DistributionGGX(vec3 N, vec3 H, float roughness)
            {
                float a      = roughness*roughness;
                float a2     = a*a;
                float NdotH  = max(dot(N, H), 0.0);
                float NdotH2 = NdotH*NdotH;

                float num   = a2;
                float denom = (NdotH2 * (a2 - 1.0) + 1.0);
                denom = PI * denom * denom;

                return num / denom;
            }

            float GeometrySchlickGGX(float NdotV, float roughness)
            {
                float r = (roughness + 1.0);
                float k = (r*r) / 8.0;

                float num   = NdotV;
                float denom = NdotV * (1.0 - k) + k;

                return num / denom;
            }

            float GeometrySmith(vec3 N, vec3 V, vec3 L, float roughness)
            {
                float NdotV = max(dot(N, V), 0.0);
                float NdotL = max(dot(N, L), 0.0);
                float ggx2  = GeometrySchlickGGX(NdotV, roughness);
                float ggx1  = GeometrySchlickGGX(NdotL, roughness);

                return ggx1 * ggx2;
            }

            vec3 fresnelSchlick(float cosTheta, vec3 F0)
            {
                return F0 + (1.0 - F0) * pow(clamp(1.0 - cosTheta, 0.0, 1.0), 5.0);
            }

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

                // Select base color: from material or vertex colors
                vec3 albedo = diffuseCol;
                if(useVertexColors != 0)
                {
                    // Fallback: Use vertex colors if material is not defined
                    albedo = vertColor;
                }
                // gamma correct the material color
                albedo = pow(albedo, vec3(2.2));

	            // Shading: PBR (Cook-Torrance)
	            // https://learnopengl.com/PBR/Lighting

	            // normal
	            vec3 N = normalize(normal);
	            // view direction
	            vec3 V = normalize(viewPos - fragPos);

	            vec3 F0 = vec3(0.04);
                F0 = mix(F0, albedo, metallic);

	            // reflectance equation
                vec3 Lo = vec3(0.0);
                for(int i = 0; i < lightCount; ++i)
                {
                    // calculate per-light radiance
                    vec3 L = normalize(lightPositions[i] - fragPos);
                    vec3 H = normalize(V + L);
                    float distance    = length(lightPositions[i] - fragPos) / 1000;
                    float attenuation = 1.0 / (distance * distance);
                    vec3 radiance     = lightColors[i] * attenuation;

                    // cook-torrance brdf
                    float NDF = DistributionGGX(N, H, roughness);
                    float G   = GeometrySmith(N, V, L, roughness);
                    vec3 F    = fresnelSchlick(max(dot(H, V), 0.0), F0);

                    vec3 kS = F;
                    vec3 kD = vec3(1.0) - kS;
                    kD *= 1.0 - metallic;

                    vec3 numerator    = NDF * G * F;
                    float denominator = 4.0 * max(dot(N, V), 0.0) * max(dot(N, L), 0.0) + 0.0001;
                    vec3 specular     = numerator / denominator;

                    // add to outgoing radiance Lo
                    float NdotL = max(dot(N, L), 0.0);
                    Lo += (kD * albedo / PI + specular) * radiance * NdotL;
                }

                vec3 ambient = vec3(ambientStrength) * albedo * ao;
                vec3 color = ambient + Lo;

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
