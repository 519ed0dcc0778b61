/*
 * Draws an external linear rail and the carriage that moves along it, and turns the rail's joint
 * value into the pose of the robot mounted on the carriage. SetConfig writes lx0, the joint value
 * and lz0 into the translation column and sets the A, B, C angles. Draw places the rail from
 * OffsetTrans and OffsetOri, then moves the carriage along the rail by the negated joint value.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;
using log4net;
using OpenTK;
using RobotControl.DataTypes;
using RobotControl.Visualization.Material;

namespace RobotControl.Visualization
{
    public class VisualizationLinearAxis : VisualizationBase
    {
        readonly CADModel m_cadRail = new CADModel();
        readonly CADModel m_cadCarriage = new CADModel();

        float lz0;	// Höhe der Führungsschiene
        float lx0;	// X-Versatz => Abstand zum Roboter

        public VisualizationLinearAxis()
            : base("", "LinearAxis")
        {
            this.position = new RobotState(0, 0, 0);
        }

        /// <summary>
        /// Worked example: a joint value of 1200 gives a translation of (lx0, 1200, lz0), so the
        /// rail runs along robot-frame y.
        /// </summary>
        public override void SetConfig(RobotState pos)
        {
            base.SetConfig(pos);

            position.mat[0, 3] = lx0;	//Versatz zwischen Schiene un Roboter in x-Richtung
            position.mat[1, 3] = (float)pos.axis[0]; //Position entlang der linearen Achse (y-Richtung)
            position.mat[2, 3] = lz0;	//Höhe der Schiene
            position.C = 0;
            position.B = 180;
            position.A = 180;  //Roboter kopfüber an der Schiene montiert!
        }

        /// <summary>
        /// Reads lz0 and lx0 from the Kinematic element of the file path, then the rail and
        /// carriage meshes beside it; the axes must be added (AddLinearAxis) before.
        /// </summary>
        public override void Init(string path)
        {
            base.Init(path);
            try
            {
                using (var reader = new XmlTextReader(path))
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "Kinematic")
                        {
                            lz0 = ReadFloatAttribute(reader, "lz0");
                            lx0 = ReadFloatAttribute(reader, "lx0");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("VisualizationLinearAxis: Could not read configuration file: {0}", e.Message);
            }
            LoadCAD(path.Substring(0, path.LastIndexOfAny(new[] { '\\', '/' }) + 1)).Wait();
        }

        /// <summary>
        /// Skips loading entirely when every external axis is independent, including when there are
        /// none, since the loop then never clears allIndependent. The first coupled axis ends the
        /// search.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCAD(string path)
        {
            // load CADs
            bool allIndependent = true;
            for (int i = 0; i < nrOfExternalAxis; i++)				// apply external linear axis
            {
                if (!flagExtAxisIndependent[i])
                {
                    // do not show currently unused Linear Rail
                    allIndependent = false;
                    break;
                }
            }
            if (allIndependent)
            {
                return;
            }

            try
            {
                LinkedList<Task> loadingTasks = new LinkedList<Task>();
                loadingTasks.AddLast(m_cadRail.ReadFileAsync(path + "Joint0.obj", flagFlipMesh));
                loadingTasks.AddLast(m_cadCarriage.ReadFileAsync(path + "Joint1.obj", flagFlipMesh));
                await Task.WhenAll(loadingTasks);
            }
            catch (Exception e)
            {
                log.ErrorFormat("VisualizationRobotLinearAxis: Could not read robot visualization: {0}", e.Message);
            }
        }

        public override void FlipMeshes(bool fm)
        {
            base.FlipMeshes(fm);
            m_cadRail?.FlipMesh(fm);
            m_cadCarriage?.FlipMesh(fm);
        }

        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            // einfach drauflegen da ich auch keine Ahnung von Matrizen habe...
            Matrix4 trafo = Matrix4.CreateRotationY(MathHelper.DegreesToRadians(90)) * modelToWorld;

            // The rail is first turned 90° about render Y. The offset then moves and turns it in
            // that local frame, with the x, z, -y axis mapping and the same angle order as the
            // robot flanges.
            trafo = Matrix4.CreateTranslation(OffsetTrans.x, OffsetTrans.z, -OffsetTrans.y) * trafo;

            trafo = Matrix4.CreateRotationX(MathHelper.DegreesToRadians(OffsetOri.z)) * trafo;
            trafo = Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(-OffsetOri.y)) * trafo;
            trafo = Matrix4.CreateRotationY(MathHelper.DegreesToRadians(OffsetOri.x)) * trafo;

            m_cadRail.Draw(trafoBuffer, trafo, Visualization(0));
            // Prepended to the rail transform, so the shift acts in the rail's local frame: lx0
            // sideways, lz0 up, and the joint value along local -Z, matching the y-to-negative-z
            // sign of the axis mapping.
            trafo = Matrix4.CreateTranslation(lx0, lz0, (float) (-position.axis[0])) * trafo;
            m_cadCarriage.Draw(trafoBuffer, trafo, Visualization(1));
        }

        public override void Load()
        {
            m_cadRail.Load();
            m_cadCarriage.Load();
        }

        public override void Unload()
        {
            m_cadRail.Unload();
            m_cadCarriage.Unload();
        }

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
