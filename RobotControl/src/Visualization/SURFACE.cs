/*
 * Defines triangles of three vertices, each with normal, position and colour, and surfaces
 * grouping such triangles with a colour, name and border lines.
 */
using RobotControl.DataTypes;
using System.Collections.Generic;

namespace RobotControl.Visualization
{
    public class VERTEX
    {
        public Vector3 Nor = new Vector3();
        public Vector3 Pos = new Vector3();
        /// <summary>
        /// Colour starts at (-1, -1, -1), unlike normal and position, which use the default Vector3
        /// constructor.
        /// </summary>
        public Vector3 Col = new Vector3(-1, -1, -1);
    }

    public class POLYGON
    {
        public VERTEX[] Verts = new VERTEX[3];
        public POLYGON()
        {
            // The constructor refills all three slots, so each holds a fresh VERTEX after
            // construction.
            Verts = new VERTEX[3];
            Verts[0] = new VERTEX();
            Verts[1] = new VERTEX();
            Verts[2] = new VERTEX();
        }
    }

    public class SURFACE
    {
        public List<POLYGON> polys;
        public Vector3 color;
        public List<List<Line>> borders;
        public string name;
        public SURFACE()
        {
            polys = new List<POLYGON>();
            borders = new List<List<Line>>();

            color = new Vector3();
            name = "na";
        }
    }
}
