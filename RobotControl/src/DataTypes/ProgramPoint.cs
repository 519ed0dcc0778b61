using System.Collections.Generic;

namespace RobotControl.DataTypes
{
    /// <summary>
    /// One point of a taught program as the program visualization draws it: its pose and the
    /// waypoints of the path that leads to it (empty for a point reached directly).
    /// </summary>
    public class ProgramPoint
    {
        public Matrix44 position = new Matrix44();
        public List<Vector3> wayPoints = new List<Vector3>();
    }
}
