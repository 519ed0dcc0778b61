/*
 * Plain value types for visualization: a process point pairing a position with a temp value, and
 * tool data holding identifiers, two offset vectors and standard and active CAD models.
 */
using RobotControl.DataTypes;
using System.Drawing.Imaging;
using System.Windows.Media.Media3D;

namespace RobotControl.Visualization
{
    struct processPoint
    {
        public Vector3 pos;
        public float temp;
    }

    public struct toolData
    {
        public string ID;
        public string Name;
        public Vector3 offsetTrans;
        public Vector3 offsetOri;
        public CADModel CADstandard;
        public CADModel CADactive;
    }
}
