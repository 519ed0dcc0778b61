/*
 * Wraps one OpenGL shader program built from vertex, optional geometry and fragment source text,
 * and sets its uniform values by name. FromFile reads the source files and returns an unloaded
 * instance. Load must then run with a current OpenGL context to compile, link and bind the
 * program, and Unload deletes those GL objects again. In between, Use binds the program and the
 * SetUniform and SetTransformModelToWorld methods write values into it; glUniform calls act on the
 * program currently in use, so Use has to come first. Uniform and block locations are looked up
 * once per load and cached by name, and each missing name is warned about only once.
 */
using OpenTK;
using OpenTK.Graphics.OpenGL;
using RobotControl.DataTypes;
using RobotControl.Scene;
using RobotControl.Visualization.Material;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RobotControl.Visualization.Material
{
    /// <summary>
    /// Holds the GL handles and cached lookups for a single program; an instance can be loaded and
    /// unloaded repeatedly, each Load starting from the same stored source text.
    /// </summary>
    public class Shader
    {
        /// <summary>
        /// Logger for this class
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// True if no uniform location "model" was found and that message was already shown
        /// </summary>
        private bool m_locationTrafoModelToWorldNotFoundMessageShown = false;

        /// <summary>
        /// ID of the shader program. This ID is different from the shader and program index.
        /// </summary>
        public string ID { get; private set; } = "";

        /// <summary>
        /// Index of the shader program in OpenGL. Will be -1 if the shader is not loaded, or failed to load.
        /// </summary>
        public int ProgramIndex { get; private set; } = -1;

        #region Shader Program Properties

        /// <summary>
        /// Index of the vertex shader in OpenGL
        /// </summary>
        private int m_vertexShaderIndex = -1;

        /// <summary>
        /// Index of the geometry shader in OpenGL
        /// </summary>
        private int m_geometryShaderIndex = -1;

        /// <summary>
        /// Index of the fragment shader in OpenGL
        /// </summary>
        private int m_fragmentShaderIndex = -1;

        /// <summary>
        /// Shader source code for the vertex shader
        /// </summary>
        private readonly string m_vertexShaderSource;

        /// <summary>
        /// Shader source code for the geometry shader
        /// </summary>
        private readonly string m_geometryShaderSource;

        /// <summary>
        /// Shader source code for the fragment shader
        /// </summary>
        private readonly string m_fragmentShaderSource;

        /// <summary>
        /// True if this shader was loaded
        /// </summary>
        private bool m_isLoaded = false;

        /// <summary>
        /// Index for the model to world transformation uniform matrix
        /// </summary>
        private int m_locationTrafoModelToWorld = -1;

        /// <summary>
        /// Name of the uniform variable that holds the 'model' transformation from model into world space
        /// </summary>
        public string TrafoModelName { get; set; } = "model";

        #endregion

        /// <summary>
        /// List of uniform names for which we already showed an error message that the uniform was not found
        /// We only want to show this message once, not every frame, so we add the uniform names that are not found to this list
        /// </summary>
        private readonly HashSet<string> m_uniformNotFoundLogged = new HashSet<string>();

        /// <summary>
        /// Dictionary of uniform locations. Caches the value returned from glUniformLocation().
        /// This dictionary is cleared on unloading the shader!
        /// </summary>
        private readonly Dictionary<string, int> m_uniformLocations = new Dictionary<string, int>();

        /// <summary>
        /// Dictionary of uniform block locations. Caches the value returned from glGetUniformBlockIndex().
        /// This dictionary is cleared on unloading the shader!
        /// </summary>
        private readonly Dictionary<string, int> m_uniformBlockLocations = new Dictionary<string, int>();

        /// <summary>
        /// Create a new Shader.
        /// </summary>
        /// <param name="id">Shader program ID</param>
        /// <param name="vertexShaderSource">Source for the vertex shader</param>
        /// <param name="fragmentShaderSource">Source for the fragment shader</param>
        public Shader(string id, string vertexShaderSource, string fragmentShaderSource)
        {
            // The geometry source stays null here, so Load skips the geometry stage for shaders
            // built this way.
            ID = id;
            m_vertexShaderSource = vertexShaderSource;
            m_fragmentShaderSource = fragmentShaderSource;
        }

        /// <summary>
        /// Create a new Shader
        /// </summary>
        /// <param name="id"></param>
        /// <param name="vertexShaderSource"></param>
        /// <param name="geometryShaderSource"></param>
        /// <param name="fragmentShaderSource"></param>
        public Shader(string id, string vertexShaderSource, string geometryShaderSource, string fragmentShaderSource)
        {
            // A null or empty geometry source makes this behave like the two-stage constructor.
            ID = id;
            m_vertexShaderSource = vertexShaderSource;
            m_geometryShaderSource = geometryShaderSource;
            m_fragmentShaderSource = fragmentShaderSource;
        }

        /// <summary>
        /// Load a shader and its vertex shader from files
        /// </summary>
        /// <param name="id">Shader program identifier like "normalMapping"</param>
        /// <param name="vertexShaderFile">Path to the vertex shader</param>
        /// <param name="fragmentShaderFile">Path to the fragment shader</param>
        /// <param name="trafoModelName">Name of the uniform matrix variable that holds the 'model' tranformation to world space</param>
        public static Shader FromFile(string id, string vertexShaderFile, string fragmentShaderFile, string trafoModelName = "model")
        {
            // Both files are checked before either is read, so a missing file gives a logged error
            // and a null result instead of an exception.
            if(!File.Exists(vertexShaderFile))
            {
                log.ErrorFormat("Could not load shader \"{0}\", vertex shader file \"{1}\" not found",
                    id,
                    vertexShaderFile
                );
                return null;
            }

            if (!File.Exists(fragmentShaderFile))
            {
                log.ErrorFormat("Could not load shader \"{0}\", fragment shader file \"{1}\" not found",
                    id,
                    fragmentShaderFile
                );
                return null;
            }

            try
            {
                // Reading can still fail, for example if a file is locked or removed after the
                // existence check; the catch turns any such exception into a logged error and a
                // null result.
                string vertexShaderSource = File.ReadAllText(vertexShaderFile);
                string fragmentShaderSource = File.ReadAllText(fragmentShaderFile);

                Shader shader = new Shader(
                    id,
                    vertexShaderSource,
                    fragmentShaderSource
                );

                // No constructor takes the uniform name, so it is set afterwards; Load reads it
                // when looking up the model matrix location, so it must be set before Load.
                shader.TrafoModelName = trafoModelName;

                // The shader is returned unloaded; no OpenGL call has been made yet.
                return shader;
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not load shader \"{0}\": {1}",
                    id,
                    e.Message
                );
                return null;
            }
        }

        /// <summary>
        /// Compile and load the vertex and fragment shader.
        /// 
        /// On error an error will be logged.
        /// For OpenGL shader compilation logs there will be debug output.
        /// </summary>
        public void Load()
        {
            // A second Load without an Unload in between does nothing, so GL objects are not
            // created twice.
            if (m_isLoaded)
                return;


            log.InfoFormat("Loading shader \"{0}\"...", ID);

            // Clearing the set lets each missing uniform be warned about once again for this load,
            // since the newly linked program may expose different uniforms.
            m_uniformNotFoundLogged.Clear();

            // Load and compile the geometry shader
            if (!string.IsNullOrEmpty(m_geometryShaderSource))
            {
                // Compiled only when a geometry source exists; otherwise m_geometryShaderIndex
                // keeps -1 and the attach step below skips it.
                m_geometryShaderIndex = GL.CreateShader(ShaderType.GeometryShader);
                GL.ShaderSource(m_geometryShaderIndex, m_geometryShaderSource);
                GL.CompileShader(m_geometryShaderIndex);

                // Compile status is not queried; any info log text, warnings and errors alike, is
                // written at debug level and loading goes on with the next stage.
                string GeometryShaderInfo = GL.GetShaderInfoLog(m_geometryShaderIndex);
                if (!string.IsNullOrEmpty(GeometryShaderInfo))
                {
                    log.DebugFormat("Geometry Shader compilation log for shader \"{0}\": {1}",
                        ID,
                        GeometryShaderInfo
                    );
                }
            }

            // Load and compile the vertex shader
            m_vertexShaderIndex = GL.CreateShader(ShaderType.VertexShader);
            GL.ShaderSource(m_vertexShaderIndex, m_vertexShaderSource);
            GL.CompileShader(m_vertexShaderIndex);

            string vertexShaderInfo = GL.GetShaderInfoLog(m_vertexShaderIndex);
            if(!string.IsNullOrEmpty(vertexShaderInfo))
            {
                log.DebugFormat("Vertex Shader compilation log for shader \"{0}\": {1}",
                    ID,
                    vertexShaderInfo
                );
            }

            // Load and compile the fragment shader
            m_fragmentShaderIndex = GL.CreateShader(ShaderType.FragmentShader);
            GL.ShaderSource(m_fragmentShaderIndex, m_fragmentShaderSource);
            GL.CompileShader(m_fragmentShaderIndex);

            string fragmentShaderInfo = GL.GetShaderInfoLog(m_fragmentShaderIndex);
            if (!string.IsNullOrEmpty(fragmentShaderInfo))
            {
                log.DebugFormat("Fragment Shader compilation log for shader \"{0}\": {1}",
                    ID,
                    fragmentShaderInfo
                );
            }


            ProgramIndex = GL.CreateProgram();
            // A non-negative index means the geometry stage was created above.
            if (m_geometryShaderIndex >= 0)
            {
                GL.AttachShader(ProgramIndex, m_geometryShaderIndex);
            }
            // Vertex and fragment stages are always attached, and the program is linked whatever
            // the compile logs said, so a failed stage shows only in the debug log and later as
            // missing uniforms.
            GL.AttachShader(ProgramIndex, m_vertexShaderIndex);
            GL.AttachShader(ProgramIndex, m_fragmentShaderIndex);
            GL.LinkProgram(ProgramIndex);
            // The program is left bound after Load, so uniforms set right after loading go to this
            // program.
            GL.UseProgram(ProgramIndex);

            // Looked up directly instead of through GetUniformLocation, so it lives in its own
            // field and not in the location cache; -1 means the program has no active uniform with
            // that name.
            m_locationTrafoModelToWorld = GL.GetUniformLocation(ProgramIndex, TrafoModelName);


            if(m_locationTrafoModelToWorld >= 0)
            {
                // Starting from identity places geometry drawn before the first
                // SetTransformModelToWorld call in world space unchanged.
                Matrix4 trafo = Matrix4.Identity;
                GL.UniformMatrix4(m_locationTrafoModelToWorld, false, ref trafo);
            }


            // Reset so that a reloaded program without the model uniform warns again, once.
            m_locationTrafoModelToWorldNotFoundMessageShown = false;
            m_isLoaded = true;
        }

        /// <summary>
        /// Unload (delete) the shader.
        /// 
        /// Does nothing if it was not loaded.
        /// </summary>
        public void Unload()
        {
            // Calling Unload on a shader that is not loaded does nothing.
            if (!m_isLoaded)
                return;

            m_isLoaded = false;

            GL.DeleteProgram(ProgramIndex);

            if (m_geometryShaderIndex >= 0)
                GL.DeleteShader(m_geometryShaderIndex);

            GL.DeleteShader(m_vertexShaderIndex);
            GL.DeleteShader(m_fragmentShaderIndex);

            m_vertexShaderIndex = -1;
            m_fragmentShaderIndex = -1;
            // With ProgramIndex back at -1, GetUniformLocation and GetUniformBlockLocation return
            // -1 until the next Load.
            ProgramIndex = -1;

            // Cached locations belong to the deleted program; clearing them forces fresh lookups
            // against the program linked by the next Load.
            m_uniformLocations.Clear();
            m_uniformBlockLocations.Clear();
        }

        #region Shader usage

        /// <summary>
        /// Use this shader (call glUseProgram())
        /// </summary>
        public void Use()
        {
            // Calling Use before Load logs an error on every call and leaves whatever program was
            // bound in place.
            if (m_isLoaded)
            {
                GL.UseProgram(ProgramIndex);
            }
            else
                log.ErrorFormat("Can not use shader \"{0}\": not loaded",
                    ID
                );
        }

        /// <summary>
        /// Set the  transformation from model into world space in the shader
        /// </summary>
        /// <param name="mat">The transformation matrix</param>
        public void SetTransformModelToWorld(Matrix4 mat)
        {
            // The location comes from Load; when the program has no uniform named TrafoModelName
            // it is -1 and the matrix is dropped.
            if(m_locationTrafoModelToWorld >= 0)
            {
                GL.UniformMatrix4(m_locationTrafoModelToWorld, false, ref mat);
            }
            else
            {
                // The warning appears once per load, not once per frame.
                if(!m_locationTrafoModelToWorldNotFoundMessageShown)
                {
                    m_locationTrafoModelToWorldNotFoundMessageShown = true;
                    log.WarnFormat("Shader \"{0}\": Could not set OpenGL model transformation matrix, uniform location is not defined",
                        ID
                    );
                }
            }
        }

        /// <summary>
        /// Get an uniform location.
        /// This function will cache uniform locations rather than calling GetUniformLocation() each time.
        /// 
        /// This function does not log an error if the uniform name is not found and will return -1.
        /// </summary>
        /// <param name="name">Name of the uniform</param>
        /// <returns>Location of the uniform or -1 if not found.</returns>
        public int GetUniformLocation(string name)
        {
            // Before Load or after Unload ProgramIndex is -1; returning early avoids querying an
            // absent program and keeps that -1 out of the cache.
            if (ProgramIndex < 0)
                return -1;

            // Cached results include -1, so a name missing from the program is queried only once
            // per load, and every later call returns -1 from the dictionary.
            if (m_uniformLocations.ContainsKey(name))
                return m_uniformLocations[name];

            int loc = GL.GetUniformLocation(ProgramIndex, name);
            m_uniformLocations.Add(name, loc);
            
            return loc;
        }

        /// <summary>
        /// Get an uniform block location.
        /// This function will cache uniform block locations rather than calling GetUniformBlockIndex() each time.
        /// 
        /// This function does not log an error if the uniform block name is not found and will return -1.
        /// </summary>
        /// <param name="name">Name of the uniform block</param>
        /// <returns>Location of the uniform block or -1 if not found.</returns>
        public int GetUniformBlockLocation(string name)
        {
            // Same guard and caching as GetUniformLocation, but in a separate dictionary, so a
            // block and a uniform with the same name do not overwrite each other's entry.
            if (ProgramIndex < 0)
                return -1;

            if (m_uniformBlockLocations.ContainsKey(name))
                return m_uniformBlockLocations[name];

            int loc = GL.GetUniformBlockIndex(ProgramIndex, name);
            m_uniformBlockLocations.Add(name, loc);

            return loc;
        }

        /// <summary>
        /// Bind an uniform block to a given binding point
        /// 
        /// Uniform blocks are similar to UBOs, giving better control over the binding points etc.
        /// </summary>
        /// <param name="uniformBlockName">The name of the uniform block</param>
        /// <param name="bindingPoint">The binding point the uniform block will be bound to</param>
        /// <returns>true if successful</returns>
        public bool BindUniformBlockToBindingPoint(string uniformBlockName, int bindingPoint)
        {
            // Goes through the cached block lookup, so a missing block is queried only once per
            // load.
            int loc = GetUniformBlockLocation(uniformBlockName);

            if (loc >= 0)
            {
                // Errors already pending are handed to SceneManager.LogOpenGLErrors under a
                // before-binding message, and only then is GL.GetError read for this call.
                SceneManager.LogOpenGLErrors(
                    string.Format("Error before binding UBO \"{0}\" to shader binding point \"{1}\"",
                        uniformBlockName,
                        bindingPoint
                    )
                );
                // The program is named explicitly here, so unlike the SetUniform methods this
                // works whether or not the program is currently bound.
                GL.UniformBlockBinding(ProgramIndex, loc, bindingPoint);
                ErrorCode error = GL.GetError();

                // Any error reported after the binding is logged every time and makes the method
                // return false.
                if (error != ErrorCode.NoError)
                {
                    log.ErrorFormat("Shader: Failed set uniform block binding \"{0}\": {1}",
                        uniformBlockName,
                        error
                    );

                    return false;
                }

                return true;
            }
            else
                LogUniformBlockNotFound(uniformBlockName);

            // Reached when the block is absent; its warning is logged once per name per load.
            return false;
        }

        /// <summary>
        /// Log that an uniform was not found.
        /// 
        /// Will only log each uniform name once.
        /// </summary>
        /// <param name="uniformName">The uniform name</param>
        private void LogUniformNotFound(string uniformName)
        {
            // The set is shared with LogUniformBlockNotFound and cleared in Load, so each name
            // warns at most once per load, and a uniform and a block with the same name share that
            // single warning.
            if(!m_uniformNotFoundLogged.Contains(uniformName))
            {
                m_uniformNotFoundLogged.Add(uniformName);

                log.WarnFormat("CADModel: Uniform \"{0}\" not found in shader \"{1}\"!",
                    uniformName,
                    ID
                );
            }
        }

        /// <summary>
        /// Log that an uniform block was not found.
        /// 
        /// Will only log each uniform name once.
        /// </summary>
        /// <param name="uniformName">The uniform name</param>
        private void LogUniformBlockNotFound(string uniformName)
        {
            if (!m_uniformNotFoundLogged.Contains(uniformName))
            {
                m_uniformNotFoundLogged.Add(uniformName);

                log.WarnFormat("CADModel: Uniform block \"{0}\" not found in shader \"{1}\"!",
                    uniformName,
                    ID
                );
            }
        }





        /// <summary>
        /// Like every SetUniform overload, this writes to the program currently in use, so Use must
        /// have been called on this shader first; an absent name returns false and warns once.
        /// </summary>
        public bool SetUniform1(string name, float value)
        {
            int loc = GetUniformLocation(name);

            if (loc >= 0)
            {
                GL.Uniform1(loc, value);
                return true;
            }
            else
                LogUniformNotFound(name);

            return false;
        }

        /// <summary>
        /// The int overload is the one to use for sampler and integer uniforms, which OpenGL does
        /// not let a float call set.
        /// </summary>
        public bool SetUniform1(string name, int value)
        {
            int loc = GetUniformLocation(name);

            if (loc >= 0)
            {
                GL.Uniform1(loc, value);
                return true;
            }
            else
                LogUniformNotFound(name);

            return false;
        }

        public bool SetUniform2(string name, float val1, float val2)
        {
            int loc = GetUniformLocation(name);

            if (loc >= 0)
            {
                GL.Uniform2(loc, val1, val2);
                return true;
            }
            else
                LogUniformNotFound(name);

            return false;
        }

        public bool SetUniform3(string name, float val1, float val2, float val3)
        {
            int loc = GetUniformLocation(name);

            if (loc >= 0)
            {
                GL.Uniform3(loc, val1, val2, val3);
                return true;
            }
            else
                LogUniformNotFound(name);

            return false;
        }

        /// <summary>
        /// Passes x, y and z through unchanged, with no axis conversion.
        /// </summary>
        public bool SetUniform3(string name, DataTypes.Vector3 vec)
        {
            return SetUniform3(name, vec.x, vec.y, vec.z);
        }

        public bool SetUniform3(string name, OpenTK.Vector3[] vectors)
        {
            int loc = GetUniformLocation(name);
            
            if (loc >= 0)
            {
                // Flattens the array into consecutive x, y, z triples; for (1,2,3) and (4,5,6)
                // vecData becomes [1,2,3,4,5,6], and an empty array gives an empty buffer.
                float[] vecData = new float[vectors.Length * 3];

                for(int i = 0; i < vectors.Length; ++i)
                {
                    vecData[i * 3] = vectors[i].X;
                    vecData[i * 3 + 1] = vectors[i].Y;
                    vecData[i * 3 + 2] = vectors[i].Z;
                }

                GL.Uniform3(loc, vectors.Length, vecData);

                return true;
            }
            else
                LogUniformNotFound(name);

            return false;
        }

        public bool SetUniformMatrix3(string name, bool transpose, ref OpenTK.Matrix3 mat)
        {
            int loc = GetUniformLocation(name);

            if (loc >= 0)
            {
                GL.UniformMatrix3(loc, transpose, ref mat);

                return true;
            }
            else
                LogUniformNotFound(name);

            return false;
        }

        /// <summary>
        /// For 4×4 uniforms other than the model matrix, which keeps its own location and is set
        /// through SetTransformModelToWorld.
        /// </summary>
        public bool SetUniformMatrix4(string name, bool transpose, ref OpenTK.Matrix4 mat)
        {
            int loc = GetUniformLocation(name);

            if (loc >= 0)
            {
                GL.UniformMatrix4(loc, transpose, ref mat);

                return true;
            }
            else
                LogUniformNotFound(name);

            return false;
        }

        #endregion
    }
}
