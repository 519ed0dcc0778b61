/*
 * Holds one grid cell's occ_state integer and occ_dist double.
 */
using OpenTK;

namespace RobotControl.Sensors
{
    public struct gridCell
    {
        public int occ_state;
        public double occ_dist;
    }
}
