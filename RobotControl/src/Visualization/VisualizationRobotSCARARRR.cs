/*
 * Draws a SCARA robot with three revolute joints, all turning about the vertical axis. The chain
 * rises hbase and steps out distx1 to joint 0, and then runs horizontal links of radius1, radius2
 * and radius3, each with an optional height step h1 to h3. Init reads these values from the
 * Kinematic element of an XML file and then loads four meshes. Each Draw rebuilds the joint frames
 * from the current joint angles and passes them to the draggables, the tool and the sensor.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using OpenTK;
using RobotControl.DataTypes;
using RobotControl.Visualization.Interaction;
using RobotControl.Visualization.Material;

namespace RobotControl.Visualization
{
    public class VisualizationRobotSCARARRR : VisualizationRobot
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        //Robot CAD
        private readonly CADModel m_cadBase = new CADModel();
        private readonly CADModel m_cadJoint1 = new CADModel();
        private readonly CADModel m_cadJoint2 = new CADModel();
        private readonly CADModel m_cadJoint3 = new CADModel();

        //Robot dimensional parameters
        private float hbase = 200.0f; // offset in z direction from 0 to axis 1 position
        private float h1 = 0.0f;
        private float h2 = 0.0f;
        /// <summary>
        /// h1 to h3 stay zero unless their attribute is present, which gives a flat arm.
        /// </summary>
        private float h3 = 0.0f;
        private float distx1 = 70.0f; // offset between Z-axis and J0 rotational axis
        private float radius1 = 120.0f; // offset between J0 rotational axis and J1 rotational axis
        private float radius2 = 100.0f; // offset between J1 rotational axis and J2 rotational axis
        private float radius3 = 30.0f; // offset between J2 rotational axis and TCP

        /// <summary>
        /// Constructor of VisualizationRobot: set robot model configuration
        /// </summary>
        /// <param name="name">name of the robot (in RoKiSim)</param>
        /// <param name="type">type of the robot (in RoKiSim)</param>
        public VisualizationRobotSCARARRR(string name, string type) : base(name, type)
        {
            position = new RobotState(200, 0, 200);
            // All three draggables use the same axis vector, because every joint in Draw rotates
            // about the same local vertical axis.
            m_draggableAxes = new IDraggable[4];
            m_draggableAxes[1] = new DraggableRotationalTangential(0, 0, 1);
            m_draggableAxes[2] = new DraggableRotationalTangential(0, 0, 1);
            m_draggableAxes[3] = new DraggableRotationalTangential(0, 0, 1);
        }


        /// <summary>
        /// Read all robot configuration and CAD files (synchronous)
        /// </summary>
        /// <param name="path">path to the configuration file</param>
        public override void Init(string path)
        {
            // The base class is initialized even when the file is missing, but in that case no
            // meshes are loaded.
            base.Init(path);

            if (!File.Exists(path))
            {
                log.Error("Could not read robot configuration file: file does not exist");
                return;
            }

            //Standard robot position
            RobotState standard_pos = new RobotState(0, 0, 200);

            //Extract folderpath from filepath
            string[] sta = path.Split('\\');
            int j = sta[sta.Length - 1].Length;
            // Keeps the folder with its trailing backslash so that mesh names can be appended
            // directly.
            string path2 = path.Remove(path.Length - j);

            try
            {
                using (System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(path))
                {
                // With no resolver, the reader does not fetch external DTDs or entities referenced
                // by the file.
                reader.XmlResolver = null;
                reader.MoveToContent();

                while (reader.Read())
                {
                    if (reader.NodeType != System.Xml.XmlNodeType.Element)
                        continue;

                    if (reader.Name == "Kinematic")
                    {
                        // hbase is required: if the attribute is missing, float.Parse receives
                        // null and throws, which sends Init to the catch with later fields
                        // unchanged. The invariant culture means the decimal separator is a point.
                        hbase = float.Parse(reader.GetAttribute("hbase"), System.Globalization.CultureInfo.InvariantCulture);
                        string h1_att = reader.GetAttribute("h1");
                        string h2_att = reader.GetAttribute("h2");
                        string h3_att = reader.GetAttribute("h3");
                        // Each height is parsed only if its attribute exists; otherwise it keeps
                        // its previous value.
                        if (h1_att != null)
                            h1 = float.Parse(h1_att, System.Globalization.CultureInfo.InvariantCulture);
                        if (h2_att != null)
                            h2 = float.Parse(h2_att, System.Globalization.CultureInfo.InvariantCulture);
                        if (h3_att != null)
                            h3 = float.Parse(h3_att, System.Globalization.CultureInfo.InvariantCulture);

                        distx1 = ReadFloatAttribute(reader, "distx1");
                        radius1 = ReadFloatAttribute(reader, "radius1");
                        radius2 = ReadFloatAttribute(reader, "radius2");
                        radius3 = ReadFloatAttribute(reader, "radius3");
                    }
                    else if (reader.Name == "Trail")
                    {
                        ToolTrail.TrailSettings.FromConfig(reader);
                    }
                    else if (reader.Name == "ManufacturerJointConfig")
                    {
                        ReadManufacturerJointConfig(reader);
                    }
                }
                reader.Close();
                }
            }
            catch (Exception e)
            {
                //any exception - use default values
                standard_pos.mat[0, 3] = 400;
                standard_pos.mat[1, 3] = 100;
                standard_pos.mat[2, 3] = 200;
                // Fields read before the failure keep the values from the file; the meshes are
                // still loaded afterward.
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", e.Message);
            }

            // Blocks until every mesh read has completed; LoadCAD logs failures instead of
            // throwing them.
            LoadCAD(path2).Wait();

        }

        #region 3D Visualization

        /// <summary>
        /// Loads and prepares all CAD models needed for visualization
        /// </summary>
        private async Task LoadCAD(string path)
        {
            // Starts the four reads together and awaits them all; a failure is only logged.
            try
            {

                LinkedList<Task> allLoadTasks = new LinkedList<Task>();
                allLoadTasks.AddLast(m_cadBase.ReadFileAsync(path + "Joint0.obj", flagFlipMesh));
                allLoadTasks.AddLast(m_cadJoint1.ReadFileAsync(path + "Joint1.obj", flagFlipMesh));
                allLoadTasks.AddLast(m_cadJoint2.ReadFileAsync(path + "Joint2.obj", flagFlipMesh));
                allLoadTasks.AddLast(m_cadJoint3.ReadFileAsync(path + "Joint3.obj", flagFlipMesh));

                await Task.WhenAll(allLoadTasks);
            }
            catch (Exception e)
            {
                log.ErrorFormat("VisualizationRobotSCARARRR: Could not read robot visualization: {0}", e.Message);
            }
        }

        /// <summary>
        /// Forwards the flip setting to the base class and then to every mesh.
        /// </summary>
        public override void FlipMeshes(bool fm)
        {
            base.FlipMeshes(fm);
            m_cadBase?.FlipMesh(fm);
            m_cadJoint1?.FlipMesh(fm);
            m_cadJoint2?.FlipMesh(fm);
            m_cadJoint3?.FlipMesh(fm);
        }


        /// <summary>
        /// Draws the robot model with current robot configuration in 3D Scene
        /// </summary>
        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            // Each joint frame is built on the previous one, so turning an earlier joint swings
            // all later links, the tool and the sensor.
            base.Draw(trafoBuffer, modelToWorld);

            //get base transformation matrix, which describes in which base coordinate system the robot is mounted
            Matrix4 baseTrafo = modelToWorld;

            //move base along linear axis, if necessary
            for (int i = 0; i < this.nrOfExternalAxis; i++)
            {
                // Every external linear axis that is not independent moves the base, and the
                // shifts add up. Robot (x, y, z) becomes OpenGL (x, z, -y).
                if (flagLinearAxis[i] && flagExtAxisIndependent[i] == false)
                {
                    baseTrafo = Matrix4.CreateTranslation((float)positionLinearAxis[i].x, (float)positionLinearAxis[i].z, (float)-positionLinearAxis[i].y) * baseTrafo;
                }
            }

            //apply base  
            m_cadBase.Draw(trafoBuffer, baseTrafo, (this.Visualization(0))); //axis 1 color = green,  y -> z, z -> -y für openGL
            //calculate axis transformations

            //Joint 0 -> axis 1
            Matrix4 trafo0 = Matrix4.CreateTranslation(0, hbase, 0) * baseTrafo;
            // The J0 axis lies hbase above the base and distx1 out along x. With the initial
            // values and every h at zero, the tool point lies at x = 70 + 120 + 100 + 30 = 320
            // when every joint is at zero. Turning axis[0] moves it on a circle of radius 250
            // around the J0 axis.
            trafo0 = Matrix4.CreateTranslation(distx1, 0, 0) * trafo0;
            trafo0 = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(position.axis[0])) * trafo0;
            m_cadJoint1.Draw(trafoBuffer, trafo0, (this.Visualization(1))); //axis 1 color = green,  y -> z, z -> -y für openGL

            m_draggableAxes[1].UpdateTransformation(trafo0);

            //Joint 1 -> axis 2
            Matrix4 trafo1 = Matrix4.CreateTranslation(radius1, h1, 0) * trafo0;
            trafo1 = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(position.axis[1])) * trafo1;
            m_cadJoint2.Draw(trafoBuffer, trafo1, (this.Visualization(2))); //axis 2 color = blue,  y -> z, z -> -y für openGL

            m_draggableAxes[2].UpdateTransformation(trafo1);

            //Joint 2 -> axis 3
            Matrix4 trafo2 = Matrix4.CreateTranslation(radius2, h2, 0) * trafo1;
            trafo2 = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(position.axis[2])) * trafo2;
            m_cadJoint3.Draw(trafoBuffer, trafo2, (this.Visualization(3))); //axis 3 color = green,  y -> z, z -> -y für openGL

            m_draggableAxes[3].UpdateTransformation(trafo2);

            //Joint 4
            Matrix4 trafo3 = Matrix4.CreateTranslation(radius3, h3, 0) * trafo2;
            // The tool and sensor frame sits radius3 beyond joint 2 and h3 higher, turned -90
            // degrees about the local z axis.
            trafo3 = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(-90f)) * trafo3;
            DrawTool(trafoBuffer, trafo3);

            //draw sensor
            DrawSensor(trafoBuffer, trafo3);
        }

        /// <summary>
        /// Forwards to the base class and then to each of the four meshes.
        /// </summary>
        public override void Load()
        {
            base.Load();
            m_cadBase?.Load();
            m_cadJoint1?.Load();
            m_cadJoint2?.Load();
            m_cadJoint3?.Load();
        }

        /// <summary>
        /// Releases in the same order that Load uses.
        /// </summary>
        public override void Unload()
        {
            base.Unload();
            m_cadBase?.Unload();
            m_cadJoint1?.Unload();
            m_cadJoint2?.Unload();
            m_cadJoint3?.Unload();
        }

        #endregion
    }
}
