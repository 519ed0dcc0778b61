/*
 * Draws a robot arm built from a base mesh and four jointed link meshes, and keeps a drag handle
 * attached to each of the four joints. Init must run before drawing: it reads the link lengths and
 * related settings from an XML configuration, then blocks until all five meshes in the same folder
 * are read. Draw chains one translation and one rotation per joint onto the world matrix, so each
 * link sits in its parent's frame, and hands each joint frame to that joint's handle. SetConfig
 * ties the fourth joint to the third, so the fourth joint never follows its own value from the
 * pose.
 */
using log4net;
using OpenTK;
using RobotControl.DataTypes;
using RobotControl.Visualization.Interaction;
using RobotControl.Visualization.Material;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using Xceed.Wpf.Toolkit;

namespace RobotControl.Visualization
{
    public class VisualizationRobotArticulatedArm3Axis : VisualizationRobot
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// All five lengths stay 0 until Init reads them, so a missing configuration file leaves
        /// every link drawn at its parent's origin.
        /// </summary>
        private float lz0; //height of axis 1
        private float lz1; //height of axis 2
        private float lz2; //length of second bar
        private float lz3; //length of third bar
        private float lz4; //additional length

        private readonly CADModel m_cadBase = new CADModel();
        private readonly CADModel m_cadJoint1 = new CADModel();
        private readonly CADModel m_cadJoint2 = new CADModel();
        private readonly CADModel m_cadJoint3 = new CADModel();
        private readonly CADModel m_cadJoint4 = new CADModel();
        
        
        public VisualizationRobotArticulatedArm3Axis(string name, string type)
            : base(name, type)
        {
            // Slot 0 stays null, so indices 1 to 4 match the joint numbers passed to
            // Visualization() in Draw, which sets each handle's frame on every call.
            m_draggableAxes = new IDraggable[4+1]; //0 is no axis - we ignore it
            m_draggableAxes[1] = new DraggableRotationalTangential(0, 0, 1);
            m_draggableAxes[2] = new DraggableRotationalTangential(0, 1, 0);
            m_draggableAxes[3] = new DraggableRotationalTangential(0, 1, 0);
            m_draggableAxes[4] = new DraggableRotationalTangential(0, 1, 0);
        }

