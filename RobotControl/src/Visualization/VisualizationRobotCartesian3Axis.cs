/*
 * Renders a Cartesian gantry in three dimensions and reads its layout from an XML configuration
 * file. Init parses the axis directions, the optional fourth-axis flag, trail settings and
 * optional variable frame dimensions, then loads the OBJ meshes that sit beside that file. Whether
 * VariableJoints parsed without error decides which mesh set LoadCAD loads and which branch Draw
 * takes. Draw chains translations in a fixed order: external linear axes, then axis 0 along dirA1,
 * axis 1 along dirA2 and axis 2 along dirA3, each frame riding on the one before. Tool and sensor
 * are then drawn on the last frame, and the drag handles follow each moved frame.
 */
#nullable enable
using log4net;
using OpenTK;
using RobotControl.DataTypes;
using RobotControl.Visualization.Interaction;
using RobotControl.Visualization.Material;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Xml;
using static System.Net.Mime.MediaTypeNames;
using Vector3 = RobotControl.DataTypes.Vector3;

namespace RobotControl.Visualization
{
    /// <summary>
    /// Uses either three fixed meshes (Joint0, Joint1 and Joint3) or sets of variable frame pieces,
    /// plus a Y carriage mesh that is always loaded.
    /// </summary>
    public class VisualizationRobotCartesian3Axis : VisualizationRobot
    {
        #region variables
        // Joints
        private CADModel? m_cadJointX;
        private CADModel? m_cadJointY;
        private CADModel? m_cadJointZ;
        // YCarriage
        private readonly CADModel m_cadYCarriage = new ();

        /// <summary>
        /// Becomes true only when every VariableJoints attribute was read without an exception. It
        /// selects both the files LoadCAD loads and the branch Draw takes.
        /// </summary>
        private bool m_bVariableJoints = false;
        /// <summary>
        /// File Joint0_k goes into slot k-1. Slots whose file does not exist stay null, and Draw
        /// skips them.
        /// </summary>
        private readonly CADModel?[] m_VariableJoint0 = new CADModel[10];
        private readonly CADModel?[] m_VariableJoint1 = new CADModel[3];
        private readonly CADModel?[] m_VariableJoint3 = new CADModel[3];
        /// <summary>
        /// Offsets and lengths are in model axes. Draw applies an offset (X, Y, Z) as the
        /// translation (-X, Z, Y) in OpenGL order.
        /// </summary>
        private float m_OffsetX0 = 0;    // offset of stationary axis
        private float m_OffsetY0 = 0;
        private float m_OffsetZ0;
        private float m_LengthX0;
        private float m_LengthY0;
        private float m_OffsetX1 = 0;
        private float m_OffsetY1 = 0;
        private float m_OffsetZ1;
        private float m_OffsetX3 = 0;
        private float m_OffsetY3;
        private float m_OffsetZ3;
        private float m_LengthZ3;

        /// <summary>
        /// When true, Draw rotates the tool frame about its Y axis by position.axis[3].
        /// </summary>
        private bool flagFourthAxis; // Fourth Axis tool
        /// <summary>
        /// These are the defaults until a Kinematic element overrides them. Each direction is
        /// scaled by its axis value to give a joint's translation.
        /// </summary>
        private Vector3 dirA1 = new (1, 0, 0);
        private Vector3 dirA2 = new (0, 0, 1);
        private Vector3 dirA3 = new (0, 1, 0);
        #endregion
        #region public

