/*
 * Draws a delta-style robot whose two carriages slide along fixed linear rails, with an optional
 * set of rods from the carriages down to the tool centre point. Init reads the rail, rod and TCP
 * dimensions from the Kinematic element of an XML file, loads the meshes, and then
 * PrepareKinematic turns those dimensions into rail start points, unit rail directions and joint
 * offsets. Draw must therefore run only after Init has reached PrepareKinematic, because it places
 * each carriage at linAxisStart plus the joint value times linAxisDirection. The tool mesh itself
 * is placed at the translation column of the current pose. Load, Unload and FlipMeshes forward to
 * the base class and then to every mesh, skipping the rod mesh when it does not exist.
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
    /// <summary>
    /// Visualization for a Delta-type robot
    /// </summary>
    public class VisualizationRobotDelta2Linear : VisualizationRobot
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        //Robot CAD
        private readonly CADModel m_cadBase = new CADModel();
        private readonly CADModel m_cadCarriageLeft2 = new CADModel();
        private readonly CADModel m_cadCarriageRight3 = new CADModel();
        private readonly CADModel m_cadTCP = new CADModel();
        private CADModel m_cadRod; // optional 3d model (a bit special: this model is required to be given outside, since the correct rotation depends on run time joint values)

        /// <summary>
        /// True only when LoadCAD found a rod.obj next to the configuration file; when it is false,
        /// Draw skips all rod drawing.
        /// </summary>
        private bool HasRodsModel => m_cadRod != null;

        //Robot dimensional parameters
        private float mountZ = 760.0f; //hoehe der basis
        private float posLUX = 100.0f; //linear axle, left, up - x
        private float posLUZ = 200.0f; //linear axle, left, up - z
        private float posLDX = 250.0f; //linear axle, left, down - x
        private float posLDZ = 50.0f; //linear axle, left, down - z
        private float posRUX = 100.0f; //linear axle, right, up - x
        private float posRUZ = 200.0f; //linear axle, right, up - z
        private float posRDX = 250.0f; //linear axle, right, down - x
        private float posRDZ = 50.0f; //linear axle, right, down - z
        private float distStab = 30.0f;
        private float lengthJoint = 400.0f; //lenght of robot arm
        private float tcpLeft = 10.0f; //length between axis and nozzle of deltarobot, left
        private float tcpRight = 10.0f; //length between axle and nozzle of deltarobot, right
        private float tcpHeight = 20.0f; //height from tcp jonction to the nozzle level
        private float connectorDepth = 10.0f; //poisition of rotation axes depth to middel (0 = middle, > 0 = to Side wall)

        private readonly Vector3[] linAxisStart = new Vector3[2]; // position for start of DRIVE (not reference) motion of linear axis (for motor 0 and 1)
        private readonly Vector3[] linAxisEnd = new Vector3[2];  // position for end of DRIVE (not reference) motion of linear axis (for motor 0 and 1)
        /// <summary>
        /// PrepareKinematic normalizes these directions, so a joint value is a distance along the
        /// rail in the same units as the rail positions.
        /// </summary>
        private readonly Vector3[] linAxisDirection = new Vector3[2]; // = linAxisEnd - linAxisStart (for motor 0 and 1)
        /// <summary>
        /// Index 0 is the left rod pair, 1 the right rod pair and 2 the single center rod; Draw
        /// adds these offsets to the TCP point raised by tcpHeight.
        /// </summary>
        private readonly Vector3[] tcpOffsets = new Vector3[3];  // offset of TCP joint (relative to TCP position)
        /// <summary>
        /// Indexed like tcpOffsets; Draw adds these offsets to the current carriage positions to
        /// get the upper rod ends.
        /// </summary>
        private readonly Vector3[] jointOffsets = new Vector3[3]; // offset of base joint (relative to linear axis joint)

        //******************************************************************************************************

        /// <summary>
        /// Constructor of VisualizationRobot: set robot model configuration
        /// </summary>
        /// <param name="name">name of the robot (in RoKiSim)</param>
        /// <param name="type">type of the robot (in RoKiSim)</param>
        public VisualizationRobotDelta2Linear(string name, string type)
            : base(name, type)
        {
            position = new RobotState(0, 0, 200);
            // Only slots 1 and 2 are filled, one for each carriage, by
            // UpdateDraggableConfiguration; slot 0 stays empty.
            m_draggableAxes = new IDraggable[3];
        }

        /// <summary>
        /// Builds one linear draggable along each rail direction. PrepareKinematic assigns both
        /// directions just before calling this, so both slots are filled whenever it runs from
        /// there.
        /// </summary>
        private void UpdateDraggableConfiguration()
        {
            if (linAxisDirection[0] != null)
            {
                m_draggableAxes[1] = new DraggableLinear(linAxisDirection[0]);
            }

            if (linAxisDirection[1] != null)
            {
                m_draggableAxes[2] = new DraggableLinear(linAxisDirection[1]);
            }
        }

        /// <summary>
        /// Read all robot configuration and CAD files (synchronous)
        /// </summary>
        /// <param name="path">path to the configuration file</param>
        public override void Init(string path)
        {
            // The base class is initialized even when the configuration file is missing.
            base.Init(path);

            // Returning here leaves the meshes unloaded and the rail and offset arrays unset,
            // because neither LoadCAD nor PrepareKinematic runs.
            if (!File.Exists(path))
            {
                log.Error("Could not read robot configuration file: file does not exist");
                return;
            }

            RobotState standard_pos = new RobotState(0, 0, 200);

            //Extract folderpath from filepath
            string[] sta = path.Split('\\');
            int j = sta[sta.Length - 1].Length;
            // Cuts the file name off the path and keeps the trailing backslash, so that mesh names
            // can be appended directly; for example, "C:\robots\d2l\config.xml" loses "config.xml"
            // and becomes "C:\robots\d2l\". Only backslash separators are recognized.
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
                    // Visits every element at any depth, so a later Kinematic element overwrites
                    // the values taken from an earlier one.
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element)
                            continue;

                        if (reader.Name == "Kinematic")
                        {
                            // Each attribute overwrites the field's initial value. The rail
                            // heights are later subtracted from mountZ, so they measure downward
                            // from the mount.
                            mountZ = ReadFloatAttribute(reader, "mountZ");
                            posLUX = ReadFloatAttribute(reader, "railLUX");
                            posLUZ = ReadFloatAttribute(reader, "railLUZ");
                            posLDX = ReadFloatAttribute(reader, "railLDX");
                            posLDZ = ReadFloatAttribute(reader, "railLDZ");
                            posRUX = ReadFloatAttribute(reader, "railRUX");
                            posRUZ = ReadFloatAttribute(reader, "railRUZ");
                            posRDX = ReadFloatAttribute(reader, "railRDX");
                            posRDZ = ReadFloatAttribute(reader, "railRDZ");
                            lengthJoint = ReadFloatAttribute(reader, "lengthJoint");
                            distStab = ReadFloatAttribute(reader, "distStab");
                            connectorDepth = ReadFloatAttribute(reader, "connDepth");
                            tcpLeft = ReadFloatAttribute(reader, "tcpLeft");
                            tcpRight = ReadFloatAttribute(reader, "tcpRight");
                            tcpHeight = ReadFloatAttribute(reader, "tcpHeight");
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
                //any exception - use default values
                standard_pos.mat[0, 3] = 400;
                standard_pos.mat[1, 3] = 100;
                standard_pos.mat[2, 3] = 200;
                // Fields read before the exception keep the values from the file, and the rest
                // keep their initial values. Init still goes on to load the meshes and prepare the
                // kinematics.
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", e.Message);
            }

            // Blocks until every mesh read has finished. LoadCAD catches its own load errors, so a
            // failed mesh does not make this call throw.
            LoadCAD(path2).Wait();

            // Must follow the XML read, because it derives the rail geometry from the dimension
            // fields.
            PrepareKinematic();
        }

        /// <summary>
        /// The left rail lies at negative x and the right rail at positive x; both lie in the plane
        /// y = 0, and their z values count down from mountZ.
        /// </summary>
        private void PrepareKinematic()
        {
            //linear axis 0: from ball 1 to ball 2
            linAxisStart[0] = new Vector3(-posLUX, 0, mountZ - posLUZ);
            linAxisEnd[0] = new Vector3(-posLDX, 0, mountZ - posLDZ);
            linAxisDirection[0] = linAxisEnd[0] - linAxisStart[0];
            try
            {
                // Any exception from Normalize is swallowed, which leaves the direction as the raw
                // difference between the end and start points.
                linAxisDirection[0].Normalize();
            }
            catch
            {
                //do nothing
            }


            //linear axis 1: from ball 1 to ball 2
            linAxisStart[1] = new Vector3(posRUX, 0, mountZ - posRUZ);
            linAxisEnd[1] = new Vector3(posRDX, 0, mountZ - posRDZ);
            linAxisDirection[1] = linAxisEnd[1] - linAxisStart[1];
            try
            {
                linAxisDirection[1].Normalize();
            }
            catch
            {
                //do nothing
            }

            //left
            jointOffsets[0] = new Vector3(0, connectorDepth, 0);
            tcpOffsets[0] = new Vector3(-tcpLeft, connectorDepth, 0);

            //right
            jointOffsets[1] = new Vector3(45, connectorDepth, 0);
            tcpOffsets[1] = new Vector3(tcpRight, connectorDepth, 0);

            //Center
            jointOffsets[2] = new Vector3(0, 0, 0);
            tcpOffsets[2] = new Vector3(-tcpLeft, 0, 0);

            // Rebuilds the draggables so that they follow the rail directions just computed.
            UpdateDraggableConfiguration();
        }

        #region 3D Visualization

        /// <summary>
        /// Starts all mesh reads at once and waits for all of them. Joint1.obj belongs to the right
        /// carriage and Joint2.obj to the left carriage. Any failure is only logged, and the meshes
        /// that did load stay usable.
        /// </summary>
        private async Task LoadCAD(string path)
        {
            try
            {
                var allLoadTasks = new LinkedList<Task>();
                allLoadTasks.AddLast(m_cadBase.ReadFileAsync(path + "Joint0.obj", flagFlipMesh));
                allLoadTasks.AddLast(m_cadCarriageRight3.ReadFileAsync(path + "Joint1.obj", flagFlipMesh));
                allLoadTasks.AddLast(m_cadCarriageLeft2.ReadFileAsync(path + "Joint2.obj", flagFlipMesh));
                allLoadTasks.AddLast(m_cadTCP.ReadFileAsync(path + "Joint3.obj", flagFlipMesh));

                string modelPath = path + "rod.obj";
                // The rod mesh is created only when its file exists; otherwise m_cadRod stays null
                // and HasRodsModel stays false.
                if (File.Exists(modelPath))
                {
                    m_cadRod = new CADModel();
                    allLoadTasks.AddLast(m_cadRod.ReadFileAsync(modelPath, flagFlipMesh));
                }

                await Task.WhenAll(allLoadTasks);
            }
            catch (Exception e)
            {
                log.ErrorFormat("VisualizationRobotDelta2Linear: Could not read robot visualization: {0}", e.Message);
            }
        }

        public override void FlipMeshes(bool fm)
        {
            base.FlipMeshes(fm);
            m_cadBase?.FlipMesh(fm);
            m_cadCarriageLeft2?.FlipMesh(fm);
            m_cadCarriageRight3?.FlipMesh(fm);
            m_cadTCP?.FlipMesh(fm);
            m_cadRod?.FlipMesh(fm);
        }

        /// <summary>
        /// After the base class stores the pose, the pose is premultiplied by the inverse of the
        /// current tool's transformation, so the mesh pose excludes that tool transformation. With
        /// no tool, the pose stays as the base class left it.
        /// </summary>
        public override void SetConfig(RobotState pos)
        {
            base.SetConfig(pos);
            var tool = Tool?.Tool;
            if (tool != null)
            {
                position.mat = tool.GetTransformationInverse() * position.mat;
            }
        }

        /// <summary>
        /// Both rod points are in OpenGL coordinates relative to baseTrafo, and the rod mesh is
        /// placed at rodTop with its axis along the rod.
        /// </summary>
        private void DrawRod(TransformationBuffer trafoBuffer, Matrix4 baseTrafo, OpenTK.Vector3 rodTop, OpenTK.Vector3 rodBottom)
        {
            //calculate the direction of the rod
            OpenTK.Vector3 zDir = (rodBottom - rodTop).Normalized();

            //create a look-at matrix for o positioned at rodTop (remember: in OpenTK, the order of transformation is reversed!)
            Matrix4 trafo = Matrix4.CreateTranslation(rodTop) * baseTrafo;
            // With the eye at the origin, the look-at matrix is a pure rotation, so its transpose
            // is its inverse; this turns the view frame into a frame aligned with the rod.
            trafo = Matrix4.Transpose(Matrix4.LookAt(new OpenTK.Vector3(0, 0, 0), -zDir, new OpenTK.Vector3(1, 0, 0))) * trafo;

            //finally, since the model is rotated wrongly, we rotate it again (in the wrong direction of course...)
            trafo = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(90f)).Inverted() * trafo;

            m_cadRod.Draw(trafoBuffer, trafo, SceneManager.Instance.VizualizationMode);
        }

        /// <summary>
        /// Draws the robot model with current robot configuration in 3D Scene
        /// </summary>
        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            // Draws in this order: the static base, the two carriages, the TCP mesh with the tool,
            // the sensor, and finally the rods.
            base.Draw(trafoBuffer, modelToWorld);

            //get base transformation matrix, which describes in which base coordinate system the robot is mounted
            Matrix4 baseTrafo = modelToWorld;

            //get the tcp position of the robot
            RobotState tcpPos = position;
            Matrix44 mat = tcpPos.mat;
            // Column 3 of the pose matrix is its translation, that is, the TCP position in robot
            // coordinates.
            Vector3 tcpPosition = mat.GetColumnVector(3);

            //calculate trafo over all static joints
            Matrix4 baseToWorldStatic = Matrix4.CreateTranslation(0, mountZ, 0) * baseTrafo;

            //draw static joints
            m_cadBase.Draw(trafoBuffer, baseToWorldStatic, SceneManager.Instance.VizualizationMode);

            // Left
            Vector3 posL = linAxisStart[0] + position.axis[0] * linAxisDirection[0];
            // Robot (x, y, z) becomes OpenGL (x, z, -y); the robot offset comes with baseTrafo. With the initial dimensions, the left rail starts at
            // (-100, 0, 560) with direction about (-0.707, 0, 0.707), so axis[0] = 100 puts posL
            // at about (-170.7, 0, 630.7).
            Matrix4 trafo2 = Matrix4.CreateTranslation(posL.x, posL.z, -posL.y) * baseTrafo;
            m_cadCarriageLeft2.Draw(trafoBuffer, trafo2,
                (this.Visualization(1))); //axisa color = blue,  y -> z, z -> -y für openGL      
            // The draggable follows the carriage frame; the null-conditional call tolerates an
            // empty slot.
            m_draggableAxes[1]?.UpdateTransformation(trafo2);

            //Right
            Vector3 posR = linAxisStart[1] + position.axis[1] * linAxisDirection[1];
            Matrix4 trafo3 = Matrix4.CreateTranslation(posR.x, posR.z, -posR.y) * baseTrafo;
            m_cadCarriageRight3.Draw(trafoBuffer, trafo3,
                (this.Visualization(2))); //axisa color = blue,  y -> z, z -> -y für openGL          
            m_draggableAxes[2]?.UpdateTransformation(trafo3);

            //Tool
            Matrix4 trafoT = Matrix4.CreateTranslation(tcpPosition.x, tcpPosition.z, -tcpPosition.y) * baseTrafo;

            m_cadTCP.Draw(trafoBuffer, trafoT, SceneManager.Instance.VizualizationMode); //Y -> Z, Z -> -Y für openGL
            Matrix4 trafoT2 = trafoT;
            // The tool is drawn in the TCP frame turned by 180 degrees about the OpenGL z axis.
            trafoT2 = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(180f)) * trafoT2;
            DrawTool(trafoBuffer, trafoT2);

            //draw sensor
            DrawSensor(trafoBuffer, baseTrafo);

            if (HasRodsModel)
            {
                // convert to actual used vectors
                Vector3 tcpRel = mat.GetColumnVector(3);
                // Moves the lower rod ends up from the TCP point by tcpHeight.
                tcpRel.z += (tcpHeight);

                Vector3[] tcpJoints = new Vector3[3];
                tcpJoints[0] = posL + jointOffsets[0];
                tcpJoints[1] = posR + jointOffsets[1];
                // The center rod starts at the right carriage with zero offset.
                tcpJoints[2] = posR + jointOffsets[2];

                //draw rods from tcp joints to moving base joints
                for (int i = 0; i < 3; i++)
                {
                    Vector3 rtcpj = tcpJoints[i];
                    Vector3 rec_tcpj = tcpRel + tcpOffsets[i];

                    DrawRod(trafoBuffer, baseTrafo, rtcpj.ToOpenGL().ToOpenTK(), (rec_tcpj).ToOpenGL().ToOpenTK());

                    //the center rod is not mirrored
                    if (i < 2)
                    {
                        // Mirroring y draws the second rod of the pair; with connectorDepth = 10,
                        // the two rods sit at y = +10 and y = -10 and run parallel.
                        rtcpj.y *= -1;
                        rec_tcpj.y *= -1;
                        DrawRod(trafoBuffer, baseTrafo, rtcpj.ToOpenGL().ToOpenTK(), (rec_tcpj).ToOpenGL().ToOpenTK());
                    }
                }
            }
        }

        /// <summary>
        /// Forwards to the base class and then to each mesh; the rod mesh is skipped when absent.
        /// </summary>
        public override void Load()
        {
            base.Load();
            m_cadBase?.Load();
            m_cadCarriageLeft2?.Load();
            m_cadCarriageRight3?.Load();
            m_cadTCP?.Load();
            m_cadRod?.Load();
        }

        public override void Unload()
        {
            base.Unload();
            m_cadBase?.Unload();
            m_cadCarriageLeft2?.Unload();
            m_cadCarriageRight3?.Unload();
            m_cadTCP?.Unload();
            m_cadRod?.Unload();
        }

        #endregion
    }
}
