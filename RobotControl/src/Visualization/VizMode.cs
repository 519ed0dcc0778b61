/*
 * Lists the visualization render modes, each with a Description display name. Smooth is 0, so it
 * is the enum's default value.
 */
using System.ComponentModel;

namespace RobotControl.Visualization
{
    public enum VizMode
    {
        [Description("Smooth")]
        Smooth = 0,

        [Description("Solid")]
        Solid,

        [Description("WireFrame")]
        WireFrame,

        [Description("X-Ray")]
        XRay,

        [Description("Selected")]
        Selected,

        [Description("Highlighted")]
        Highlighted,

        [Description("Whiteout")]
        Whiteout
    };
}
