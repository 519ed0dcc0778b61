namespace RobotControl.Visualization.Material
{
    using OpenTK.Graphics.OpenGL;
    using System;
    using System.Runtime.InteropServices;

    // TransformationBuffer is a UniformBufferObject that contains a
    // view and a projection mat4 in that order.
    // This structure results in a nice alternative of setting the projection and
    // view uniforms (for every shader) to bind the buffer once to all shaders.
    // The buffers offset is aligned according to std140.
    public class TransformationBuffer : UniformBufferObject
    {
        public TransformationBuffer() : base(BufferUsageHint.StreamDraw)
        {
        }

        public void Create()
        {
            base.Create(128);
        }

        private static byte[] ToByteArray(OpenTK.Matrix4 mat)
        {
            var size = Marshal.SizeOf(mat);
            byte[] arr = new byte[size];

            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.AllocHGlobal(size);
                Marshal.StructureToPtr(mat, ptr, true);
                Marshal.Copy(ptr, arr, 0, size);
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
            }
            return arr;
        }

        public bool SetView(OpenTK.Matrix4 view)
        {
            View = view;
            byte[] data = ToByteArray(view);
            return SetData(data, 0);
        }

        public bool SetProjection(OpenTK.Matrix4 projection)
        {
            Projection = projection;
            byte[] data = ToByteArray(projection);
            return SetData(data, 64);
        }

        public OpenTK.Matrix4 View
        {
            get;
            private set;
        }

        public OpenTK.Matrix4 Projection
        {
            get;
            private set;
        }
    }
}
