/*
 * Base of the mesh file readers. ReadFile fills Patches with triangles (Polygon, three Vertex with
 * position, normal and colour, in the coordinates of the file) and returns false when the file
 * cannot be read. A vertex without a normal in the file gets the normal of its triangle, a vertex
 * without a colour a light grey. With flagProcessData the normals are smoothed: every vertex gets
 * the mean of the normals of the triangles that share its position and bend less than 30 degrees
 * against its own, so curved faces shade smoothly and sharp edges stay sharp.
 */
using System;
using System.Collections.Generic;
using log4net;
using RobotControl.DataTypes;

namespace RobotControl.Visualization
{
    public abstract class CADReader
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public List<Patch> Patches { get; } = new List<Patch>();

        /// <summary>
        /// Smooth the normals after reading (for display).
        /// </summary>
        public bool flagProcessData = false;

        /// <summary>
        /// Colour of vertices the file gives none for.
        /// </summary>
        protected static readonly Vector3 DefaultColor = new Vector3(0.8, 0.8, 0.8);

        /// <summary>
        /// Cosine of the largest angle between triangle normals that is still smoothed.
        /// </summary>
        private static readonly double SmoothingCosMin = Math.Cos(30.0 * Math.PI / 180.0);

        public bool ReadFile(string filename)
        {
            return ReadFile(filename, 0, out BoundingBox boundingBox);
        }

        /// <summary>
        /// Reads filename. partNr 0 keeps all patches, n > 0 only the n-th one. boundingBox spans all
        /// kept vertices (all zero when there are none).
        /// </summary>
        public bool ReadFile(string filename, int partNr, out BoundingBox boundingBox)
        {
            boundingBox = new BoundingBox();
            Patches.Clear();
            bool ok;
            try
            {
                ok = Read(filename);
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not read CAD file {0}: {1}", filename, e.Message);
                ok = false;
            }
            if (!ok)
            {
                Patches.Clear();
                return false;
            }

            if (partNr > 0)
            {
                Patch part = partNr <= Patches.Count ? Patches[partNr - 1] : null;
                Patches.Clear();
                if (part != null)
                {
                    Patches.Add(part);
                }
            }

            if (flagProcessData)
            {
                SmoothNormals();
            }

            bool hasVertex = false;
            boundingBox.SetMax();
            foreach (Patch patch in Patches)
            {
                foreach (Polygon poly in patch.polys)
                {
                    foreach (Vertex vert in poly.Verts)
                    {
                        boundingBox.Update(vert.Pos.x, vert.Pos.y, vert.Pos.z);
                        hasVertex = true;
                    }
                }
            }
            if (!hasVertex)
            {
                boundingBox = new BoundingBox();
            }
            return true;
        }

        /// <summary>
        /// Reads the file into Patches; false (or an exception) when it cannot be read.
        /// </summary>
        protected abstract bool Read(string filename);

        /// <summary>
        /// A triangle with corners p0, p1, p2 (counter-clockwise seen from outside). Normals and
        /// colours may be null: then the triangle normal and DefaultColor are used.
        /// </summary>
        protected static Polygon MakeTriangle(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 n0, Vector3 n1, Vector3 n2, Vector3 c0, Vector3 c1, Vector3 c2)
        {
            Polygon poly = new Polygon();
            Vector3 faceNormal = null;
            if (n0 == null || n1 == null || n2 == null)
            {
                faceNormal = FaceNormal(p0, p1, p2);
            }
            SetVertex(poly.Verts[0], p0, n0 ?? faceNormal, c0);
            SetVertex(poly.Verts[1], p1, n1 ?? faceNormal, c1);
            SetVertex(poly.Verts[2], p2, n2 ?? faceNormal, c2);
            return poly;
        }

        private static void SetVertex(Vertex vert, Vector3 pos, Vector3 nor, Vector3 col)
        {
            vert.Pos = new Vector3(pos);
            vert.Nor = new Vector3(nor);
            vert.Col = new Vector3(col ?? DefaultColor);
        }

        /// <summary>
        /// Unit normal of the triangle by its winding; zero for a triangle without area.
        /// </summary>
        protected static Vector3 FaceNormal(Vector3 p0, Vector3 p1, Vector3 p2)
        {
            Vector3 n = Vector3.Cross(p1 - p0, p2 - p0);
            double len = n.Magnitude();
            if (len <= 0 || double.IsNaN(len))
            {
                return new Vector3();
            }
            return (1.0 / len) * n;
        }

        private void SmoothNormals()
        {
            // Triangle normals, grouped by vertex position
            var corners = new Dictionary<(float, float, float), List<Vector3>>();
            var faceNormals = new Dictionary<Polygon, Vector3>();
            foreach (Patch patch in Patches)
            {
                foreach (Polygon poly in patch.polys)
                {
                    Vector3 n = FaceNormal(poly.Verts[0].Pos, poly.Verts[1].Pos, poly.Verts[2].Pos);
                    faceNormals[poly] = n;
                    if (n.MagnitudeQ() == 0)
                    {
                        continue;
                    }
                    foreach (Vertex vert in poly.Verts)
                    {
                        var key = (vert.Pos.x, vert.Pos.y, vert.Pos.z);
                        if (!corners.TryGetValue(key, out List<Vector3> list))
                        {
                            list = new List<Vector3>();
                            corners.Add(key, list);
                        }
                        list.Add(n);
                    }
                }
            }

            foreach (Patch patch in Patches)
            {
                foreach (Polygon poly in patch.polys)
                {
                    Vector3 own = faceNormals[poly];
                    if (own.MagnitudeQ() == 0)
                    {
                        continue;
                    }
                    foreach (Vertex vert in poly.Verts)
                    {
                        Vector3 sum = new Vector3();
                        foreach (Vector3 n in corners[(vert.Pos.x, vert.Pos.y, vert.Pos.z)])
                        {
                            if (Vector3.Dot(n, own) >= SmoothingCosMin)
                            {
                                sum = sum + n;
                            }
                        }
                        double len = sum.Magnitude();
                        vert.Nor = len > 0 ? (1.0 / len) * sum : new Vector3(own);
                    }
                }
            }
        }
    }
}
