/*
 * Lists the five motion coordinate systems, each with a Description attribute holding its readable
 * name.
 */
using System.ComponentModel;

namespace RobotControl.Kinematic
{
    public enum MotionType
    {
        [Description("Joint Coordinates")]
        Joint,
        [Description("Cartesian Base Coordinates")]
        CartBase,
        [Description("Cartesian Tool Coordinates")]
        CartTool,
        [Description("Platform Coordinates")]
        Platform,
        [Description("FSM Coordinates")]
        FSM,
    }
}
