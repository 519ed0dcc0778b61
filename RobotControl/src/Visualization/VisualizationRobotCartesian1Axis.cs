/*
 * Shows a gantry with three stacked linear motions, configured from an XML file and built from OBJ
 * meshes. Init reads the axis directions, trail settings, optional variable-length frame settings
 * and manufacturer axis signs, then loads the meshes and waits for them. Draw builds one transform
 * chain: external linear axes, then the fixed frame, the bridge moved by axis[0] along dirA1, the
 * carriage moved by axis[1] along dirA2, and the vertical part moved by axis[2] along dirA3,
 * ending with the tool and sensor. In variable mode, frame parts come from small mesh pieces: end
 * pieces are placed at the frame corners and middle pieces are scaled to the configured lengths on
 * every frame. Only one drag handle exists, index 1, and it moves with the bridge along dirA1.
 */
using OpenTK;
using System;
using System.IO;
using log4net;
using System.Xml;
using System.Reflection;
using RobotControl.DataTypes;
using System.Threading.Tasks;
using System.Globalization;
using RobotControl.Visualization.Interaction;
using RobotControl.Visualization.Material;
using Vector3 = RobotControl.DataTypes.Vector3;

namespace RobotControl.Visualization
{
    public class VisualizationRobotCartesian1Axis : VisualizationRobot
    {
        //**************************************************************************
        // Fields
        //**************************************************************************

        //--------------------------------------------------------------------------
        // CAD-Models
        //--------------------------------------------------------------------------
        CADModel m_cadJointX;
        /// <summary>
        /// The three fixed joint models are created only when variable joints are off; otherwise
        /// they stay null and every use skips them.
        /// </summary>
        CADModel m_cadJointY;
        CADModel m_cadJointZ;
        /// <summary>
        /// The carriage always comes from Joint2.obj, in both modes.
        /// </summary>
        readonly CADModel m_cadYCarriage = new CADModel();


        /// <summary>
        /// Set true only when every VariableJoints attribute was read; it selects the mesh set in
        /// LoadCAD, Draw and FlipMeshes.
        /// </summary>
        bool m_bVariableJoints = false;

        // Variable joints
        readonly CADModel[] m_VariableJoint0 = new CADModel[9];
        /// <summary>
        /// Offsets and lengths in model units; LengthX0 can also be set at runtime through
        /// SetAxisLengths.
        /// </summary>
        float m_OffsetX0 = 0.0f;
        float m_OffsetY0 = 0.0f;
        float m_OffsetZ0 = 0.0f;
        float m_LengthX0 = 0.0f;
        float m_LengthY0 = 0.0f;

        /// <summary>
        /// Bridge pieces: ends 0 and 2 one LengthY0 apart, and middle piece 1 stretched by
        /// LengthY0, so the bridge shares the frame's Y length.
        /// </summary>
        readonly CADModel[] m_VariableJoint1 = new CADModel[3];
        float m_OffsetX1 = 0.0f;
        float m_OffsetY1 = 0.0f;
        float m_OffsetZ1 = 0.0f;

        /// <summary>
        /// Vertical pieces: ends 0 and 2 one LengthZ3 apart along the second GL component, and
        /// middle piece 1 stretched by LengthZ3.
        /// </summary>
        readonly CADModel[] m_VariableJoint3 = new CADModel[3];
        float m_OffsetX3 = 0.0f;
        float m_OffsetY3 = 0.0f;
        float m_OffsetZ3 = 0.0f;
        float m_LengthZ3 = 0.0f;

        //--------------------------------------------------------------------------
        // Kinematics
        //--------------------------------------------------------------------------
        Vector3 dirA1 = new Vector3(1, 0, 0);
        Vector3 dirA2 = new Vector3(0, 0, 1);
        Vector3 dirA3 = new Vector3(0, 1, 0);




        //**************************************************************************
        // Logger
        //**************************************************************************
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        //**************************************************************************
        // Constructor
        //**************************************************************************
        public VisualizationRobotCartesian1Axis(string name, string type) : base(name, type)
        {
            // Two slots so that the handle can sit at index 1, which DragAxis pairs with
            // manufacturer direction A1Dir; slot 0 stays null.
            m_draggableAxes = new IDraggable[2];
            UpdateDraggableConfiguration();
        }


        //**************************************************************************
        // Methods
        //**************************************************************************

