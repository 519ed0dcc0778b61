/*
 * Draws a tool with no moving parts as one CAD model placed directly by the given model-to-world
 * matrix. The constructor reads the file through Init and blocks until the read ends, so Draw and
 * Load see a read model. A null or empty file name, or a kinematic that is not Static, leaves the
 * model null, and every later call then does nothing.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

using log4net;
using RobotControl.Kinematic.Tools;
using RobotControl.Visualization.Material;
using OpenTK;

namespace RobotControl.Visualization.Tool
{
    public class VisualizationToolStatic : VisualizationTool
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private CADModel m_CADstandard;

        #region Constructor/Destructor

        public VisualizationToolStatic(Kinematic.Tools.Tool tool) : base(tool)
        {
            Init().Wait();
        }

        private async Task Init()
        {
            var tasks = new LinkedList<Task>();

            var stat = Tool.GetKinematic() as Kinematic.Tools.ToolKinematic.Static;
            if (stat != null)
            {
                if (!string.IsNullOrEmpty(stat.CADFile))
                {
                    try
                    {
                        m_CADstandard = new CADModel();
                        // The catch sees only exceptions thrown while starting the read. A failing
                        // read task rethrows from Task.WhenAll and thus from Wait in the
                        // constructor.
                        tasks.AddLast(m_CADstandard.ReadFileAsync(stat.CADFile, stat.FlipMesh));
                    }
                    catch (Exception e)
                    {
                        log.ErrorFormat("Could not read tool element visualization '{0}': {1}",
                            stat.CADFile, e.Message);
                    }
                }
                else
                {
                    m_CADstandard = null;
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
            m_CADstandard?.FlipMesh(fm);
        }

        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            // No tool state is read, so the model looks the same in every position.
            m_CADstandard?.Draw(trafoBuffer, modelToWorld, VizMode.Smooth);
        }


        public override void Load()
        {
            m_CADstandard?.Load();
        }

        public override void Unload()
        {
            m_CADstandard?.Unload();
        }
    }
}
