/*
 * The three-axis plane gantry (kinematic types Cartesian3AxisPlane and BELBEFEN3AxisPlane) is the
 * two-axis plane gantry with a vertical third axis on its carriage, which is the machine the
 * three-axis Cartesian visualization draws: the same Kinematic directions, Trail, VariableJoints
 * and ManufacturerJointConfig elements, the same meshes and the same gantry lengths. Only the name
 * differs, so this class adds nothing.
 */
namespace RobotControl.Visualization
{
    /// <summary>
    /// Visualization of the three-axis plane gantry; see VisualizationRobotCartesian3Axis.
    /// </summary>
    public class VisualizationRobot3AxisPlane : VisualizationRobotCartesian3Axis
    {
        public VisualizationRobot3AxisPlane(string name, string type) : base(name, type)
        {
        }
    }
}