        void UpdateDraggableConfiguration()
        {
            // A new handle is built each time because the direction is fixed at construction; Init
            // calls this again after reading dirA1.
            m_draggableAxes[1] = new DraggableLinear(dirA1);
        }
        /// <summary>
        /// Draw reads m_LengthX0 on every frame, so the new length shows on the next frame without
        /// reloading meshes; it only has an effect in variable mode.
        /// </summary>
        public void SetAxisLengths(float x)
        {
            m_LengthX0 = x;
        }



        public override void Init(string path)
        {
            // The base class is initialised first, even when the file is missing.
            base.Init(path);

            // A missing file returns before the start pose is set or any mesh is loaded.
            if (!File.Exists(path))
            {
                log.Error("Could not read robot configuration file: file does not exist");
                return;
            }

            string[] flags;
            // Start pose; it is assigned to position after parsing whether or not the file could
            // be read.
            RobotState pos = new RobotState(0, 0, 1000);

            pos.axis[0] = 0;
            pos.axis[1] = 20;
            pos.axis[2] = 110;

            try
            {
                // Any exception thrown inside this block ends the whole read at the failing
                // element; settings applied before it are kept.
                using (XmlTextReader reader = new XmlTextReader(path))
                {
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        // Read only on start tags
                        if (reader.NodeType != XmlNodeType.Element)
                            continue;

                        // Kinematic
                        if (reader.Name == "Kinematic")
                        {
                            // The attribute holds three numbers split on single spaces and parsed
                            // with the invariant culture, for example "1 0 0"; a missing attribute
                            // or fewer than three parts throws and aborts the read.
                            flags = reader.GetAttribute("dirA1").Split(' ');
                            dirA1 = new Vector3(double.Parse(flags[0], CultureInfo.InvariantCulture), double.Parse(flags[1], CultureInfo.InvariantCulture), double.Parse(flags[2], CultureInfo.InvariantCulture));

                            flags = reader.GetAttribute("dirA2").Split(' ');
                            dirA2 = new Vector3(double.Parse(flags[0], CultureInfo.InvariantCulture), double.Parse(flags[1], CultureInfo.InvariantCulture), double.Parse(flags[2], CultureInfo.InvariantCulture));

                            flags = reader.GetAttribute("dirA3").Split(' ');
                            dirA3 = new Vector3(double.Parse(flags[0], CultureInfo.InvariantCulture), double.Parse(flags[1], CultureInfo.InvariantCulture), double.Parse(flags[2], CultureInfo.InvariantCulture));

                            // Rebuilds the handle so it slides along the direction just read
                            // instead of the default.
                            UpdateDraggableConfiguration();
                        }
                        // ToolTrail
                        else if (reader.Name == "Trail")
                        {
                            // The trail settings read their own attributes from the current
                            // element.
                            ToolTrail.TrailSettings.FromConfig(reader);
                        }
                        // VariableJoints
                        else if (reader.Name == "VariableJoints")
                        {
                            // Has its own catch so that a bad VariableJoints element only switches
                            // back to fixed meshes and does not abort the rest of the file.
                            try
                            {
                                m_OffsetX0 = ReadFloatAttribute(reader, "OffsetX0");
                                m_OffsetY0 = ReadFloatAttribute(reader, "OffsetY0");
                                m_OffsetZ0 = ReadFloatAttribute(reader, "OffsetZ0");
                                m_LengthX0 = ReadFloatAttribute(reader, "LengthX0");
                                m_LengthY0 = ReadFloatAttribute(reader, "LengthY0");

                                m_OffsetX1 = ReadFloatAttribute(reader, "OffsetX1");
                                m_OffsetY1 = ReadFloatAttribute(reader, "OffsetY1");
                                m_OffsetZ1 = ReadFloatAttribute(reader, "OffsetZ1");

                                m_OffsetX3 = ReadFloatAttribute(reader, "OffsetX3");
                                m_OffsetY3 = ReadFloatAttribute(reader, "OffsetY3");
                                m_OffsetZ3 = ReadFloatAttribute(reader, "OffsetZ3");
                                m_LengthZ3 = ReadFloatAttribute(reader, "LengthZ3");

                                // Reached only when all twelve values were read; after a failure,
                                // the values read before it stay in the fields but are unused
                                // because the flag is false.
                                m_bVariableJoints = true;
                            }
                            catch (Exception e)
                            {
                                log.Error("VisualizationRobotCartesian1Axis: VariableJoints tag ill-formed: " + e.Message);
                                m_bVariableJoints = false;
                            }
                        }
                        // Manufacturer axis directions
                        else if (reader.Name == "ManufacturerJointConfig")
                        {
                            // Fills the inherited direction table that DragAxis uses.
                            ReadManufacturerJointConfig(reader);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", e.Message);
            }

            position = new RobotState(pos);

            // Load 3D Models
            flags = path.Split('\\');
            int index = flags[flags.Length - 1].Length;
            string relativePath = path.Remove(path.Length - index);

            // Blocks until all meshes are read; LoadCAD logs its own errors, so Wait does not
            // throw for failed files.
            this.LoadCAD(relativePath).Wait();
        }


        /// <summary>
        /// All reads start at once and are awaited together; the first failure is logged, and
        /// models that loaded stay usable.
        /// </summary>
        private async Task LoadCAD(string path)
        {
            try
            {
                // Async Load
                var loadTasks = new System.Collections.Generic.LinkedList<Task>();

                // Y is not a variable joint
                loadTasks.AddLast(m_cadYCarriage.ReadFileAsync(path + "Joint2.obj", flagFlipMesh));

                // Manual configuration
                if (!m_bVariableJoints)
                {
                    m_cadJointX = new CADModel();
                    m_cadJointY = new CADModel();
                    m_cadJointZ = new CADModel();

                    loadTasks.AddLast(m_cadJointX.ReadFileAsync(path + "Joint0.obj", flagFlipMesh));
                    loadTasks.AddLast(m_cadJointY.ReadFileAsync(path + "Joint1.obj", flagFlipMesh));
                    loadTasks.AddLast(m_cadJointZ.ReadFileAsync(path + "Joint3.obj", flagFlipMesh));
                }
                // Parts of fixed lengths
                else
                {
                    // Piece files are optional: a missing file leaves its slot null, and Draw then
                    // skips that piece.
                    for (int i = 0; i < m_VariableJoint0.Length; i++)
                    {
                        string file = Path.GetFullPath(path + "Joint0_" + (i + 1) + ".obj");

                        if (File.Exists(file))
                        {
                            m_VariableJoint0[i] = new CADModel();
                            loadTasks.AddLast(m_VariableJoint0[i].ReadFileAsync(file, flagFlipMesh));
                        }
                        else
                        {
                            m_VariableJoint0[i] = null;
                        }
                    }

                    for (int i = 0; i < m_VariableJoint1.Length; i++)
                    {
                        string file = Path.GetFullPath(path + "Joint1_" + (i + 1) + ".obj");

                        if (File.Exists(file))
                        {
                            m_VariableJoint1[i] = new CADModel();
                            loadTasks.AddLast(m_VariableJoint1[i].ReadFileAsync(file, flagFlipMesh));
                        }
                        else
                        {
                            m_VariableJoint1[i] = null;
                        }
                    }

                    for (int i = 0; i < m_VariableJoint3.Length; i++)
                    {
                        string file = Path.GetFullPath(path + "Joint3_" + (i + 1) + ".obj");

                        if (File.Exists(file))
                        {
                            m_VariableJoint3[i] = new CADModel();
                            loadTasks.AddLast(m_VariableJoint3[i].ReadFileAsync(file, flagFlipMesh));
                        }
                        else
                        {
                            m_VariableJoint3[i] = null;
                        }
                    }
                }

                // WhenAll finishes only after every read has ended, even if one of them fails
                // early.
                await Task.WhenAll(loadTasks);
            }
            catch (Exception exc)
            {
                log.ErrorFormat("VisualizationRobotCartesian1Axis: Could not read robot visualization: {0}", exc.Message);
            }
        }


        /// <summary>
        /// Flips all meshes to counter-clockwise
        /// </summary>
        /// <param name="fm">set true for counter-clockwise mesh.</param>
        public override void FlipMeshes(bool fm)
        {
            // The variable pieces are flipped only in variable mode, while Load and Unload go
            // through them in both modes; null slots are skipped either way.
            base.FlipMeshes(fm);
            m_cadJointX?.FlipMesh(fm);
            m_cadJointY?.FlipMesh(fm);
            m_cadJointZ?.FlipMesh(fm);
            m_cadYCarriage?.FlipMesh(fm);

            if (m_bVariableJoints)
            {
                foreach (var mesh in m_VariableJoint0)
                    mesh?.FlipMesh(fm);

                foreach (var mesh in m_VariableJoint1)
                    mesh?.FlipMesh(fm);

                foreach (var mesh in m_VariableJoint3)
                    mesh?.FlipMesh(fm);
            }
        }


        /// <summary>
        /// OpenTK multiplies row vectors, so "local * parent" applies the local transform first;
        /// each step below multiplies onto the current chain, so later parts move with all earlier
        /// axes.
        /// </summary>
        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            base.Draw(trafoBuffer, modelToWorld);

            Matrix4 trafoModelView = modelToWorld;

            VizMode mode;

            // Linear axes
            for (int i = 0; i < nrOfExternalAxis; i++)
            {
                // Only external linear axes that are not independent move the robot; their robot
                // coordinates (x, y, z) go into GL as (x, z, -y).
                if (flagLinearAxis[i] == true && !flagExtAxisIndependent[i])
                {
                    Matrix4 pos = (Matrix4.CreateTranslation(positionLinearAxis[i].x, positionLinearAxis[i].z, -positionLinearAxis[i].y));
                    trafoModelView = pos * trafoModelView;
                }
            }

            // Axis 1
            if (m_bVariableJoints)
            {
                // Every frame piece starts from the same base transform, so the pieces do not add
                // up; each is offset from the frame origin.
                mode = Visualization(0);
                Matrix4 trafoModelView_0 = trafoModelView;
                trafoModelView_0 = Matrix4.CreateTranslation(-m_OffsetX0, m_OffsetZ0, m_OffsetY0) * trafoModelView_0;

                // Draw Frame Parts
                m_VariableJoint0[0]?.Draw(trafoBuffer, trafoModelView_0, mode);
                Matrix4 trafoModelView_2 = trafoModelView;
                trafoModelView_2 = Matrix4.CreateTranslation(-m_OffsetX0, m_OffsetZ0, m_OffsetY0 - m_LengthY0) * trafoModelView_2;
                m_VariableJoint0[2]?.Draw(trafoBuffer, trafoModelView_2, mode);
                Matrix4 trafoModelView_6 = trafoModelView;
                // Example: with LengthX0 = 1000, LengthY0 = 500 and all offsets 0, the corners sit
                // at first components 0 and 1000 and third components 0 and -500.
                trafoModelView_6 = Matrix4.CreateTranslation(-m_OffsetX0 + m_LengthX0, m_OffsetZ0, m_OffsetY0) * trafoModelView_6;
                m_VariableJoint0[6]?.Draw(trafoBuffer, trafoModelView_6, mode);
                Matrix4 trafoModelView_8 = trafoModelView;
                trafoModelView_8 = Matrix4.CreateTranslation(-m_OffsetX0 + m_LengthX0, m_OffsetZ0, m_OffsetY0 - m_LengthY0) * trafoModelView_8;
                m_VariableJoint0[8]?.Draw(trafoBuffer, trafoModelView_8, mode);

                // Draw scaled frame parts
                Matrix4 trafoModelView_1 = trafoModelView;
                trafoModelView_1 = Matrix4.CreateTranslation(-m_OffsetX0, m_OffsetZ0, m_OffsetY0 - 0.5f * m_LengthY0) * trafoModelView_1;
                // Scale comes before the translation in the product, so the piece is stretched
                // about its own origin and then moved to the span's midpoint; a piece one unit
                // long and centred on its origin then reaches from corner to corner.
                trafoModelView_1 = Matrix4.CreateScale(1 * 1.0f, 1 * 1.0f, m_LengthY0) * trafoModelView_1;
                m_VariableJoint0[1]?.Draw(trafoBuffer, trafoModelView_1, mode);
                Matrix4 trafoModelView_3 = trafoModelView;
                trafoModelView_3 = Matrix4.CreateTranslation(-m_OffsetX0 + 0.5f * m_LengthX0, m_OffsetZ0, m_OffsetY0) * trafoModelView_3;
                trafoModelView_3 = Matrix4.CreateScale(m_LengthX0, 1 * 1.0f, 1 * 1.0f) * trafoModelView_3;
                m_VariableJoint0[3]?.Draw(trafoBuffer, trafoModelView_3, mode);
                Matrix4 trafoModelView_5 = trafoModelView;
                trafoModelView_5 = Matrix4.CreateTranslation(-m_OffsetX0 + 0.5f * m_LengthX0, m_OffsetZ0, m_OffsetY0 - m_LengthY0) * trafoModelView_5;
                trafoModelView_5 = Matrix4.CreateScale(m_LengthX0, 1 * 1.0f, 1 * 1.0f) * trafoModelView_5;
                m_VariableJoint0[5]?.Draw(trafoBuffer, trafoModelView_5, mode);
                Matrix4 trafoModelView_7 = trafoModelView;
                trafoModelView_7 = Matrix4.CreateTranslation(-m_OffsetX0 + m_LengthX0, m_OffsetZ0, m_OffsetY0 - 0.5f * m_LengthY0) * trafoModelView_7;
                trafoModelView_7 = Matrix4.CreateScale(1 * 1.0f, 1 * 1.0f, m_LengthY0) * trafoModelView_7;
                m_VariableJoint0[7]?.Draw(trafoBuffer, trafoModelView_7, mode);
                Matrix4 trafoModelView_4 = trafoModelView;
                trafoModelView_4 = Matrix4.CreateTranslation(-m_OffsetX0 + 0.5f * m_LengthX0, m_OffsetZ0, m_OffsetY0 - 0.5f * m_LengthY0) * trafoModelView_4;
                // The centre piece is stretched in both directions; with the example above it is
                // 1000 by 500, centred at 500 and -250.
                trafoModelView_4 = Matrix4.CreateScale(m_LengthX0, 1 * 1.0f, m_LengthY0) * trafoModelView_4;
                m_VariableJoint0[4]?.Draw(trafoBuffer, trafoModelView_4, mode);
            }
            else
            {
                // The fixed frame does not move with any axis, so it uses the chain as it stands
                // after the external axes.
                m_cadJointX?.Draw(trafoBuffer, trafoModelView, Visualization(0));
            }

            // Axis 2
            if (m_bVariableJoints)
            {
                mode = Visualization(1);
                // The bridge moves by axis[0] times dirA1; this translation stays in the chain for
                // every later part.
                float[] pos = (position.axis[0] * dirA1).ToOpenGLArray();
                trafoModelView = Matrix4.CreateTranslation(pos[0], pos[1], pos[2]) * trafoModelView;
                // The handle gets the bridge transform before the offsets of the pieces, so it
                // follows the moving bridge origin.
                m_draggableAxes[1].UpdateTransformation(trafoModelView);

                // Draw Frame Parts
                Matrix4 trafoModelView_0 = trafoModelView;
                trafoModelView_0 = Matrix4.CreateTranslation(-m_OffsetX1, m_OffsetZ1, m_OffsetY1) * trafoModelView_0;
                m_VariableJoint1[0]?.Draw(trafoBuffer, trafoModelView_0, mode);
                Matrix4 trafoModelView_2 = trafoModelView;
                // The bridge end pieces are one LengthY0 apart, the same span as the frame edges 1
                // and 7.
                trafoModelView_2 = Matrix4.CreateTranslation(-m_OffsetX1, m_OffsetZ1, m_OffsetY1 - m_LengthY0) * trafoModelView_2;
                m_VariableJoint1[2]?.Draw(trafoBuffer, trafoModelView_2, mode);

                // Draw scaled frame parts
                Matrix4 trafoModelView_1 = trafoModelView;
                trafoModelView_1 = Matrix4.CreateTranslation(-m_OffsetX1, m_OffsetZ1, m_OffsetY1 - 0.5f * m_LengthY0) * trafoModelView_1;
                trafoModelView_1 = Matrix4.CreateScale(1 * 1.0f, 1 * 1.0f, m_LengthY0) * trafoModelView_1;
                m_VariableJoint1[1]?.Draw(trafoBuffer, trafoModelView_1, mode);
            }
            else
            {
                float[] joint0Movement = (position.axis[0] * dirA1).ToOpenGLArray();
                trafoModelView = Matrix4.CreateTranslation(joint0Movement[0], joint0Movement[1], joint0Movement[2]) * trafoModelView;
                m_cadJointY?.Draw(trafoBuffer, trafoModelView, Visualization(1));
                // Same handle update as in variable mode, so dragging behaves the same in both
                // mesh modes.
                m_draggableAxes[1].UpdateTransformation(trafoModelView);
            }

            //Axis3
            float[] joint1Movement = (position.axis[1] * dirA2).ToOpenGLArray();
            // The carriage is the one part that is never split into pieces; it moves by axis[1]
            // along dirA2 on top of the bridge.
            trafoModelView = Matrix4.CreateTranslation(joint1Movement[0], joint1Movement[1], joint1Movement[2]) * trafoModelView;
            m_cadYCarriage?.Draw(trafoBuffer, trafoModelView, Visualization(2));
            // With the two-slot handle array these checks skip, so only the bridge has a handle.
            if (m_draggableAxes.Length > 2)
                m_draggableAxes[2]?.UpdateTransformation(trafoModelView);

            // Axis 4
            if (m_bVariableJoints)
            {
                mode = Visualization(3);
                float[] pos = (position.axis[2] * dirA3).ToOpenGLArray();
                // The vertical part moves by axis[2] along dirA3 on top of the carriage.
                trafoModelView = Matrix4.CreateTranslation(pos[0], pos[1], pos[2]) * trafoModelView;
                if (m_draggableAxes.Length > 3)
                    m_draggableAxes[3]?.UpdateTransformation(trafoModelView);

                // Draw Frame Parts
                Matrix4 trafoModelView_0 = trafoModelView;
                trafoModelView_0 = Matrix4.CreateTranslation(-m_OffsetX3, m_OffsetZ3, m_OffsetY3) * trafoModelView_0;
                m_VariableJoint3[0]?.Draw(trafoBuffer, trafoModelView_0, mode);
                Matrix4 trafoModelView_2 = trafoModelView;
                // Unlike the frame, which extends toward minus the third component, the vertical
                // ends are stacked upward along the second component by LengthZ3.
                trafoModelView_2 = Matrix4.CreateTranslation(-m_OffsetX3, m_OffsetZ3 + m_LengthZ3, m_OffsetY3) * trafoModelView_2;
                m_VariableJoint3[2]?.Draw(trafoBuffer, trafoModelView_2, mode);

                // Draw scaled frame parts
                Matrix4 trafoModelView_1 = trafoModelView;
                trafoModelView_1 = Matrix4.CreateTranslation(-m_OffsetX3, m_OffsetZ3 + 0.5f * m_LengthZ3, m_OffsetY3) * trafoModelView_1;
                // Stretched only along the second component, around the midpoint between the two
                // vertical ends.
                trafoModelView_1 = Matrix4.CreateScale(1 * 1.0f, m_LengthZ3, 1 * 1.0f) * trafoModelView_1;
                m_VariableJoint3[1]?.Draw(trafoBuffer, trafoModelView_1, mode);
            }
            else
            {
                float[] joint2Movement = (position.axis[2] * dirA3).ToOpenGLArray();
                trafoModelView = Matrix4.CreateTranslation(joint2Movement[0], joint2Movement[1], joint2Movement[2]) * trafoModelView;
                m_cadJointZ?.Draw(trafoBuffer, trafoModelView, Visualization(3));
                if (m_draggableAxes.Length > 3)
                    m_draggableAxes[3]?.UpdateTransformation(trafoModelView);
            }

            // The final chain includes all three axis translations, so the tool and sensor ride on
            // the vertical part.
            DrawTool(trafoBuffer, trafoModelView);
            DrawSensor(trafoBuffer, trafoModelView);
        }

        /// <summary>
        /// Load and Unload do not check m_bVariableJoints, because unused slots and fixed models
        /// are null and skipped.
        /// </summary>
        public override void Load()
        {
            base.Load();
            m_cadJointX?.Load();
            m_cadJointY?.Load();
            m_cadJointZ?.Load();
            m_cadYCarriage?.Load();

            foreach (var mesh in m_VariableJoint0)
                mesh?.Load();

            foreach (var mesh in m_VariableJoint1)
                mesh?.Load();

            foreach (var mesh in m_VariableJoint3)
                mesh?.Load();
        }

        public override void Unload()
        {
            // Shared equipment is unloaded first, then this robot's own meshes.
            base.Unload();
            m_cadJointX?.Unload();
            m_cadJointY?.Unload();
            m_cadJointZ?.Unload();
            m_cadYCarriage?.Unload();

            foreach (var mesh in m_VariableJoint0)
                mesh?.Unload();

            foreach (var mesh in m_VariableJoint1)
                mesh?.Unload();

            foreach (var mesh in m_VariableJoint3)
                mesh?.Unload();
        }
    }
}
