/*
 * Tool subclass that adds only an empty public constructor.
 */
namespace RobotControl.Kinematic.Tools
{
    public class ToolStatic : Tool
    {
        public ToolStatic()
        {
        }
    }
}
