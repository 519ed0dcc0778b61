/*
 * Draws a tool with one finger that turns about an axis: a fixed base model, plus a finger model
 * rotated by the tool's current position. The constructor reads both CAD files in parallel through
 * Init and blocks until the reads end, so Draw, Load, Unload and FlipMeshes act on read models. A
 * model whose file name is null or empty stays null, and every later call skips it through the
 * null-conditional operator.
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
    public class VisualizationToolRotational : VisualizationTool
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Both stay null when the kinematic is not Rotational, so such a tool draws nothing.
        /// </summary>
        private CADModel m_CADBase;
        private CADModel m_CADFinger;

        #region Constructor/Destructor

        public VisualizationToolRotational(Kinematic.Tools.Tool tool) : base(tool)
        {
            Init().Wait();
        }

        private async Task Init()
        {
            var tasks = new LinkedList<Task>();

            var rot = Tool.GetKinematic() as Kinematic.Tools.ToolKinematic.Rotational;
            if (rot != null)
            {
                if (!string.IsNullOrEmpty(rot.CADFileBase))
                {
                    try
                    {
                        m_CADBase = new CADModel();
                        // The read is only started here. The catch sees exceptions thrown while
                        // starting it, and a failure reported by the returned task comes out of
                        // Task.WhenAll and so from Wait in the constructor.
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

            var rot = Tool.GetKinematic() as Kinematic.Tools.ToolKinematic.Rotational;
            if (rot != null)
            {
                var position = (float)rot.GetPosition(Tool.State);

                // The pivot offset goes in with y and z swapped and the new z negated, e.g. an
                // offset of (10, 20, 30) becomes a translation of (10, 30, -20).
                var ct2m = Matrix4.CreateTranslation(rot.RotationCenterOffset.x, rot.RotationCenterOffset.z,
                    -rot.RotationCenterOffset.y);
                var t2c = Matrix4.CreateRotationX(MathHelper.DegreesToRadians(position));
                var ct2t2c = ct2m * modelToWorld;
                // OpenTK composes row-vector matrices left to right. So the finger is first
                // rotated about X around its own origin, then moved to the pivot, then into world
                // space. At position 0 it is drawn unrotated at the pivot.
                var c2t2c = t2c * ct2t2c;

                m_CADFinger?.Draw(trafoBuffer, c2t2c, VizMode.Smooth);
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
