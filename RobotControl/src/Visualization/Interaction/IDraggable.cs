/*
 * Extends IRenderable with dragging. DragStart receives the projection and the hit point, Drag
 * follows the mouse and returns a float, and DragStop ends the drag.
 */
using RobotControl.DataTypes;
using RobotControl.Visualization.Interaction;
using RobotControl.Scene;
using OpenTK;

namespace RobotControl.Visualization.Interaction
{
    public interface IDraggable : IRenderable
    {
        void UpdateTransformation(Matrix4 modelToWorld);

        void DragStop();

        void DragStart(ProjectionInfo projection, RobotControl.DataTypes.Vector3 intersectionPoint);

        float Drag(ProjectionInfo projection, double mouseX, double mouseY);
    }
}
