/*
 * Holds one mesh material as a uniform buffer block and binds it to the material binding point for
 * drawing. Values come from a default gray preset or an OBJ material and live in a MaterialData
 * struct. They reach the GPU only through Load, which Use calls on the first bind. m_isLoaded
 * records whether the GPU buffer exists, so Load allocates once and later calls only rewrite data,
 * while Unload deletes it and lets the next Use recreate it.
 */
using System;
using System.Runtime.InteropServices;
using OpenTK.Graphics.OpenGL;
using RobotControl.Visualization.CAD;

namespace RobotControl.Visualization.Material
{
    public class ShaderMaterial : UniformBufferObject, IEquatable<ShaderMaterial>
    {
        private bool m_isLoaded;
        private MaterialData m_material;

        public ShaderMaterial()
            : base(BufferUsageHint.StaticDraw)
        {
            m_material.ambientCol = new OpenTK.Vector3(0.1f, 0.1f, 0.1f);
            m_material.diffuseCol = new OpenTK.Vector3(0.8f, 0.8f, 0.8f);
            m_material.specularCol = new OpenTK.Vector3(0.1f, 0.1f, 0.1f);
            m_material.specularExponent = 32f;
            m_material.roughness = 0.8f;
            m_material.metallic = 0.0f;
            // 1 turns vertex colors on; the value is stored as an int so it fills a 4-byte shader
            // field.
            m_material.useVertexColors = 1;
        }

        public ShaderMaterial(ObjMaterial objMat)
            : base(BufferUsageHint.StaticDraw)
        {
            m_material.ambientCol = new OpenTK.Vector3(objMat.ka.x, objMat.ka.y, objMat.ka.z);
            m_material.diffuseCol = new OpenTK.Vector3(objMat.kd.x, objMat.kd.y, objMat.kd.z);
            m_material.specularCol = new OpenTK.Vector3(objMat.ks.x, objMat.ks.y, objMat.ks.z);
            m_material.specularExponent = objMat.ns;
            m_material.roughness = objMat.pr;
            m_material.metallic = objMat.pm;
            m_material.useVertexColors = 0;
        }

        /// <summary>
        /// Changes only the CPU copy. Once the buffer is loaded, Load must run again for the shader
        /// to see the new value, because Use does not re-upload while m_isLoaded is set.
        /// </summary>
        public void SetUseVertexColors(bool useVertexColors)
        {
            m_material.useVertexColors = useVertexColors ? 1 : 0;
        }

        public void Use()
        {
            if (!m_isLoaded) Load();
            GL.BindBufferBase(BufferRangeTarget.UniformBuffer, BINDING_POINT_MATERIAL, Index);
        }

        public void Load()
        {
            byte[] data_bytes = m_material.ToByteArray();
            if (!m_isLoaded)
            {
                // The buffer is sized from the marshaled struct only the first time; later Loads
                // reuse it and just overwrite from offset 0.
                Create(data_bytes.Length);
            }
            SetData(data_bytes, 0);
            m_isLoaded = true;
        }

        public void Unload()
        {
            Delete();
            m_isLoaded = false;
        }

        /// <summary>
        /// Compares material values only, not whether either buffer is loaded; a null other throws
        /// on the field access.
        /// </summary>
        public bool Equals(ShaderMaterial other)
        {
            return m_material.Equals(other.m_material);
        }

        /// <summary>
        /// specularExponent sits at offset 44, in the 4 spare bytes after specularCol's 12, since a
        /// std140 block lets a float follow a vec3; the last field ends at 56 + 4 = 60.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Size = 60)]
        private struct MaterialData : IEquatable<MaterialData>
        {
            [FieldOffset(0)] public OpenTK.Vector3 ambientCol;
            [FieldOffset(16)] public OpenTK.Vector3 diffuseCol;
            [FieldOffset(32)] public OpenTK.Vector3 specularCol;
            [FieldOffset(44)] public float specularExponent;
            [FieldOffset(48)] public float roughness;
            [FieldOffset(52)] public float metallic;
            [FieldOffset(56)] public int useVertexColors;

            /// <summary>
            /// Floats are compared exactly, so values that differ only by rounding count as
            /// different materials.
            /// </summary>
            public bool Equals(MaterialData other)
            {
                return
                    ambientCol.Equals(other.ambientCol) &&
                    diffuseCol.Equals(other.diffuseCol) &&
                    specularCol.Equals(other.specularCol) &&
                    specularExponent == other.specularExponent &&
                    roughness == other.roughness &&
                    metallic == other.metallic &&
                    useVertexColors == other.useVertexColors;
            }

            public byte[] ToByteArray()
            {
                int rawsize = Marshal.SizeOf(this);
                byte[] rawdata = new byte[rawsize];

                IntPtr handle = IntPtr.Zero;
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

            public static MaterialData FromByteArray(byte[] data)
            {
                MaterialData structure = new MaterialData();

                int rawsize = Marshal.SizeOf(structure);
                IntPtr handle = IntPtr.Zero;
                try
                {
                    handle = Marshal.AllocHGlobal(rawsize);
                    Marshal.Copy(data, 0, handle, rawsize);
                    structure = (MaterialData)Marshal.PtrToStructure(handle, structure.GetType());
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
