/*
 * Holds the configuration of a cable-driven robot and draws its two meshes where its collision
 * twin places them, with the tool at the tool point. Init reads trail settings, manufacturer
 * joint settings and the x, y and z coordinates of eight winch points and eight center points
 * from the XML file. It then applies a default state and blocks until Joint0.obj and Joint1.obj
 * next to that file are read.
 * The draggable axis list is empty, so nothing can be jogged. Load and Unload forward to the base
 * class and then to both meshes.
 */
using log4net;
using OpenTK;
using RobotControl.DataTypes;
using RobotControl.Scene;
using RobotControl.Visualization.Interaction;
using RobotControl.Visualization.Material;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;

namespace RobotControl.Visualization
{
    public class VisualizationRobotWireRobot : VisualizationRobot
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// One point per WinchPosN element; Init writes into these objects in place, so the
        /// constructor must fill every slot before parsing runs.
        /// </summary>
        private readonly DataTypes.Vector3[] m_winchPositions = new DataTypes.Vector3[8];
        /// <summary>
        /// Center points, filled from CenterPos1 to CenterPos8 into slots 0 to 7.
        /// </summary>
        private readonly DataTypes.Vector3[] m_centerPositions = new DataTypes.Vector3[9];

        /// <summary>
        /// Takes Joint0.obj; the next field takes Joint1.obj, so file numbers run one lower than
        /// the field names.
        /// </summary>
        private readonly CADModel m_cadJoint1 = new CADModel();
        private readonly CADModel m_cadJoint2 = new CADModel();

        public VisualizationRobotWireRobot(string name, string type) : base(name, type)
        {
            // Starting state before Init; Init replaces it with its own default only when the
            // configuration file exists.
            position = new RobotState(0, 0, 4000);

            // Creates the Vector3 objects that parsing writes into; a slot whose element is absent
            // from the file keeps the values its constructor gave it.
            for (int i = 0; i < 8; ++i)
            {
                m_winchPositions[i] = new DataTypes.Vector3();
                m_centerPositions[i] = new DataTypes.Vector3();
            }

            // An empty array rather than null, so a loop over the draggable axes simply does
            // nothing.
            m_draggableAxes = new IDraggable[0]; // Wire robot can't be jogged
        }

