/*
 * Separate rotational joints (kinematic type SeparateJointsRotational): the moving part of each
 * module turns about the robot's vertical Z axis by the joint value in degrees, like the first
 * joint of an articulated arm. The modules themselves are drawn by VisualizationRobotSeparateJoints.
 */
using OpenTK;
using RobotControl.Visualization.Interaction;

namespace RobotControl.Visualization
{
    public class VisualizationRobotSeparateJointsRotational : VisualizationRobotSeparateJoints
    {
        public VisualizationRobotSeparateJointsRotational(string name, string type) : base(name, type)
        {
        }

        protected override IDraggable CreateDraggable()
        {
            return new DraggableRotationalTangential(0, 0, 1);
        }

        protected override Matrix4 JointMotion(double jointValue)
        {
            // Robot Z is OpenGL Y.
            return Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(jointValue));
        }
    }
}
