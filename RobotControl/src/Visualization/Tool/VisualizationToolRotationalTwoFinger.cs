/*
 * Draws a gripper with two fingers that turn about mirrored pivots: a fixed base, and one finger
 * model drawn twice at the tool's current angle. The constructor reads both CAD files in parallel
 * through Init and blocks until they are read. A model whose file name is null or empty stays
 * null, and the null-conditional calls then skip it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using log4net;
using OpenTK;
using RobotControl.Kinematic.Tools;
using RobotControl.Visualization.Material;

namespace RobotControl.Visualization.Tool
{
    public class VisualizationToolRotationalTwoFinger : VisualizationTool
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private CADModel m_CADBase;
        /// <summary>
        /// One mesh serves both fingers; the second finger is the same model drawn with a mirrored
        /// transform.
        /// </summary>
        private CADModel m_CADFinger;

        #region Constructor/Destructor

        public VisualizationToolRotationalTwoFinger(Kinematic.Tools.Tool tool) : base(tool)
        {
            Init().Wait();
        }

        private async Task Init()
        {
            var tasks = new LinkedList<Task>();

            var rot = Tool.GetKinematic() as Kinematic.Tools.ToolKinematic.RotationalTwoFinger;
            if (rot != null)
            {
                if (!string.IsNullOrEmpty(rot.CADFileBase))
                {
                    try
                    {
                        m_CADBase = new CADModel();
                        // Exceptions thrown while starting the read land here. A failure inside
                        // the returned task surfaces from Task.WhenAll and so from Wait in the
                        // constructor.
                        tasks.AddLast(m_CADBase.ReadFileAsync(rot.CADFileBase, rot.FlipMesh));
                    }
                    catch (Exception e)
                    {
                        log.ErrorFormat("Could not read tool element visualization '{0}': {1}",
                            rot.CADFileBase, e.Message);
                    }
                }
                else
                {
                    m_CADBase = null;
                }

                if (!string.IsNullOrEmpty(rot.CADFileFinger))
                {
                    try
                    {
                        m_CADFinger = new CADModel();
                        tasks.AddLast(m_CADFinger.ReadFileAsync(rot.CADFileFinger, rot.FlipMesh));
                    }
                    catch (Exception e)
                    {
                        log.ErrorFormat("Could not read tool element visualization '{0}': {1}",
                            rot.CADFileFinger, e.Message);
                    }
                }
                else
                {
                    m_CADFinger = null;
                }
            }

            await Task.WhenAll(tasks);
        }

        #endregion Constructor/Destructor

        /// <summary>
        /// Flip the displayed 3d model
        /// </summary>
        /// <param name="fm"></param>
        public void FlipMeshes(bool fm)
        {
            m_CADBase?.FlipMesh(fm);
            m_CADFinger?.FlipMesh(fm);
        }

        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            m_CADBase?.Draw(trafoBuffer, modelToWorld, VizMode.Smooth);

            var rot = Tool.GetKinematic() as Kinematic.Tools.ToolKinematic.RotationalTwoFinger;
            if (rot != null)
            {
                var position = (float)rot.GetPosition(Tool.State);

                // The pivot offset is placed as (x, z, -y), so an offset of (10, 20, 30) becomes a
                // translation of (10, 30, -20).
                var ct2m = Matrix4.CreateTranslation(rot.RotationCenterOffset.x, rot.RotationCenterOffset.z,
                    -rot.RotationCenterOffset.y);
                var t2c = Matrix4.CreateRotationX(MathHelper.DegreesToRadians(position));
                var ct2t2c = ct2m * modelToWorld;
                // With OpenTK's left-to-right composition, the finger rotates about X around its
                // own origin, then moves to the pivot, then into world space.
                var c2t2c = t2c * ct2t2c;

                // draw first finger
                m_CADFinger?.Draw(trafoBuffer, c2t2c, VizMode.Smooth);

                // draw second finger
                var mr2m = Matrix4.CreateRotationY(MathHelper.DegreesToRadians(180f));
                // Applying the half turn after the pivot shift rotates the whole first-finger
                // placement 180° about Y. A point (x, y, z) becomes (-x, y, -z), so the pivot (10,
                // 30, -20) moves to (-10, 30, 20).
                var ct2mr2m = ct2m * mr2m;
                var ct2m2mr2m = ct2mr2m * modelToWorld;
                // The rotation about X comes first here too. The later half turn reverses the X
                // axis, so the same angle turns this finger the opposite way and the pair opens
                // symmetrically.
                var ct2mr2mt2l = t2c * ct2m2mr2m;
                m_CADFinger?.Draw(trafoBuffer, ct2mr2mt2l, VizMode.Smooth);

            }
        }

        public override void Load()
        {
            m_CADBase?.Load();
            m_CADFinger?.Load();
        }

        public override void Unload()
        {
            m_CADBase?.Unload();
            m_CADFinger?.Unload();
        }
    }
}
