/*
 * Wraps one OpenGL uniform buffer whose handle is kept in Index, where -1 means no buffer exists.
 * Create discards any earlier buffer, generates a new one, binds it and allocates a zero-filled
 * store of the requested size. The two SetData overloads then either replace the whole store or
 * overwrite a byte range inside it. Each step binds to the UniformBuffer target first and returns
 * false when the GL error check reports a failure.
 */
namespace RobotControl.Visualization.Material
{
    using OpenTK.Graphics.OpenGL;
    using RobotControl.Scene;
    using System;
    using System.Reflection;

    public class UniformBufferObject
    {
        /// <summary>
        /// Binding point indices for the transformation, material and lights buffers.
        /// </summary>
        public static readonly int BINDING_POINT_TRANSFORMATIONS = 0;
        public static readonly int BINDING_POINT_MATERIAL = 1;
        public static readonly int BINDING_POINT_LIGHTS = 2;

        private readonly BufferUsageHint m_bufferUsageHint;

        public int Index { get; private set; } = -1;

        public UniformBufferObject(BufferUsageHint usageHint)
        {
            m_bufferUsageHint = usageHint;
        }

        protected bool Create(int byteSize)
        {
            Delete();
            // Its result is ignored, so errors left by earlier GL calls do not make Create fail.
            SceneManager.LogOpenGLErrors("Error before creating UBO");
            Index = GL.GenBuffer();
            if (SceneManager.LogOpenGLErrors("UniformBufferObject: Failed to generate buffer:"))
            {
                return false;
            }
            if (!Bind())
            {
                log.WarnFormat("UniformBufferObject: Failed to set default data after generating buffer: failed to bind buffer");
                return false;
            }
            return SetData(new byte[byteSize]);
        }

        public void Delete()
        {
            if (Index >= 0)
            {
                GL.DeleteBuffer(Index);
                // Resetting to -1 makes a repeated Delete do nothing and makes Bind return false.
                Index = -1;
            }
        }

        protected bool Bind()
        {
            if (Index < 0) return false;
            SceneManager.LogOpenGLErrors("Error before binding UBO");
            GL.BindBuffer(BufferTarget.UniformBuffer, Index);
            if (SceneManager.LogOpenGLErrors("UniformBufferObject: Failed to bind buffer:"))
            {
                return false;
            }
            return true;
        }

        protected bool SetData(byte[] data, int offset)
        {
            if (!Bind()) return false;
            // This writes into an existing store, so Create must have allocated at least offset
            // plus data.Length bytes. For example, TransformationBuffer creates 128 bytes and
            // writes its 64-byte projection at offset 64.
            GL.BufferSubData(BufferTarget.UniformBuffer, (IntPtr)offset, data.Length, data);
            var err = GL.GetError();
            if (err != ErrorCode.NoError)
            {
                log.ErrorFormat("UniformBufferObject: Failed to copy buffer sub data: {0}", err);
                return false;
            }
            return true;
        }

        protected bool SetData(byte[] data)
        {
            if (!Bind()) return false;
            // This reallocates the whole store to data.Length bytes, using the usage hint given to
            // the constructor.
            GL.BufferData(BufferTarget.UniformBuffer, data.Length, data, m_bufferUsageHint);
            if (SceneManager.LogOpenGLErrors("UniformBufferObject: Failed to copy buffer data:"))
            {
                return false;
            }
            return true;
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
