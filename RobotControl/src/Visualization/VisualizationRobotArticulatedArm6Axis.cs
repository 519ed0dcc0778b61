/*
 * Renders a six-joint serial arm from a per-robot configuration file and a folder of joint meshes.
 * Init reads the link offsets, trail settings and manufacturer joint settings from the XML file,
 * applies a fixed default pose, then blocks until Joint0.obj to Joint6.obj next to that file are
 * read. Draw walks the chain from base to flange. For each joint it prepends one translation and
 * one rotation to a running matrix, draws that joint's mesh and hands the joint frame to its
 * draggable axis. The final frame places tool and sensor. Load, Unload and FlipMeshes forward to
 * the base class first and then to every mesh.
 */
using log4net;
using OpenTK;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using RobotControl.DataTypes;
using RobotControl.Scene;
using RobotControl.Visualization.Interaction;
using RobotControl.Visualization.Material;

namespace RobotControl.Visualization
{
    // ReSharper disable once InconsistentNaming
    public class VisualizationRobotArticulatedArm6Axis : VisualizationRobot
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// When false, Draw skips only the base mesh and still builds the same chain, so joint 1
        /// stays where it would sit on the base.
        /// </summary>
        public bool ShowBase { get; set; } = true;

        // kinematic parameters
        private float lz0;
        /// <summary>
        /// Link offsets in millimetres, filled from the Kinematic element; if that element never
        /// appears they keep their default of zero and the joint origins collapse onto the base.
        /// </summary>
        private float lx1;
        private float lz1;
        private float lx2;
        private float lx3;
        private float lz3;
        private float lx4;
        private float lx6;

        // graphic representations
        private readonly CADModel m_cadBase = new CADModel();
        private readonly CADModel m_cadJoint1 = new CADModel();
        private readonly CADModel m_cadJoint2 = new CADModel();
        private readonly CADModel m_cadJoint3 = new CADModel();
        private readonly CADModel m_cadJoint4 = new CADModel();
        private readonly CADModel m_cadJoint5 = new CADModel();
        private readonly CADModel m_cadJoint6 = new CADModel();

        public VisualizationRobotArticulatedArm6Axis(string name, string type) : base(name, type)
        {
            // Seven slots so that index k matches joint k; slot 0 stays null and Draw only uses
            // slots 1 to 6.
            m_draggableAxes = new IDraggable[7];
            m_draggableAxes[1] = new DraggableRotationalTangential(0, 0, 1);
            m_draggableAxes[2] = new DraggableRotationalTangential(0, 1, 0);
            m_draggableAxes[3] = new DraggableRotationalTangential(0, 1, 0);
            m_draggableAxes[4] = new DraggableRotationalTangential(0, 0, 1);
            m_draggableAxes[5] = new DraggableRotationalTangential(0, 1, 0);
            m_draggableAxes[6] = new DraggableRotationalTangential(0, 0, 1);
        }




