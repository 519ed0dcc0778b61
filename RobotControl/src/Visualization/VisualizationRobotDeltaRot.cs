/*
 * Renders a rotary delta robot. Init reads arm lengths and mount height from the Kinematic element
 * of the XML setup, then blocks until the CAD meshes in the same folder are loaded. Draw builds
 * one OpenTK transform for the mount and copies it three times, turned by 0, +120 and -120 degrees
 * about the vertical axis, one copy per arm; each arm is then rotated by its joint value. The
 * flange, tool, the paired rods of each chain and the optional fourth-axis shaft are placed from
 * the translation of the current pose, so Draw assumes Init has run. Robot-frame vectors reach
 * render space with x, y, z becoming x, z, -y, so the robot's z is the render's vertical Y.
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
    /// <summary>
    /// Matrices follow OpenTK's row-vector order: in A * B, A acts first, so a matrix put in front
    /// of an existing transform moves or turns the part in its own local frame.
    /// </summary>
    public class VisualizationRobotDeltaRot : VisualizationRobot
    {
        /// <summary>
        /// These lengths share the units of the pose translation. Draw uses lz0 and lx1 for each
        /// arm pivot, lx2 for the swing of the arm tip, ly1 as half the gap between a chain's two
        /// rods, and lx4 and lz5 for the lower rod ends and the flange lift.
        /// </summary>
        float lz0;      // Höhe der ersten Achse des Arms
        float lx1;      // Länge des Arms nach dem Drehen um die Achse (Mitte, in Ruheposition)
        float lx2;      // Länge der zusammengekoppelten Stangen nach dem Drehen um die Achse (Mitte, in Ruheposition)
        float ly1;      // Distanz der einzelnen Stangen
        float lx3;      // Position der Drehachse für die 3. Ergänzungssachse X-Versatz
        float lx4;      // Position der Drehachse für die 2. Ergänzungssachse X-Versatz
        float lz5;      // Position der Drehachse für die 2. Ergänzungssachse Z-Versatz

        /// <summary>
        /// Both stay zero when their attributes cannot be read. That puts the fourth-axis shaft
        /// ends at mountZ and at the pose translation itself.
        /// </summary>
        float lzCrossJointTop;      // Vertikaler Abstand vom Boden zur oberen Achse
        float lzCrossJointBottom;   // Vertikaler Abstand des Roboterarms zur unteren Achse

        /// <summary>
        /// Set only from a swapA4Dir attribute that parses as a bool. When true, DrawA4 negates
        /// joint value 6 before turning the shaft.
        /// </summary>
        bool swapA4Direction;   // Richtung der ergänzungssachse so anpassen dass sie zur 3 als rotatorische Achse passt

        /// <summary>
        /// The rod and fourth-axis models are created only when their files exist at load time.
        /// These flags tell Draw whether to draw them, and FlipMeshes, Load and Unload skip the
        /// null ones.
        /// </summary>
        private bool HasRodsModel => m_cadRod != null;

        CADModel m_cadRod;	// Platzhalter-CAD für Zahnstangen
        
        private bool Has4thAxisTopModel => m_cad4thAxisTop != null;
        CADModel m_cad4thAxisTop;

        private bool Has4thAxisBottomModel => m_cad4thAxisBottom != null;
        CADModel m_cad4thAxisBottom;


        /// <summary>
        /// Used twice: as the render-space Y lift of the whole robot in Draw, and as the
        /// robot-frame z of the rod and shaft top points.
        /// </summary>
        float mountZ = 700.0f;				// height of top/back mounting frame of robot

        /// <summary>
        /// These meshes exist from construction, so Draw calls them without null checks.
        /// </summary>
        CADModel m_cadBase = new CADModel();
        CADModel m_cadArm = new CADModel();
        CADModel m_cadFlange = new CADModel();

        /// <summary>
        /// Slot 0 of the draggable array is left empty. Slots 1 to 3 belong to the three arms and
        /// get their transforms each frame in Draw.
        /// </summary>
        public VisualizationRobotDeltaRot(string name, string type) : base(name, type)
        {
            position = new RobotState(0, 0, 200);

            m_draggableAxes = new IDraggable[4];
            m_draggableAxes[1] = new DraggableRotationalTangential(0, 1, 0);
            m_draggableAxes[2] = new DraggableRotationalTangential(0, 1, 0);
            m_draggableAxes[3] = new DraggableRotationalTangential(0, 1, 0);
        }

        /// <summary>
        /// A missing file returns before any CAD loading, leaving the geometry fields at their
        /// initial values.
        /// </summary>
        public override void Init(string path)
        {
            base.Init(path);

            if (!File.Exists(path))
            {
                log.Error("Could not read robot configuration file: file does not exist");
                return;
            }

            // A failure on any required attribute jumps to the outer catch, which replaces the arm
            // lengths with fixed fallbacks. mountZ keeps the value read before the failure, or its
            // initial 700.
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
                            // Only this element's attributes are read. Its child nodes are visited
                            // by the same loop and ignored unless they are Trail or
                            // ManufacturerJointConfig elements.
                            if (reader.Name == "Kinematic")
                            {
                                mountZ = ReadFloatAttribute(reader, "mountZ");

                                lz0 = ReadFloatAttribute(reader, "lz0");
                                lx1 = ReadFloatAttribute(reader, "lx1");
                                lx2 = ReadFloatAttribute(reader, "lx2");
                                ly1 = ReadFloatAttribute(reader, "ly1");
                                lx3 = ReadFloatAttribute(reader, "lx3");
                                lx4 = ReadFloatAttribute(reader, "lx4");
                                lz5 = ReadFloatAttribute(reader, "lz5");

                                // The cross-joint lengths are optional. A failure here only logs a
                                // warning and leaves the field as it was, and reading goes on
                                // instead of reaching the outer catch.
                                try
                                {
                                    lzCrossJointTop = ReadFloatAttribute(reader, "lzCrossJointTop");
                                }
                                catch (Exception e)
                                {
                                    log.WarnFormat("VisualizationRobotDeltaRot: Could not read length of upper cross joint (attribute lzCrossJointTop): {0}", e.Message);
                                }

                                try
                                {
                                    lzCrossJointBottom = ReadFloatAttribute(reader, "lzCrossJointBottom");
                                }
                                catch (Exception e)
                                {
                                    log.WarnFormat("VisualizationRobotDeltaRot: Could not read length of lower cross joint (attribute lzCrossJointBottom): {0}", e.Message);
                                }

                                string swapA4 = reader.GetAttribute("swapA4Dir");   // Default: false! Null = missing attribute
                                // bool.TryParse accepts True or False in any letter case; any
                                // other text sets the field to false.
                                if (swapA4 != null) bool.TryParse(swapA4, out swapA4Direction);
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
                // These are fallbacks for the drawing lengths; Init still goes on to load the CAD.
                lz0 = 20;
                lx1 = 50;
                lx2 = 140;
                lx3 = 180;
                lx4 = 30;
                lz5 = 10;
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", e.Message);
            }

            // Cuts off the text after the last backslash to get the folder, keeping the trailing
            // separator: setup\robot.xml gives setup\. A path without backslashes yields an empty
            // prefix, so the mesh names are used as bare relative paths.
            string[] strArr = path.Split('\\');
            int length = strArr[strArr.Length - 1].Length;
            string cadPath = path.Remove(path.Length - length);
            // Wait blocks until every mesh task has finished. Read errors are caught and logged
            // inside LoadCAD, so they do not escape here.
            LoadCAD(cadPath).Wait();
        }

        /// <summary>
        /// Starts all reads at once and awaits them together. Task.WhenAll waits for every task
        /// before rethrowing, so one bad file is logged while the other meshes still finish.
        /// </summary>
        private async System.Threading.Tasks.Task LoadCAD(string path)
        {
            try
            {
                System.Collections.Generic.LinkedList<System.Threading.Tasks.Task> loadingTasks = new System.Collections.Generic.LinkedList<System.Threading.Tasks.Task>();
                // Joint0, Joint1 and Joint3 are the required names. The single arm mesh is drawn
                // for all three arms.
                loadingTasks.AddLast(m_cadBase.ReadFileAsync(path + "Joint0.obj", flagFlipMesh));
                loadingTasks.AddLast(m_cadArm.ReadFileAsync(path + "Joint1.obj", flagFlipMesh));
                loadingTasks.AddLast(m_cadFlange.ReadFileAsync(path + "Joint3.obj", flagFlipMesh));

                // Optional meshes get a CADModel only when their file exists, which is what the
                // Has... flags test later.
                string cadPathRod = path + "rod.obj";
                if (File.Exists(cadPathRod))
                {
                    m_cadRod = new CADModel();
                    loadingTasks.AddLast(m_cadRod.ReadFileAsync(cadPathRod, flagFlipMesh));
                }

                string cadPath34Top = path + "joint3A.obj";
                string cadPath34Bottom = path + "joint3B.obj";
                if (File.Exists(cadPath34Top))
                {
                    m_cad4thAxisTop = new CADModel();
                    loadingTasks.AddLast(m_cad4thAxisTop.ReadFileAsync(cadPath34Top, flagFlipMesh));
                }

                if (File.Exists(cadPath34Bottom))
                {
                    m_cad4thAxisBottom = new CADModel();
                    loadingTasks.AddLast(m_cad4thAxisBottom.ReadFileAsync(cadPath34Bottom, flagFlipMesh));
                }

                await System.Threading.Tasks.Task.WhenAll(loadingTasks);
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not read robot visualization: {0}", e.Message);
            }
        }

        /// <summary>
        /// Forwards the flip setting to every mesh, skipping optional ones that are absent.
        /// </summary>
        public override void FlipMeshes(bool fm)
        {
            base.FlipMeshes(fm);
            m_cadBase?.FlipMesh(fm);
            m_cadArm?.FlipMesh(fm);
            m_cadFlange?.FlipMesh(fm);
            m_cadRod?.FlipMesh(fm);
            m_cad4thAxisTop?.FlipMesh(fm);
            m_cad4thAxisBottom?.FlipMesh(fm);
        }

        /// <summary>
        /// Places the rod mesh with its origin at rodTop and turns it to point at rodBottom. There
        /// is no scaling, so the mesh keeps its modelled length and only its direction follows the
        /// lower point.
        /// </summary>
        private void DrawRod(TransformationBuffer trafoBuffer, Matrix4 baseTrafo, int jointIdx, OpenTK.Vector3 rodTop,
            OpenTK.Vector3 rodBottom)
        {
            OpenTK.Vector3 directionDown = (rodBottom - rodTop).Normalized();

            var interpolate = Matrix4.CreateTranslation(rodTop) * baseTrafo;

            // LookAt from the origin gives a rotation-only view matrix whose local +Z is
            // directionDown. Its transpose is its inverse, which carries the part's local +Z onto
            // directionDown.
            var orientToFinal = Matrix4.Transpose(
                Matrix4.LookAt(new OpenTK.Vector3(0, 0, 0), -directionDown, new OpenTK.Vector3(1, 0, 0)));

            interpolate = orientToFinal * interpolate;

            // The inverted +90° Y turn acts first in the rod's own frame and swings local X onto
            // local Z. The mesh's local X axis therefore ends up pointing from rodTop to
            // rodBottom.
            interpolate = Matrix4.CreateRotationY(MathHelper.DegreesToRadians(90.0f)).Inverted()
                          * interpolate;

            // This roll comes before everything else, about that same local X axis, so it only
            // spins the rod about its length: 0°, -120° and -240° for chains 0, 1 and 2.
            interpolate = Matrix4.CreateRotationX(MathHelper.DegreesToRadians((float)(-120 * jointIdx)))
                          * interpolate;

            m_cadRod.Draw(trafoBuffer, interpolate, SceneManager.Instance.VizualizationMode);
        }

        /// <summary>
        /// Draws the two halves of the fourth-axis shaft, one at the fixed top point and one at the
        /// moving bottom point. Both are aligned along the line between the points and turned by
        /// joint value 6, read as degrees.
        /// </summary>
        private void DrawA4(TransformationBuffer trafoBuffer, Matrix4 baseTrafo, OpenTK.Vector3 top, OpenTK.Vector3 bottom)
        {
            OpenTK.Vector3 directionDown = (bottom - top);

            var orientToFinal = Matrix4.Transpose(
                Matrix4.LookAt(new OpenTK.Vector3(0, 0, 0), -directionDown, new OpenTK.Vector3(1, 0, 0)));

            float a4 = (float)position.axis[6];

            if (swapA4Direction)
            {
                a4 = -a4;
            }

            // The top half uses -90° about Y, which as in DrawRod points its local X from top
            // toward bottom. It is then spun by a4 about that axis.
            var interpolateTop = orientToFinal
                 * Matrix4.CreateTranslation(top)
                 * baseTrafo;

            interpolateTop = Matrix4.CreateRotationY(MathHelper.DegreesToRadians(-90.0f))
                * interpolateTop;

            interpolateTop = Matrix4.CreateRotationX(MathHelper.DegreesToRadians(a4))
                * interpolateTop;

            m_cad4thAxisTop?.Draw(trafoBuffer, interpolateTop, SceneManager.Instance.VizualizationMode);


            // The bottom half uses +90°, so its local X points from bottom back up to top; the
            // extra 180° roll and the negated angle keep both halves turning the same way in
            // space. For a4 = 30, the top turns +30° about the downward axis and the bottom -30°
            // about the upward one, which is the same physical rotation.
            var interpolateBottom = orientToFinal
                 * Matrix4.CreateTranslation(bottom)
                 * baseTrafo;

            interpolateBottom = Matrix4.CreateRotationY(MathHelper.DegreesToRadians(90.0f))
                * interpolateBottom;

            interpolateBottom = Matrix4.CreateRotationX(MathHelper.DegreesToRadians(180.0f))
                    * interpolateBottom;

            interpolateBottom = Matrix4.CreateRotationX(MathHelper.DegreesToRadians(-a4))
                * interpolateBottom;

            m_cad4thAxisBottom?.Draw(trafoBuffer, interpolateBottom, SceneManager.Instance.VizualizationMode);
        }

        /// <summary>
        /// The base, arms and sensor hang from the mount transform, which includes modelToWorld and
        /// the coupled external axes. The flange, tool, rods and shaft are placed from the pose
        /// translation without it.
        /// </summary>
        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            base.Draw(trafoBuffer, modelToWorld);

            // Lifts the robot's frame by mountZ along render Y, because render Y is the robot's
            // vertical z.
            Matrix4 trafo = Matrix4.CreateTranslation(0, mountZ, 0) * modelToWorld;

            // position of robot in (world) cordinates
            Matrix44 pos = position.mat;
            // With a tool set, the pose is right-multiplied by the tool transformation, so
            // robotOffset below is the translation of that combined pose.
            Kinematic.Tools.Tool tool = Tool?.Tool;
            if (tool != null)
            {
                pos *= tool.GetTransformation();
            }

            Vector3 robotOffset = pos.GetColumnVector(3);

            // einfach drauflegen da ich auch keine Ahnung von Matrizen habe...
            for (int i = 0; i < nrOfExternalAxis; i++)				// apply external linear axis
            {
                // Only external axes that are linear and not flagged independent move the robot.
                // Each one prepends a shift with robot x, y, z mapped to render x, z, -y, so the
                // base and arms ride along the rail.
                if (flagLinearAxis[i] && !flagExtAxisIndependent[i])
                {
                    trafo = Matrix4.CreateTranslation(positionLinearAxis[i].x, positionLinearAxis[i].z, -positionLinearAxis[i].y) * trafo;
                }
            }

            // first draw the base
            m_cadBase.Draw(trafoBuffer, trafo, SceneManager.Instance.VizualizationMode);

            // 1. arm
            Matrix4 trafoArm0 = Matrix4.CreateTranslation(lx1, -lz0, 0) * trafo;
            // Prepended, so the arm mesh turns about its own origin by the negated joint angle,
            // and that origin sits lx1 out and lz0 down from the mount. A joint 0 value of 30
            // gives a -30° turn about local Z.
            trafoArm0 = Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(-(float)position.axis[0])) * trafoArm0;
            m_cadArm.Draw(trafoBuffer, trafoArm0, Visualization(1));
            // The draggable gets the same transform, so picking follows the drawn arm.
            m_draggableAxes[1].UpdateTransformation(trafoArm0);

            // 2. arm
            Matrix4 trafoArm1 = Matrix4.CreateRotationY(MathHelper.DegreesToRadians(120)) * trafo;
            // Arm 2 repeats arm 1 inside a frame turned +120° about the vertical axis; arm 3 uses
            // -120°.
            trafoArm1 = Matrix4.CreateTranslation(lx1, -lz0, 0) * trafoArm1;
            trafoArm1 = Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(-(float)position.axis[1])) * trafoArm1;
            m_cadArm.Draw(trafoBuffer, trafoArm1, Visualization(2));
            m_draggableAxes[2].UpdateTransformation(trafoArm1);

            // 3. arm
            Matrix4 trafoArm2 = Matrix4.CreateRotationY(MathHelper.DegreesToRadians(-120)) * trafo;
            trafoArm2 = Matrix4.CreateTranslation(lx1, -lz0, 0) * trafoArm2;
            trafoArm2 = Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(-(float)position.axis[2])) * trafoArm2;
            m_cadArm.Draw(trafoBuffer, trafoArm2, Visualization(3));
            m_draggableAxes[3].UpdateTransformation(trafoArm2);

            // draw robot tool
            Matrix4 trafoFlange = Matrix4.CreateTranslation(robotOffset.x, robotOffset.z, -robotOffset.y);
            // The offset angles act in the flange's local frame, innermost first: Y by
            // OffsetOri.x, then Z by -OffsetOri.y, then X by OffsetOri.z. Last comes the move to
            // robotOffset in render axes.
            trafoFlange = Matrix4.CreateRotationX(MathHelper.DegreesToRadians(OffsetOri.z)) * trafoFlange;
            trafoFlange = Matrix4.CreateRotationZ(MathHelper.DegreesToRadians(-OffsetOri.y)) * trafoFlange;
            trafoFlange = Matrix4.CreateRotationY(MathHelper.DegreesToRadians(OffsetOri.x)) * trafoFlange;

            // The flange mesh sits lz5 above that point. The tool frame is then turned 180° about
            // Y and lifted lz5 more, so with lz5 = 10 the tool mount is 20 above robotOffset along
            // the local vertical.
            trafoFlange = Matrix4.CreateTranslation(0, lz5, 0) * trafoFlange;
            m_cadFlange.Draw(trafoBuffer, trafoFlange, SceneManager.Instance.VizualizationMode);
            trafoFlange = Matrix4.CreateRotationY(MathHelper.DegreesToRadians(180)) * trafoFlange;
            trafoFlange = Matrix4.CreateTranslation(0, lz5, 0) * trafoFlange;

            DrawTool(trafoBuffer, trafoFlange);

            // Draw Sensor
            DrawSensor(trafoBuffer, trafo);

            // Each chain gets two parallel rods from the arm tip to the moving platform, ly1 to
            // either side of the arm plane. The points are built in robot coordinates for chain 0
            // and then turned about z by 120° per chain.
            if (HasRodsModel)
            {
                for (int jointIdx = 0; jointIdx < 3; ++jointIdx)
                {
                    // Worked example for chain 0 at joint 0 with lx1 = 50, lx2 = 140, lz0 = 20 and
                    // mountZ = 700: the arm tip points are (190, ∓ly1, 680). The joint value turns
                    // the lx2 vector about robot y, swinging the tip in the x-z plane.
                    Vector3 directionDrive = new Vector3(0, ly1, 0);
                    Vector3 baseRodPosTop = new Vector3(lx1, 0, -lz0 + mountZ);
                    Vector3 rotationAxis = new Vector3(lx2, 0, 0);
                    rotationAxis.RotateYDeg(position.axis[jointIdx]);
                    Vector3 armTop = baseRodPosTop + rotationAxis - directionDrive;
                    Vector3 armBottom = baseRodPosTop + rotationAxis + directionDrive;

                    // The lower ends sit at (lx4, 0, lz5) from robotOffset, split by the same
                    // ±ly1, so each rod stays parallel to its partner.
                    Vector3 bottomRodPos = new Vector3(lx4, 0, lz5); // at joint 3x, 3y location
                    Vector3 cross3A = bottomRodPos - directionDrive;
                    Vector3 cross3B = bottomRodPos + directionDrive;


                    // Prepare and draw rods
                    armTop.RotateZDeg(jointIdx * 120);
                    armBottom.RotateZDeg(jointIdx * 120);
                    cross3A.RotateZDeg(jointIdx * 120);
                    cross3B.RotateZDeg(jointIdx * 120);

                    // The upper ends include OffsetTrans, while the lower ends follow robotOffset
                    // only. With Identity as base, the rods are drawn from these points alone.
                    DrawRod(trafoBuffer, Matrix4.Identity, jointIdx, (armTop + OffsetTrans).ToOpenGL().ToOpenTK(),
                        (robotOffset + cross3A).ToOpenGL().ToOpenTK());

                    DrawRod(trafoBuffer, Matrix4.Identity, jointIdx, (armBottom + OffsetTrans).ToOpenGL().ToOpenTK(),
                        (robotOffset + cross3B).ToOpenGL().ToOpenTK());
                }
            }

            // The shaft runs from a fixed point under the mount centre, lzCrossJointTop below
            // mountZ, to a point lzCrossJointBottom above the pose translation. Each half is drawn
            // only if its mesh was loaded.
            if (Has4thAxisTopModel || Has4thAxisBottomModel)
            {
                Vector3 top = new Vector3(0, 0, mountZ - lzCrossJointTop);
                Vector3 bottom = new Vector3(robotOffset);
                bottom.z += lzCrossJointBottom;

                DrawA4(trafoBuffer, Matrix4.Identity, (top + OffsetTrans).ToOpenGL().ToOpenTK(), bottom.ToOpenGL().ToOpenTK());
            }
        }

        /// <summary>
        /// Load and Unload forward to the base class first, then to every mesh that exists.
        /// </summary>
        public override void Load()
        {
            base.Load();
            m_cadBase?.Load();
            m_cadArm?.Load();
            m_cadFlange?.Load();
            m_cadRod?.Load();
            m_cad4thAxisTop?.Load();
            m_cad4thAxisBottom?.Load();
        }

        public override void Unload()
        {
            base.Unload();
            m_cadBase?.Unload();
            m_cadArm?.Unload();
            m_cadFlange?.Unload();
            m_cadRod?.Unload();
            m_cad4thAxisTop?.Unload();
            m_cad4thAxisBottom?.Unload();
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
