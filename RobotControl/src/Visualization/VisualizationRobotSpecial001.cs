/*
 * Shows a gantry-style plotter with two slides, a ball joint and two external axes, and draws the
 * path its tool leaves. Init reads six offsets from the configuration file, applies a default pose
 * and blocks until Joint0.obj to Joint5.obj next to that file are read. Joint4 and Joint5 go to
 * the two external meshes. Draw builds the slide chain and a separate external-axis chain from the
 * same root, and draws tool and sensor at that root. Outside preview it also extends the trail and
 * draws it in the frame of the second external axis. Cartesian motion is reported as unsupported.
 */
using log4net;
using OpenTK;
using RobotControl.DataTypes;
using RobotControl.Scene;
using RobotControl.Visualization.Interaction;
using RobotControl.Visualization.Material;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;

namespace RobotControl.Visualization
{
    // ReSharper disable once InconsistentNaming
    public class VisualizationRobotSpecial001 : VisualizationRobot
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // kinematic parameters
        private float y0 = 325;
        /// <summary>
        /// Together with y0 above, these values are defaults that stay in force when the Kinematic
        /// element is absent or parsing fails before reaching them.
        /// </summary>
        private float z0 = 100;
        private float x4 = 100;
        private float y4 = 325;
        private float z4 = 100;
        private float z5 = 100;

        // graphic representations
        private readonly CADModel m_cadBase = new CADModel();
        private readonly CADModel m_cadJoint1 = new CADModel();
        private readonly CADModel m_cadJoint2 = new CADModel();
        private readonly CADModel m_cadJoint3 = new CADModel();
        /// <summary>
        /// Slot 0 is fixed at (x4, 0, y4) from the root; slot 1 sits z4 above it and turns with
        /// axis 3.
        /// </summary>
        private readonly CADModel[] externalCAD = new CADModel[2] { new CADModel(), new CADModel() };

        /// <summary>
        /// Tool path that Draw updates and draws on each call outside preview mode.
        /// </summary>
        private readonly Trail m_trail = new Trail();

        public VisualizationRobotSpecial001(string name, string type) : base(name, type)
        {
            // Slot 0 stays null; slots 1 and 2 are linear handles for the two slides, and neither
            // joint 3 nor the external axes get one.
            m_draggableAxes = new IDraggable[3];
            m_draggableAxes[1] = new DraggableLinear(0, 1, 0);
            m_draggableAxes[2] = new DraggableLinear(0, 0, 1);
        }

