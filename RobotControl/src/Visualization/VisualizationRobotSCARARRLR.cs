/*
 * Holds the geometry of a robot with three linear legs set 120° apart around the vertical axis.
 * Init reads mount height, vertical distances, radii and tool offsets from the XML configuration
 * and blocks while four meshes load from the folder of that file. PrepareKinematic then turns
 * those values into start, end and direction vectors and a tool offset for each leg. The leg data
 * lives in parallel three-element arrays indexed by leg, and each entry is rotated about Z by 120°
 * times its index. Draw places the base, the three arms and the flange with the tool along the
 * chain of CollisionObjectRobotSCARARRLR. FlipMeshes, Load and Unload forward to the base class
 * and then to the four meshes.
 */
using log4net;
using OpenTK;
using RobotControl.DataTypes;
using RobotControl.Visualization.Interaction;
using RobotControl.Visualization.Material;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using Vector3 = RobotControl.DataTypes.Vector3;

namespace RobotControl.Visualization
{
    public class VisualizationRobotSCARARRLR : VisualizationRobot
    {
        #region Private variables
        //default values updated from GoFa 5 configuration

        private float mountZ = 700f;

        /// <summary>
        /// These are fallbacks for when the Kinematic element is missing or reading stops before a
        /// value is assigned. With these defaults a leg starts 250 out at height 600 and ends 50
        /// out at height 400.
        /// </summary>
        private float distZ1 = 100f;

        private float distZ2 = 200f;

        private float radius1 = 250f;

        private float radius2 = 50f;

        private float lengthJoint = 400f; //for drawing only

        /// <summary>
        /// Horizontal and vertical offsets of the tool point. They are stored for each leg in
        /// tcpOffsets after the same rotation about Z.
        /// </summary>
        private float toolRadius = 30f;

        private float toolHeight = 20f;

        /// <summary>
        /// Pivot of each arm, lx1 out and lz0 up from the base, read and defaulted as
        /// CollisionObjectRobotSCARARRLR reads them.
        /// </summary>
        private float lz0 = 130f;

        private float lx1;

        
        /// <summary>
        /// One mesh for the base and one for each of the three joints, all created by their field
        /// initializers and filled by LoadCAD.
        /// </summary>
        private readonly CADModel m_cadBase = new CADModel();
        private readonly CADModel m_cadJoint1 = new CADModel();
        private readonly CADModel m_cadJoint2 = new CADModel();
        private readonly CADModel m_cadJoint3 = new CADModel();

        private Vector3[] linAxisStart = new Vector3[3];     // m_linAxis all start from the fixed registration point of the arm
        private Vector3[] linAxisEnd = new Vector3[3];       // m_linAxis all end at the non-moving end of the telescope arm (!!)
        /// <summary>
        /// PrepareKinematic normalises these vectors, so each one is a unit direction unless
        /// Normalize throws.
        /// </summary>
        private Vector3[] linAxisDirection = new Vector3[3]; // difference between end and start
        private Vector3[] linAxisCurrent = new Vector3[3];   // holds the location of the current tip of piston m_linAxis

        /// <summary>
        /// Tool offset for each leg, rotated together with the leg it belongs to.
        /// </summary>
        private Vector3[] tcpOffsets = new Vector3[3];
        #endregion

        #region type & init.
        /// <summary>
        /// Create a SCARA RRLR visualization
        /// </summary>
        /// <param name="name">name if visualization</param>
        /// <param name="type">procedure type or robot-config-file name</param>
        public VisualizationRobotSCARARRLR(string name, string type) : base(name, type)
        {
            position = new RobotState(0, 0.0, 200);

            // Slot 0 stays null. Slots 1, 2 and 4 are rotational handles and slot 3 is a linear
            // one, each built with the axis vector passed to it.
            m_draggableAxes = new IDraggable[5];
            m_draggableAxes[1] = new DraggableRotationalTangential(0, 1, 0);
            m_draggableAxes[2] = new DraggableRotationalTangential(1, 0, 0);
            m_draggableAxes[3] = new DraggableLinear(1, 0, 0);
            m_draggableAxes[4] = new DraggableRotationalTangential(0, 1, 0);
        }

