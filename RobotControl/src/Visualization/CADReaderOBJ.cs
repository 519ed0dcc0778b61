/*
 * Reads Wavefront OBJ meshes: v (optionally followed by an r g b vertex colour), vn and f, whose
 * corners may be written v, v/vt, v//vn or v/vt/vn with 1-based or negative (counted back from the
 * last entry) indices. A face with more than three corners is split into a fan of triangles from
 * its first corner. Every o, g and every change of usemtl starts a new patch, so the patches are
 * the parts of the file; the patch is named after its o or g. The materials named by usemtl are
 * taken from the library given by mtllib (a file beside the OBJ file), else from the default
 * library, through the MaterialManager of the scene; without usemtl the scene's fallback material
 * applies. Other statements (vt, s, l, p, ...) and comments are skipped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using log4net;
using RobotControl.DataTypes;
using RobotControl.Visualization.Material;

namespace RobotControl.Visualization
{
    public class CADReaderOBJ : CADReader
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Per patch (same index): the usemtl name and the material library it refers to (null
        /// for the default library).
        /// </summary>
        private readonly List<string> m_patchMaterialNames = new List<string>();
        private readonly List<string> m_patchMaterialLibraries = new List<string>();

        protected override bool Read(string filename)
        {
            m_patchMaterialNames.Clear();
            m_patchMaterialLibraries.Clear();
            if (!File.Exists(filename))
            {
                log.ErrorFormat("Could not read OBJ file {0}: file does not exist", filename);
                return false;
            }

            string directory = filename.Substring(0, filename.LastIndexOfAny(new[] { '\\', '/' }) + 1);
            var positions = new List<Vector3>();
            var colors = new List<Vector3>();
            var normals = new List<Vector3>();

            Patch current = null;
            string groupName = "";
            string materialName = null;
            string materialLibrary = null;
            int skippedFaces = 0;

            foreach (string line in ReadLogicalLines(filename))
            {
                string[] tok = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (tok.Length == 0 || tok[0].StartsWith("#"))
                {
                    continue;
                }

                switch (tok[0])
                {
                    case "v":
                        positions.Add(new Vector3(ParseDouble(tok, 1), ParseDouble(tok, 2), ParseDouble(tok, 3)));
                        colors.Add(tok.Length >= 7 ? new Vector3(ParseDouble(tok, 4), ParseDouble(tok, 5), ParseDouble(tok, 6)) : null);
                        break;

                    case "vn":
                        normals.Add(new Vector3(ParseDouble(tok, 1), ParseDouble(tok, 2), ParseDouble(tok, 3)));
                        break;

                    case "o":
                    case "g":
                        groupName = tok.Length > 1 ? line.Trim().Substring(tok[0].Length).Trim() : "";
                        current = null;
                        break;

                    case "usemtl":
                        string newMaterial = tok.Length > 1 ? line.Trim().Substring(tok[0].Length).Trim() : null;
                        if (newMaterial != materialName)
                        {
                            materialName = newMaterial;
                            current = null;
                        }
                        break;

                    case "mtllib":
                        if (tok.Length > 1)
                        {
                            materialLibrary = directory + line.Trim().Substring(tok[0].Length).Trim();
                        }
                        break;

                    case "f":
                        if (!ReadFace(tok, positions, colors, normals, out List<Polygon> triangles))
                        {
                            skippedFaces++;
                            break;
                        }
                        if (current == null)
                        {
                            current = new Patch();
                            current.name = groupName;
                            Patches.Add(current);
                            m_patchMaterialNames.Add(materialName);
                            m_patchMaterialLibraries.Add(materialLibrary);
                        }
                        current.polys.AddRange(triangles);
                        break;
                }
            }

            if (skippedFaces > 0)
            {
                log.WarnFormat("OBJ file {0}: {1} faces with invalid indices skipped", filename, skippedFaces);
            }

            if (m_patchMaterialNames.Exists(m => m != null))
            {
                try
                {
                    AssignMaterials();
                }
                catch (Exception e)
                {
                    // The geometry stays usable; the patches keep the fallback material.
                    log.WarnFormat("Could not assign the materials of OBJ file {0}: {1}", filename, e.Message);
                }
            }
            return true;
        }

        /// <summary>
        /// The lines of the file, with lines ending in a backslash joined to the next one.
        /// </summary>
        private static IEnumerable<string> ReadLogicalLines(string filename)
        {
            string pending = null;
            foreach (string raw in File.ReadLines(filename))
            {
                string line = pending == null ? raw : pending + " " + raw;
                if (line.EndsWith("\\"))
                {
                    pending = line.Substring(0, line.Length - 1);
                    continue;
                }
                pending = null;
                yield return line;
            }
            if (pending != null)
            {
                yield return pending;
            }
        }

        /// <summary>
        /// Triangles of the face statement tok (fan from the first corner); false when a corner
        /// index is missing or out of range.
        /// </summary>
        private static bool ReadFace(string[] tok, List<Vector3> positions, List<Vector3> colors, List<Vector3> normals, out List<Polygon> triangles)
        {
            triangles = new List<Polygon>();
            int n = tok.Length - 1;
            if (n < 3)
            {
                return false;
            }

            var p = new Vector3[n];
            var c = new Vector3[n];
            var nor = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                string[] parts = tok[i + 1].Split('/');
                int vi = ResolveIndex(parts[0], positions.Count);
                if (vi < 0)
                {
                    return false;
                }
                p[i] = positions[vi];
                c[i] = colors[vi];
                if (parts.Length >= 3 && parts[2].Length > 0)
                {
                    int ni = ResolveIndex(parts[2], normals.Count);
                    if (ni < 0)
                    {
                        return false;
                    }
                    nor[i] = normals[ni];
                }
            }

            for (int i = 1; i + 1 < n; i++)
            {
                triangles.Add(MakeTriangle(p[0], p[i], p[i + 1], nor[0], nor[i], nor[i + 1], c[0], c[i], c[i + 1]));
            }
            return true;
        }

        /// <summary>
        /// 0-based index of an OBJ index (1-based, or negative counted back from the end); -1 when
        /// it is not a number or out of range.
        /// </summary>
        private static int ResolveIndex(string text, int count)
        {
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int idx) || idx == 0)
            {
                return -1;
            }
            idx = idx > 0 ? idx - 1 : count + idx;
            return idx >= 0 && idx < count ? idx : -1;
        }

        private static double ParseDouble(string[] tok, int i)
        {
            if (i >= tok.Length)
            {
                return 0.0;
            }
            return double.Parse(tok[i], NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Looks up the usemtl materials in the scene's material libraries; kept apart from the
        /// geometry so that a file without usemtl is read without them.
        /// </summary>
        private void AssignMaterials()
        {
            MaterialManager materials = MaterialManager.Instance;
            for (int i = 0; i < Patches.Count; i++)
            {
                string materialName = m_patchMaterialNames[i];
                if (materialName == null)
                {
                    continue;
                }
                string library = m_patchMaterialLibraries[i];
                ShaderMaterial material = null;
                if (library != null && File.Exists(library))
                {
                    materials.AddFromOBJ(library);
                    material = materials.GetMaterial(library, materialName, false);
                }
                Patches[i].material = material ?? materials.GetMaterial(MaterialManager.OBJMaterialFileDefault, materialName, true);
            }
        }
    }
}