        public override void Init(string path)
        {
            base.Init(path);
            // Without the file neither the winch and center data nor the meshes are read, and the
            // constructor's state stays in place.
            if (!File.Exists(path))
            {
                log.Error("Could not read robot configuration file: file does not exist");
                return;
            }
            // Default state applied after parsing regardless of the file contents; only axis 0 is
            // set here, to 2000.
            var tmp = new RobotState(0, 0, 1000) { axis = { [0] = 2000 } };

            // parse config
            try
            {
                using (var reader = new XmlTextReader(path))
                {
                    reader.MoveToContent();
                    // Reads every node to the end, so elements may appear in any order and a
                    // repeated element overwrites the earlier values.
                    while (reader.Read())
                    {
                        // find robot element
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            // Kinematic is matched so that it is consumed without effect; no
                            // attribute is read from it.
                            if (reader.Name == "Kinematic")
                            {
                                // Wire robots don't have any kinematic parameters like denavit hartenberg
                                // coordinates, all relevant positions (winch & center points) are stored
                                // as seperate entries in the configuration file.
                            }
                            else if (reader.Name == "Trail")
                            {
                                ToolTrail.TrailSettings.FromConfig(reader);
                            }
                            else if (reader.Name == "WinchPos1")
                            {
                                 // Element names count from 1 and the array from 0: WinchPos1 goes
                                 // to slot 0 and WinchPos8 to slot 7.
                                 m_winchPositions[0].x = ReadFloatAttribute(reader, "x");
                                 m_winchPositions[0].y = ReadFloatAttribute(reader, "y");
                                 m_winchPositions[0].z = ReadFloatAttribute(reader, "z");
                            }
                            else if (reader.Name == "WinchPos2")
                            {
                                 // The coordinates are assigned one at a time, so if a read
                                 // throws, the coordinates stored before it remain and the catch
                                 // below ends all parsing.
                                 m_winchPositions[1].x = ReadFloatAttribute(reader, "x");
                                 m_winchPositions[1].y = ReadFloatAttribute(reader, "y");
                                 m_winchPositions[1].z = ReadFloatAttribute(reader, "z");
                            }
                            else if (reader.Name == "WinchPos3")
                            {
                                 // Each winch element only sets its own slot; the branches are
                                 // independent and do not check whether other winch points were
                                 // given.
                                 m_winchPositions[2].x = ReadFloatAttribute(reader, "x");
                                 m_winchPositions[2].y = ReadFloatAttribute(reader, "y");
                                 m_winchPositions[2].z = ReadFloatAttribute(reader, "z");
                            }
                            else if (reader.Name == "WinchPos4")
                            {
                                 m_winchPositions[3].x = ReadFloatAttribute(reader, "x");
                                 m_winchPositions[3].y = ReadFloatAttribute(reader, "y");
                                 m_winchPositions[3].z = ReadFloatAttribute(reader, "z");
                            }
                            else if (reader.Name == "WinchPos5")
                            {
                                 m_winchPositions[4].x = ReadFloatAttribute(reader, "x");
                                 m_winchPositions[4].y = ReadFloatAttribute(reader, "y");
                                 m_winchPositions[4].z = ReadFloatAttribute(reader, "z");
                            }
                            else if (reader.Name == "WinchPos6")
                            {
                                 m_winchPositions[5].x = ReadFloatAttribute(reader, "x");
                                 m_winchPositions[5].y = ReadFloatAttribute(reader, "y");
                                 m_winchPositions[5].z = ReadFloatAttribute(reader, "z");
                            }
                            else if (reader.Name == "WinchPos7")
                            {
                                 m_winchPositions[6].x = ReadFloatAttribute(reader, "x");
                                 m_winchPositions[6].y = ReadFloatAttribute(reader, "y");
                                 m_winchPositions[6].z = ReadFloatAttribute(reader, "z");
                            }
                            else if (reader.Name == "WinchPos8")
                            {
                                 m_winchPositions[7].x = ReadFloatAttribute(reader, "x");
                                 m_winchPositions[7].y = ReadFloatAttribute(reader, "y");
                                 m_winchPositions[7].z = ReadFloatAttribute(reader, "z");
                            }
                            else if (reader.Name == "CenterPos1")
                            {
                                 // Center points follow the same scheme as winch points:
                                 // CenterPos1 goes to slot 0 and CenterPos8 to slot 7.
                                 m_centerPositions[0].x = ReadFloatAttribute(reader, "x");
                                 m_centerPositions[0].y = ReadFloatAttribute(reader, "y");
                                 m_centerPositions[0].z = ReadFloatAttribute(reader, "z");
                            }
                            else if (reader.Name == "CenterPos2")
                            {
                                 m_centerPositions[1].x = ReadFloatAttribute(reader, "x");
                                 m_centerPositions[1].y = ReadFloatAttribute(reader, "y");
                                 m_centerPositions[1].z = ReadFloatAttribute(reader, "z");
                            }
                            else if (reader.Name == "CenterPos3")
                            {
                                 m_centerPositions[2].x = ReadFloatAttribute(reader, "x");
                                 m_centerPositions[2].y = ReadFloatAttribute(reader, "y");
                                 m_centerPositions[2].z = ReadFloatAttribute(reader, "z");
                            }
                            else if (reader.Name == "CenterPos4")
                            {
                                 // As with the winch points, a CenterPos element given twice
                                 // leaves the coordinates of its last occurrence.
                                 m_centerPositions[3].x = ReadFloatAttribute(reader, "x");
                                 m_centerPositions[3].y = ReadFloatAttribute(reader, "y");
                                 m_centerPositions[3].z = ReadFloatAttribute(reader, "z");
                            }
                            else if (reader.Name == "CenterPos5")
                            {
                                 m_centerPositions[4].x = ReadFloatAttribute(reader, "x");
                                 m_centerPositions[4].y = ReadFloatAttribute(reader, "y");
                                 m_centerPositions[4].z = ReadFloatAttribute(reader, "z");
                            }
                            else if (reader.Name == "CenterPos6")
                            {
                                 m_centerPositions[5].x = ReadFloatAttribute(reader, "x");
                                 m_centerPositions[5].y = ReadFloatAttribute(reader, "y");
                                 m_centerPositions[5].z = ReadFloatAttribute(reader, "z");
                            }
                            else if (reader.Name == "CenterPos7")
                            {
                                 m_centerPositions[6].x = ReadFloatAttribute(reader, "x");
                                 m_centerPositions[6].y = ReadFloatAttribute(reader, "y");
                                 m_centerPositions[6].z = ReadFloatAttribute(reader, "z");
                            }
                            else if (reader.Name == "CenterPos8")
                            {
                                 m_centerPositions[7].x = ReadFloatAttribute(reader, "x");
                                 m_centerPositions[7].y = ReadFloatAttribute(reader, "y");
                                 m_centerPositions[7].z = ReadFloatAttribute(reader, "z");
                            }
                            else if (reader.Name == "ManufacturerJointConfig")
                            {
                                // Manufacturer joint settings are read by the shared base class
                                // routine, as for the other robot types.
                                ReadManufacturerJointConfig(reader);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception ends parsing; points already read stay, and the default state
                // below is still applied.
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", e.Message);
            }
            position = new RobotState(tmp);

            // Cuts the file name off the path to get its folder with a trailing backslash, e.g.
            // D:\cfg\wire\robot.xml becomes D:\cfg\wire\, to which the mesh names are appended.
            string[] vector = path.Split('\\');
            int lastNameLength = vector[vector.Length - 1].Length;
            string robotConfigBase = path.Remove(path.Length - lastNameLength);
            // Blocks until both meshes are read; read failures are logged inside LoadCAD and do
            // not reach this call.
            LoadCAD(robotConfigBase).Wait();
        }

        private async Task LoadCAD(string path)
        {
            try
            {
                var loadTasks = new LinkedList<Task>();
                // Both reads start before either is awaited, so they run concurrently; if both
                // fail, only the first exception is logged.
                loadTasks.AddLast(m_cadJoint1.ReadFileAsync(path + "Joint0.obj", flagFlipMesh));
                loadTasks.AddLast(m_cadJoint2.ReadFileAsync(path + "Joint1.obj", flagFlipMesh));
                await Task.WhenAll(loadTasks);
            }
            catch (Exception e)
            {
                log.ErrorFormat("VisualizationRobotWireRobot: Could not read robot visualization: {0}", e.Message);
            }
        }

        /// <summary>
        /// As CollisionObjectRobotWireRobot places them: the frame (Joint0.obj) stands still, the
        /// center (Joint1.obj) is carried by the coupled linear axes, robot (x, y, z) becoming
        /// (x, z, −y).
        /// </summary>
        private void UpdateGraphicsCAD(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            m_cadJoint1.Draw(trafoBuffer, modelToWorld, Visualization(0));

            Matrix4 trafo = modelToWorld;
            for (int i = 0; i < nrOfExternalAxis; ++i)
            {
                if (flagLinearAxis[i] && !flagExtAxisIndependent[i])
                {
                    trafo = Matrix4.CreateTranslation(positionLinearAxis[i].x, positionLinearAxis[i].z, -positionLinearAxis[i].y) * trafo;
                }
            }
            m_cadJoint2.Draw(trafoBuffer, trafo, Visualization(1));
        }

        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            base.Draw(trafoBuffer, modelToWorld);
            UpdateGraphicsCAD(trafoBuffer, modelToWorld);

            // The tool hangs from the tool point of the pose, turned 180° to point down.
            DataTypes.Vector3 tcp = position.mat.GetColumnVector(3);
            Matrix4 trafoFlange = Matrix4.CreateTranslation(tcp.x, tcp.z, -tcp.y) * modelToWorld;
            DrawTool(trafoBuffer, Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(180f)) * trafoFlange);
            DrawSensor(trafoBuffer, modelToWorld);
        }

        public override void Load()
        {
            // Base state first, then the two meshes; Unload below follows the same order.
            base.Load();
            m_cadJoint1?.Load();
            m_cadJoint2?.Load();
        }

        public override void Unload()
        {
            base.Unload();
            m_cadJoint1?.Unload();
            m_cadJoint2?.Unload();
        }
    }
}
