/*
 * Draws a two-axis gantry whose carriage moves in a plane, and places the tool and sensor on that
 * carriage. Init reads the configuration file first. That run sets the axis directions, trail
 * settings and manufacturer joint data. It also chooses between three fixed joint meshes and a set
 * of variable pieces that are stretched to the configured frame size. LoadCAD then reads the
 * meshes this choice needs. Draw runs each frame and chains transforms: external axes, the base
 * frame, the axis 0 move along dirA1 and the axis 1 move along dirA2. It also hands each moved
 * frame to the matching draggable handle. Load, Unload and FlipMeshes pass through to every mesh
 * that exists.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Xml;
using Fluent;
using log4net;
using OpenTK;
using System.Globalization;
using System.Reflection;
using System.IO;
using RobotControl.DataTypes;
using RobotControl.Visualization.Interaction;
using RobotControl.Visualization.Material;
using Vector3 = RobotControl.DataTypes.Vector3;

namespace RobotControl.Visualization
{
    public class VisualizationRobotCartesian2AxisPlane : VisualizationRobot
    {
        private static readonly ILog log
            = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Axis 0 moves along dirA1 and axis 1 along dirA2, in robot coordinates. A Kinematic
        /// element can replace these defaults; the draggables are built from them and must be
        /// rebuilt whenever they change.
        /// </summary>
        private Vector3 dirA1 = new Vector3(1.0f, 0.0f, 0.0f);
        private Vector3 dirA2 = new Vector3(0.0f, 0.0f, 1.0f);

        /// <summary>
        /// These are created only in LoadCAD when no valid VariableJoints element was read, so they
        /// stay null in variable mode or when Init returned early; every use goes through ?.
        /// </summary>
        private CADModel m_cadJointX;
        private CADModel m_cadJointY;
        /// <summary>
        /// The carriage always exists and is read from Joint2.obj in both modes.
        /// </summary>
        private readonly CADModel m_cadYCarriage = new CADModel();

        // Variable joint shape stuff:
        private bool m_bVariableJoints = false;
        /// <summary>
        /// Values for variable mode. The X0/Y0/Z0 offsets place the fixed frame, LengthX0 and
        /// LengthY0 are the spans its rails are stretched to, and the X1/Y1/Z1 offsets place the
        /// bridge in the frame moved by axis 0; OffsetZ1 also lowers frame piece 9.
        /// </summary>
        private float m_OffsetX0 = 0;
        private float m_OffsetY0 = 0;
        private float m_OffsetZ0 = 0;
        private float m_LengthX0 = 0;
        private float m_LengthY0 = 0;
        private float m_OffsetX1 = 0;
        private float m_OffsetY1 = 0;
        private float m_OffsetZ1 = 0;
        /// <summary>
        /// Slot i holds Joint0_{i+1}.obj. Slots 0, 2, 6 and 8 are corners, 1, 3, 5 and 7 are side
        /// rails, 4 is the centre piece and 9 is the link at mid-Y. Empty slots stay null and are
        /// skipped when drawing.
        /// </summary>
        private readonly CADModel[] m_VariableJoint0 = new CADModel[10];
        /// <summary>
        /// Slots 0 and 2 are the two ends of the bridge, and slot 1 is the piece stretched between
        /// them.
        /// </summary>
        private readonly CADModel[] m_VariableJoint1 = new CADModel[3];


        public VisualizationRobotCartesian2AxisPlane(string name, string type) : base(name, type)
        {
            // Slots 1 and 2 are filled at once with the default directions, so Draw can update
            // them even if Init never reads a Kinematic element.
            m_draggableAxes = new IDraggable[3];
            UpdateDraggableConfiguration();
        }

        /// <summary>
        /// Each DraggableLinear gets its direction when it is built, so new objects replace the old
        /// ones after the directions change.
        /// </summary>
        private void UpdateDraggableConfiguration()
        {
            m_draggableAxes[1] = new DraggableLinear(dirA1);
            m_draggableAxes[2] = new DraggableLinear(dirA2);
        }

        /// <summary>
        /// Sets only the two stretch lengths, which affect only variable-mode drawing. A
        /// VariableJoints element read by a later Init overwrites them.
        /// </summary>
        public void SetAxisLengths(float x, float y)
        {
            m_LengthX0 = x;
            m_LengthY0 = y;
        }

        /// <summary>
        /// Parsing must finish before the meshes are read, because m_bVariableJoints decides which
        /// files LoadCAD fetches. Init then blocks until LoadCAD completes. If the file is missing
        /// it returns before setting the position or reading any mesh.
        /// </summary>
        public override void Init(string path)
        {
            base.Init(path);

            if (!File.Exists(path))
            {
                log.Error("Could not read robot configuration file: file does not exist");
                return;
            }

            // Initialize robot state
            RobotState q = new RobotState(0, 0, 1000);
            // This default pose is used whether or not parsing succeeds.
            q.axis[0] = 0;
            q.axis[1] = 20;
            q.axis[2] = 110;

            // Read kinematic configuration and CAD paths
            try
            {
                using (XmlTextReader reader = new XmlTextReader(path))
                {
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == "Kinematic")
                            {
                                // GetAttribute returns null for a missing attribute, and Split
                                // then throws. The outer catch stops all parsing there, so later
                                // elements are not read. Invariant culture makes "0 0 1" parse the
                                // same on every locale. A doubled space produces an empty entry,
                                // and parsing that entry fails.
                                string[] strA1 = reader.GetAttribute("dirA1").Split(' ');
                                dirA1 = new Vector3(double.Parse(strA1[0], CultureInfo.InvariantCulture),
                                    double.Parse(strA1[1], CultureInfo.InvariantCulture),
                                    double.Parse(strA1[2], CultureInfo.InvariantCulture));
                                string[] strA2 = reader.GetAttribute("dirA2").Split(' ');
                                dirA2 = new Vector3(double.Parse(strA2[0], CultureInfo.InvariantCulture),
                                    double.Parse(strA2[1], CultureInfo.InvariantCulture),
                                    double.Parse(strA2[2], CultureInfo.InvariantCulture));
                                // Rebuilds the draggables so they use the directions just read.
                                UpdateDraggableConfiguration();
                            }
                            else
                            {
                                if (reader.Name == "Trail")
                                {
                                    ToolTrail.TrailSettings.FromConfig(reader);
                                }
                                else
                                {
                                    if (reader.Name == "VariableJoints") 
                                    {
                                        try 
                                        {
                                            // If any read throws, the robot falls back to the
                                            // fixed meshes. Fields assigned before the failing
                                            // attribute keep their new values.
                                            m_OffsetX0 = ReadFloatAttribute(reader, "OffsetX0");
                                            m_OffsetY0 = ReadFloatAttribute(reader, "OffsetY0");
                                            m_OffsetZ0 = ReadFloatAttribute(reader, "OffsetZ0");
                                            m_LengthX0 = ReadFloatAttribute(reader, "LengthX0");
                                            m_LengthY0 = ReadFloatAttribute(reader, "LengthY0");
                                            m_OffsetX1 = ReadFloatAttribute(reader, "OffsetX1");
                                            m_OffsetY1 = ReadFloatAttribute(reader, "OffsetY1");
                                            m_OffsetZ1 = ReadFloatAttribute(reader, "OffsetZ1");
                                            m_bVariableJoints = true;
                                        } 
                                        catch (System.Exception ex) 
                                        {
                                            log.Error("VisualizationRobotCartesian2AxisPlane: VariableJoints tag ill-formed: " + ex.Message);
                                            m_bVariableJoints = false;
                                        }
                                    } 
                                    else if (reader.Name == "ManufacturerJointConfig") 
                                    {
                                        ReadManufacturerJointConfig(reader);
                                    }
                                }
                            }

                        }
                    }

                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", e.Message);
            }


            // The pose is stored as a new RobotState built from q.
            this.position = new RobotState(q);

            // Takes the directory part and keeps the trailing backslash, so "robots\\gantry.xml"
            // gives "robots\\" and mesh names can be appended directly. A path with no backslash
            // gives an empty directory, so the meshes are then looked up relative to the working
            // directory.
            var components = path.Split('\\');
            int characters = components[components.Length - 1].Length;
            string directory = path.Remove(path.Length - characters);

            // Read CAD data
            LoadCAD(directory).Wait();
        }

        /// <summary>
        /// Starts every mesh read at once and awaits them together. Any failure is logged and not
        /// rethrown, so the Wait in Init returns anyway. For example, if Joint0_1 to Joint0_9 exist
        /// but Joint0_10 does not, slot 9 stays null and that link is simply not drawn.
        /// </summary>
        private async Task LoadCAD(string path)
        {
            try
            {
                var tasks = new LinkedList<Task>();
                tasks.AddLast(m_cadYCarriage.ReadFileAsync(path + "Joint2.obj", flagFlipMesh));
                if (!m_bVariableJoints) {
                    m_cadJointX = new CADModel();
                    m_cadJointY = new CADModel();
                    tasks.AddLast(m_cadJointX.ReadFileAsync(path + "Joint0.obj", flagFlipMesh));
                    tasks.AddLast(m_cadJointY.ReadFileAsync(path + "Joint1.obj", flagFlipMesh));
                } else {
                    for (int i=0; i<m_VariableJoint0.Length; i++) {
                        // GetFullPath resolves a relative directory against the current working
                        // directory before the existence check.
                        string vjPath = Path.GetFullPath(path + "Joint0_" + (i+1) + ".obj");
                        if (File.Exists(vjPath)) {
                            m_VariableJoint0[i] = new CADModel();
                            tasks.AddLast(m_VariableJoint0[i].ReadFileAsync(vjPath, flagFlipMesh));
                        } else {
                            m_VariableJoint0[i] = null;
                        }
                    }
                    for (int i=0; i<m_VariableJoint1.Length; i++) {
                        string vjPath = Path.GetFullPath(path + "Joint1_" + (i+1) + ".obj");
                        if (File.Exists(vjPath)) {
                            m_VariableJoint1[i] = new CADModel();
                            tasks.AddLast(m_VariableJoint1[i].ReadFileAsync(vjPath, flagFlipMesh));
                        } else {
                            m_VariableJoint1[i] = null;
                        }
                    }
                }
                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("VisualizationRobotCartesian2AxisPlane: Could not read robot visualization: {0}", ex.Message);
            }
        }

        public override void FlipMeshes(bool fm)
        {
            base.FlipMeshes(fm);
            m_cadJointX?.FlipMesh(fm);
            m_cadJointY?.FlipMesh(fm);
            m_cadYCarriage?.FlipMesh(fm);
            // The variable pieces are flipped only in variable mode; the fixed meshes and the
            // carriage are flipped through ?. whenever they exist.
            if (m_bVariableJoints) {
                foreach (var vj in m_VariableJoint0) {
                    vj?.FlipMesh(fm);
                }
                foreach (var vj in m_VariableJoint1) {
                    vj?.FlipMesh(fm);
                }
            }
        }

        /// <summary>
        /// OpenTK multiplies row vectors, so A * B applies A first and then B. Each Translation *
        /// trafobase therefore moves within the frame built so far. Scale * (Translation *
        /// trafobase) stretches a mesh about its own origin before placing it.
        /// </summary>
        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            base.Draw(trafoBuffer, modelToWorld);

            var trafobase = modelToWorld;
            float[] diff;

            // Note, we do not yet have multiple external axes working with the Cartesian robots.

            // external axes that are linear. These change the position of the base.
            for (int i = 0; i < nrOfExternalAxis; i++)
            {
                // Only linear external axes that move together with the robot shift the base, one
                // after another. Robot (x, y, z) maps to view (x, z, -y).
                if (flagLinearAxis[i] && !flagExtAxisIndependent[i])
                {
                    trafobase = Matrix4.CreateTranslation(positionLinearAxis[i].x, positionLinearAxis[i].z, -positionLinearAxis[i].y) * trafobase;
                }
            }

            if (m_bVariableJoints) 
            {
                var modevj0 = Visualization(0);
                // Draw Joint0:
                var mbaseLink0x0 = Matrix4.CreateTranslation(-m_OffsetX0, m_OffsetZ0, m_OffsetY0) * trafobase;
                m_VariableJoint0[0]?.Draw(trafoBuffer, mbaseLink0x0, modevj0);
                var mbaseLink0x1 = Matrix4.CreateTranslation(-m_OffsetX0, m_OffsetZ0, m_OffsetY0 - m_LengthY0) * trafobase;
                m_VariableJoint0[2]?.Draw(trafoBuffer, mbaseLink0x1, modevj0);
                var mbaseLink1x0 = Matrix4.CreateTranslation(-m_OffsetX0 + m_LengthX0, m_OffsetZ0, m_OffsetY0) * trafobase;
                m_VariableJoint0[6]?.Draw(trafoBuffer, mbaseLink1x0, modevj0);
                var mbaseLink1x1 = Matrix4.CreateTranslation(-m_OffsetX0 + m_LengthX0, m_OffsetZ0, m_OffsetY0 - m_LengthY0) * trafobase;
                m_VariableJoint0[8]?.Draw(trafoBuffer, mbaseLink1x1, modevj0);

                // For example, with OffsetY0 = 0 and LengthY0 = 500 the rail centre is at depth
                // -250 and is scaled by 500. A unit mesh centred on its origin then spans depth 0
                // to -500 and meets corner pieces 0 and 2.
                var mbaseLinky0c0 = Matrix4.CreateTranslation(-m_OffsetX0, m_OffsetZ0, m_OffsetY0 - 0.5f * m_LengthY0) * trafobase;
                mbaseLinky0c0 = Matrix4.CreateScale(1, 1, m_LengthY0) * mbaseLinky0c0;
                m_VariableJoint0[1]?.Draw(trafoBuffer, mbaseLinky0c0, modevj0);
                var mbaseLinky0c1 = Matrix4.CreateTranslation(-m_OffsetX0 + 0.5f * m_LengthX0, m_OffsetZ0, m_OffsetY0) * trafobase;
                mbaseLinky0c1 = Matrix4.CreateScale(m_LengthX0, 1, 1) * mbaseLinky0c1;
                m_VariableJoint0[3]?.Draw(trafoBuffer, mbaseLinky0c1, modevj0);
                var mbaseLinky1c0 = Matrix4.CreateTranslation(-m_OffsetX0 + 0.5f * m_LengthX0, m_OffsetZ0, m_OffsetY0 - m_LengthY0) * trafobase;
                mbaseLinky1c0 = Matrix4.CreateScale(m_LengthX0, 1, 1) * mbaseLinky1c0;
                m_VariableJoint0[5]?.Draw(trafoBuffer, mbaseLinky1c0, modevj0);
                var mbaseLinky1c1 = Matrix4.CreateTranslation(-m_OffsetX0 + m_LengthX0, m_OffsetZ0, m_OffsetY0 - 0.5f * m_LengthY0) * trafobase;
                mbaseLinky1c1 = Matrix4.CreateScale(1, 1, m_LengthY0) * mbaseLinky1c1;
                m_VariableJoint0[7]?.Draw(trafoBuffer, mbaseLinky1c1, modevj0);

                // The centre piece is stretched along both spans and sits at the middle of the
                // frame.
                var mbaseLinky0 = Matrix4.CreateTranslation(-m_OffsetX0 + 0.5f * m_LengthX0, m_OffsetZ0, m_OffsetY0 - 0.5f * m_LengthY0) * trafobase;
                mbaseLinky0 = Matrix4.CreateScale(m_LengthX0, 1, m_LengthY0) * mbaseLinky0;
                m_VariableJoint0[4]?.Draw(trafoBuffer, mbaseLinky0, modevj0);

                // The link sits on the -OffsetX0 side at mid-depth, lowered by OffsetZ1 from the
                // frame height.
                var mbaseLinkx = Matrix4.CreateTranslation(-m_OffsetX0, m_OffsetZ0 - m_OffsetZ1, m_OffsetY0 - 0.5f * m_LengthY0) * trafobase;
                m_VariableJoint0[9]?.Draw(trafoBuffer, mbaseLinkx, modevj0);
            } 
            else 
            {
                // Draw base
                m_cadJointX?.Draw(trafoBuffer, trafobase, Visualization(0));
            }


            // Joint 2 has an offset relative to the basis
            //          I need to create the translation along the next coord. system, we use dirA1
            if (m_bVariableJoints) 
            {
                var modevj1 = Visualization(1);
                // The axis 0 move is applied here, and draggable 1 receives the moved frame so its
                // handle follows the bridge. The bridge ends use LengthY0, the same depth span as
                // the frame.
                diff = (position.axis[0] * dirA1).ToOpenGLArray();
                trafobase = Matrix4.CreateTranslation(diff[0], diff[1], diff[2]) * trafobase;
                m_draggableAxes[1].UpdateTransformation(trafobase);
                var mbaseLink0x0 = Matrix4.CreateTranslation(-m_OffsetX1, m_OffsetZ1, m_OffsetY1) * trafobase;
                m_VariableJoint1[0]?.Draw(trafoBuffer, mbaseLink0x0, modevj1);
                var mbaseLink0x1 = Matrix4.CreateTranslation(-m_OffsetX1, m_OffsetZ1, m_OffsetY1 - m_LengthY0) * trafobase;
                m_VariableJoint1[2]?.Draw(trafoBuffer, mbaseLink0x1, modevj1);
                var mbaseLinky0c0 = Matrix4.CreateTranslation(-m_OffsetX1, m_OffsetZ1, m_OffsetY1 - 0.5f * m_LengthY0) * trafobase;
                mbaseLinky0c0 = Matrix4.CreateScale(1, 1, m_LengthY0) * mbaseLinky0c0;
                m_VariableJoint1[1]?.Draw(trafoBuffer, mbaseLinky0c0, modevj1);
            } 
            else 
            {                
                // Draw Joint1
                diff = (position.axis[0] * dirA1).ToOpenGLArray();
                // Fixed mode uses the same axis 0 move, but draws the single Joint1 mesh in that
                // moved frame.
                trafobase = Matrix4.CreateTranslation(diff[0], diff[1], diff[2]) * trafobase;
                m_cadJointY?.Draw(trafoBuffer, trafobase, Visualization(1));
                m_draggableAxes[1].UpdateTransformation(trafobase);
            }

            // Joint 3 has an offset relative to the basis
            //          I need to create the translation along the next coord. system, dirA2
            diff = (position.axis[1] * dirA2).ToOpenGLArray();
            // This move builds on the axis 0 frame, so the carriage ends up at the sum of both
            // axis moves; both modes share this step.
            trafobase = Matrix4.CreateTranslation(diff[0], diff[1], diff[2]) * trafobase;
            m_cadYCarriage?.Draw(trafoBuffer, trafobase, Visualization(2));
            m_draggableAxes[2].UpdateTransformation(trafobase);

            // The tool and sensor use the carriage frame as it is, with no extra rotation.
            DrawTool(trafoBuffer, trafobase);
            DrawSensor(trafoBuffer, trafobase);
        }

        public override void Load()
        {
            // Run after Init; in fixed mode the variable arrays hold only nulls, so these loops do
            // nothing.
            base.Load();
            m_cadJointX?.Load();
            m_cadJointY?.Load();
            m_cadYCarriage?.Load();
            foreach (var vj in m_VariableJoint0) {
                vj?.Load();
            }
            foreach (var vj in m_VariableJoint1) {
                vj?.Load();
            }
        }

        public override void Unload() 
        {
            // Mirrors Load; every mesh is null-checked because it may never have been created.
            base.Unload();
            m_cadJointX?.Unload();
            m_cadJointY?.Unload();
            m_cadYCarriage?.Unload();
            foreach (var vj in m_VariableJoint0) {
                vj?.Unload();
            }
            foreach (var vj in m_VariableJoint1) {
                vj?.Unload();
            }
        }
    }
}
