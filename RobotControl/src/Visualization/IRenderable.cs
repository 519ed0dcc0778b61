/*
 * Declares objects that can be loaded, unloaded, and drawn with a transformation buffer and a
 * model-to-world matrix.
 */
using RobotControl.Visualization.Material;
using OpenTK;

namespace RobotControl.Visualization
{
    public interface IRenderable
    {
        void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld);

        void Load();

        void Unload();
    }
}