        public override void Init(string path)
        {
            base.Init(path);
            // Without the file the method returns before the default pose is set and before any
            // mesh is read.
            if (!File.Exists(path))
            {
                log.Error("Could not read robot configuration file: file does not exist");
                return;
            }
            // Default pose in degrees for axes 0 to 5; the parser never touches tmp, so this pose
            // is applied after parsing whatever the file contains.
            var tmp = new RobotState(0, 0, 1000) { axis = { [0] = 0, [1] = 20, [2] = 110, [3] = -20, [4] = -45, [5] = 20 } };

            // parse config
            try
            {
                using (var reader = new XmlTextReader(path))
                {
                    reader.MoveToContent();
                    // Scans the whole document, so element order does not matter and a repeated
                    // element overwrites the values read earlier.
                    while (reader.Read())
                    {
                        // find robot element
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            if (reader.Name == "Kinematic")
                            {
                                lz0 = ReadFloatAttribute(reader, "lz0");
                                lx1 = ReadFloatAttribute(reader, "lx1");
                                lz1 = ReadFloatAttribute(reader, "lz1");
                                lx2 = ReadFloatAttribute(reader, "lx2");
                                lx3 = ReadFloatAttribute(reader, "lx3");
                                lz3 = ReadFloatAttribute(reader, "lz3");
                                lx4 = ReadFloatAttribute(reader, "lx4");
                                lx6 = ReadFloatAttribute(reader, "lx6");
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
                // Parsing stops at the first exception; offsets read before it stay, and the
                // default pose below is still applied.
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", e.Message);
            }
            position = new RobotState(tmp);

            // Cuts the file name off to get its folder with a trailing backslash, e.g.
            // D:\cfg\arm\robot.xml loses the 9 characters of robot.xml and becomes D:\cfg\arm\, to
            // which the mesh names are appended.
            string[] vector = path.Split('\\');
            int lastNameLength = vector[vector.Length - 1].Length;
            string robotConfigBase = path.Remove(path.Length - lastNameLength);
            // Wait blocks the caller until every mesh read has finished; LoadCAD catches read
            // errors itself, so a failed mesh is logged rather than thrown here.
            LoadCAD(robotConfigBase).Wait();
        }

        private async Task LoadCAD(string path)
        {
            try
            {
                var loadTasks = new LinkedList<Task>();
                // All seven reads are started before any is awaited, so they run concurrently;
                // Joint0 is the base mesh.
                loadTasks.AddLast(m_cadBase.ReadFileAsync(path + "Joint0.obj", flagFlipMesh));
                loadTasks.AddLast(m_cadJoint1.ReadFileAsync(path + "Joint1.obj", flagFlipMesh));
                loadTasks.AddLast(m_cadJoint2.ReadFileAsync(path + "Joint2.obj", flagFlipMesh));
                loadTasks.AddLast(m_cadJoint3.ReadFileAsync(path + "Joint3.obj", flagFlipMesh));
                loadTasks.AddLast(m_cadJoint4.ReadFileAsync(path + "Joint4.obj", flagFlipMesh));
                loadTasks.AddLast(m_cadJoint5.ReadFileAsync(path + "Joint5.obj", flagFlipMesh));
                loadTasks.AddLast(m_cadJoint6.ReadFileAsync(path + "Joint6.obj", flagFlipMesh));
                // If several reads fail, await rethrows only the first exception, so a single
                // message is logged for the whole batch.
                await Task.WhenAll(loadTasks);
            }
            catch (Exception e)
            {
                log.ErrorFormat("VisualizationRobotArticulatedArm6Axis: Could not read robot visualization: {0}", e.Message);
            }
        }

        public override void FlipMeshes(bool fm)
        {
            base.FlipMeshes(fm);
            m_cadBase?.FlipMesh(fm);
            m_cadJoint1?.FlipMesh(fm);
            m_cadJoint2?.FlipMesh(fm);
            m_cadJoint3?.FlipMesh(fm);
            m_cadJoint4?.FlipMesh(fm);
            m_cadJoint5?.FlipMesh(fm);
            m_cadJoint6?.FlipMesh(fm);
        }

        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            // root -- no transformations here
            // base class will rotate the whole robot according to axis individual manufacturer preferences
            base.Draw(trafoBuffer, modelToWorld);


            // draws itself in units of [mm]
            Matrix4 curMat = modelToWorld;


            // apply external linear axis 
            for (int k = 0; k < nrOfExternalAxis; k++)
            {
                // Only linear external axes that move with the robot shift it; independent ones
                // are skipped. Positions are z-up and the scene is y-up, so (x, y, z) becomes (x,
                // z, -y), e.g. (100, 200, 300) gives a translation of (100, 300, -200). Several
                // such axes add up.
                if (flagLinearAxis[k] && !flagExtAxisIndependent[k])
                {
                    DataTypes.Vector3 pos = positionLinearAxis[k];
                    curMat = Matrix4.CreateTranslation(pos.x, pos.z, -pos.y) * curMat;
                }
            }

            // Robot base
            if (ShowBase)
            {
                m_cadBase.Draw(trafoBuffer, curMat, Visualization(0));
            }

            // Each matrix is multiplied on the left, so it acts in the frame built so far: first
            // move along the link, then turn about the joint axis. Joint 1 turns about the
            // vertical Y axis.
            curMat = Matrix4.CreateTranslation(0, lz0, 0) * curMat;
            curMat = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(position.axis[0])) * curMat;
            m_cadJoint1.Draw(trafoBuffer, curMat, Visualization(1));
            // The handle receives the frame after the joint rotation, so it follows the joint as
            // drawn.
            m_draggableAxes[1].UpdateTransformation(curMat);

            curMat = Matrix4.CreateTranslation(lx1, lz1, 0) * curMat;
            // Joints 2, 3 and 5 turn about local Z with a negated angle, so a positive axis value
            // turns opposite to a positive Z rotation.
            curMat = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(-position.axis[1])) * curMat;
            m_cadJoint2.Draw(trafoBuffer, curMat, Visualization(2));
            m_draggableAxes[2].UpdateTransformation(curMat);

            curMat = Matrix4.CreateTranslation(0, lx2, 0) * curMat;
            curMat = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(-position.axis[2])) * curMat;
            m_cadJoint3.Draw(trafoBuffer, curMat, Visualization(3));
            m_draggableAxes[3].UpdateTransformation(curMat);

            // This link offset moves by lz3 along local negative X as well as by lx3 along local
            // Y.
            curMat = Matrix4.CreateTranslation(-lz3, lx3, 0) * curMat;
            curMat = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(position.axis[3])) * curMat;
            m_cadJoint4.Draw(trafoBuffer, curMat, Visualization(4));
            m_draggableAxes[4].UpdateTransformation(curMat);

            curMat = Matrix4.CreateTranslation(0, lx4, 0) * curMat;
            curMat = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(-position.axis[4])) * curMat;
            m_cadJoint5.Draw(trafoBuffer, curMat, Visualization(5));
            m_draggableAxes[5].UpdateTransformation(curMat);

            curMat = Matrix4.CreateTranslation(0, lx6, 0) * curMat;
            curMat = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(position.axis[5])) * curMat;
            m_cadJoint6.Draw(trafoBuffer, curMat, Visualization(6));
            m_draggableAxes[6].UpdateTransformation(curMat);

            // position of tool coordinate system
            DrawTool(trafoBuffer, curMat);

            // Tool and sensor get the frame after joint 6, so they move with all six joints and
            // any dependent linear axis.
            DrawSensor(trafoBuffer, curMat);
        }

        public override void Load()
        {
            // Base state first, then each mesh; the null checks guard the readonly fields only
            // formally since all are created at construction.
            base.Load();
            m_cadBase?.Load();
            m_cadJoint1?.Load();
            m_cadJoint2?.Load();
            m_cadJoint3?.Load();
            m_cadJoint4?.Load();
            m_cadJoint5?.Load();
            m_cadJoint6?.Load();
        }

        public override void Unload()
        {
            base.Unload();
            m_cadBase?.Unload();
            m_cadJoint1?.Unload();
            m_cadJoint2?.Unload();
            m_cadJoint3?.Unload();
            m_cadJoint4?.Unload();
            m_cadJoint5?.Unload();
            m_cadJoint6?.Unload();
        }
    }
}
