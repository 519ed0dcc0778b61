/*
 * The modular six-axis arm (kinematic type RobotKinematicGeneric_LCA_BASICS_0103) is a six-joint
 * serial arm with the joint layout of the articulated arm: a vertical first joint, three joints
 * across the arm and a wrist. It is drawn from the same Kinematic link offsets (lz0, lx1, lz1, lx2,
 * lx3, lz3, lx4, lx6) and the same meshes Joint0.obj to Joint6.obj, so this class adds nothing to
 * VisualizationRobotArticulatedArm6Axis.
 */
namespace RobotControl.Visualization
{
    /// <summary>
    /// Visualization of the modular six-axis arm; see VisualizationRobotArticulatedArm6Axis.
    /// </summary>
    public class VisualizationRobotSixAxisModular : VisualizationRobotArticulatedArm6Axis
    {
        public VisualizationRobotSixAxisModular(string name, string type) : base(name, type)
        {
        }
    }
}