        public VisualizationRobotCartesian3Axis(string name, string type) : base(name, type)
        {
            // Only entries 1 to 3 are filled here, one linear handle per moving axis.
            m_draggableAxes = new IDraggable[4];
            UpdateDraggableConfiguration();
         }
        /// <summary>
        /// Rebuilds the handles from the current directions. It must be rerun whenever dirA1 to
        /// dirA3 change, or dragging would follow stale directions.
        /// </summary>
        private void UpdateDraggableConfiguration()
        {
            m_draggableAxes[1] = new DraggableLinear(dirA1);
            m_draggableAxes[2] = new DraggableLinear(dirA2);
            m_draggableAxes[3] = new DraggableLinear(dirA3);
        }
        /// <summary>
        /// These values feed the piece stretching in Draw's variable branch. A later Init that
        /// reads VariableJoints overwrites them.
        /// </summary>
        public void SetAxisLengths(float x, float y, float z)
        {
            m_LengthX0 = x;
            m_LengthY0 = y;
            m_LengthZ3 = z;
        }
        /// <summary>
        /// Does nothing beyond base.Init when the file is missing: no position is set and no meshes
        /// are loaded.
        /// </summary>
        public override void Init(string path)
        {
            base.Init(path);
            if (!File.Exists(path))
            {
                log.Error("Could not read robot configuration file: file does not exist");
            }
            else
            {
                string[] numbers;

                // After parsing, this state is copied to position whether or not parsing
                // succeeded, so axes 0 to 2 always start at 0, 20 and 110.
                RobotState robotPosition = new (0, 0, 1000)
                {
                    axis = { [0] = 0, [1] = 20, [2] = 110 }
                };
                // Any exception other than one inside VariableJoints ends the whole read. Values
                // parsed so far are kept, and the rest keep their defaults.
                try
                {
                    using XmlTextReader textReader = new (path);
                 
                textReader.MoveToContent();
                    while (textReader.Read())
                    {
                        if (textReader.NodeType == XmlNodeType.Element)
                        {
                            if (textReader.Name == "Kinematic")
                            {
                                // reading the direction of the movement axis
                                string? attribute = textReader.GetAttribute("dirA1");
                                // Each direction attribute must hold three numbers separated by
                                // single spaces, such as "1 0 0". A missing attribute, fewer
                                // numbers or doubled spaces throw, and the outer catch ends the
                                // read.
                                numbers = attribute!.Split(' ');
                                dirA1 = new Vector3(
                                        double.Parse(numbers[0], CultureInfo.InvariantCulture),
                                        double.Parse(numbers[1], CultureInfo.InvariantCulture),
                                        double.Parse(numbers[2], CultureInfo.InvariantCulture));
                                attribute = textReader.GetAttribute("dirA2");
                                numbers = attribute!.Split(' ');
                                dirA2 = new Vector3(
                                        double.Parse(numbers[0], CultureInfo.InvariantCulture),
                                        double.Parse(numbers[1], CultureInfo.InvariantCulture),
                                        double.Parse(numbers[2], CultureInfo.InvariantCulture));
                                attribute = textReader.GetAttribute("dirA3");
                                numbers = attribute!.Split(' ');
                                dirA3 = new Vector3(
                                        double.Parse(numbers[0], CultureInfo.InvariantCulture),
                                        double.Parse(numbers[1], CultureInfo.InvariantCulture),
                                        double.Parse(numbers[2], CultureInfo.InvariantCulture));
                                // This attribute is optional. If it is absent, the flag keeps its
                                // previous value.
                                attribute = textReader.GetAttribute("FourthAxis");
                                if (attribute != null)
                                {
                                    flagFourthAxis = bool.Parse(attribute);
                                }
                                // The constructor built the handles from the default directions,
                                // so they are rebuilt here with the directions just read.
                                UpdateDraggableConfiguration();
                            }
                            else if (textReader.Name == "Trail")
                            {
                                ToolTrail.TrailSettings.FromConfig(textReader);
                            }
                            else if (textReader.Name == "VariableJoints")
                            {
                                // A failure part way through keeps the fields already assigned,
                                // but the flag is cleared, so the fixed mesh set is loaded and
                                // drawn instead.
                                try
                                {
                                    m_OffsetX0 = ReadFloatAttribute(textReader, "OffsetX0");
                                    m_OffsetY0 = ReadFloatAttribute(textReader, "OffsetY0");
                                    m_OffsetZ0 = ReadFloatAttribute(textReader, "OffsetZ0");
                                    m_LengthX0 = ReadFloatAttribute(textReader, "LengthX0");
                                    m_LengthY0 = ReadFloatAttribute(textReader, "LengthY0");
                                    m_OffsetX1 = ReadFloatAttribute(textReader, "OffsetX1");
                                    m_OffsetY1 = ReadFloatAttribute(textReader, "OffsetY1");
                                    m_OffsetZ1 = ReadFloatAttribute(textReader, "OffsetZ1");
                                    m_OffsetX3 = ReadFloatAttribute(textReader, "OffsetX3");
                                    m_OffsetY3 = ReadFloatAttribute(textReader, "OffsetY3");
                                    m_OffsetZ3 = ReadFloatAttribute(textReader, "OffsetZ3");
                                    m_LengthZ3 = ReadFloatAttribute(textReader, "LengthZ3");
                                    m_bVariableJoints = true;
                                }
                                catch (Exception ex)
                                {
                                    log.Error("VisualizationRobotCartesian3Axis: VariableJoints tag ill-formed: " + ex.Message);
                                    m_bVariableJoints = false;
                                }
                            }
                            else if (textReader.Name == "ManufacturerJointConfig")
                            {
                                ReadManufacturerJointConfig(textReader);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached after a partial read as well. Position setup and mesh loading below
                    // still run.
                    log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", ex.Message);
                }
                position = new RobotState(robotPosition);
                // Strips the file name to get its directory, keeping the trailing backslash. For
                // example, "cfg\robot.xml" gives "cfg\". A path without a backslash gives an empty
                // string, so meshes are then looked up relative to the working directory.
                string[] dirs = path.Split('\\');
                int len = dirs[dirs.Length - 1].Length;
                string dir = path.Remove(path.Length - len);
                // Blocks until every mesh has been read. LoadCAD catches and logs its own errors,
                // so Init continues after failed loads.
                LoadCAD(dir).Wait();
            }
        }

        /// <summary>
        /// Starts every mesh read at once and awaits them together. The mesh set depends on
        /// m_bVariableJoints, so Init must finish parsing before this runs.
        /// </summary>
        private async Task LoadCAD(string path)
        {
            try
            {
                LinkedList<Task> tasks = new();
                // m_cadYCarriage is readonly and initialized, so Joint2.obj is requested in both
                // modes.
                if (m_cadYCarriage != null)
                    tasks.AddLast(m_cadYCarriage.ReadFileAsync(path + "Joint2.obj", flagFlipMesh));
                // In fixed mode the joint models are recreated on each call. In variable mode they
                // are never created, and their null-conditional uses elsewhere become no-ops.
                if (!m_bVariableJoints)
                {
                    m_cadJointX = new CADModel();
                    m_cadJointY = new CADModel();
                    m_cadJointZ = new CADModel();
                    tasks.AddLast(m_cadJointX.ReadFileAsync(path + "Joint0.obj", flagFlipMesh));
                    tasks.AddLast(m_cadJointY.ReadFileAsync(path + "Joint1.obj", flagFlipMesh));
                    tasks.AddLast(m_cadJointZ.ReadFileAsync(path + "Joint3.obj", flagFlipMesh));
                }
                else
                {
                    // Probes Joint0_1.obj to Joint0_10.obj. Any subset may exist, and only
                    // existing files get a model and a read task.
                    for (int i = 0; i < m_VariableJoint0.Length; i++)
                    {
                        string filename = Path.GetFullPath(path + "Joint0_" + (i + 1).ToString() + ".obj");
                        if (File.Exists(filename))
                        {
                            m_VariableJoint0[i] = new CADModel();
                            tasks.AddLast(m_VariableJoint0[i]!.ReadFileAsync(filename, flagFlipMesh));
                        }
                        else
                        {
                            m_VariableJoint0[i] = null;
                        }
                    }
                    for (int i = 0; i < m_VariableJoint1.Length; i++)
                    {
                        string filename = Path.GetFullPath(path + "Joint1_" + (i + 1).ToString() + ".obj");
                        if (File.Exists(filename))
                        {
                            m_VariableJoint1[i] = new CADModel();
                            tasks.AddLast(m_VariableJoint1[i]!.ReadFileAsync(filename, flagFlipMesh));
                        }
                        else
                        {
                            m_VariableJoint1[i] = null;
                        }
                    }
                    for (int i = 0; i < m_VariableJoint3.Length; i++)
                    {
                        string filename = Path.GetFullPath(path + "Joint3_" + (i + 1).ToString() + ".obj");
                        if (File.Exists(filename))
                        {
                            m_VariableJoint3[i] = new CADModel();
                            tasks.AddLast(m_VariableJoint3[i]!.ReadFileAsync(filename, flagFlipMesh));
                        }
                        else
                        {
                            m_VariableJoint3[i] = null;
                        }
                    }
                }
                // If any read fails, the catch logs only the first error message. The other tasks
                // still ran, so their models may be loaded.
                await Task.WhenAll(tasks);
            }
            catch (Exception e)
            {
                log.ErrorFormat("VisualizationRobotCartesian3Axis: Could not read robot visualization: {0}", e.Message);
            }
        }


        /// <summary>
        /// The variable pieces are flipped only in variable mode, although Load and Unload visit
        /// every slot regardless of the mode.
        /// </summary>
        public override void FlipMeshes(bool fm)
        {
            base.FlipMeshes(fm);
            m_cadJointX?.FlipMesh(fm);
            m_cadJointY?.FlipMesh(fm);
            m_cadJointZ?.FlipMesh(fm);
            m_cadYCarriage?.FlipMesh(fm);
            if (m_bVariableJoints)
            {
                foreach (CADModel? m_Joint0 in m_VariableJoint0)
                {
                    m_Joint0?.FlipMesh(fm);
                }
                foreach (CADModel? m_Joint1 in m_VariableJoint1)
                {
                    m_Joint1?.FlipMesh(fm);
                }
                foreach (CADModel? m_Joint3 in m_VariableJoint3)
                {
                    m_Joint3?.FlipMesh(fm);
                }
            }
        }
        /// <summary>
        /// OpenTK multiplies row vectors, so in A * parent the matrix A acts first in the parent
        /// frame. Each step below prefixes its translation, so every later joint inherits all
        /// earlier moves.
        /// </summary>
        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            base.Draw(trafoBuffer, modelToWorld);
            Matrix4 matrixToWorld = modelToWorld;
            // Only linear external axes that are not independent carry the robot. Each contributes
            // (x, z, -y). For example, x=100, y=50, z=0 shifts the robot by (100, 0, -50).
            for (int extAxs = 0; extAxs < nrOfExternalAxis; extAxs++)
            {
                if (flagLinearAxis[extAxs] && !flagExtAxisIndependent[extAxs])
                {
                    matrixToWorld = Matrix4.CreateTranslation(positionLinearAxis[extAxs].x, positionLinearAxis[extAxs].z, -positionLinearAxis[extAxs].y) * matrixToWorld;
                }
            }
            // The stationary frame pieces are placed from the corner offset plus LengthX0 and
            // LengthY0. Corners sit at 0 or full length, and connecting pieces sit at half length,
            // scaled by the length along their direction.
            if (m_bVariableJoints)
            {
                // Joint0
                VizMode viz0 = Visualization(0);
                // OffsetZ
                Matrix4 trafoOffsetZ = Matrix4.CreateTranslation(-m_OffsetX0, m_OffsetZ0, m_OffsetY0) * matrixToWorld;
                // The corner at the offset itself, with no length applied.
                m_VariableJoint0[0]?.Draw(trafoBuffer, trafoOffsetZ, viz0);
                // OffsetZ, OffsetY
                Matrix4 trafoOffsetYZ = Matrix4.CreateTranslation(-m_OffsetX0, m_OffsetZ0, m_OffsetY0 - m_LengthY0) * matrixToWorld;
                m_VariableJoint0[2]?.Draw(trafoBuffer, trafoOffsetYZ, viz0);
                // OffsetZ, OffsetX
                Matrix4 trafoOffsetXZ = Matrix4.CreateTranslation(-m_OffsetX0 + m_LengthX0, m_OffsetZ0, m_OffsetY0) * matrixToWorld;
                m_VariableJoint0[6]?.Draw(trafoBuffer, trafoOffsetXZ, viz0);
                // OffsetZ, OffsetXY
                Matrix4 trafoOffsetXYZ = Matrix4.CreateTranslation(-m_OffsetX0 + m_LengthX0, m_OffsetZ0, m_OffsetY0 - m_LengthY0) * matrixToWorld;
                m_VariableJoint0[8]?.Draw(trafoBuffer, trafoOffsetXYZ, viz0); // j7 x1y2
                // OffsetZ, 0.5Y
                Matrix4 trafoOffset05YZ = Matrix4.CreateTranslation(-m_OffsetX0, m_OffsetZ0, m_OffsetY0 - 0.5f * m_LengthY0) * matrixToWorld;
                // The scale acts before the translation. With LengthY0 = 800, this piece is
                // stretched by 800 along OpenGL Z and centred at OffsetY0 - 400. A unit mesh
                // centred on its origin would then span -800 to 0 relative to OffsetY0, joining
                // corners 0 and 2.
                trafoOffset05YZ = Matrix4.CreateScale(1, 1, m_LengthY0) * trafoOffset05YZ;
                m_VariableJoint0[1]?.Draw(trafoBuffer, trafoOffset05YZ, viz0); // j2 y1.0
                // OffsetZ, 0.5X
                Matrix4 trafoOffset05XZ = Matrix4.CreateTranslation(-m_OffsetX0 + 0.5f * m_LengthX0, m_OffsetZ0, m_OffsetY0) * matrixToWorld;
                // The same stretching along X: scaled by LengthX0 and centred half way to the far
                // X corner.
                trafoOffset05XZ = Matrix4.CreateScale(m_LengthX0, 1, 1) * trafoOffset05XZ;
                m_VariableJoint0[3]?.Draw(trafoBuffer, trafoOffset05XZ, viz0); // j4 x1.0
                // OffsetZ, 0.5X, OffsetY
                Matrix4 trafoOffset05XYZ = Matrix4.CreateTranslation(-m_OffsetX0 + 0.5f * m_LengthX0, m_OffsetZ0, m_OffsetY0 - m_LengthY0) * matrixToWorld;
                trafoOffset05XYZ = Matrix4.CreateScale(m_LengthX0, 1, 1) * trafoOffset05XYZ;
                m_VariableJoint0[5]?.Draw(trafoBuffer, trafoOffset05XYZ, viz0); // j6 x1y1.0
                // OffsetZ, OffsetX, 0.5Y
                Matrix4 trafoOffset05YXZ = Matrix4.CreateTranslation(-m_OffsetX0 + m_LengthX0, m_OffsetZ0, m_OffsetY0 - 0.5f * m_LengthY0) * matrixToWorld;
                trafoOffset05YXZ = Matrix4.CreateScale(1, 1, m_LengthY0) * trafoOffset05YXZ;
                m_VariableJoint0[7]?.Draw(trafoBuffer, trafoOffset05YXZ, viz0); // j8 x2y1.0
                // OffsetZ, 0.5X, 0.5Y
                Matrix4 trafoOffsetSquareZ = Matrix4.CreateTranslation(-m_OffsetX0 + 0.5f * m_LengthX0, m_OffsetZ0, m_OffsetY0 - 0.5f * m_LengthY0) * matrixToWorld;
                // Scaled along both X and Y and placed at the centre of the rectangle.
                trafoOffsetSquareZ = Matrix4.CreateScale(m_LengthX0, 1, m_LengthY0) * trafoOffsetSquareZ;
                m_VariableJoint0[4]?.Draw(trafoBuffer, trafoOffsetSquareZ, viz0); // j5 x1y1

                // Placed half way along Y and lowered by OffsetZ1 below the stationary frame
                // height.
                Matrix4 trafoOffsetCarriage = Matrix4.CreateTranslation(-m_OffsetX0, m_OffsetZ0 - m_OffsetZ1, m_OffsetY0 - 0.5f * m_LengthY0) * matrixToWorld;
                m_VariableJoint0[9]?.Draw(trafoBuffer, trafoOffsetCarriage, viz0); // j10 offsetZ1 y1/2.0

                // Joint1
                VizMode viz1 = Visualization(1);
                // For example, axis[0] = 250 with dirA1 = (1, 0, 0) gives the model vector (250,
                // 0, 0) before conversion to OpenGL order.
                float[] joint1Location = (position.axis[0] * dirA1).ToOpenGLArray();
                matrixToWorld = Matrix4.CreateTranslation(joint1Location[0], joint1Location[1], joint1Location[2]) * matrixToWorld;
                // The handle is updated after the axis-0 translation, so it sits on the moved
                // part.
                m_draggableAxes[1].UpdateTransformation(matrixToWorld);
                // OffsetZ1
                Matrix4 trafoOffsetZ1 = Matrix4.CreateTranslation(-m_OffsetX1, m_OffsetZ1, m_OffsetY1) * matrixToWorld;
                m_VariableJoint1[0]?.Draw(trafoBuffer, trafoOffsetZ1, viz1);
                // OffsetZ1, OffsetY
                Matrix4 trafoOffsetYZ1 = Matrix4.CreateTranslation(-m_OffsetX1, m_OffsetZ1, m_OffsetY1 - m_LengthY0) * matrixToWorld;
                m_VariableJoint1[2]?.Draw(trafoBuffer, trafoOffsetYZ1, viz1);
                // OffsetZ1, OffsetY/2.0
                Matrix4 trafoOffset05YZ1 = Matrix4.CreateTranslation(-m_OffsetX1, m_OffsetZ1, m_OffsetY1 - 0.5f * m_LengthY0) * matrixToWorld;
                // Stretched by LengthY0 and centred half way, so it spans between pieces 0 and 2.
                trafoOffset05YZ1 = Matrix4.CreateScale(1, 1, m_LengthY0) * trafoOffset05YZ1;
                m_VariableJoint1[1]?.Draw(trafoBuffer, trafoOffset05YZ1, viz1);
            }
            else
            {
                // Joint0
                m_cadJointX?.Draw(trafoBuffer, matrixToWorld, Visualization(0));
                // Joint1
                VizMode viz1 = Visualization(1);
                // position in x-Axis
                float[] joint1Location = (position.axis[0] * dirA1).ToOpenGLArray();
                // In fixed mode, Joint0 is drawn unmoved and Joint1 is drawn after the axis-0
                // translation.
                matrixToWorld = Matrix4.CreateTranslation(joint1Location[0], joint1Location[1], joint1Location[2]) * matrixToWorld;
                m_cadJointY?.Draw(trafoBuffer, matrixToWorld, viz1);
                m_draggableAxes[1].UpdateTransformation(matrixToWorld);
            }

            // YCarriage
            VizMode viz2 = Visualization(2);
            // position in y-Axis
            float[] yCarriageLocation = (position.axis[1] * dirA2).ToOpenGLArray();
            // This translation builds on the axis-0 frame, so the carriage moves with both axes 0
            // and 1.
            matrixToWorld = Matrix4.CreateTranslation(yCarriageLocation[0], yCarriageLocation[1], yCarriageLocation[2]) * matrixToWorld;
            m_cadYCarriage?.Draw(trafoBuffer, matrixToWorld, viz2);
            // The axis-2 handle follows the carriage frame.
            m_draggableAxes[2].UpdateTransformation(matrixToWorld);

            // Axis 2's translation is applied before the branches draw, so both mesh sets and the
            // handle move with all three axes.
            if (m_bVariableJoints)
            {
                // Joint 3
                VizMode viz3 = Visualization(3);
                // position in z-Axis
                float[] joint3Location = (position.axis[2] * dirA3).ToOpenGLArray();
                matrixToWorld = Matrix4.CreateTranslation(joint3Location[0], joint3Location[1], joint3Location[2]) * matrixToWorld;
                m_draggableAxes[3].UpdateTransformation(matrixToWorld);

                // OffsetZ3
                Matrix4 trafoOffsetZ3 = Matrix4.CreateTranslation(-m_OffsetX3, m_OffsetZ3, m_OffsetY3) * matrixToWorld;
                // The base piece at the axis-2 offset. Piece 2 sits LengthZ3 higher along OpenGL
                // Y.
                m_VariableJoint3[0]?.Draw(trafoBuffer, trafoOffsetZ3, viz3);
                // OffsetZ,LengthZ3
                Matrix4 trafoLengthZ3 = Matrix4.CreateTranslation(-m_OffsetX3, m_OffsetZ3 + m_LengthZ3, m_OffsetY3) * matrixToWorld;
                m_VariableJoint3[2]?.Draw(trafoBuffer, trafoLengthZ3, viz3);
                // OffsetZ, LengthZ3/2.0
                Matrix4 trafoOffset05YZ3 = Matrix4.CreateTranslation(-m_OffsetX3, m_OffsetZ3 + 0.5f * m_LengthZ3, m_OffsetY3) * matrixToWorld;
                // Stretched by LengthZ3 along OpenGL Y and centred half way up, joining pieces 0
                // and 2.
                trafoOffset05YZ3 = Matrix4.CreateScale(1, m_LengthZ3, 1) * trafoOffset05YZ3;
                m_VariableJoint3[1]?.Draw(trafoBuffer, trafoOffset05YZ3, viz3);
            }
            else
            {
                // Joint3
                VizMode viz3 = Visualization(3);
                // position in z-Axis
                float[] joint3Location = (position.axis[2] * dirA3).ToOpenGLArray();
                // Axis 2 is applied after the carriage, so Joint3 moves with all three axes.
                matrixToWorld = Matrix4.CreateTranslation(joint3Location[0], joint3Location[1], joint3Location[2]) * matrixToWorld;
                m_cadJointZ?.Draw(trafoBuffer, matrixToWorld, viz3);
                m_draggableAxes[3].UpdateTransformation(matrixToWorld);
            }

            // The 180-degree turn about X is always applied to the tool frame, and the optional
            // fourth-axis rotation is added after it. position.axis[3] is read only when the
            // fourth axis is enabled.
            matrixToWorld = Matrix4.CreateRotationX((float)MathHelper.DegreesToRadians(180)) * matrixToWorld;
            if (flagFourthAxis)
            {
                // fourth axis
                matrixToWorld = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(-position.axis[3])) * matrixToWorld;
            }
            // The last cad-Element is also the position for the tool and the testpiece
            DrawTool(trafoBuffer, matrixToWorld);
            // The tool and the sensor both use the final frame, which includes every axis
            // translation and both rotations.
            DrawSensor(trafoBuffer, matrixToWorld);
        }

        /// <summary>
        /// Every slot of every array is visited. Null slots and the unused fixed joints are skipped
        /// through the null-conditional calls.
        /// </summary>
        public override void Load()
        {
            base.Load();
            m_cadJointX?.Load();
            m_cadJointY?.Load();
            m_cadJointZ?.Load();
            m_cadYCarriage?.Load();
            foreach (CADModel? m_Joint0 in m_VariableJoint0)
            {
                m_Joint0?.Load();
            }
            foreach (CADModel? m_Joint1 in m_VariableJoint1)
            {
                m_Joint1?.Load();
            }
            foreach (CADModel? m_Joint3 in m_VariableJoint3)
            {
                m_Joint3?.Load();
            }
        }

        /// <summary>
        /// Mirrors Load over the same set of models, so any model added to one of them needs to be
        /// added to the other.
        /// </summary>
        public override void Unload()
        {
            base.Unload();
            m_cadJointX?.Unload();
            m_cadJointY?.Unload();
            m_cadJointZ?.Unload();
            m_cadYCarriage?.Unload();
            foreach (CADModel? m_Joint0 in m_VariableJoint0)
            {
                m_Joint0?.Unload();
            }   
            foreach (CADModel? m_Joint1 in m_VariableJoint1)
            {
                m_Joint1?.Unload();
            }
            foreach (CADModel? m_Joint3 in m_VariableJoint3)
            {
                m_Joint3?.Unload();
            }
        }
        #endregion
        #region private

        // Routine zum loggen von Debug- oder Fehlermeldungen
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);

        #endregion


    }
}
