/*
 * Draws a robot whose joints are separate modules with no kinematic chain between them. Every
 * robot axis of the configuration file (the Axis elements named A1, A2, ...) is one module, and the
 * modules stand in a row along the robot's Y axis, Spacing millimetres apart (attribute of the
 * Kinematic element, 300 when absent). Each module draws the same two meshes from the folder of
 * the configuration file: Joint0.obj, the fixed housing, and Joint1.obj, the moving part, which the
 * subclass moves by the module's joint value (a slide or a turn). The tool and the sensor sit on the
 * moving part of the last module. With no chain there is no Cartesian motion, so no trail is drawn.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using log4net;
using OpenTK;
using RobotControl.DataTypes;
using RobotControl.Visualization.Interaction;
using RobotControl.Visualization.Material;

namespace RobotControl.Visualization
{
    public abstract class VisualizationRobotSeparateJoints : VisualizationRobot
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// A robot state carries six robot joints (axis[0] to axis[5]).
        /// </summary>
        private const int MaxJoints = 6;

        private readonly CADModel m_cadHousing = new CADModel();
        private readonly CADModel m_cadMoving = new CADModel();

        /// <summary>
        /// Number of modules, 1 to MaxJoints; set by Init from the robot axes of the file.
        /// </summary>
        private int m_nrOfJoints = 1;
        private float m_spacing = 300;

        protected VisualizationRobotSeparateJoints(string name, string type) : base(name, type)
        {
        }

        /// <summary>
        /// The handle of one module, in the frame of its moving part.
        /// </summary>
        protected abstract IDraggable CreateDraggable();

        /// <summary>
        /// Moves the moving part of a module by its joint value, in the module's OpenGL frame.
        /// </summary>
        protected abstract Matrix4 JointMotion(double jointValue);

        public override bool IsCartesianMotionSupported()
        {
            return false;
        }

        public override void Init(string path)
        {
            base.Init(path);
            if (!File.Exists(path))
            {
                log.Error("Could not read robot configuration file: file does not exist");
                return;
            }

            int nrOfRobotAxes = 0;
            try
            {
                using (XmlTextReader reader = new XmlTextReader(path))
                {
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element)
                            continue;

                        if (reader.Name == "Kinematic")
                        {
                            string spacing = reader.GetAttribute("Spacing");
                            if (spacing != null)
                                m_spacing = float.Parse(spacing, CultureInfo.InvariantCulture);
                        }
                        else if (reader.Name == "Axis")
                        {
                            // External (E), tool (T) and platform (P) axes are no modules.
                            string axisName = reader.GetAttribute("Name");
                            if (axisName != null && axisName.StartsWith("A"))
                                nrOfRobotAxes++;
                        }
                        else if (reader.Name == "ManufacturerJointConfig")
                        {
                            ReadManufacturerJointConfig(reader);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", e.Message);
            }

            // A file without robot axes still shows one module.
            m_nrOfJoints = Math.Max(1, Math.Min(MaxJoints, nrOfRobotAxes));
            // Handle k belongs to module k - 1, so slot 0 stays null like on the other robots.
            var draggableAxes = new IDraggable[m_nrOfJoints + 1];
            for (int i = 1; i <= m_nrOfJoints; i++)
                draggableAxes[i] = CreateDraggable();
            m_draggableAxes = draggableAxes;


            string[] parts = path.Split('\\');
            string directory = path.Remove(path.Length - parts[parts.Length - 1].Length);
            LoadCAD(directory).Wait();
        }

        private async Task LoadCAD(string path)
        {
            try
            {
                var tasks = new LinkedList<Task>();
                tasks.AddLast(m_cadHousing.ReadFileAsync(path + "Joint0.obj", flagFlipMesh));
                tasks.AddLast(m_cadMoving.ReadFileAsync(path + "Joint1.obj", flagFlipMesh));
                await Task.WhenAll(tasks);
            }
            catch (Exception e)
            {
                log.ErrorFormat("VisualizationRobotSeparateJoints: Could not read robot visualization: {0}", e.Message);
            }
        }

        public override void FlipMeshes(bool fm)
        {
            base.FlipMeshes(fm);
            m_cadHousing?.FlipMesh(fm);
            m_cadMoving?.FlipMesh(fm);
        }

        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            base.Draw(trafoBuffer, modelToWorld);

            Matrix4 baseTrafo = modelToWorld;
            for (int i = 0; i < nrOfExternalAxis; i++)
            {
                // Coupled linear external axes carry all modules; robot (x, y, z) is OpenGL (x, z, -y).
                if (flagLinearAxis[i] && !flagExtAxisIndependent[i])
                {
                    baseTrafo = Matrix4.CreateTranslation(positionLinearAxis[i].x, positionLinearAxis[i].z, -positionLinearAxis[i].y) * baseTrafo;
                }
            }

            int nrOfJoints = m_nrOfJoints;
            IDraggable[] draggableAxes = m_draggableAxes;
            Matrix4 movingTrafo = baseTrafo;
            for (int i = 0; i < nrOfJoints; i++)
            {
                // Module i stands i * Spacing along robot Y, which is -Z in OpenGL.
                Matrix4 moduleTrafo = Matrix4.CreateTranslation(0, 0, -i * m_spacing) * baseTrafo;
                m_cadHousing.Draw(trafoBuffer, moduleTrafo, Visualization(0));

                movingTrafo = JointMotion(position.axis[i]) * moduleTrafo;
                m_cadMoving.Draw(trafoBuffer, movingTrafo, Visualization(i + 1));
                if (i + 1 < draggableAxes.Length)
                    draggableAxes[i + 1]?.UpdateTransformation(movingTrafo);
            }

            DrawTool(trafoBuffer, movingTrafo);
            DrawSensor(trafoBuffer, movingTrafo);
        }

        public override void Load()
        {
            base.Load();
            m_cadHousing?.Load();
            m_cadMoving?.Load();
        }

        public override void Unload()
        {
            base.Unload();
            m_cadHousing?.Unload();
            m_cadMoving?.Unload();
        }
    }
}
