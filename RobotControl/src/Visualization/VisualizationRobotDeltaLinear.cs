/*
 * Renders a delta robot whose three chains are driven by carriages on straight rails. Init reads
 * the rail and platform sizes from the Kinematic element of the XML setup and loads the meshes.
 * PrepareKinematic then turns one chain's rail start, unit direction and rod offsets by 0, 120 and
 * 240 degrees about z and stores them in per-chain arrays. Draw places each carriage at the rail
 * start plus joint value times direction, puts the flange at the pose translation less the coupled
 * external axes, and joins carriages and flange with paired rods. Draw reads arrays that only
 * PrepareKinematic fills, and Init reaches that step whether or not the configuration file exists.
 */
using log4net;
using OpenTK;
using RobotControl.DataTypes;
using RobotControl.Kinematic.Tools;
using RobotControl.Scene;
using RobotControl.Visualization.Interaction;
using RobotControl.Visualization.Material;
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using Vector3 = RobotControl.DataTypes.Vector3;

namespace RobotControl.Visualization
{
    public class VisualizationRobotDeltaLinear : VisualizationRobot
    {
        private bool HasRodsModel => m_cadRod != null;

        CADModel m_cadRod; // Platzhalter-CAD für Zahnstangen

        /// <summary>
        /// Initial values stay in force for any attribute not reached when reading the
        /// configuration fails.
        /// </summary>
        float mountZ = 700.0f;				// height of top/back mounting frame of robot
        /// <summary>
        /// The rail's upper end is at mountZ - distZ1 and its lower end distZ2 below that. radius1
        /// and radius2 are their distances from the centre axis, so with the defaults the rails
        /// lean inward.
        /// </summary>
        float distZ1 = 100.0f;				// distance from frame to top
        float distZ2 = 200.0f;				// distance top-bottom (arms)
        float radius1 = 250.0f;				// radius of tracks
        float radius2 = 50.0f;
        float lengthJoint = 400.0f;         // length of one passive joint
        float distJoint = 30.0f;            // distance between two passive joints in one kinematic chain
        /// <summary>
        /// tcpRadius and tcpHeight give the rod attachment on the platform, out from and above the
        /// pose translation, before the chain rotation.
        /// </summary>
        float tcpRadius = 30.0f;
        float tcpHeight = 20.0f;

        /// <summary>
        /// Filled by PrepareKinematic; index i holds the chain turned by i * 120° about z.
        /// </summary>
        readonly Vector3[] linAxisStart = new Vector3[3];
        readonly Vector3[] linAxisEnd = new Vector3[3];
        readonly Vector3[] linAxisDirection = new Vector3[3];
        readonly Vector3[] tcpOffsets = new Vector3[3];
        readonly Vector3[] jointOffsets = new Vector3[3];

        CADModel m_cadBase = new CADModel();
        CADModel m_cadCarriage = new CADModel();
        CADModel m_cadFlange = new CADModel();

        /// <summary>
        /// Draggables 1 to 3 are created only after the rail direction is known, in
        /// UpdateDraggableConfiguration; slot 0 stays empty.
        /// </summary>
        public VisualizationRobotDeltaLinear(string name, string type) : base(name, type)
        {
            position = new RobotState(0, 0, 200);
            
            m_draggableAxes = new IDraggable[4];
        }

        /// <summary>
        /// All three draggables take chain 0's unrotated rail direction, and Draw hands each its
        /// own carriage transform, which adds that chain's 120° turn. The null check keeps the
        /// slots empty until PrepareKinematic has set the direction.
        /// </summary>
        private void UpdateDraggableConfiguration()
        {
            if (linAxisDirection[0] != null)
            {
                m_draggableAxes[1] = new DraggableLinear(linAxisDirection[0]);
                m_draggableAxes[2] = new DraggableLinear(linAxisDirection[0]);
                m_draggableAxes[3] = new DraggableLinear(linAxisDirection[0]);
            }
        }
        
