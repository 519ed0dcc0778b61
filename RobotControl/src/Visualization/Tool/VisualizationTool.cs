/*
 * Base for tool models drawn in the scene: it keeps the kinematic tool it shows, and subclasses
 * supply loading, unloading and drawing with a model-to-world transform.
 */
using OpenTK;
using RobotControl.Kinematic.Tools;
using RobotControl.Visualization.Material;


namespace RobotControl.Visualization.Tool
{
    public abstract class VisualizationTool : IRenderable
    {
        public readonly Kinematic.Tools.Tool Tool;

        public VisualizationTool(Kinematic.Tools.Tool tool)
        {
            Tool = tool;
        }

        public abstract void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld);

        public abstract void Load();

        public abstract void Unload();
    }
}
