/*
 * Keeps one process-wide store of shader materials, grouped into libraries keyed by the material
 * file name they were read from. AddFromOBJ reads a file once, or again after SetMaterialsOld, and
 * merges its materials into the store. GetMaterial looks materials up by library and name, and on
 * a miss hands back a shared fallback material or null. A reader-writer lock guards the
 * dictionaries, so lookups can run side by side while reading files and unloading take exclusive
 * access.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using RobotControl.Visualization.CAD;
using RobotControl.DataTypes;

namespace RobotControl.Visualization.Material
{
    public class MaterialManager
    {
        private static readonly MaterialManager m_instance = new MaterialManager();
        public static MaterialManager Instance { get { return m_instance; } }

        private class MaterialLibrary
        {
            public readonly Dictionary<string, ShaderMaterial> Materials = new Dictionary<string, ShaderMaterial>();
            /// <summary>
            /// SetMaterialsOld sets this flag, and the next AddFromOBJ for the file reads a library
            /// marked old again.
            /// </summary>
            public bool IsOld;
        }

        private readonly Dictionary<string, MaterialLibrary> m_materials = new Dictionary<string, MaterialLibrary>();
        /// <summary>
        /// Holds materials replaced by a re-read until Unload releases them and clears the set; the
        /// HashSet keeps each one only once.
        /// </summary>
        private readonly HashSet<ShaderMaterial> m_materialsToUnload = new HashSet<ShaderMaterial>();
        private readonly ReaderWriterLockSlim m_materialsLock = new ReaderWriterLockSlim();

        public readonly ShaderMaterial FallbackMaterial;

        private MaterialManager()
        {
            FallbackMaterial = new ShaderMaterial();
        }

        /// <summary>
        /// Get a material by library name and material name
        /// </summary>
        /// <param name="libraryName"></param>
        /// <param name="material"></param>
        /// <param name="getFallback"></param>
        /// <returns></returns>
        public ShaderMaterial GetMaterial(string libraryName, string material, bool getFallback)
        {
            m_materialsLock.EnterReadLock();
            try
            {
                // A miss on either the library or the material name ends in the same
                // fallback-or-null choice.
                if (m_materials.TryGetValue(libraryName, out var lib))
                {
                    if (lib.Materials.TryGetValue(material, out var mat))
                    {
                        return mat;
                    }
                }
                if (getFallback)
                {
                    return FallbackMaterial;
                }
                else
                {
                    return null;
                }
            }
            finally
            {
                m_materialsLock.ExitReadLock();
            }
        }

        public void Load()
        {
        }

        public void Unload()
        {
            m_materialsLock.EnterWriteLock();
            try
            {
                // Libraries stay registered after this call, so GetMaterial still returns the same
                // material objects after Unload.
                FallbackMaterial.Unload();
                foreach (var mat in m_materialsToUnload)
                {
                    mat.Unload();
                }
                m_materialsToUnload.Clear();
                foreach (var library in m_materials.Values)
                {
                    foreach (var mat in library.Materials.Values)
                    {
                        mat.Unload();
                    }
                }
            }
            finally
            {
                m_materialsLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Only adds material in the library is different than an already present material with the same name!
        /// </summary>
        /// <param name="lib"></param>
        private void Add(string libraryName, OBJMaterialLibrary lib)
        {
            // Every material of the file goes into a fresh library first. A name repeated within
            // one file makes Dictionary.Add throw an ArgumentException.
            var materialLibrary = new MaterialLibrary();
            foreach (var material in lib.GetAll())
            {
                materialLibrary.Materials.Add(material.name, new ShaderMaterial(material));
            }

            if (!m_materials.ContainsKey(libraryName))
            {
                m_materials.Add(libraryName, materialLibrary);
            }
            else
            {
                // For a known library the fresh one built above is not used; instead each material
                // is merged by name. New names are added, materials that Equals reports as
                // unchanged keep their existing instance, and changed ones are swapped in with the
                // old instance queued for Unload.
                var existingLibrary = m_materials[libraryName];
                existingLibrary.IsOld = false;
                foreach (var material in lib.GetAll())
                {
                    var newmat = new ShaderMaterial(material);
                    if (!existingLibrary.Materials.ContainsKey(material.name))
                    {
                        // add to list of materials if not already in
                        existingLibrary.Materials.Add(material.name, newmat);
                    }
                    else if (!existingLibrary.Materials[material.name].Equals(newmat))
                    {
                        // unload replaced items if different
                        m_materialsToUnload.Add(existingLibrary.Materials[material.name]);
                        existingLibrary.Materials[material.name] = newmat;
                    }
                }
            }
        }

        public void AddFromOBJ(string filename)
        {
            m_materialsLock.EnterWriteLock();
            try
            {
                // A library is read when its file name is not yet known or it has been marked old;
                // otherwise the call does nothing. Add relies on this write lock being held.
                if (!m_materials.TryGetValue(filename, out var mat) || ((mat != null) && mat.IsOld))
                {
                    var lib = new OBJMaterialLibrary();
                    lib.ReadMaterialFile(filename);
                    Add(filename, lib);
                }
            }
            finally
            {
                m_materialsLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Filename for standard obj-materials file
        /// </summary>
        public static string OBJMaterialFileDefault => Path.Combine(PathSingleton.Instance.DataDirectory, "Cell", "materials.txt");

        public void LoadDefaultMaterials()
        {
            AddFromOBJ(OBJMaterialFileDefault);
        }

        /// <summary>
        /// Mark all material libraries as old
        /// </summary>
        public void SetMaterialsOld()
        {
            m_materialsLock.EnterWriteLock();
            try
            {
                foreach (var lib in m_materials.Values)
                {
                    lib.IsOld = true;
                }
            }
            finally
            {
                m_materialsLock.ExitWriteLock();
            }
        }
    }
}
