/*
 * Separate linear joints (kinematic types SeparateJointsLinear and SeparateJoints): the moving part
 * of each module slides along the robot's X axis by the joint value in millimetres. The modules
 * themselves are drawn by VisualizationRobotSeparateJoints.
 */
using OpenTK;
using RobotControl.Visualization.Interaction;

namespace RobotControl.Visualization
{
    public class VisualizationRobotSeparateJointsLinear : VisualizationRobotSeparateJoints
    {
        public VisualizationRobotSeparateJointsLinear(string name, string type) : base(name, type)
        {
        }

        protected override IDraggable CreateDraggable()
        {
            return new DraggableLinear(1, 0, 0);
        }

        protected override Matrix4 JointMotion(double jointValue)
        {
            // Robot X is OpenGL X.
            return Matrix4.CreateTranslation((float)jointValue, 0, 0);
        }
    }
}
