/*
 * Draws a six-joint serial robot as a chain of nested transforms. Each joint frame is raised by
 * its lz length along the OpenGL y axis from the previous frame and is then rotated by its joint
 * angle. Axes 0, 2 and 4 turn about y, and axes 1 and 3 turn about z with a negated angle. Init
 * reads lz0 to lz5 from the Kinematic element of an XML file, switches to fixed lengths if reading
 * fails, and then loads six meshes. Each Draw passes every joint frame to the draggable of that
 * joint. The tool and sensor sit lz5 beyond the last joint.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using log4net;
using OpenTK;
using RobotControl.DataTypes;
using RobotControl.Scene;
using RobotControl.Visualization.Interaction;
using RobotControl.Visualization.Material;

using Vector3 = RobotControl.DataTypes.Vector3;

namespace RobotControl.Visualization
{
    public class VisualizationRobotRebelKid : VisualizationRobot
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        //Robot CAD
        private readonly CADModel m_cadBase = new CADModel();
        private readonly CADModel m_cadJoint1 = new CADModel();
        private readonly CADModel m_cadJoint2 = new CADModel();
        private readonly CADModel m_cadJoint3 = new CADModel();
        private readonly CADModel m_cadJoint4 = new CADModel();
        private readonly CADModel m_cadJoint5 = new CADModel();

        //Robot dimensional parameters
        private float lz0 = 0.0f;
        private float lz1 = 0.0f;
        private float lz2 = 0.0f;
        private float lz3 = 0.0f;
        private float lz4 = 0.0f;
        /// <summary>
        /// All lengths start at zero until the configuration supplies them. lz5 is used only as the
        /// offset from the last joint to the tool and sensor frame.
        /// </summary>
        private float lz5 = 0.0f;

        /// <summary>
        /// Constructor of VisualizationRobot: set robot model configuration
        /// </summary>
        /// <param name="name">name of the robot (in RoKiSim)</param>
        /// <param name="type">type of the robot (in RoKiSim)</param>
        public VisualizationRobotRebelKid(string name, string type) : base(name, type)
        {
            // Slot 0 stays empty. Slots 1 to 5 match the joints updated in Draw, and their axis
            // vectors alternate in the same pattern as the rotations there.
            m_draggableAxes = new IDraggable[6];
            m_draggableAxes[1] = new DraggableRotationalTangential(0, 0, 1);
            m_draggableAxes[2] = new DraggableRotationalTangential(0, 1, 0);
            m_draggableAxes[3] = new DraggableRotationalTangential(0, 0, 1);
            m_draggableAxes[4] = new DraggableRotationalTangential(0, 1, 0);
            m_draggableAxes[5] = new DraggableRotationalTangential(0, 0, 1);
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
            RobotState standard_pos = new RobotState(0, 0, 1000);

            //Extract folderpath from filepath
            string[] sta = path.Split('\\');
            int j = sta[sta.Length - 1].Length;
            // Keeps the folder with its trailing backslash; for example,
            // "C:\robots\kid\config.xml" becomes "C:\robots\kid\".
            string path2 = path.Remove(path.Length - j);

            try
            {
                //Read XML Configuration File
                using (XmlTextReader reader = new XmlTextReader(path))
                {
                    // With no resolver, the reader does not fetch external DTDs or entities
                    // referenced by the file.
                    reader.XmlResolver = null;
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element)
                            continue;

                        if (reader.Name == "Kinematic")
                        {
                            // Every Kinematic element in the file overwrites the lengths, so the
                            // last one wins.
                            lz0 = ReadFloatAttribute(reader, "lz0");
                            lz1 = ReadFloatAttribute(reader, "lz1");
                            lz2 = ReadFloatAttribute(reader, "lz2");
                            lz3 = ReadFloatAttribute(reader, "lz3");
                            lz4 = ReadFloatAttribute(reader, "lz4");
                            lz5 = ReadFloatAttribute(reader, "lz5");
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
                }

            }
            catch (Exception e)
            {
                standard_pos.mat[0, 3] = 400;
                standard_pos.mat[1, 3] = 100;
                standard_pos.mat[2, 3] = 200;
                // Fallback lengths for lz0 to lz4; lz5 keeps whatever value it already had. With
                // every joint at zero, these lengths stack the axis-5 frame 110 + 60 + 240 + 300 +
                // 70 = 780 above the base along the chain.
                lz0 = 110;
                lz1 = 60;
                lz2 = 240;
                lz3 = 300;
                lz4 = 70;
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", e.Message);
            }

            // Blocks until all six meshes are read; LoadCAD logs failures instead of throwing
            // them.
            LoadCAD(path2).Wait();
        }

        /// <summary>
        /// Reports that this model offers no Cartesian motion, so only the joint values read in
        /// Draw pose it.
        /// </summary>
        public override bool IsCartesianMotionSupported()
        {
            return false;
        }

        #region 3D Visualization

        /// <summary>
        /// Loads and prepares all CAD models needed for visualization
        /// </summary>
        private async Task LoadCAD(string path)
        {
            // Starts all six reads together and awaits them all. A failure is only logged, and the
            // meshes that loaded are still drawn.
            try
            {
                LinkedList<Task> allLoadTasks = new LinkedList<Task>();
                allLoadTasks.AddLast(m_cadBase.ReadFileAsync(path + "Joint0.obj", flagFlipMesh));
                allLoadTasks.AddLast(m_cadJoint1.ReadFileAsync(path + "Joint1.obj", flagFlipMesh));
                allLoadTasks.AddLast(m_cadJoint2.ReadFileAsync(path + "Joint2.obj", flagFlipMesh));
                allLoadTasks.AddLast(m_cadJoint3.ReadFileAsync(path + "Joint3.obj", flagFlipMesh));
                allLoadTasks.AddLast(m_cadJoint4.ReadFileAsync(path + "Joint4.obj", flagFlipMesh));
                allLoadTasks.AddLast(m_cadJoint5.ReadFileAsync(path + "Joint5.obj", flagFlipMesh));

                await Task.WhenAll(allLoadTasks);
            }
            catch (Exception e)
            {
                log.ErrorFormat("VisualizationRobotRebelKid: Could not read robot visualization: {0}", e.Message);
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
            m_cadJoint4?.FlipMesh(fm);
            m_cadJoint5?.FlipMesh(fm);
        }

        /// <summary>
        /// Draws the robot model with current robot configuration in 3D Scene
        /// </summary>
        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            // Each joint frame is built on the previous one, so a change in an early joint moves
            // every later mesh, draggable, the tool and the sensor.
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
            Matrix4 trafo0 = Matrix4.CreateTranslation(0, lz0, 0) * baseTrafo;
            // OpenTK composes left to right, so the left factor acts in the frame of the right
            // one: the joint first rises by lz0 and then turns by axis[0] degrees about its own
            // vertical axis.
            trafo0 = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(position.axis[0])) * trafo0;
            m_cadJoint1.Draw(trafoBuffer, trafo0, (this.Visualization(1))); //axis 1 color = green,  y -> z, z -> -y für openGL

            // The draggable receives the joint frame after its rotation, so dragging happens about
            // the current joint pose.
            m_draggableAxes[1].UpdateTransformation(trafo0);

            //Joint 1 -> axis 2
            Matrix4 trafo1 = Matrix4.CreateTranslation(0, lz1, 0) * trafo0;
            // Negating the angle makes a positive axis[1] turn the opposite way from the OpenGL z
            // rotation.
            trafo1 = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(-position.axis[1])) * trafo1;
            m_cadJoint2.Draw(trafoBuffer, trafo1, (this.Visualization(2))); //axis 2 color = blue,  y -> z, z -> -y für openGL

            m_draggableAxes[2].UpdateTransformation(trafo1);

            //Joint 2 -> axis 3
            Matrix4 trafo2 = Matrix4.CreateTranslation(0, lz2, 0) * trafo1;
            trafo2 = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(position.axis[2])) * trafo2;
            m_cadJoint3.Draw(trafoBuffer, trafo2, (this.Visualization(3))); //axis 3 color = green,  y -> z, z -> -y für openGL

            m_draggableAxes[3].UpdateTransformation(trafo2);

            //Joint 3 -> axis 4
            Matrix4 trafo3 = Matrix4.CreateTranslation(0, lz3, 0) * trafo2;
            trafo3 = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(-position.axis[3])) * trafo3;
            m_cadJoint4.Draw(trafoBuffer, trafo3, (this.Visualization(4))); //axis 4 color = blue,  y -> z, z -> -y für openGL

            m_draggableAxes[4].UpdateTransformation(trafo3);

            //Joint 4 -> axis 5
            Matrix4 trafo4 = Matrix4.CreateTranslation(0, lz4, 0) * trafo3;
            trafo4 = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(position.axis[4])) * trafo4;
            m_cadJoint5.Draw(trafoBuffer, trafo4, (this.Visualization(5))); //axis 5 color = green,  y -> z, z -> -y für openGL

            m_draggableAxes[5].UpdateTransformation(trafo4);

            //Joint 5
            Matrix4 trafo5 = Matrix4.CreateTranslation(0, lz5, 0) * trafo4;
            // The tool frame adds only the lz5 offset, with no further rotation, and the sensor is
            // drawn in the same frame.
            DrawTool(trafoBuffer, trafo5);

            //draw sensor
            DrawSensor(trafoBuffer, trafo5);
        }

        /// <summary>
        /// Forwards to the base class and then to each of the six meshes.
        /// </summary>
        public override void Load()
        {
            base.Load();
            m_cadBase?.Load();
            m_cadJoint1?.Load();
            m_cadJoint2?.Load();
            m_cadJoint3?.Load();
            m_cadJoint4?.Load();
            m_cadJoint5?.Load();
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
            m_cadJoint4?.Unload();
            m_cadJoint5?.Unload();
        }

        #endregion
    }
}
