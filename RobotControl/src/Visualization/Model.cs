/*
 * Plain data holders for visualized geometry: three-vertex polygons, and edge lines that carry two
 * normals, gathered into named surfaces and material-bearing patches. Surface and Patch each pair
 * a polygon list with a list of border line lists, and none of these types has behavior beyond
 * construction.
 */
using RobotControl.Visualization.Material;
using System.Collections.Generic;
using RobotControl.DataTypes;

namespace RobotControl.Visualization
{
    public class Line
    {
        public Vector3 start;
        public Vector3 end;

        public Vector3 normal1;
        public Vector3 normal2;

        public Line()
        {
            this.start = new Vector3();
            this.end = new Vector3();
            // Both normals start as the unit +Z vector.
            this.normal1 = new Vector3(0d, 0d, 1d);
            this.normal2 = new Vector3(0d, 0d, 1d);
        }

        /// <summary>
        /// A null l throws NullReferenceException on the first field access.
        /// </summary>
        public Line(Line l)
        {
            this.start = new Vector3(l.start);
            this.end = new Vector3(l.end);
            this.normal1 = new Vector3(l.normal1);
            this.normal2 = new Vector3(l.normal2);
        }
    }

    public class Vertex
    {
        public Vector3 Nor = new Vector3();
        public Vector3 Pos = new Vector3();
        public Vector3 Col = new Vector3(0f, 0f, 0f);
        public Vertex()
        {
        }
    }

    public class Polygon
    {
        /// <summary>
        /// The constructor replaces this array and fills all three slots, so entries are non-null
        /// after construction.
        /// </summary>
        public Vertex[] Verts = new Vertex[3];
        public Polygon()
        {
            this.Verts = new Vertex[3];
            this.Verts[0] = new Vertex();
            this.Verts[1] = new Vertex();
            this.Verts[2] = new Vertex();
        }
    }

    public class Surface
    {
        public List<Polygon> polys;
        public Vector3 color;
        public List<List<Line>> borders;
        public string name;
        public Surface()
        {
            this.polys = new List<Polygon>();
            this.borders = new List<List<Line>>();
            this.color = new Vector3();
            // Unnamed surfaces read "na", whereas Patch defaults to an empty name.
            this.name = "na";
        }
    }

    public class Patch
    { 
        public Material.ShaderMaterial material;
        /// <summary>
        /// Readonly fixes the list references, but their contents can still be added to or cleared.
        /// </summary>
        public readonly List<Polygon> polys = new List<Polygon>();
        public readonly List<List<Line>> borders = new List<List<Line>>();
        public string name = "";
    }
}
