/*
 * Packs up to ten point lights and an ambient strength into a uniform buffer block for the
 * shaders. Create sizes the GPU buffer from BufferLength. Each SetLights call then fills a
 * LightsData struct, marshals it to bytes and writes them from offset 0. Positions and colors sit
 * on 16-byte strides so each vec3 lands where a std140 uniform block expects it, and the light
 * count and ambient value follow them.
 */
using System.Runtime.InteropServices;
using static RobotControl.Scene.SceneManager;

namespace RobotControl.Visualization.Material
{
    public class LightsBuffer : UniformBufferObject
    {
        /// <summary>
        /// Upper bound on lights sent to the shader; the struct has exactly this many position and
        /// color slots, and SetLights clamps the count to it.
        /// </summary>
        public static readonly int PointLightsCountMax = 10;

        /// <summary>
        /// The buffer uses the DynamicDraw hint, which matches data that SetLights rewrites
        /// repeatedly.
        /// </summary>
        public LightsBuffer()
            : base(OpenTK.Graphics.OpenGL.BufferUsageHint.DynamicDraw)
        {
        }

        /// <summary>
        /// Each light takes 32 bytes (a 16-byte position slot and a 16-byte color slot), then 4
        /// bytes for the count and 4 for ambient strength: 32 * 10 + 4 + 4 = 328 bytes.
        /// </summary>
        private int BufferLength => (32 * PointLightsCountMax) + 4 + 4;

        public void Create()
        {
            Create(BufferLength);
        }

        /// <summary>
        /// Copies the first ten lights into their fixed slots, and lights past the tenth are
        /// dropped. Unused slots stay zero from the default struct. Returns whatever SetData
        /// reports for the upload, and a null array throws on Length.
        /// </summary>
        public bool SetLights(Light[] lights, float ambientBrightness)
        {
            LightsData data = new LightsData();

            if (lights.Length > 0)
            {
                // Only positions go through the ToOpenGL conversion before ToOpenTK; colors are
                // copied as they are.
                data.lightPos1 = lights[0].Position.ToOpenGL().ToOpenTK();
                data.lightCol1 = lights[0].ColorStrength.ToOpenTK();
            }

            if (lights.Length > 1)
            {
                data.lightPos2 = lights[1].Position.ToOpenGL().ToOpenTK();
                data.lightCol2 = lights[1].ColorStrength.ToOpenTK();
            }

            if (lights.Length > 2)
            {
                data.lightPos3 = lights[2].Position.ToOpenGL().ToOpenTK();
                data.lightCol3 = lights[2].ColorStrength.ToOpenTK();
            }

            if (lights.Length > 3)
            {
                data.lightPos4 = lights[3].Position.ToOpenGL().ToOpenTK();
                data.lightCol4 = lights[3].ColorStrength.ToOpenTK();
            }

            if (lights.Length > 4)
            {
                data.lightPos5 = lights[4].Position.ToOpenGL().ToOpenTK();
                data.lightCol5 = lights[4].ColorStrength.ToOpenTK();
            }

            if (lights.Length > 5)
            {
                data.lightPos6 = lights[5].Position.ToOpenGL().ToOpenTK();
                data.lightCol6 = lights[5].ColorStrength.ToOpenTK();
            }

            if (lights.Length > 6)
            {
                data.lightPos7 = lights[6].Position.ToOpenGL().ToOpenTK();
                data.lightCol7 = lights[6].ColorStrength.ToOpenTK();
            }

            if (lights.Length > 7)
            {
                data.lightPos8 = lights[7].Position.ToOpenGL().ToOpenTK();
                data.lightCol8 = lights[7].ColorStrength.ToOpenTK();
            }

            if (lights.Length > 8)
            {
                data.lightPos9 = lights[8].Position.ToOpenGL().ToOpenTK();
                data.lightCol9 = lights[8].ColorStrength.ToOpenTK();
            }

            if (lights.Length > 9)
            {
                data.lightPos10 = lights[9].Position.ToOpenGL().ToOpenTK();
                data.lightCol10 = lights[9].ColorStrength.ToOpenTK();
            }

            // The shader gets the number of valid slots: with 12 lights this is Min(10, 12) = 10,
            // and with an empty array it is 0 and every slot stays zero.
            data.lightCount = System.Math.Min(PointLightsCountMax, lights.Length);
            data.ambientStrength = ambientBrightness;

            byte[] data_bytes = data.ToByteArray();

            // Writing at offset 0 replaces the whole block at once, overwriting the previous
            // lights.
            return SetData(data_bytes, 0);
        }