        /// <summary>
        /// Initialize the robot visualization. This will read the configuration file and check for visualization-sub configuration files
        /// </summary>
        /// <param name="path">Path to the robot configuration file</param>
        public override void Init(string path)
        {
            base.Init(path);

            // Returning here skips PrepareKinematic, so the leg arrays are never filled.
            if (!File.Exists(path))
            {
                log.Error("Could not read robot configuration file: file does not exist");
                return;
            }

            RobotState pstate = new RobotState(0, 0, 200);

            try
            {
                using (XmlTextReader reader = new XmlTextReader(path))
                {
                    reader.MoveToContent();
                    // Every element at any depth is visited, so a repeated Kinematic element
                    // overwrites the earlier values.
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element) continue;
                        switch (reader.Name)
                        {
                            case "Kinematic":
                                // An exception from any of these reads stops parsing. Values
                                // assigned before it are kept, and the remaining fields keep their
                                // defaults.
                                lz0 = ReadFloatAttribute(reader, "lz0");
                                lx1 = ReadFloatAttribute(reader, "lx1");
                                mountZ = ReadFloatAttribute(reader, "mountZ");
                                distZ1 = ReadFloatAttribute(reader, "distZ1");
                                distZ2 = ReadFloatAttribute(reader, "distZ2");
                                radius1 = ReadFloatAttribute(reader, "radius1");
                                radius2 = ReadFloatAttribute(reader, "radius2");
                                lengthJoint = ReadFloatAttribute(reader, "lengthJoint");
                                toolRadius = ReadFloatAttribute(reader, "toolRadius");
                                toolHeight = ReadFloatAttribute(reader, "toolHeight");
                                break;
                            case "Trail":
                                ToolTrail.TrailSettings.FromConfig(reader);
                                break;
                            case "ManufacturerJointConfig":
                                ReadManufacturerJointConfig(reader);
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // If loading kinematic fails, set standard kinematic
                pstate.mat[0, 3] = 400.0f;
                pstate.mat[1, 3] = 100.0f;
                pstate.mat[2, 3] = 200.0f;
                // Even after a failure, Init goes on to load the meshes and build the legs from
                // whatever the fields hold.
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", e.Message);
            }

            // Remove /robot.xml from path to find .obj files
            string[] tmp = path.Split('\\');
            int len = tmp[tmp.Length - 1].Length;
            string newpath = path.Remove(path.Length - len);
            // Blocks until all four reads finish. Read errors are logged inside LoadCAD and are
            // not rethrown.
            LoadCAD(newpath).Wait();

            // Runs after parsing on both the success path and the failure path, so the leg vectors
            // always reflect the current field values.
            PrepareKinematic();
        }

        /// <summary>
        /// Builds the three legs from one template: start point, end point, their difference as a
        /// direction, and the tool offset. Each leg is then rotated about the vertical axis.
        /// </summary>
        private void PrepareKinematic()
        {
            //Data read from xml file in rodot CO CS
            for (int i = 0; i < 3; i++)
            {
                linAxisDirection[i] = new Vector3();
                linAxisStart[i] = new Vector3();
                linAxisEnd[i] = new Vector3();
                linAxisCurrent[i] = new Vector3();
                tcpOffsets[i] = new Vector3();
            }

            // Start at radius1 and height mountZ − distZ1; end at radius2 a further distZ2 lower.
            // With the defaults this gives (250, 0, 600) and (50, 0, 400).
            Vector3 vS = new Vector3(radius1, 0, mountZ - distZ1);
            Vector3 vE = new Vector3(radius2, 0, mountZ - distZ1 - distZ2);
            // With the defaults, vE − vS = (50 − 250, 0, 400 − 600) = (−200, 0, −200), which
            // normalises to about (−0.707, 0, −0.707).
            Vector3 vD = new Vector3(vE - vS); // not normalised!!
            Vector3 vO = new Vector3(toolRadius, 0, toolHeight);

            for (int i = 0; i < 3; i++)
            {
                linAxisStart[i] = new Vector3(vS);
                linAxisEnd[i] = new Vector3(vE);
                linAxisDirection[i] = new Vector3(vD);
                try
                {
                    // If Normalize throws, the exception is ignored and the leg is finished with
                    // the direction as it stands.
                    linAxisDirection[i].Normalize();
                }
                catch
                {
                    // ignored
                }
                tcpOffsets[i] = new Vector3(vO);

                // Leg i is turned about Z by 0°, 120° or 240°. The rotation keeps each point's
                // distance from the axis and its height, so with the defaults every leg starts 250
                // out at height 600.
                linAxisStart[i].RotateZDeg(i * 120);
                linAxisEnd[i].RotateZDeg(i * 120);
                linAxisDirection[i].RotateZDeg(i * 120);
                tcpOffsets[i].RotateZDeg(i * 120);
            }
        }

        /// <summary>
        /// Load all .obj meshes for robot visualization
        /// </summary>
        /// <param name="path">Root directory of all visualization files</param>
        private async Task LoadCAD(string path)
        {
            try
            {
                LinkedList<Task> taskList = new LinkedList<Task>();

                // The four reads run concurrently and are awaited together.
                taskList.AddLast(m_cadBase.ReadFileAsync(path + "Joint0.obj", flagFlipMesh));
                taskList.AddLast(m_cadJoint1.ReadFileAsync(path + "Joint1.obj", flagFlipMesh));
                taskList.AddLast(m_cadJoint2.ReadFileAsync(path + "Joint2.obj", flagFlipMesh));
                taskList.AddLast(m_cadJoint3.ReadFileAsync(path + "Joint3.obj", flagFlipMesh));

                //Alltasks Complete and Errorhandling
                await Task.WhenAll(taskList);
            }
            catch (Exception e)
            {
                // Only the first failed read is rethrown by the await, so only its message is
                // logged, and the meshes that loaded are kept.
                log.ErrorFormat("VisualizationRobotSCARARRLR: Could not read robot visualization: {0}", e.Message);
            }
        }
        #endregion

        #region flipBehaviour & FlipMeshFunctions

        public override void FlipMeshes(bool fm)
        {
            // The base class is flipped first, then each of the four meshes read in LoadCAD.
            base.FlipMeshes(fm);

            m_cadBase?.FlipMesh(fm);
            m_cadJoint1?.FlipMesh(fm);
            m_cadJoint2?.FlipMesh(fm);
            m_cadJoint3?.FlipMesh(fm);
        }

        private void UpdateGraphicsCAD(float[] color, float[] colorOutlines)
        {
            // get linear axis points

            for (int i = 0; i < 3; i++)
            {
                linAxisCurrent[i] = linAxisStart[i] + position.axis[i] * linAxisDirection[i];
            }
        }
        #endregion

        #region Draw
        /// <summary>
        /// Draw a Robot using a 3D visualization
        /// If flagLinearAxis is set, external axis 0 is not considered, because the translation is fixed here
        /// Order of OBJ visualization: Base->Shoulder->UpperArm->...->Laser
        /// </summary>
        /// <param name="modelToWorld">transformation from world to model coordinates</param>
        /// <param name="trafoBuffer">buffer for transformations</param>
        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            base.Draw(trafoBuffer, modelToWorld);
            Matrix4 trans = modelToWorld;

            // Same mapping as the other robots: robot (x, y, z) becomes (x, z, −y), with Y
            // vertical.
            for (int i = 0; i < nrOfExternalAxis; ++i)
            {
                if (flagLinearAxis[i] && !flagExtAxisIndependent[i])
                {
                    trans = Matrix4.CreateTranslation(positionLinearAxis[i].x, positionLinearAxis[i].z, -positionLinearAxis[i].y) * trans;
                }
            }

            m_cadBase.Draw(trafoBuffer, trans, this.Visualization(0));

            // The chain of CollisionObjectRobotSCARARRLR.SetPosition: each arm (Joint1.obj) is
            // turned 0°, −120° or +120° about the vertical, moved lx1 out and lz0 up, and tilted
            // by 90° − its axis about robot y (render −z).
            float[] armTurns = { 0f, -120f, 120f };
            for (int i = 0; i < 3; ++i)
            {
                Matrix4 trafoArm = Matrix4.CreateRotationY(MathHelper.DegreesToRadians(armTurns[i])) * trans;
                trafoArm = Matrix4.CreateTranslation(lx1, lz0, 0.0f) * trafoArm;
                trafoArm = Matrix4.CreateRotationZ(MathHelper.DegreesToRadians((float)position.axis[i] - 90f)) * trafoArm;
                m_cadJoint1.Draw(trafoBuffer, trafoArm, this.Visualization(i + 1));
                m_draggableAxes[i + 1].UpdateTransformation(trafoArm);
            }

            // The flange (Joint3.obj) sits at the tool point of the pose; the tool hangs from it,
            // turned 180° to point down and about its axis by axis 3.
            Vector3 tcp = position.mat.GetColumnVector(3);
            Matrix4 trafoFlange = Matrix4.CreateTranslation(tcp.x, tcp.z, -tcp.y) * modelToWorld;
            m_cadJoint3.Draw(trafoBuffer, trafoFlange, this.Visualization(4));
            trafoFlange = Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(180f)) * trafoFlange;
            trafoFlange = Matrix4.CreateRotationY(MathHelper.DegreesToRadians((float)position.axis[3])) * trafoFlange;
            m_draggableAxes[4].UpdateTransformation(trafoFlange);

            DrawTool(trafoBuffer, trafoFlange);
            DrawSensor(trafoBuffer, trans);
        }
        #endregion

        #region Load & Unload
        /// <summary>
        /// Load all VBOs and buffers
        /// </summary>
        public override void Load()
        {
            // The base class is loaded first, then the four meshes.
            base.Load();

            m_cadBase?.Load();
            m_cadJoint1?.Load();
            m_cadJoint2?.Load();
            m_cadJoint3?.Load();
        }

        /// <summary>
        /// Unload all VBOs and buffers
        /// </summary>
        public override void Unload()
        {
            // Mirror of Load: the base class is released first, then the four meshes.
            base.Unload();

            m_cadBase?.Unload();
            m_cadJoint1?.Unload();
            m_cadJoint2?.Unload();
            m_cadJoint3?.Unload();
        }
        #endregion
        #region VARIABLES

        /// <summary>
        /// A static logger named after the declaring type.
        /// </summary>
        private static readonly ILog log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion

    }
}