        public override void Init(string path)
        {
            base.Init(path);

            // A missing file returns before any mesh is read, so the lengths stay 0 and the CAD
            // models stay empty.
            if (!System.IO.File.Exists(path))
            {
                log.Error("Could not read robot configuration file: file does not exist");
                return;
            }

            //this state is only initial and will otherwise be overwritten
            RobotState rs = new RobotState(0, 0, 1000);

            // Any failure while reading, including a malformed number, jumps to the catch and
            // replaces every length with the fallback values, even lengths that were already read.
            try
            {
                using (XmlTextReader myReader = new XmlTextReader(path))
                {
                    myReader.MoveToContent();

                    while (myReader.Read())
                    {
                        if (myReader.NodeType == XmlNodeType.Element)
                        {
                            // Only element nodes are examined; if several Kinematic elements
                            // exist, the last one read wins.
                            if (myReader.Name == "Kinematic")
                            {
                                //length of first bar
                                lz0 = ReadFloatAttribute(myReader, "lz0");
                                lz1 = ReadFloatAttribute(myReader, "lz1");
                                lz2 = ReadFloatAttribute(myReader, "lz2");
                                lz3 = ReadFloatAttribute(myReader, "lz3");
                                lz4 = ReadFloatAttribute(myReader, "lz4");
                            }
                            else if (myReader.Name == "Trail")
                            {
                                ToolTrail.TrailSettings.FromConfig(myReader);
                            }
                            else if (myReader.Name == "ManufacturerJointConfig")
                            {
                                ReadManufacturerJointConfig(myReader);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                //values if reading files fails
                rs.mat[0, 3] = 400;
                rs.mat[1, 3] = 100;
                rs.mat[2, 3] = 200;

                lz0 = 110;
                lz1 = 60;
                //length of first bar
                lz2 = 240;
                //length of second bar
                lz3 = 300;
                //length of third bar
                lz4 = 70;
                //additional length

                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", e.Message);
            }
            position = new RobotState(rs);

            // Strips the file name but keeps the trailing backslash: 'cfg\arm3.xml' splits into
            // 'cfg' and 'arm3.xml', l is 8, and cadPath is 'cfg\'. A path without a backslash
            // yields an empty prefix.
            string[] ss = path.Split('\\');
            int l = ss[ss.Length - 1].Length;
            string cadPath = path.Remove(path.Length - l);

            // Blocks the caller until every mesh read has finished; LoadCAD catches its own
            // errors, so a missing mesh is only logged and Init still returns normally.
            LoadCAD(cadPath).Wait();
        }

        /// <summary>
        /// Starts all five reads at once, each given the current flip flag, and then waits for them
        /// together; the files must be named Joint0.obj to Joint4.obj and sit beside the
        /// configuration file.
        /// </summary>
        private async Task LoadCAD(string path)
        {
            try
            {
                LinkedList<Task> tasks = new LinkedList<Task>();
                tasks.AddLast(m_cadBase.ReadFileAsync(path + "Joint0.obj", flagFlipMesh));
                tasks.AddLast(m_cadJoint1.ReadFileAsync(path + "Joint1.obj", flagFlipMesh));
                tasks.AddLast(m_cadJoint2.ReadFileAsync(path + "Joint2.obj", flagFlipMesh));
                tasks.AddLast(m_cadJoint3.ReadFileAsync(path + "Joint3.obj", flagFlipMesh));
                tasks.AddLast(m_cadJoint4.ReadFileAsync(path + "Joint4.obj", flagFlipMesh));

                // If several reads fail, await rethrows only the first exception, so the log holds
                // one message even when more than one mesh is missing.
                await Task.WhenAll(tasks);
            }
            catch (Exception e)
            {
                log.ErrorFormat("VisualizationRobot3Axis: Could not read robot visualization: {0}", e.Message);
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
        }

        public override void SetConfig(RobotState pos)
        {
            base.SetConfig(pos);

            // Overrides the fourth joint after the base has stored the pose. For example, axis[2]
            // = 40 gives axis[3] = -20. Draw then turns joint 3 by -40 degrees and joint 4 by
            // +axis[3] = -20 degrees, so joint 4 turns half as far in the same direction.
            position.axis[3] = -0.5 * position.axis[2];
        }


        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            base.Draw(trafoBuffer, modelToWorld);

            // Each step below premultiplies m4, which with OpenTK's row-vector matrices applies
            // the new translation or rotation in the current joint's local frame.
            Matrix4 m4 = modelToWorld;

            for (int i = 0; i < nrOfExternalAxis; i++)
            {
                // Only linear external axes that are not independent move the whole robot; their
                // (x, y, z) becomes (x, z, -y) because this scene stacks heights such as lz0 along
                // Y.
                if (flagLinearAxis[i] && !flagExtAxisIndependent[i])
                {
                    m4 = Matrix4.CreateTranslation(positionLinearAxis[i].x, positionLinearAxis[i].z, -positionLinearAxis[i].y) * m4;
                }
            }

            //Axis 0
            m_cadBase.Draw(trafoBuffer, m4, Visualization(0));

            //axis 1
            m4 = Matrix4.CreateTranslation(0, lz0, 0) * m4;
            // Joint 1 turns about the vertical Y axis, while joints 2 to 4 turn about their local
            // Z axis.
            m4 = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(position.axis[0])) * m4;
            m_cadJoint1.Draw(trafoBuffer, m4, Visualization(1));

            // The handle receives the same frame that was just used for the joint's mesh.
            m_draggableAxes[1].UpdateTransformation(m4);

            //axis 2
            m4 = Matrix4.CreateTranslation(0, lz1, 0) * m4;
            // Joints 2 and 3 use the negated angle, so a positive joint value turns the link
            // opposite to a positive Z rotation.
            m4 = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(- position.axis[1])) * m4;
            m_cadJoint2.Draw(trafoBuffer, m4, Visualization(2));

            m_draggableAxes[2].UpdateTransformation(m4);

            //axis 3
            m4 = Matrix4.CreateTranslation(0, lz2, 0) * m4;
            m4 = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(-position.axis[2])) * m4;
            m_cadJoint3.Draw(trafoBuffer, m4, Visualization(3));

            m_draggableAxes[3].UpdateTransformation(m4);
            
            m4 = Matrix4.CreateTranslation(0, lz3, 0) * m4;
            m4 = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(position.axis[3])) * m4;
            m_cadJoint4.Draw(trafoBuffer, m4, Visualization(4));

            m_draggableAxes[4].UpdateTransformation(m4);

            //Img from solidworks has flange rotated upwards, so tool, sensor will point upwards too
            m4 = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(45.0)) * m4;
            m4 = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(180.0)) * m4;

            //tool/sensor drawing follow flange y axis
            DrawTool(trafoBuffer, m4);
            DrawSensor(trafoBuffer, m4);
        }

        public override void Load()
        {
            base.Load();

            // The base loads first, then each mesh from base to tip; Unload keeps the same order.
            m_cadBase?.Load();
            m_cadJoint1?.Load();
            m_cadJoint2?.Load();
            m_cadJoint3?.Load();
            m_cadJoint4?.Load();
        }

        public override void Unload()
        {
            base.Unload();

            m_cadBase?.Unload();
            m_cadJoint1?.Unload();
            m_cadJoint2?.Unload();
            m_cadJoint3?.Unload();
            m_cadJoint4?.Unload();
        }
    }
}
