/*
 * Draws a parallel gripper: a fixed base model and one finger model drawn twice, pushed apart
 * along Z by the tool's current position. The constructor reads both CAD files in parallel through
 * Init and waits for them, so the draw and load calls work on read models. A null or empty file
 * name leaves its model null, which every later call skips.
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
    public class VisualizationToolLinear : VisualizationTool
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private CADModel m_CADBase;
        /// <summary>
        /// These stay null unless the kinematic is Linear and the matching file name is non-empty.
        /// </summary>
        private CADModel m_CADFinger;

        #region Constructor/Destructor

        public VisualizationToolLinear(Kinematic.Tools.Tool tool) : base(tool)
        {
            Init().Wait();
        }

        private async Task Init()
        {
            var tasks = new LinkedList<Task>();

            var lin = Tool.GetKinematic() as Kinematic.Tools.ToolKinematic.Linear;
            if (lin != null)
            {
                if (!string.IsNullOrEmpty(lin.CADFileBase))
                {
                    try
                    {
                        m_CADBase = new CADModel();
                        // The catch only covers exceptions raised while starting the read. A
                        // failed read task throws from Task.WhenAll, and so from Wait in the
                        // constructor.
                        tasks.AddLast(m_CADBase.ReadFileAsync(lin.CADFileBase, lin.FlipMesh));
                    }
                    catch (Exception e)
                    {
                        log.ErrorFormat("Could not read tool element visualization '{0}': {1}",
                            lin.CADFileBase, e.Message);
                    }
                }
                else
                {
                    m_CADBase = null;
                }

                if (!string.IsNullOrEmpty(lin.CADFileFinger))
                {
                    try
                    {
                        m_CADFinger = new CADModel();
                        tasks.AddLast(m_CADFinger.ReadFileAsync(lin.CADFileFinger, lin.FlipMesh));
                    }
                    catch (Exception e)
                    {
                        log.ErrorFormat("Could not read tool element visualization '{0}': {1}",
                            lin.CADFileFinger, e.Message);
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

            var kinematic = Tool.GetKinematic();
            var kin = kinematic as Kinematic.Tools.ToolKinematic.Linear;

            if (kin != null)
            {
                var scale = kin.FingerMotionScale;
                var offset = kin.FingerMotionOffset;
                var position = kinematic.GetPosition(Tool.State);

                // Maps the kinematic position to a finger travel, e.g. scale 0.5, offset 10 and
                // position 20 give 0.5 * (20 + 10) = 15.
                position = scale * (position + offset);

                // The first finger is shifted by the travel along model Z before modelToWorld is
                // applied, since OpenTK composes row-vector matrices left to right.
                var ctrans = Matrix4.CreateTranslation(0, 0, (float)position);
                var firstFingerTrafo = ctrans * modelToWorld;
                m_CADFinger?.Draw(trafoBuffer, firstFingerTrafo, VizMode.Smooth);

                var crot = Matrix4.CreateRotationY(MathHelper.DegreesToRadians(180f));
                var crrrot = crot * modelToWorld;
                // The second finger gets the same shift, but before the 180° turn about Y, so it
                // ends on the opposite side. With a travel of 15 the first finger sits at z = +15
                // and the mirrored one at z = -15, so the fingers part symmetrically.
                var crlrot = Matrix4.CreateTranslation(0, 0, (float)position) * crrrot;
                m_CADFinger?.Draw(trafoBuffer, crlrot, VizMode.Smooth);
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