        [StructLayout(LayoutKind.Explicit, Size = 136)]
        private struct LightsData
        {
            /// <summary>
            /// Each vec3 occupies a 16-byte slot although it holds 12 bytes, so every field starts
            /// at a multiple of 16: lightPos2 at 16, and lightCol1 at 160 after ten positions.
            /// </summary>
            [FieldOffset(0)] public OpenTK.Vector3 lightPos1;
            [FieldOffset(16)] public OpenTK.Vector3 lightPos2;
            [FieldOffset(32)] public OpenTK.Vector3 lightPos3;
            [FieldOffset(48)] public OpenTK.Vector3 lightPos4;
            [FieldOffset(64)] public OpenTK.Vector3 lightPos5;
            [FieldOffset(80)] public OpenTK.Vector3 lightPos6;
            [FieldOffset(96)] public OpenTK.Vector3 lightPos7;
            [FieldOffset(112)] public OpenTK.Vector3 lightPos8;
            [FieldOffset(128)] public OpenTK.Vector3 lightPos9;
            [FieldOffset(144)] public OpenTK.Vector3 lightPos10;
            [FieldOffset(160)] public OpenTK.Vector3 lightCol1;
            [FieldOffset(176)] public OpenTK.Vector3 lightCol2;
            [FieldOffset(192)] public OpenTK.Vector3 lightCol3;
            [FieldOffset(208)] public OpenTK.Vector3 lightCol4;
            [FieldOffset(224)] public OpenTK.Vector3 lightCol5;
            [FieldOffset(240)] public OpenTK.Vector3 lightCol6;
            [FieldOffset(256)] public OpenTK.Vector3 lightCol7;
            [FieldOffset(272)] public OpenTK.Vector3 lightCol8;
            [FieldOffset(288)] public OpenTK.Vector3 lightCol9;
            [FieldOffset(304)] public OpenTK.Vector3 lightCol10;
            /// <summary>
            /// Count and ambient strength follow the twenty vec3 slots at 320 and 324, matching the
            /// 8 trailing bytes counted in BufferLength.
            /// </summary>
            [FieldOffset(320)] public int lightCount;
            [FieldOffset(324)] public float ambientStrength;

            /// <summary>
            /// Marshals the struct through a temporary unmanaged block into a managed byte array;
            /// the finally frees the block even when StructureToPtr or Copy throws.
            /// </summary>
            public byte[] ToByteArray()
            {
                int rawsize = Marshal.SizeOf(this);
                byte[] rawdata = new byte[rawsize];

                System.IntPtr handle = System.IntPtr.Zero;
                try
                {
                    handle = Marshal.AllocHGlobal(rawsize);
                    Marshal.StructureToPtr(this, handle, true);
                    Marshal.Copy(handle, rawdata, 0, rawsize);
                }
                finally
                {
                    Marshal.FreeHGlobal(handle);
                }

                return rawdata;
            }

            /// <summary>
            /// Reverses ToByteArray, and data must hold at least the marshaled size or Marshal.Copy
            /// throws.
            /// </summary>
            public static LightsData FromByteArray(byte[] data)
            {
                LightsData structure = new LightsData();

                int rawsize = Marshal.SizeOf(structure);
                System.IntPtr handle = System.IntPtr.Zero;
                try
                {
                    handle = Marshal.AllocHGlobal(rawsize);
                    Marshal.Copy(data, 0, handle, rawsize);
                    structure = (LightsData)Marshal.PtrToStructure(handle, structure.GetType());
                    return structure;
                }
                finally
                {
                    Marshal.FreeHGlobal(handle);
                }
            }
        }
    }
}
