/*
 * Draws a two-axis gantry made of a horizontal rail and a vertical column, and places the tool and
 * sensor on the column. Init parses the configuration file, which sets the axis directions, trail
 * settings, manufacturer joint data and an optional VariableJoints block. LoadCAD then reads
 * either three fixed meshes or stretchable rail and column pieces. Draw runs each frame: it shifts
 * the base to the rail origin and applies any external axes. It then moves the carriage by axis 0
 * along dirA1 and the column by axis 1 along dirA2. Each moved frame goes to its draggable, and
 * the tool frame is turned before the tool and sensor are drawn.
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
    public class VisualizationRobotCartesian2AxisLine : VisualizationRobot
    {
        private static readonly ILog log
            = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Axis 0 moves along dirA1 and axis 1 along dirA2. A Kinematic element can replace these,
        /// after which the draggables are rebuilt.
        /// </summary>
        private Vector3 dirA1 = new Vector3(1.0f, 0.0f, 0.0f);
        private Vector3 dirA2 = new Vector3(0.0f, 0.0f, 1.0f);

        /// <summary>
        /// These are created only in fixed mode; m_cadJointZ is read from Joint2.obj.
        /// </summary>
        private CADModel m_cadJointX;
        private CADModel m_cadJointZ;
        /// <summary>
        /// The carriage always exists and is read from Joint1.obj.
        /// </summary>
        private readonly CADModel m_cadZCarriage = new CADModel();

        // Variable joint shape stuff:
        private bool m_bVariableJoints = false;
        /// <summary>
        /// In variable mode, the X0/Y0/Z0 offsets shift the rail origin and LengthX0 is the rail
        /// length. The X2/Y2/Z2 offsets place the column in the carriage frame, and LengthZ2 is its
        /// height.
        /// </summary>
        private float m_OffsetX0 = 0;
        private float m_OffsetY0 = 0;
        private float m_OffsetZ0 = 0;
        private float m_LengthX0 = 0;
        private float m_OffsetX2 = 0;
        private float m_OffsetY2 = 0;
        private float m_OffsetZ2 = 0;
        private float m_LengthZ2 = 0;
        /// <summary>
        /// Slots 0 and 2 are the end pieces and slot 1 is the stretched middle; slot i comes from
        /// JointN_{i+1}.obj, and slots with no file stay null.
        /// </summary>
        private readonly CADModel[] m_VariableJoint0 = new CADModel[3];
        private readonly CADModel[] m_VariableJoint2 = new CADModel[3];

        public VisualizationRobotCartesian2AxisLine(string name, string type) : base(name, type)
        {
            m_draggableAxes = new IDraggable[3];
            // Both draggables exist from the start, so Draw can update them before or without a
            // Kinematic element.
            UpdateDraggableConfiguration();
        }

        private void UpdateDraggableConfiguration()
        {
            m_draggableAxes[1] = new DraggableLinear(dirA1);
            m_draggableAxes[2] = new DraggableLinear(dirA2);
        }

        /// <summary>
        /// Sets the rail length and column height used by variable drawing. A VariableJoints
        /// element read later overwrites both.
        /// </summary>
        public void SetAxisLengths(float x, float z)
        {
            m_LengthX0 = x;
            m_LengthZ2 = z;
        }

        /// <summary>
        /// The configuration must be parsed before LoadCAD, because the variable flag decides which
        /// meshes are read; a missing file leaves the position and the meshes unset.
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
                                // A missing attribute makes Split throw, and the outer catch then
                                // ends parsing and keeps the directions read so far. Each
                                // attribute needs three numbers separated by single spaces.
                                string[] strA1 = reader.GetAttribute("dirA1").Split(' ');
                                dirA1 = new Vector3(double.Parse(strA1[0], CultureInfo.InvariantCulture),
                                    double.Parse(strA1[1], CultureInfo.InvariantCulture),
                                    double.Parse(strA1[2], CultureInfo.InvariantCulture));
                                string[] strA2 = reader.GetAttribute("dirA2").Split(' ');
                                dirA2 = new Vector3(double.Parse(strA2[0], CultureInfo.InvariantCulture),
                                    double.Parse(strA2[1], CultureInfo.InvariantCulture),
                                    double.Parse(strA2[2], CultureInfo.InvariantCulture));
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
                                            // A failing read switches back to fixed meshes;
                                            // offsets assigned before the failure stay set.
                                            m_OffsetX0 = ReadFloatAttribute(reader, "OffsetX0");
                                            m_OffsetY0 = ReadFloatAttribute(reader, "OffsetY0");
                                            m_OffsetZ0 = ReadFloatAttribute(reader, "OffsetZ0");
                                            m_LengthX0 = ReadFloatAttribute(reader, "LengthX0");
                                            m_OffsetX2 = ReadFloatAttribute(reader, "OffsetX2");
                                            m_OffsetY2 = ReadFloatAttribute(reader, "OffsetY2");
                                            m_OffsetZ2 = ReadFloatAttribute(reader, "OffsetZ2");
                                            m_LengthZ2 = ReadFloatAttribute(reader, "LengthZ2");
                                            m_bVariableJoints = true;
                                        } 
                                        catch (System.Exception ex) 
                                        {
                                            log.Error("VisualizationRobotCartesian2AxisLine: VariableJoints tag ill-formed: " + ex.Message);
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


            this.position = new RobotState(q);

            // Keeps everything up to and including the last backslash. A path with no backslash
            // gives an empty directory, so lookups are relative to the working directory.
            string[] components = path.Split('\\');
            int characters = components[components.Length - 1].Length;
            string directory = path.Remove(path.Length - characters);

            // Read CAD data
            LoadCAD(directory).Wait();
        }

        /// <summary>
        /// Reads all meshes concurrently and logs any failure without rethrowing, so the blocking
        /// Wait in Init always returns.
        /// </summary>
        private async Task LoadCAD(string path)
        {
            try
            {
                var tasks = new LinkedList<Task>();
                tasks.AddLast(m_cadZCarriage.ReadFileAsync(path + "Joint1.obj", flagFlipMesh));
                if (!m_bVariableJoints) {
                    m_cadJointX = new CADModel();
                    m_cadJointZ = new CADModel();
                    tasks.AddLast(m_cadJointX.ReadFileAsync(path + "Joint0.obj", flagFlipMesh));
                    tasks.AddLast(m_cadJointZ.ReadFileAsync(path + "Joint2.obj", flagFlipMesh));
                } else {
                    for (int i=0; i<m_VariableJoint0.Length; i++) {
                        string vjPath = Path.GetFullPath(path + "Joint0_" + (i+1) + ".obj");
                        if (File.Exists(vjPath)) {
                            m_VariableJoint0[i] = new CADModel();
                            tasks.AddLast(m_VariableJoint0[i].ReadFileAsync(vjPath, flagFlipMesh));
                        } else {
                            m_VariableJoint0[i] = null;
                        }
                    }
                    for (int i=0; i<m_VariableJoint2.Length; i++) {
                        string vjPath = Path.GetFullPath(path + "Joint2_" + (i+1) + ".obj");
                        if (File.Exists(vjPath)) {
                            m_VariableJoint2[i] = new CADModel();
                            tasks.AddLast(m_VariableJoint2[i].ReadFileAsync(vjPath, flagFlipMesh));
                        } else {
                            m_VariableJoint2[i] = null;
                        }
                    }
                }
                await Task.WhenAll(tasks);
            }
            catch (Exception ex)
            {
                log.ErrorFormat("VisualizationRobotCartesian2AxisLine: Could not read robot visualization: {0}", ex.Message);
            }
        }

        public override void FlipMeshes(bool fm)
        {
            base.FlipMeshes(fm);
            m_cadJointX?.FlipMesh(fm);
            m_cadJointZ?.FlipMesh(fm);
            m_cadZCarriage?.FlipMesh(fm);
            // The variable pieces are flipped only in variable mode.
            if (m_bVariableJoints) {
                foreach (var vj in m_VariableJoint0) {
                    vj?.FlipMesh(fm);
                }
                foreach (var vj in m_VariableJoint2) {
                    vj?.FlipMesh(fm);
                }
            }
        }

        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            base.Draw(trafoBuffer, modelToWorld);

            // trafobase has a translation from (0,0,0) to the axis origin:
            var trafobase = Matrix4.CreateTranslation(-m_OffsetX0, -m_OffsetZ0, -m_OffsetY0) * modelToWorld;

            // Note, we do not yet have multiple external axes working with the Cartesian robots.

            // external axes that are linear. These change the position of the base.
            for (int i = 0; i < nrOfExternalAxis; i++)
            {
                // Linear external axes that move with the robot shift the base in turn; robot (x,
                // y, z) maps to view (x, z, -y).
                if (flagLinearAxis[i] && !flagExtAxisIndependent[i])
                {
                    trafobase = Matrix4.CreateTranslation(positionLinearAxis[i].x, positionLinearAxis[i].z, -positionLinearAxis[i].y) * trafobase;
                }
            }
            // Draw base
            if (m_bVariableJoints) 
            {
                var modevj0 = Visualization(0);
                // For example, with LengthX0 = 800 the end pieces sit at x 0 and 800, and the
                // middle piece is centred at 400 and scaled by 800, so it spans the rail.
                m_VariableJoint0[0]?.Draw(trafoBuffer, trafobase, modevj0);
                var mbaseLink0x1 = Matrix4.CreateTranslation(m_LengthX0, 0, 0) * trafobase;
                m_VariableJoint0[2]?.Draw(trafoBuffer, mbaseLink0x1, modevj0);
                var mbaseLinkx0 = Matrix4.CreateTranslation(0.5f * m_LengthX0, 0, 0) * trafobase;
                mbaseLinkx0 = Matrix4.CreateScale(m_LengthX0, 1, 1) * mbaseLinkx0;
                m_VariableJoint0[1]?.Draw(trafoBuffer, mbaseLinkx0, modevj0);
            } 
            else 
            {
                m_cadJointX?.Draw(trafoBuffer, trafobase, Visualization(0));
            }

            // Axis 0 moves the frame, and then the base offset is added back. Translations
            // commute, so the carriage frame is the base plus the external axes plus the axis 0
            // move, regardless of the offsets. Draggable 1 gets this frame.
            var diff = (position.axis[0] * dirA1).ToOpenGLArray();
            trafobase = Matrix4.CreateTranslation(diff[0], diff[1], diff[2]) * trafobase;
            trafobase = Matrix4.CreateTranslation(m_OffsetX0, m_OffsetZ0, m_OffsetY0) * trafobase;
            m_cadZCarriage?.Draw(trafoBuffer, trafobase, Visualization(1));
            m_draggableAxes[1].UpdateTransformation(trafobase);

            // Line2, Joint2 is offset relative to its basis
            if (m_bVariableJoints) 
            {
                // The column uses Visualization(2) even though its local is named modevj1.
                var modevj1 = Visualization(2);
                diff = (position.axis[1] * dirA2).ToOpenGLArray();
                trafobase = Matrix4.CreateTranslation(diff[0], diff[1], diff[2]) * trafobase;
                m_draggableAxes[2].UpdateTransformation(trafobase);
                // The column ends sit at height OffsetZ2 and OffsetZ2 + LengthZ2. With OffsetZ2 =
                // 100 and LengthZ2 = 600 the ends sit at 100 and 700, and the middle piece is
                // centred at 400 and scaled by 600 upward.
                var mbaseLink0x0 = Matrix4.CreateTranslation(-m_OffsetX2, m_OffsetZ2, m_OffsetY2) * trafobase;
                m_VariableJoint2[0]?.Draw(trafoBuffer, mbaseLink0x0, modevj1);
                var mbaseLink0x1 = Matrix4.CreateTranslation(-m_OffsetX2, m_OffsetZ2 + m_LengthZ2, m_OffsetY2) * trafobase;
                m_VariableJoint2[2]?.Draw(trafoBuffer, mbaseLink0x1, modevj1);
                var mbaseLinky0 = Matrix4.CreateTranslation(-m_OffsetX2, m_OffsetZ2 + 0.5f * m_LengthZ2, m_OffsetY2) * trafobase;
                mbaseLinky0 = Matrix4.CreateScale(1, m_LengthZ2, 1) * mbaseLinky0;
                m_VariableJoint2[1]?.Draw(trafoBuffer, mbaseLinky0, modevj1);
            } 
            else 
            {
                // Fixed mode applies the same axis 1 move and draws Joint2.obj in that frame.
                diff = (position.axis[1] * dirA2).ToOpenGLArray();
                trafobase = Matrix4.CreateTranslation(diff[0], diff[1], diff[2]) * trafobase;
                m_cadJointZ?.Draw(trafoBuffer, trafobase, Visualization(2));
                m_draggableAxes[2].UpdateTransformation(trafobase);
            }

            // These rotations affect only the tool and sensor; the draggable and column meshes
            // were placed before them. Because vectors multiply in row order, the 90° turn about Y
            // acts first, then the 180° turn about X, then the column frame.
            trafobase = Matrix4.CreateRotationX((float)MathHelper.DegreesToRadians(180.0)) * trafobase;
            trafobase = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(90.0)) * trafobase;

            DrawTool(trafoBuffer, trafobase);
            DrawSensor(trafoBuffer, trafobase);
        }


        public override void Load()
        {
            // In fixed mode the variable arrays hold only nulls, so their loops do nothing.
            base.Load();
            m_cadJointX?.Load();
            m_cadJointZ?.Load();
            m_cadZCarriage?.Load();
            foreach (var vj in m_VariableJoint0) {
                vj?.Load();
            }
            foreach (var vj in m_VariableJoint2) {
                vj?.Load();
            }
        }

        public override void Unload() 
        {
            // Mirrors Load and null-checks every mesh.
            base.Unload();
            m_cadJointX?.Unload();
            m_cadJointZ?.Unload();
            m_cadZCarriage?.Unload();
            foreach (var vj in m_VariableJoint0) {
                vj?.Unload();
            }
            foreach (var vj in m_VariableJoint2) {
                vj?.Unload();
            }
        }

    }
}
