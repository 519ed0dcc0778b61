/*
 * Reads STL meshes, binary or ASCII. A file is binary when its length is exactly 84 bytes plus 50
 * per triangle as counted in its header; otherwise it must be ASCII text starting with "solid".
 * A binary file gives one patch; an ASCII file gives one patch per solid, named after it. The
 * facet normal of the file is used for the three corners unless it is zero, then the normal
 * follows from the corner order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using log4net;
using RobotControl.DataTypes;

namespace RobotControl.Visualization
{
    public class CADReaderSTL : CADReader
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        protected override bool Read(string filename)
        {
            if (!File.Exists(filename))
            {
                log.ErrorFormat("Could not read STL file {0}: file does not exist", filename);
                return false;
            }

            byte[] data = File.ReadAllBytes(filename);
            if (data.Length >= 84 && data.Length == 84 + 50L * BitConverter.ToUInt32(data, 80))
            {
                ReadBinary(data);
                return true;
            }

            string text = Encoding.ASCII.GetString(data);
            if (text.TrimStart().StartsWith("solid", StringComparison.OrdinalIgnoreCase))
            {
                return ReadAscii(filename, text);
            }

            log.ErrorFormat("Could not read STL file {0}: neither binary nor ASCII STL", filename);
            return false;
        }

        private void ReadBinary(byte[] data)
        {
            int count = (int)BitConverter.ToUInt32(data, 80);
            Patch patch = new Patch();
            for (int i = 0; i < count; i++)
            {
                int offset = 84 + 50 * i;
                Vector3 n = ReadVector(data, offset);
                Vector3 p0 = ReadVector(data, offset + 12);
                Vector3 p1 = ReadVector(data, offset + 24);
                Vector3 p2 = ReadVector(data, offset + 36);
                patch.polys.Add(Facet(n, p0, p1, p2));
            }
            Patches.Add(patch);
        }

        private static Vector3 ReadVector(byte[] data, int offset)
        {
            return new Vector3(BitConverter.ToSingle(data, offset), BitConverter.ToSingle(data, offset + 4), BitConverter.ToSingle(data, offset + 8));
        }

        /// <summary>
        /// solid name / facet normal nx ny nz / outer loop / vertex x y z (three times) / endloop /
        /// endfacet / endsolid; a facet with other than three vertices is skipped.
        /// </summary>
        private bool ReadAscii(string filename, string text)
        {
            string[] tok = text.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            Patch patch = null;
            Vector3 normal = null;
            var corners = new List<Vector3>();
            int skipped = 0;

            for (int i = 0; i < tok.Length; i++)
            {
                switch (tok[i].ToLowerInvariant())
                {
                    case "solid":
                        patch = new Patch();
                        // The name runs to the end of the line; take the next token if it is not a
                        // keyword.
                        if (i + 1 < tok.Length && tok[i + 1].ToLowerInvariant() != "facet" && tok[i + 1].ToLowerInvariant() != "endsolid")
                        {
                            patch.name = tok[i + 1];
                        }
                        Patches.Add(patch);
                        break;

                    case "facet":
                        // facet normal nx ny nz
                        if (i + 4 >= tok.Length)
                        {
                            return Fail(filename, "facet without normal");
                        }
                        normal = new Vector3(Parse(tok[i + 2]), Parse(tok[i + 3]), Parse(tok[i + 4]));
                        corners.Clear();
                        i += 4;
                        break;

                    case "vertex":
                        if (i + 3 >= tok.Length)
                        {
                            return Fail(filename, "vertex without coordinates");
                        }
                        corners.Add(new Vector3(Parse(tok[i + 1]), Parse(tok[i + 2]), Parse(tok[i + 3])));
                        i += 3;
                        break;

                    case "endfacet":
                        if (corners.Count == 3 && normal != null)
                        {
                            if (patch == null)
                            {
                                patch = new Patch();
                                Patches.Add(patch);
                            }
                            patch.polys.Add(Facet(normal, corners[0], corners[1], corners[2]));
                        }
                        else
                        {
                            skipped++;
                        }
                        corners.Clear();
                        normal = null;
                        break;
                }
            }

            if (skipped > 0)
            {
                log.WarnFormat("STL file {0}: {1} facets without three vertices skipped", filename, skipped);
            }
            return true;
        }

        private static bool Fail(string filename, string reason)
        {
            log.ErrorFormat("Could not read STL file {0}: {1}", filename, reason);
            return false;
        }

        private static double Parse(string s)
        {
            return double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        private static Polygon Facet(Vector3 n, Vector3 p0, Vector3 p1, Vector3 p2)
        {
            Vector3 nor = n.MagnitudeQ() > 0 ? n.Normalized() : null;
            return MakeTriangle(p0, p1, p2, nor, nor, nor, null, null, null);
        }
    }
}
