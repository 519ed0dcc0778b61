/*
 * A peripheral of the cell that moves a platform, for example a slide or a lift carrying a part.
 * Its body is a static object: the mesh read from robotPath, placed at the offsets and drawn by
 * VisualizationStaticObject (StaticModel also gives the scene element its collision mesh). The
 * platform mesh read from platformPath sits platformOffset from the body origin, in the body's
 * frame, and moves along motion by the peripheral's joint value: platformOffset + axis[0] * motion
 * (robot axes, millimetres).
 */
using System;
using System.Reflection;
using log4net;
using OpenTK;
using RobotControl.DataTypes;
using RobotControl.Scene;
using RobotControl.Visualization.Material;

namespace RobotControl.Visualization
{
    internal class VisualizationActivePeripheral : VisualizationStaticObject
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly CADModel m_platformModel = new CADModel();
        private readonly DataTypes.Vector3 m_platformOffset;
        private readonly DataTypes.Vector3 m_motion;

        /// <summary>
        /// The body mesh.
        /// </summary>
        public CADModel StaticModel => Model;

        public VisualizationActivePeripheral(string name, DataTypes.Vector3 offsetTrans, DataTypes.Vector3 offsetOri,
            DataTypes.Vector3 platformOffset, DataTypes.Vector3 motion, string robotPath, string platformPath)
            : base(name, offsetTrans, offsetOri, robotPath)
        {
            m_platformOffset = new DataTypes.Vector3(platformOffset);
            m_motion = new DataTypes.Vector3(motion);

            try
            {
                if (!m_platformModel.ReadFile(platformPath, out _, false))
                {
                    log.ErrorFormat("Could not load platform of peripheral {0}", name);
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not load platform of peripheral {0}: {1}", name, e.Message);
            }
        }

        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            base.Draw(trafoBuffer, modelToWorld);
            try
            {
                // The body placement of VisualizationStaticObject.Draw, then the platform position
                // in the body frame; robot (x, y, z) is OpenGL (x, z, -y).
                Matrix4 curMat = Matrix4.CreateTranslation(OffsetTrans.x, OffsetTrans.z, -OffsetTrans.y) * modelToWorld;
                curMat = Matrix4.CreateRotationX((float)MathHelper.DegreesToRadians(OffsetOri.z)) * curMat;
                curMat = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(-OffsetOri.y)) * curMat;
                curMat = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(OffsetOri.x)) * curMat;

                DataTypes.Vector3 platform = m_platformOffset + position.axis[0] * m_motion;
                curMat = Matrix4.CreateTranslation(platform.x, platform.z, -platform.y) * curMat;

                m_platformModel.Draw(trafoBuffer, curMat, SceneManager.Instance.VizualizationMode);
            }
            catch (Exception e)
            {
                log.Debug(e.Message);
            }
        }

        public override void Load()
        {
            base.Load();
            m_platformModel.Load();
        }

        public override void Unload()
        {
            base.Unload();
            m_platformModel.Unload();
        }
    }
}
