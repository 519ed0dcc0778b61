/*
 * Draws an on/off tool by choosing between two whole models: a standard model, and an active one
 * shown while the tool is not open. The constructor reads both CAD files in parallel through Init
 * and blocks until both reads end. Either model stays null when its file name is null or empty,
 * and Draw, Load, Unload and FlipMeshes then skip it.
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
    public class VisualizationToolDigital : VisualizationTool
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private CADModel m_CADstandard;
        /// <summary>
        /// This model is optional; without it the standard model is shown in every state.
        /// </summary>
        private CADModel m_CADactive;

        #region Constructor/Destructor

        public VisualizationToolDigital(Kinematic.Tools.Tool tool) : base(tool)
        {
            Init(tool).Wait();
        }

        private async Task Init(Kinematic.Tools.Tool tool)
        {
            var tasks = new LinkedList<Task>();

            var digital = Tool.GetKinematic() as Kinematic.Tools.ToolKinematic.Digital;
            if (digital != null)
            {
                if (!string.IsNullOrEmpty(digital.CADFileStandard))
                {
                    try
                    {
                        m_CADstandard = new CADModel();
                        // Only exceptions thrown while starting the read reach this catch. A
                        // failure inside the returned task is rethrown by Task.WhenAll and thus by
                        // Wait in the constructor.
                        tasks.AddLast(m_CADstandard.ReadFileAsync(digital.CADFileStandard, digital.FlipMesh));
                    }
                    catch (Exception e)
                    {
                        log.ErrorFormat("Could not read tool element visualization '{0}': {1}",
                            digital.CADFileStandard, e.Message);
                    }
                }
                else
                {
                    m_CADstandard = null;
                }

                if (!string.IsNullOrEmpty(digital.CADFileActive))
                {
                    try
                    {
                        m_CADactive = new CADModel();
                        tasks.AddLast(m_CADactive.ReadFileAsync(digital.CADFileActive, digital.FlipMesh));
                    }
                    catch (Exception e)
                    {
                        log.ErrorFormat("Could not read tool element visualization '{0}': {1}",
                            digital.CADFileActive, e.Message);
                    }
                }
                else
                {
                    m_CADactive = null;
                }
            }

            // With no file names, or a kinematic of another type, the list is empty and the
            // awaited task completes at once.
            await Task.WhenAll(tasks);
        }

        #endregion Constructor/Destructor

        /// <summary>
        /// Flip the displayed 3d model
        /// </summary>
        /// <param name="fm"></param>
        public void FlipMeshes(bool fm)
        {
            m_CADactive?.FlipMesh(fm);
            m_CADstandard?.FlipMesh(fm);
        }

        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            if (Tool.GetKinematic() is Kinematic.Tools.ToolKinematic.Digital)
            {
                // The active model needs both Tool.IsOpen() to be false and a read active model.
                // An open tool, or a missing active model, falls back to the standard model.
                if (!Tool.IsOpen() && (m_CADactive != null))
                {
                    m_CADactive?.Draw(trafoBuffer, modelToWorld, VizMode.Smooth);
                    return;
                }
                else
                {
                    m_CADstandard?.Draw(trafoBuffer, modelToWorld, VizMode.Smooth);
                    return;
                }
            }
            // This is reached only when the kinematic is not Digital; the standard model is then
            // drawn if it exists.
            m_CADstandard?.Draw(trafoBuffer, modelToWorld, VizMode.Smooth);
        }


        public override void Load()
        {
            m_CADstandard?.Load();
            m_CADactive?.Load();
        }

        public override void Unload()
        {
            m_CADstandard?.Unload();
            m_CADactive?.Unload();
        }
    }
}
