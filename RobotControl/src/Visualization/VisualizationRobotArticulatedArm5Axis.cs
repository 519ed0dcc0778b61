/*
 * Draws a robot arm made of a base and five jointed link meshes, with a drag handle on each of the
 * five joints, and places the tool and sensor at the flange beyond the fifth joint. Init reads
 * link lengths and an optional sideways offset from an XML configuration, using fixed fallbacks
 * when reading fails, then blocks until the six meshes in the same folder are read. Draw chains
 * one translation and one rotation per joint onto the world matrix, so every link inherits its
 * parent's pose, and passes each joint frame to that joint's handle. The fifth joint turns about
 * its own local Y axis, spinning the flange about the link's length.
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
    /// <summary>
    /// Robots with 5 axis and rotational 6th axis, described in FANUC style
    /// this can describe the Denso VM-6083 and the FANUC CRX10ia
    /// </summary>
    public class VisualizationRobotArticulatedArm5Axis : VisualizationRobot
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Every length defaults to 0 and keeps that value if the configuration file does not
        /// exist.
        /// </summary>
        private float lz0; //height of axis 1
        private float lz1; //height of axis 2
        private float lz2; //height of axis 3
        private float lz3; //height of axis 4
        private float lz4; //height of axis 5
        /// <summary>
        /// Distance from joint 5 to the flange along that joint's local Y.
        /// </summary>
        private float lz5; //height of axis 6

        /// <summary>
        /// Draw applies this along local Z when placing joint 5. If the attribute is absent, the
        /// field keeps its previous value.
        /// </summary>
        private float ly0; // vertical offset to upper arm rotation axis, offset for axis 5 and tool

        private readonly CADModel m_cadBase = new CADModel();
        private readonly CADModel m_cadJoint1 = new CADModel();
        private readonly CADModel m_cadJoint2 = new CADModel();
        private readonly CADModel m_cadJoint3 = new CADModel();
        private readonly CADModel m_cadJoint4 = new CADModel();
        private readonly CADModel m_cadJoint5 = new CADModel();

        public VisualizationRobotArticulatedArm5Axis(string name, string type)
            : base(name, type)
        {
            // Index 0 is unused, so handles 1 to 5 line up with joint numbers; handle 5 uses the
            // same (0, 0, 1) argument as handle 1.
            m_draggableAxes = new IDraggable[5+1]; //0 is no axis - we ignore it
            m_draggableAxes[1] = new DraggableRotationalTangential(0, 0, 1);
            m_draggableAxes[2] = new DraggableRotationalTangential(0, 1, 0);
            m_draggableAxes[3] = new DraggableRotationalTangential(0, 1, 0);
            m_draggableAxes[4] = new DraggableRotationalTangential(0, 1, 0);
            m_draggableAxes[5] = new DraggableRotationalTangential(0, 0, 1);
        }

        public override void Init(string path)
        {
            base.Init(path);

            // A missing file ends Init before any mesh is read, so every link is drawn with zero
            // length and empty geometry.
            if (!System.IO.File.Exists(path))
            {
                log.Error("Could not read robot configuration file: file does not exist");
                return;
            }

            //this state is only initial and will otherwise be overwritten
            RobotState rs = new RobotState(0, 0, 1000);

            // Any read or parse error lands in the catch, which sets lz0 to lz4 to the values
            // given there and logs the message.
            try
            {
                using (XmlTextReader myReader = new XmlTextReader(path))
                {
                    myReader.MoveToContent();

                    while (myReader.Read())
                    {
                        if (myReader.NodeType == XmlNodeType.Element)
                        {
                            // Only element nodes are matched by name; a later Kinematic element
                            // overwrites the values of an earlier one.
                            if (myReader.Name == "Kinematic")
                            {
                                //length of first bar
                                lz0 = ReadFloatAttribute(myReader, "lz0");
                                lz1 = ReadFloatAttribute(myReader, "lz1");
                                lz2 = ReadFloatAttribute(myReader, "lz2");
                                lz3 = ReadFloatAttribute(myReader, "lz3");
                                lz4 = ReadFloatAttribute(myReader, "lz4");
                                lz5 = ReadFloatAttribute(myReader, "lz5");
                                // Parsed with the invariant culture, so a dot is the decimal
                                // separator on every locale; an unparsable value throws into the
                                // catch.
                                string holder0 = myReader.GetAttribute("ly0");

                                if (holder0 != null)
                                {
                                    ly0 = 0;
                                    ly0 = float.Parse(holder0, System.Globalization.CultureInfo.InvariantCulture);
                                }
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

            // Drops the configuration file name and keeps the folder with its trailing backslash:
            // 'robots\arm5.xml' yields 'robots\'.
            string[] ss = path.Split('\\');
            int l = ss[ss.Length - 1].Length;
            string cadPath = path.Remove(path.Length - l);

            // Blocks until LoadCAD finishes; since LoadCAD logs its own failures, a missing mesh
            // never makes Init throw.
            LoadCAD(cadPath).Wait();
        }

        /// <summary>
        /// Starts six concurrent reads, Joint0.obj to Joint5.obj, each with the current flip flag,
        /// and awaits all of them.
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
                tasks.AddLast(m_cadJoint5.ReadFileAsync(path + "Joint5.obj", flagFlipMesh));

                // If several reads fail, only the first exception is caught and logged.
                await Task.WhenAll(tasks);
            }
            catch (Exception e)
            {
                log.ErrorFormat("VisualizationRobot5Axis: Could not read robot visualization: {0}", e.Message);
            }
        }


        /// <summary>
        /// Passes the flag to the base and then to all six meshes.
        /// </summary>
        public override void FlipMeshes(bool fm)
        {
            base.FlipMeshes(fm);

            m_cadBase?.FlipMesh(fm);
            m_cadJoint1?.FlipMesh(fm);
            m_cadJoint2?.FlipMesh(fm);
            m_cadJoint3?.FlipMesh(fm);
            m_cadJoint4?.FlipMesh(fm);
            m_cadJoint5?.FlipMesh(fm);
        }


        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            base.Draw(trafoBuffer, modelToWorld);

            // Each transform is multiplied in front of m4, so under OpenTK's row-vector convention
            // it is applied in the frame of the previous joint.
            Matrix4 m4 = modelToWorld;

            for (int i = 0; i < nrOfExternalAxis; i++)
            {
                // Only coupled linear external axes move the arm; for example, a position of (100,
                // 200, 50) becomes a translation of (100, 50, -200), since heights run along Y
                // here.
                if (flagLinearAxis[i] && !flagExtAxisIndependent[i])
                {
                    m4 = Matrix4.CreateTranslation(positionLinearAxis[i].x, positionLinearAxis[i].z, -positionLinearAxis[i].y) * m4;
                }
            }

            //Axis 0
            m_cadBase.Draw(trafoBuffer, m4, Visualization(0));

            //axis 1
            m4 = Matrix4.CreateTranslation(0, lz0, 0) * m4;
            // Joint 1 rotates about the vertical Y axis after rising lz0 from the base.
            m4 = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(position.axis[0])) * m4;
            m_cadJoint1.Draw(trafoBuffer, m4, Visualization(1));

            m_draggableAxes[1].UpdateTransformation(m4);

            //axis 2
            m4 = Matrix4.CreateTranslation(0, lz1, 0) * m4;
            // Joints 2, 3 and 4 rotate about their local Z axis by the negated joint angle, so a
            // positive value turns opposite to a positive Z rotation.
            m4 = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(- position.axis[1])) * m4;
            m_cadJoint2.Draw(trafoBuffer, m4, Visualization(2));

            m_draggableAxes[2].UpdateTransformation(m4);

            //axis 3
            m4 = Matrix4.CreateTranslation(0, lz2, 0) * m4;
            m4 = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(-position.axis[2])) * m4;
            m_cadJoint3.Draw(trafoBuffer, m4, Visualization(3));

            m_draggableAxes[3].UpdateTransformation(m4);
            
            m4 = Matrix4.CreateTranslation(0, lz3, 0) * m4;
            m4 = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(-position.axis[3])) * m4;
            m_cadJoint4.Draw(trafoBuffer, m4, Visualization(4));

            m_draggableAxes[4].UpdateTransformation(m4);

            
            // Joint 5 sits lz4 along local Y and ly0 along local Z of joint 4's frame, then turns
            // about its own Y by the positive angle; for example, axis[4] = 90 gives a quarter
            // turn about the link axis.
            m4 = Matrix4.CreateTranslation(0, lz4, ly0) * m4;
            m4 = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(position.axis[4])) * m4;
            m_cadJoint5.Draw(trafoBuffer, m4, Visualization(5));

            // The handle receives joint 5's frame after its rotation, matching the mesh just
            // drawn.
            m_draggableAxes[5].UpdateTransformation(m4);

            //axis 5 has only rotational movement so need to change position of 6th axis draw
            m4 = Matrix4.CreateTranslation(0, lz5, 0) * m4;

            //tool/sensor drawing follow flange y axis
            DrawTool(trafoBuffer, m4);
            // Tool and sensor use the frame lz5 beyond joint 5, so they follow all five joint
            // rotations.
            DrawSensor(trafoBuffer, m4);
        }

        public override void Load()
        {
            base.Load();

            // Loads the base state first, then each of the six meshes from base to tip.
            m_cadBase?.Load();
            m_cadJoint1?.Load();
            m_cadJoint2?.Load();
            m_cadJoint3?.Load();
            m_cadJoint4?.Load();
            m_cadJoint5?.Load();
        }

        public override void Unload()
        {
            base.Unload();

            // Releases the base state first, then the six meshes in the same order used by Load.
            m_cadBase?.Unload();
            m_cadJoint1?.Unload();
            m_cadJoint2?.Unload();
            m_cadJoint3?.Unload();
            m_cadJoint4?.Unload();
            m_cadJoint5?.Unload();
        }
    }
}
