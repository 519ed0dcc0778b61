/*
 * Holds a named, coloured group of triangles with lists of border lines; the constructor leaves
 * the lists empty and the name "na".
 */
using RobotControl.DataTypes;
using System.Collections.Generic;

namespace RobotControl.Visualization
{
    public class PATCH
    {
        public List<POLYGON> polys;
        public Vector3 color;
        public string name;

        public List<List<Line>> borders;

        public PATCH()
        {
            polys = new List<POLYGON>();
            borders = new List<List<Line>>();

            color = new Vector3();
            name = "na";
        }

    }
}
