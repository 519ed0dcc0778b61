/*
 * Reads a material library in the MTL format of Wavefront OBJ files: each newmtl name starts a
 * material, and the statements after it set its colours Ka, Kd, Ks (r g b), its specular exponent
 * Ns and the physically based roughness Pr and metalness Pm. A colour given with one number is
 * grey. Other statements (d, Tr, illum, maps, ...) and comments (#) are skipped. A name defined
 * twice keeps its last definition, so that every name appears once in GetAll.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using log4net;
using RobotControl.DataTypes;

namespace RobotControl.Visualization.CAD
{
    public class OBJMaterialLibrary
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly List<ObjMaterial> m_materials = new List<ObjMaterial>();

        public OBJMaterialLibrary()
        {
        }

        /// <summary>
        /// Adds the materials of the file filename; a missing or unreadable file adds none and is
        /// logged.
        /// </summary>
        public void ReadMaterialFile(string filename)
        {
            if (!File.Exists(filename))
            {
                log.ErrorFormat("Could not read material file {0}: file does not exist", filename);
                return;
            }

            try
            {
                ObjMaterial current = null;
                int lineNr = 0;
                foreach (string line in File.ReadLines(filename))
                {
                    lineNr++;
                    string[] tok = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (tok.Length == 0 || tok[0].StartsWith("#"))
                    {
                        continue;
                    }

                    if (tok[0] == "newmtl")
                    {
                        current = new ObjMaterial(line.Trim().Substring(tok[0].Length).Trim());
                        int idx = m_materials.FindIndex(m => m.name == current.name);
                        if (idx >= 0)
                        {
                            m_materials[idx] = current;
                        }
                        else
                        {
                            m_materials.Add(current);
                        }
                        continue;
                    }
                    if (current == null)
                    {
                        continue;
                    }

                    switch (tok[0])
                    {
                        case "Ka":
                            current.ka = ReadColor(tok, current.ka, filename, lineNr);
                            break;
                        case "Kd":
                            current.kd = ReadColor(tok, current.kd, filename, lineNr);
                            break;
                        case "Ks":
                            current.ks = ReadColor(tok, current.ks, filename, lineNr);
                            break;
                        case "Ns":
                            current.ns = ReadValue(tok, current.ns, filename, lineNr);
                            break;
                        case "Pr":
                            current.pr = ReadValue(tok, current.pr, filename, lineNr);
                            break;
                        case "Pm":
                            current.pm = ReadValue(tok, current.pm, filename, lineNr);
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not read material file {0}: {1}", filename, e.Message);
            }
        }

        /// <summary>
        /// The materials read so far, in the order of the files.
        /// </summary>
        public IEnumerable<ObjMaterial> GetAll()
        {
            return m_materials;
        }

        private static Vector3 ReadColor(string[] tok, Vector3 current, string filename, int lineNr)
        {
            float r = ReadValue(tok, 1, float.NaN, filename, lineNr);
            if (float.IsNaN(r))
            {
                return current;
            }
            float g = tok.Length > 2 ? ReadValue(tok, 2, r, filename, lineNr) : r;
            float b = tok.Length > 3 ? ReadValue(tok, 3, r, filename, lineNr) : r;
            return new Vector3(r, g, b);
        }

        private static float ReadValue(string[] tok, float current, string filename, int lineNr)
        {
            return ReadValue(tok, 1, current, filename, lineNr);
        }

        private static float ReadValue(string[] tok, int i, float current, string filename, int lineNr)
        {
            if (i < tok.Length && float.TryParse(tok[i], NumberStyles.Float, CultureInfo.InvariantCulture, out float value))
            {
                return value;
            }
            log.WarnFormat("Material file {0}, line {1}: {2} needs a number", filename, lineNr, tok[0]);
            return current;
        }
    }
}