        public override void Init(string path)
        {
            base.Init(path);
            if (!File.Exists(path))
            {
                log.Error("Could not read robot configuration file: file does not exist");
                return;
            }
            // Default pose applied after parsing, whatever the file contains; axis 3 is not set
            // here.
            var tmp = new RobotState(0, 0, 1000) { axis = { [0] = 0, [1] = 20, [2] = 110 } };

            // parse config
            try
            {
                using (var reader = new XmlTextReader(path))
                {
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        // find robot element
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == "Kinematic")
                            {
                                // parse kinematic parameters
                                y0 = float.Parse(reader.GetAttribute("y0"), CultureInfo.InvariantCulture);
                                // float.Parse receives null for a missing attribute and throws, so
                                // parsing stops at that attribute and the later offsets keep their
                                // field defaults; InvariantCulture makes the dot the decimal
                                // separator whatever the system locale.
                                z0 = float.Parse(reader.GetAttribute("z0"), CultureInfo.InvariantCulture);
                                x4 = float.Parse(reader.GetAttribute("x4"), CultureInfo.InvariantCulture);
                                y4 = float.Parse(reader.GetAttribute("y4"), CultureInfo.InvariantCulture);
                                z4 = float.Parse(reader.GetAttribute("z4"), CultureInfo.InvariantCulture);
                                z5 = float.Parse(reader.GetAttribute("z5"), CultureInfo.InvariantCulture);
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
            }
            catch (Exception e)
            {
                // Offsets parsed before the error stay, the rest keep their field values, and the
                // default pose is still applied.
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", e.Message);
            }
            position = new RobotState(tmp);

            string[] vector = path.Split('\\');
            int lastNameLength = vector[vector.Length - 1].Length;
            // Leaves the folder with its trailing backslash, e.g. D:\cfg\plot\robot.xml becomes
            // D:\cfg\plot\.
            string robotConfigBase = path.Remove(path.Length - lastNameLength);
            LoadCAD(robotConfigBase).Wait();
        }

        private async Task LoadCAD(string path)
        {
            try
            {
                var loadTasks = new LinkedList<Task>();
                loadTasks.AddLast(m_cadBase.ReadFileAsync(path + "Joint0.obj", flagFlipMesh));
                loadTasks.AddLast(m_cadJoint1.ReadFileAsync(path + "Joint1.obj", flagFlipMesh));
                loadTasks.AddLast(m_cadJoint2.ReadFileAsync(path + "Joint2.obj", flagFlipMesh));
                loadTasks.AddLast(m_cadJoint3.ReadFileAsync(path + "Joint3.obj", flagFlipMesh));
                // The two external meshes take the file numbers after the three joints and the
                // base.
                loadTasks.AddLast(externalCAD[0].ReadFileAsync(path + "Joint4.obj", flagFlipMesh));
                loadTasks.AddLast(externalCAD[1].ReadFileAsync(path + "Joint5.obj", flagFlipMesh));
                await Task.WhenAll(loadTasks);
            }
            catch (Exception e)
            {
                log.ErrorFormat("VisualizationRobotSpecial001: Could not read robot visualization: {0}", e.Message);
            }
        }

        public override void FlipMeshes(bool fm)
        {
            base.FlipMeshes(fm);
            m_cadBase?.FlipMesh(fm);
            m_cadJoint1?.FlipMesh(fm);
            m_cadJoint2?.FlipMesh(fm);
            m_cadJoint3?.FlipMesh(fm);

            foreach (var c in externalCAD)
            {
                c?.FlipMesh(fm);
            }
        }

        public override bool IsCartesianMotionSupported()
        {
            return false;
        }

        private void UpdateTrail()
        {
            // Uses the translation column of the pose matrix as the tool point and turns it about
            // Z by twice axis 3 in degrees, e.g. axis 3 at 15 gives a 30 degree turn.
            DataTypes.Vector3 p = position.mat.GetColumnVector(3);
            p.RotateZDeg(2 * position.axis[3]);  // extend trail directly from tool center point (TCP),
            // the rotation of the ball (plotter) mitigates TCP rotation around y axis
            m_trail.Update(p);
        }

        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            // forward call to base class --> modelToWorld now has manufacturer specific local rotations
            base.Draw(trafoBuffer, modelToWorld);

            // root -- no transformations here
            // local coordinate system for robot position in scene: mm, right, up, back


            // local coordinate system for robot base [m], y up, x right, z back --> modelToWorld is set accordingly
            Matrix4 curMat = modelToWorld;

            // Robot base
            m_cadBase.Draw(trafoBuffer, curMat, Visualization(0));

            // Joint 1 (horizontal slider)
            curMat = OpenTK.Matrix4.CreateTranslation((float)position.axis[0], 0, 0) * modelToWorld;
            // Joint 1 slides along local X by axis 0, measured from the root; for the slides axis
            // values are lengths, not angles.
            m_cadJoint1.Draw(trafoBuffer, curMat, Visualization(1));
            m_draggableAxes[1].UpdateTransformation(curMat);

            // Joint 2 (vertical slider)
            curMat = OpenTK.Matrix4.CreateTranslation(0.0f, (float)position.axis[1], 0) * curMat;
            // Joint 2 slides along local Y by axis 1, on top of the joint 1 frame.
            m_cadJoint2.Draw(trafoBuffer, curMat, Visualization(2));
            m_draggableAxes[2].UpdateTransformation(curMat);

            // Joint 3 (Y axis ball joint, inverted direction to axis 4)
            curMat = OpenTK.Matrix4.CreateTranslation(0, z0, y0) * curMat;             // local translation
            // After the (0, z0, y0) offset comes a fixed 180 degree turn, then axis 2 in degrees
            // with its sign negated.
            curMat = OpenTK.Matrix4.CreateRotationZ((float)OpenTK.MathHelper.DegreesToRadians(180)) * curMat;              // rotate around global Y
            curMat = OpenTK.Matrix4.CreateRotationY((float)OpenTK.MathHelper.DegreesToRadians(-position.axis[2])) * curMat;  // rotate around local Z
            // Joint 3 gets no draggable handle, so only its mesh is drawn.
            m_cadJoint3.Draw(trafoBuffer, curMat, Visualization(3));

            // External axes
            Matrix4 extMat = OpenTK.Matrix4.CreateTranslation(x4, 0, y4) * modelToWorld;
            // The external chain starts again from the root, not from the slides, so joints 1 to 3
            // do not move it.
            externalCAD[0].Draw(trafoBuffer, extMat, Visualization(4));  // external axis 1
            extMat = OpenTK.Matrix4.CreateTranslation(0, z4, 0) * extMat;
            // Axis 3 turns the second external part about its local Y after the z4 lift; extMat
            // keeps this frame for the trail below.
            extMat = OpenTK.Matrix4.CreateRotationY((float)OpenTK.MathHelper.DegreesToRadians(-position.axis[3])) * extMat;
            externalCAD[1].Draw(trafoBuffer, extMat, Visualization(5));  // external axis 2

            // position of tool coordinate system
            DrawTool(trafoBuffer, modelToWorld);

            // Tool and sensor are drawn at the root frame rather than at the end of a chain, so
            // joint values do not move them here.
            DrawSensor(trafoBuffer, modelToWorld);

            // update trail only, when not in preview mode (when CNC-Code is parsed, so the simulation isn't disturbed)
            if (!SceneManager.Instance.IsPreview)
            {
                // Update runs before Draw so the trail is drawn with this frame's point; both are
                // skipped in preview mode.
                UpdateTrail();
                m_trail.Draw(trafoBuffer, extMat);
            }
        }

        public override void Load()
        {
            base.Load();
            m_cadBase?.Load();
            m_cadJoint1?.Load();
            m_cadJoint2?.Load();
            m_cadJoint3?.Load();
            externalCAD[0]?.Load();
            externalCAD[1]?.Load();
            // The trail is loaded after the meshes and unloaded with them in Unload.
            m_trail.Load();
        }

        public override void Unload()
        {
            base.Unload();
            m_cadBase?.Unload();
            m_cadJoint1?.Unload();
            m_cadJoint2?.Unload();
            m_cadJoint3?.Unload();
            externalCAD[0]?.Unload();
            externalCAD[1]?.Unload();
            m_trail.Unload();
        }
    }
}