        public override void Init(string path)
        {
            base.Init(path);
            
            if (!File.Exists(path))
            {
                log.Error("Could not read robot configuration file: file does not exist");
                PrepareKinematic();
                return;
            }

            RobotState robotPos = new RobotState(0, 0, 200);

            // A read failure resets nothing: attributes read before it keep their values and the
            // rest keep their initializers.
            try
            {
                /// read kinematic configuration
                using (XmlTextReader reader = new XmlTextReader(path))
                {
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element)
                        {
                            // Only this element's attributes are read; nested elements pass
                            // through the same loop.
                            if (reader.Name == "Kinematic")
                            {
                                mountZ = ReadFloatAttribute(reader, "mountZ");
                                distZ1 = ReadFloatAttribute(reader, "distZ1");
                                distZ2 = ReadFloatAttribute(reader, "distZ2");
                                radius1 = ReadFloatAttribute(reader, "radius1");
                                radius2 = ReadFloatAttribute(reader, "radius2");
                                lengthJoint = ReadFloatAttribute(reader, "lengthJoint");
                                distJoint = ReadFloatAttribute(reader, "distJoint");
                                tcpRadius = ReadFloatAttribute(reader, "tcpRadius");
                                tcpHeight = ReadFloatAttribute(reader, "tcpHeight");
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
                robotPos.mat[0, 3] = 400;
                robotPos.mat[1, 3] = 100;
                robotPos.mat[2, 3] = 200;
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", e.Message);
            }

            // Strips the text after the last backslash to get the mesh folder with its trailing
            // separator. A path without backslashes gives an empty prefix.
            string[] strArr = path.Split('\\');
            int length = strArr[strArr.Length - 1].Length;
            string cadPath = path.Remove(path.Length - length);
            // Meshes finish loading before PrepareKinematic runs. Load errors are logged inside
            // LoadCAD and do not stop it.
            LoadCAD(cadPath).Wait();
            PrepareKinematic();
        }

        /// <summary>
        /// Worked example with the defaults: s1 = (250, 0, 600) and s2 = (50, 0, 400), so dir
        /// normalizes to about (-0.707, 0, -0.707). A joint value of 100 then puts chain 0's
        /// carriage at about (179.3, 0, 529.3), 100 units down the rail from s1.
        /// </summary>
        private void PrepareKinematic()
        {
            Vector3 s1 = new Vector3(radius1, 0, mountZ - distZ1);
            Vector3 s2 = new Vector3(radius2, 0, mountZ - distZ1 - distZ2);
            Vector3 dir = s2 - s1;
            Vector3 tcpOffset = new Vector3(tcpRadius, 0, tcpHeight);
            // Half of distJoint each way, so a chain's two rods are distJoint apart: 30 gives ±15
            // along y before rotation.
            Vector3 jointOffset = new Vector3(0, distJoint / 2, 0);

            for (int i = 0; i < 3; ++i)
            {
                linAxisStart[i] = new Vector3(s1);
                linAxisEnd[i] = new Vector3(s2);
                linAxisDirection[i] = new Vector3(dir);
                try { linAxisDirection[i].Normalize(); } catch { }
                tcpOffsets[i] = new Vector3(tcpOffset);
                jointOffsets[i] = new Vector3(jointOffset);

                // Every chain starts from the same chain-0 values and is turned about z by i *
                // 120°, so chain 2 sits at 240°.
                linAxisStart[i].RotateZDeg(i * 120);
                linAxisEnd[i].RotateZDeg(i * 120);
                linAxisDirection[i].RotateZDeg(i * 120);
                tcpOffsets[i].RotateZDeg(i * 120);
                jointOffsets[i].RotateZDeg(i * 120);
            }

            UpdateDraggableConfiguration();
        }

        /// <summary>
        /// Joint0, Joint1 and Joint2 are required; rod.obj is optional and decides HasRodsModel.
        /// All reads run together, and WhenAll waits for each one before a failure is logged.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCAD(string path)
        {
            try
            {
                System.Collections.Generic.LinkedList<System.Threading.Tasks.Task> loadingTasks = new System.Collections.Generic.LinkedList<System.Threading.Tasks.Task>();
                loadingTasks.AddLast(m_cadBase.ReadFileAsync(path + "Joint0.obj", flagFlipMesh));
                loadingTasks.AddLast(m_cadCarriage.ReadFileAsync(path + "Joint1.obj", flagFlipMesh));
                loadingTasks.AddLast(m_cadFlange.ReadFileAsync(path + "Joint2.obj", flagFlipMesh));

                string cadPathRod = path + "rod.obj";
                if (File.Exists(cadPathRod))
                {
                    m_cadRod = new CADModel();
                    loadingTasks.AddLast(m_cadRod.ReadFileAsync(cadPathRod, flagFlipMesh));
                }

                await System.Threading.Tasks.Task.WhenAll(loadingTasks);
            }
            catch (Exception e)
            {
                log.ErrorFormat("VisualizationRobotDeltaLinear: Could not read robot visualization: {0}", e.Message);
            }
        }

        public override void FlipMeshes(bool fm)
        {
            base.FlipMeshes(fm);
            m_cadBase?.FlipMesh(fm);
            m_cadCarriage?.FlipMesh(fm);
            m_cadFlange?.FlipMesh(fm);
            m_cadRod?.FlipMesh(fm);
        }

        /// <summary>
        /// After the base stores the pose, this left-multiplies it by the tool's inverse
        /// transformation so position.mat no longer carries the tool. Draw then uses its
        /// translation as the flange point. Without a tool the pose stays as set.
        /// </summary>
        public override void SetConfig(RobotState pos)
        {
            base.SetConfig(pos);
            if (Tool?.Tool is Kinematic.Tools.Tool tool)
            {
                position.mat = tool.GetTransformationInverse() * position.mat;
            }
        }

        /// <summary>
        /// Origin at rodTop, local X turned to point at rodBottom, rolled by -120° per chain, with
        /// no scaling. Here baseTrafo is the mount transform, so the rods follow modelToWorld and
        /// the coupled axes.
        /// </summary>
        private void DrawRod(TransformationBuffer trafoBuffer, Matrix4 baseTrafo, int jointIdx, OpenTK.Vector3 rodTop,
            OpenTK.Vector3 rodBottom)
        {
            OpenTK.Vector3 directionDown = (rodBottom - rodTop).Normalized();

            var interpolate = Matrix4.CreateTranslation(rodTop) * baseTrafo;

            var orientToFinal = Matrix4.Transpose(
                Matrix4.LookAt(new OpenTK.Vector3(0, 0, 0), -directionDown, new OpenTK.Vector3(1, 0, 0)));

            interpolate = orientToFinal * interpolate;

            interpolate = Matrix4.CreateRotationY(MathHelper.DegreesToRadians(90.0f)).Inverted()
                          * interpolate;

            interpolate = Matrix4.CreateRotationX(MathHelper.DegreesToRadians((float)(-120 * jointIdx)))
                          * interpolate;

            m_cadRod.Draw(trafoBuffer, interpolate, SceneManager.Instance.VizualizationMode);
        }

        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            base.Draw(trafoBuffer, modelToWorld);
            Matrix4 trafo = modelToWorld;

            // position of robot in (world) cordinates
            Vector3 robotOffset = position.mat.GetColumnVector(3);
             
            // Sums the coupled linear axes so they can be taken out of robotOffset; trafo already
            // carries them, so otherwise the flange would be shifted twice. For a coupled rail at
            // y = 500, trafo moves the robot 500 along the rail and robotOffset loses 500 in y.
            Vector3 linuearAxesOffset = new Vector3();  // Offset soll bei der Visualisierung nicht berücksichtigt werden
            for (int i = 0; i < nrOfExternalAxis; i++)				// apply external linear axis
            {
                // Only linear, non-independent axes shift the frame, with robot x, y, z mapped to
                // render x, z, -y.
                if (flagLinearAxis[i] && !flagExtAxisIndependent[i])
                {
                    trafo = Matrix4.CreateTranslation(positionLinearAxis[i].x,
                        positionLinearAxis[i].z,
                        -positionLinearAxis[i].y) * trafo;

                    linuearAxesOffset += positionLinearAxis[i];
                }
            }

            // mit Offset 
            robotOffset -= linuearAxesOffset;

            // Only the base mesh is lifted by mountZ. Carriages and rods use trafo directly
            // because linAxisStart already includes mountZ in its z.
            Matrix4 trafoBase = Matrix4.CreateTranslation(0, mountZ, 0) * trafo;

            // first draw the base
            m_cadBase.Draw(trafoBuffer, trafoBase, SceneManager.Instance.VizualizationMode);

            for (int i = 0; i < 3; ++i)
            {
                // The carriage origin is the rail start plus joint value times the unit direction,
                // converted to render axes. The prepended Y turn of i * 120° faces each carriage
                // mesh along its own rail.
                Matrix4 trafoCarriage = Matrix4.CreateTranslation((linAxisStart[i]
                    + position.axis[i] * linAxisDirection[i]).ToOpenGL().ToOpenTK()) * trafo;

                trafoCarriage = Matrix4.CreateRotationY(MathHelper.DegreesToRadians(i * 120.0f)) * trafoCarriage;
                m_cadCarriage?.Draw(trafoBuffer, trafoCarriage, Visualization(i + 1));
                // The null-conditional call is needed because these slots stay null until a rail
                // direction exists.
                m_draggableAxes[1 + i]?.UpdateTransformation(trafoCarriage);
            }


            // The flange goes at the pose translation under trafo. The tool frame is then flipped
            // 180° about Z, turning its vertical axis downward, and turned about that axis by
            // joint value 3 in degrees.
            Matrix4 trafoFlange = Matrix4.CreateTranslation(robotOffset.x, robotOffset.z, -robotOffset.y) * trafo;
            m_cadFlange.Draw(trafoBuffer, trafoFlange, SceneManager.Instance.VizualizationMode);

            trafoFlange = Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(180)) * trafoFlange;
            trafoFlange = Matrix4.CreateRotationY(MathHelper.DegreesToRadians((float)position.axis[3])) * trafoFlange;

            DrawTool(trafoBuffer, trafoFlange);

            // Draw Sensor
            DrawSensor(trafoBuffer, trafo);

            // Rods run from each carriage, ±distJoint/2 across the rail, to the platform point
            // tcpOffsets out from robotOffset with the same split, so paired rods stay parallel.
            if (HasRodsModel)
            {
                for (int jointIdx = 0; jointIdx < 3; ++jointIdx)
                {
                    Vector3 linearRailPos = linAxisStart[jointIdx] + position.axis[jointIdx] * linAxisDirection[jointIdx];
                    Vector3 armPosTop = linearRailPos + jointOffsets[jointIdx];
                    Vector3 armPosBottom = linearRailPos - jointOffsets[jointIdx];
                    Vector3 tcpPosTop = robotOffset + tcpOffsets[jointIdx] + jointOffsets[jointIdx];
                    Vector3 tcpPosBottom = robotOffset + tcpOffsets[jointIdx] - jointOffsets[jointIdx];

                    DrawRod(trafoBuffer, trafo, jointIdx, armPosTop.ToOpenGL().ToOpenTK(),
                        tcpPosTop.ToOpenGL().ToOpenTK());

                    DrawRod(trafoBuffer, trafo, jointIdx, armPosBottom.ToOpenGL().ToOpenTK(),
                        tcpPosBottom.ToOpenGL().ToOpenTK());
                }
            }
        }

        /// <summary>
        /// Load and Unload pass to the base class and then to each existing mesh; the rod model is
        /// skipped when rod.obj was absent.
        /// </summary>
        public override void Load()
        {
            base.Load();
            m_cadBase?.Load();
            m_cadCarriage?.Load();
            m_cadFlange?.Load();
            m_cadRod?.Load();
        }

        public override void Unload()
        {
            base.Unload();
            m_cadBase?.Unload();
            m_cadCarriage?.Unload();
            m_cadFlange?.Unload();
            m_cadRod?.Unload();
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
