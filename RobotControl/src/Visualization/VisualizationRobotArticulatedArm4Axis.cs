/*
 * Draws a robot arm from a base mesh and four jointed link meshes, with drag handles on the four
 * joints, and places the tool and sensor at a flange offset beyond the last joint. Init reads link
 * lengths and three optional offsets from an XML configuration, falls back to fixed lengths on any
 * read error, and then waits for the five meshes stored beside that file. Draw walks from the
 * world matrix through one translation and rotation per joint, draws each link in its parent's
 * frame, and updates that joint's handle with the same frame. Every joint angle comes directly
 * from the stored pose.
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
    public class VisualizationRobotArticulatedArm4Axis : VisualizationRobot
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// All lengths and offsets default to 0, and they stay 0 if Init returns early because the
        /// configuration file is missing.
        /// </summary>
        private float lz0; //height of axis 1
        private float lz1; //height of axis 2
        private float lz2; //height of axis 3
        private float lz3; //height of axis 4
        private float lz4; //height of axis 5

        /// <summary>
        /// Draw uses this only as the sideways (local Z) offset of the flange. Like lx1 and lx2, it
        /// keeps its previous value when its attribute is absent.
        /// </summary>
        private float ly0; // vertical offset to upper arm rotation axis, offset for axis 5 and tool
        private float lx1; // horizontal offset by axis 2, upper arm, FANUC CRX10ia: 35mm
        /// <summary>
        /// Draw uses this to shift joint 3 along the local X axis of joint 2's frame.
        /// </summary>
        private float lx2; // horizontal offset by axis 3, lower arm, FANUC CRX10ia: 40mm

        private readonly CADModel m_cadBase = new CADModel();
        private readonly CADModel m_cadJoint1 = new CADModel();
        private readonly CADModel m_cadJoint2 = new CADModel();
        private readonly CADModel m_cadJoint3 = new CADModel();
        private readonly CADModel m_cadJoint4 = new CADModel();

        public VisualizationRobotArticulatedArm4Axis(string name, string type)
            : base(name, type)
        {
            // Slot 0 is left null so that handle indices match the joint numbers 1 to 4 used in
            // Draw.
            m_draggableAxes = new IDraggable[4+1]; //0 is no axis - we ignore it
            m_draggableAxes[1] = new DraggableRotationalTangential(0, 0, 1);
            m_draggableAxes[2] = new DraggableRotationalTangential(0, 1, 0);
            m_draggableAxes[3] = new DraggableRotationalTangential(0, 1, 0);
            m_draggableAxes[4] = new DraggableRotationalTangential(0, 1, 0);
        }

        public override void Init(string path)
        {
            base.Init(path);

            // Returning here skips both the XML read and the mesh load, so nothing is drawn with
            // real geometry.
            if (!System.IO.File.Exists(path))
            {
                log.Error("Could not read robot configuration file: file does not exist");
                return;
            }

            //this state is only initial and will otherwise be overwritten
            RobotState rs = new RobotState(0, 0, 1000);

            // Any exception below, from the XML reader or from a bad number, sends control to the
            // catch, which resets the lz lengths and lx1 and lx2 to the values given there.
            try
            {
                using (XmlTextReader myReader = new XmlTextReader(path))
                {
                    myReader.MoveToContent();

                    while (myReader.Read())
                    {
                        if (myReader.NodeType == XmlNodeType.Element)
                        {
                            if (myReader.Name == "Kinematic")
                            {
                                //length of first bar
                                lz0 = ReadFloatAttribute(myReader, "lz0");
                                lz1 = ReadFloatAttribute(myReader, "lz1");
                                lz2 = ReadFloatAttribute(myReader, "lz2");
                                lz3 = ReadFloatAttribute(myReader, "lz3");
                                lz4 = ReadFloatAttribute(myReader, "lz4");
                                // The optional offsets are parsed with the invariant culture, so
                                // they need a dot as the decimal separator whatever the system
                                // locale. An absent attribute leaves the field unchanged, and an
                                // unparsable one throws into the catch.
                                string holder0 = myReader.GetAttribute("ly0");

                                if (holder0 != null) {
                                    ly0 = 0;
                                    ly0 = float.Parse(holder0, System.Globalization.CultureInfo.InvariantCulture);
                                }

                                string holder6 = myReader.GetAttribute("lx1");

                                if (holder6 != null)
                                {
                                    lx1 = 0;
                                    lx1 = float.Parse(holder6, System.Globalization.CultureInfo.InvariantCulture);
                                }

                                string holder8 = myReader.GetAttribute("lx2");

                                if (holder8 != null)
                                {
                                    lx2 = 0;
                                    lx2 = float.Parse(holder8, System.Globalization.CultureInfo.InvariantCulture);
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
                lx1 = lx2 = 0;

                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", e.Message);
            }
            position = new RobotState(rs);

            // Removes the last backslash-separated segment: 'robots\arm4.xml' gives l = 8 and
            // cadPath 'robots\', where the meshes are then looked up.
            string[] ss = path.Split('\\');
            int l = ss[ss.Length - 1].Length;
            string cadPath = path.Remove(path.Length - l);

            // Waits synchronously, so Init returns only after every mesh read has finished or
            // failed; failures are logged inside LoadCAD and do not propagate.
            LoadCAD(cadPath).Wait();
        }

        /// <summary>
        /// All five reads run concurrently with the flip flag as it stands at this moment; the
        /// meshes must be named Joint0.obj to Joint4.obj.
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

                // When several reads fail, only the first exception reaches the catch and gets
                // logged.
                await Task.WhenAll(tasks);
            }
            catch (Exception e)
            {
                log.ErrorFormat("VisualizationRobot4Axis: Could not read robot visualization: {0}", e.Message);
            }
        }


        /// <summary>
        /// Passes the flag to the base and then to each mesh, from base to tip.
        /// </summary>
        public override void FlipMeshes(bool fm)
        {
            base.FlipMeshes(fm);

            m_cadBase?.FlipMesh(fm);
            m_cadJoint1?.FlipMesh(fm);
            m_cadJoint2?.FlipMesh(fm);
            m_cadJoint3?.FlipMesh(fm);
            m_cadJoint4?.FlipMesh(fm);
        }


        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            base.Draw(trafoBuffer, modelToWorld);

            // Each new transform is multiplied in front of m4, so with OpenTK's row-vector
            // convention it acts in the frame of the previous joint.
            Matrix4 m4 = modelToWorld;

            for (int i = 0; i < nrOfExternalAxis; i++)
            {
                // Coupled linear external axes shift the whole arm; for example, a position of
                // (100, 200, 50) becomes a translation of (100, 50, -200) because heights run
                // along Y here.
                if (flagLinearAxis[i] && !flagExtAxisIndependent[i])
                {
                    m4 = Matrix4.CreateTranslation(positionLinearAxis[i].x, positionLinearAxis[i].z, -positionLinearAxis[i].y) * m4;
                }
            }

            //Axis 0
            m_cadBase.Draw(trafoBuffer, m4, Visualization(0));

            //axis 1
            m4 = Matrix4.CreateTranslation(0, lz0, 0) * m4;
            // Joint 1 spins about the vertical Y axis after rising lz0 from the base.
            m4 = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(position.axis[0])) * m4;
            m_cadJoint1.Draw(trafoBuffer, m4, Visualization(1));

            m_draggableAxes[1].UpdateTransformation(m4);

            //axis 2
            m4 = Matrix4.CreateTranslation(lx1, lz1, 0) * m4;
            // Joints 2, 3 and 4 all rotate about local Z by the negated joint angle.
            m4 = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(- position.axis[1])) * m4;
            m_cadJoint2.Draw(trafoBuffer, m4, Visualization(2));

            m_draggableAxes[2].UpdateTransformation(m4);

            //axis 3
            m4 = Matrix4.CreateTranslation(lx2, lz2, 0) * m4;
            // The offset applied just before this moves lz2 up and lx2 sideways along joint 2's
            // local X before joint 3 rotates. For example, lz2 = 240 and lx2 = 40 put the pivot at
            // (40, 240, 0) in that frame.
            m4 = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(-position.axis[2])) * m4;
            m_cadJoint3.Draw(trafoBuffer, m4, Visualization(3));

            m_draggableAxes[3].UpdateTransformation(m4);
            
            // Joint 4 sits lz3 along joint 3's local Y.
            m4 = Matrix4.CreateTranslation(0, lz3, 0) * m4;
            m4 = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(-position.axis[3])) * m4;
            m_cadJoint4.Draw(trafoBuffer, m4, Visualization(4));

            // The handle gets the exact frame used to draw joint 4's mesh.
            m_draggableAxes[4].UpdateTransformation(m4);

            //axis 5 has only linear movement so no CAD for that
            m4 = Matrix4.CreateTranslation(0, lz4, ly0) * m4;

            //tool/sensor drawing follow flange y axis
            DrawTool(trafoBuffer, m4);
            // Tool and sensor share the flange frame, lz4 along local Y and ly0 along local Z
            // beyond joint 4, with no further rotation, so they turn only with joints 1 to 4.
            DrawSensor(trafoBuffer, m4);
        }

        public override void Load()
        {
            base.Load();

            // Loads the base state first and then each mesh from base to tip.
            m_cadBase?.Load();
            m_cadJoint1?.Load();
            m_cadJoint2?.Load();
            m_cadJoint3?.Load();
            m_cadJoint4?.Load();
        }

        public override void Unload()
        {
            base.Unload();

            // Releases the base state first, then each mesh in the same order used by Load.
            m_cadBase?.Unload();
            m_cadJoint1?.Unload();
            m_cadJoint2?.Unload();
            m_cadJoint3?.Unload();
            m_cadJoint4?.Unload();
        }
    }
}
