/*
 * Renders a SCARA robot with a linear lift followed by three or four rotary joints about the
 * vertical axis. Init reads heights, link lengths and whether a fourth axis exists from the XML
 * configuration, then blocks while LoadCAD reads four or five meshes from the folder of that file.
 * Draw chains the parts by multiplying local transforms onto the running matrix, hands each joint
 * frame to its draggable handle, and attaches the tool and sensor at the end. The fifth mesh is
 * created only when FourthAxis was read as true, so it is null otherwise.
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

namespace RobotControl.Visualization
{
    public class VisualizationRobotSCARALRRR : VisualizationRobot
    {
        #region Private variables
        /// <summary>
        /// Vertical offsets added at each joint in Draw. They have no initializer, so they stay 0
        /// unless they are read.
        /// </summary>
        private float distz1;
        private float distz2;
        private float distz3;

        /// <summary>
        /// Read from the FourthAxis attribute. It decides in LoadCAD whether m_cadJoint4 is created
        /// and in Draw whether axis 3 is applied, so it must be parsed before LoadCAD runs.
        /// </summary>
        private bool flagFourthAxis;

        private readonly CADModel m_cadBase = new CADModel();
        private readonly CADModel m_cadJoint1 = new CADModel();
        private readonly CADModel m_cadJoint2 = new CADModel();
        private readonly CADModel m_cadJoint3 = new CADModel();
        /// <summary>
        /// This field is not readonly and stays null unless flagFourthAxis is true, which is why
        /// every call on it uses ?.
        /// </summary>
        private CADModel m_cadJoint4;

        /// <summary>
        /// These initializers remain when reading stops before a value is assigned. With these
        /// defaults and all rotary axes at 0, the flange lies 70 + 120 + 100 = 290 out from the
        /// lift.
        /// </summary>
        private float hbase = 200;

        private float distx1 = 70f;

        private float radius1 = 120f;

        private float radius2 = 100f;

        private float radius3 = 30f;
        #endregion

        #region type & init.
        /// <summary>
        /// Create a SCARA LRRR visualization
        /// </summary>
        /// <param name="name">name if visualization</param>
        /// <param name="type">procedure type or robot-config-file name</param>
        public VisualizationRobotSCARALRRR(string name, string type) : base(name, type)
        {
            position = new RobotState(200, 0.0, 200);

            // Slots are indexed by joint. Slot 0 is never assigned and stays null, slot 1 is the
            // linear lift, and slots 2–4 are the rotary joints whose frames Draw updates.
            m_draggableAxes = new IDraggable[5];
            m_draggableAxes[1] = new DraggableLinear(0, 0, 1);
            m_draggableAxes[2] = new DraggableRotationalTangential(0, 0, 1);
            m_draggableAxes[3] = new DraggableRotationalTangential(0, 0, 1);
            m_draggableAxes[4] = new DraggableRotationalTangential(0, 0, 1);
        }

        /// <summary>
        /// Initialize the robot visualization. This will read the configuration file and check for visualization-sub configuration files
        /// </summary>
        /// <param name="path">Path to the robot configuration file</param>
        public override void Init(string path)
        {
            base.Init(path);

            // A missing file keeps the initializers, leaves flagFourthAxis false and loads no
            // meshes.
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
                    // Every element at any depth is visited, so a later Kinematic element
                    // overwrites the values of an earlier one.
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element) continue;
                        switch (reader.Name)
                        {
                            case "Kinematic":
                                hbase = ReadFloatAttribute(reader, "hbase");
                                distx1 = ReadFloatAttribute(reader, "distx1");
                                radius1 = ReadFloatAttribute(reader, "radius1");
                                radius2 = ReadFloatAttribute(reader, "radius2");
                                radius3 = ReadFloatAttribute(reader, "radius3");
                                // bool.Parse throws on a missing or non-boolean FourthAxis
                                // attribute, which ends parsing here. distz1–distz3 then stay 0
                                // and flagFourthAxis stays false.
                                flagFourthAxis = bool.Parse(reader.GetAttribute("FourthAxis"));
                                distz1 = ReadFloatAttribute(reader, "distz1");
                                distz2 = ReadFloatAttribute(reader, "distz2");
                                distz3 = ReadFloatAttribute(reader, "distz3");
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
                // The geometry fields are not reset here. They keep their initializers or any
                // value assigned before the exception.
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", e.Message);
            }

            // Remove /robot.xml from path to find .obj files
            string[] tmp = path.Split('\\');
            // The file name is cut after the last backslash, leaving the folder with its trailing
            // separator.
            int len = tmp[tmp.Length - 1].Length;
            string newpath = path.Remove(path.Length - len);
            // Blocks until the reads finish. Read errors are caught inside LoadCAD, so Init still
            // returns normally.
            LoadCAD(newpath).Wait();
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

                taskList.AddLast(m_cadBase.ReadFileAsync(path + "Joint0.obj", flagFlipMesh));
                taskList.AddLast(m_cadJoint1.ReadFileAsync(path + "Joint1.obj", flagFlipMesh));
                taskList.AddLast(m_cadJoint2.ReadFileAsync(path + "Joint2.obj", flagFlipMesh));
                taskList.AddLast(m_cadJoint3.ReadFileAsync(path + "Joint3.obj", flagFlipMesh));

                // Depends on flagFourthAxis having been parsed. A new model is created on each
                // call, so a repeated Init replaces the previous one.
                if (flagFourthAxis)
                {
                    m_cadJoint4 = new CADModel();
                    taskList.AddLast(m_cadJoint4.ReadFileAsync(path + "Joint4.obj", flagFlipMesh));
                }

                //Alltasks Complete and Errorhandling
                await Task.WhenAll(taskList);
            }
            catch (Exception e)
            {
                // Only the first failed read is rethrown by the await, so only its message is
                // logged.
                log.ErrorFormat("VisualizationRobotSCARALRRR: Could not read robot visualization: {0}", e.Message);
            }
        }
        #endregion

        #region flipBehaviour & FlipMeshFunctions

        public override void FlipMeshes(bool fm)
        {
            base.FlipMeshes(fm);

            m_cadBase?.FlipMesh(fm);
            m_cadJoint1?.FlipMesh(fm);
            m_cadJoint2?.FlipMesh(fm);
            m_cadJoint3?.FlipMesh(fm);
            // The ?. is required here because m_cadJoint4 is null without a fourth axis.
            m_cadJoint4?.FlipMesh(fm);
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

            //external axis [3] is done in TransParent
            for (int i = 0; i < nrOfExternalAxis; ++i)
            {
                // Same mapping as the other robots: robot (x, y, z) becomes (x, z, −y), with Y
                // vertical.
                if (flagLinearAxis[i] && !flagExtAxisIndependent[i])
                {
                    trans = Matrix4.CreateTranslation(positionLinearAxis[i].x, positionLinearAxis[i].z, -positionLinearAxis[i].y) * trans;
                }
            }

            // The whole arm is turned 180° about Y first, so the −x translations below point along
            // +x of the incoming frame.
            trans = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(180)) * trans;

            m_cadBase.Draw(trafoBuffer, trans, this.Visualization(0));

            // Axis 0 is a linear lift: its value is used directly as a vertical translation, not
            // as an angle.
            trans = Matrix4.CreateTranslation(0.0f, (float)position.axis[0], 0.0f) * trans;
            m_cadJoint1.Draw(trafoBuffer, trans, this.Visualization(1));
            // Each draggable handle gets the same frame its joint mesh was drawn with, so the
            // handle moves with that part.
            m_draggableAxes[1].UpdateTransformation(trans);

            // Moves out by distx1 and up by hbase + distz1 to the first rotary joint, then turns
            // by axis 1 about Y. With the defaults and axis 0 = 50, this joint sits 250 up.
            trans = Matrix4.CreateTranslation(-distx1, hbase + distz1, 0.0f) * trans;
            trans = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(position.axis[1])) * trans;
            m_cadJoint2.Draw(trafoBuffer, trans, this.Visualization(2));

            m_draggableAxes[2].UpdateTransformation(trans);

            // Each link length is applied before the next rotation, so axis 2 turns about the end
            // of the radius1 link, and axis 3 later turns about the end of radius2.
            trans = Matrix4.CreateTranslation(-radius1, distz2, 0.0f) * trans;
            trans = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(position.axis[2])) * trans;
            m_cadJoint3.Draw(trafoBuffer, trans, this.Visualization(3));

            m_draggableAxes[3].UpdateTransformation(trans);

            trans = Matrix4.CreateTranslation(-radius2, distz3, 0.0f) * trans;

            // Without a fourth axis, axis 3 is ignored, handle 4 is not updated, and the tool
            // keeps the orientation of Joint3's frame.
            if (flagFourthAxis)
            {
                trans = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(position.axis[3])) * trans;
                m_cadJoint4?.Draw(trafoBuffer, trans, this.Visualization(4));
                m_draggableAxes[4].UpdateTransformation(trans);
            }

            // A 180° turn about X flips the flange frame before the tool and sensor are attached.
            // Both share this frame.
            trans = Matrix4.CreateRotationX((float)MathHelper.DegreesToRadians(180)) * trans;

            DrawTool(trafoBuffer, trans);
            DrawSensor(trafoBuffer, trans);

        }
        #endregion

        #region Load & Unload
        /// <summary>
        /// Load all VBOs and buffers
        /// </summary>
        public override void Load()
        {
            // The base class is loaded first, then the meshes. m_cadJoint4 is skipped when it was
            // never created.
            base.Load();

            m_cadBase?.Load();
            m_cadJoint1?.Load();
            m_cadJoint2?.Load();
            m_cadJoint3?.Load();
            m_cadJoint4?.Load();
        }

        /// <summary>
        /// Unload all VBOs and buffers
        /// </summary>
        public override void Unload()
        {
            // Mirror of Load, with the same null skip for m_cadJoint4.
            base.Unload();

            m_cadBase?.Unload();
            m_cadJoint1?.Unload();
            m_cadJoint2?.Unload();
            m_cadJoint3?.Unload();
            m_cadJoint4?.Unload();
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
