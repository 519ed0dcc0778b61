/*
 * Places one fixed mesh in the scene at a given position and orientation. The constructor reads
 * the mesh file synchronously and logs success or failure instead of throwing. Draw rebuilds the
 * placement matrix from the stored offsets on every call and draws with the scene's current
 * visualization mode. Load and Unload pass straight through to the mesh.
 */
using OpenTK;
using RobotControl.DataTypes;
using RobotControl.Scene;
using RobotControl.Visualization.Material;

namespace RobotControl.Visualization
{
    using log4net;
    using System;
    using System.Reflection;

    internal class VisualizationStaticObject : VisualizationBase
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public CADModel Model { get; } = new CADModel();

        public VisualizationStaticObject(string name, DataTypes.Vector3 position, DataTypes.Vector3 orientation, string cadFileName) : base(name, "StaticObject")
        {
            OffsetTrans = new DataTypes.Vector3(position);

            OffsetOri = new DataTypes.Vector3(orientation);

            try
            {
                if (Model.ReadFile(cadFileName, out _, false))
                {
                    log.InfoFormat("Loaded Static Object {0}", name);
                }
                else
                {
                    log.ErrorFormat("Could not load Static Object {0}", name);
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not load Static Object {0}: {1}", name, e.Message);
            }
        }

        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            try
            {
                // Position is z-up and maps into the y-up scene as (x, z, -y). Each matrix is
                // multiplied on the left, so the mesh is turned about Y by orientation.x first,
                // then about Z by negated orientation.y, then about X by orientation.z, and is
                // then moved.
                Matrix4 curMat = Matrix4.CreateTranslation(OffsetTrans.x, OffsetTrans.z, -OffsetTrans.y) * modelToWorld;
                curMat = Matrix4.CreateRotationX((float)MathHelper.DegreesToRadians(OffsetOri.z)) * curMat;
                curMat = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(-OffsetOri.y)) * curMat;
                curMat = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(OffsetOri.x)) * curMat;

                Model.Draw(trafoBuffer, curMat, SceneManager.Instance.VizualizationMode);
            }
            catch (Exception e)
            {
                // Draw errors are logged at debug level only, so a failing object does not
                // interrupt the rest of the frame.
                log.Debug(e.Message);
            }
        }

        public override void Load()
        {
            Model?.Load();
        }

        public override void Unload()
        {
            Model?.Unload();
        }
    }

}
