/*
 * Draws a three-armed delta robot in OpenGL, either from OBJ meshes or as a single box, chosen by
 * the "detailed" flag in the robot's XML ini file. Init parses link lengths and flags from that
 * file, falls back to fixed values if parsing throws, and loads the meshes from the ini's folder
 * only when details are on. Each frame UpdateGraphics draws the CAD or box form and then hands
 * over to the base class. The CAD form draws the base, one arm mesh three times at 120° steps, the
 * end platform at the current pose, and two line rods per arm joining them. Colours are assigned
 * only in Init, so Init must run before any drawing.
 */
using log4net;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using RobotControl.DataTypes;
using RobotControl.Scene;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Vector3 = RobotControl.DataTypes.Vector3;


namespace RobotControl.Visualization
{
    /// <summary>
    /// visualization class for a deltarobot: derived from visualizationBase
    /// </summary>
    public class VisualizationRobotDelta : VisualizationBase
    {
        /// <summary>Logger Member</summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // Robot config
        private float lz0, lx1, lx2, lx3, lx4, lz5;
        /// <summary>
        /// Number of arms; jointsCAD gets one slot more, where slot 0 is the base, slot 1 the arm
        /// mesh reused for all three arms, and slot 3 the end platform.
        /// </summary>
        private int nrOfAxis;
        private bool toolAttached;
        private float[] color;
        private float[] colorOutlines;

        /// <summary>
        /// Constructor
        /// </summary>
        public VisualizationRobotDelta()
        {
            position = new RobotState(0, 0, 200);

            nrOfAxis = 3;
            jointsCAD = new CADModel[nrOfAxis + 1];
        }

        /// <summary>
        /// Initializes the robot visualization
        /// </summary>
        /// <param name="path">Path to the robot ini file</param>
        public override void Init(string path)
        {
            base.Init(path);

            RobotState initPosition = new RobotState(0, 0, 200);

            try
            {
                // The using block disposes the reader even when a parse below throws into the
                // catch.
                using (XmlTextReader textReader = new XmlTextReader(path))
                {
                    // the file exists, read the values
                    textReader.MoveToContent();
                    while (textReader.Read())
                    {
                        if (textReader.NodeType == XmlNodeType.Element)
                        {
                            // Element names are compared case-sensitively, so the tool element
                            // must be spelled "TOOL" exactly.
                            if (textReader.Name == "Kinematic")
                            {
                                //length of first renti joint = z0
                                lz0 = ReadFloatAttribute(textReader, "lz0");
                                //length of first delta link = x1
                                lx1 = ReadFloatAttribute(textReader, "lx1");
                                lx2 = ReadFloatAttribute(textReader, "lx2");
                                lx3 = ReadFloatAttribute(textReader, "lx3");
                                lx4 = ReadFloatAttribute(textReader, "lx4");
                                lz5 = ReadFloatAttribute(textReader, "lz5");
                            }
                            if (textReader.Name == "Graphics")
                            {
                                // bool.Parse throws on a missing or non-boolean attribute, which
                                // sends the whole read into the fallback below.
                                flagDetails = bool.Parse(textReader.GetAttribute("detailed"));
                            }
                            if (textReader.Name == "Trail")
                            {
                                ReadTrailSettings(textReader);
                            }
                            if (textReader.Name == "TOOL")
                            {
                                toolAttached = bool.Parse(textReader.GetAttribute("EXISTS"));
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception replaces every link length with these defaults, so values read
                // before the failure are discarded, and details are switched off so only the box
                // is drawn.
                flagDetails = false;
                initPosition.mat[0, 3] = 400;
                initPosition.mat[1, 3] = 100;
                initPosition.mat[2, 3] = 200;
                lz0 = 20;
                lx1 = 50;
                lx2 = 140;
                lx3 = 180;
                lx4 = 30;
                lz5 = 10;
                toolAttached = false;
                log.ErrorFormat("VisualizationRobotDelta: Could not read Robot ini file: {0}. Using standard values", e.Message);
            }

            // Load CAD models with absolut path
            string[] temp = path.Split('\\');
            // Strips the file name to get its folder: for "cfg\delta\robot.xml" the last segment
            // has 9 characters, leaving "cfg\delta\". Without any backslash the whole string is
            // removed and meshes are looked up relative to the working directory.
            int q = temp[temp.Length - 1].Length;
            string s = path.Remove(path.Length - q);
            string pathCAD = s;

            // When details are off, jointsCAD keeps the empty slots from the constructor.
            if (flagDetails)
                LoadCAD(pathCAD);

            color = new float[3];
            colorOutlines = new float[3];
            color[0] = 0.30f; color[1] = 0.3f; color[2] = 1.0f;
            colorOutlines[0] = 0f; colorOutlines[1] = 0f; colorOutlines[2] = 0f;
        }

        /// <summary>
        /// Method to load cad data given a path
        /// </summary>
        /// <param name="path">Path from where to load cad files</param>
        private void LoadCAD(string path)
        {
            try
            {
                // If one file fails, the later slots stay null; the drawing code skips null slots
                // with ?. instead of failing.
                jointsCAD = new CADModel[nrOfAxis + 1];
                jointsCAD[0] = new CADModel();
                jointsCAD[0].ReadFile(path + "Joint0.obj");
                jointsCAD[1] = new CADModel();
                jointsCAD[1].ReadFile(path + "Joint1.obj");
                jointsCAD[2] = new CADModel();
                jointsCAD[2].ReadFile(path + "Joint2.obj");
                jointsCAD[3] = new CADModel();
                jointsCAD[3].ReadFile(path + "Joint3.obj");
                log.Info("Robot loaded successfully!");
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not read robot visualization: {0}", e.Message);
            }
        }

        /// <summary>
        /// Updates the graphics of the robot depending on flagDetails. Sets color of the robot to be displayed
        /// </summary>
        /// <param name="worldToRobot">World to robot transformation matrix</param>
        /// <param name="robotToWorld">Robot to world transformation matrix</param>
        public override void UpdateGraphics(bool bDrawTrail, Matrix44 worldToRobot, Matrix44 robotToWorld)
        {
            try
            {
                // A drawing exception is only logged, so base.UpdateGraphics still runs for the
                // trail and overlays.
                if (flagDetails)
                {
                    UpdateGraphicsCAD(color, colorOutlines);
                }
                else
                {
                    UpdateGraphicsCubes();
                }
            }
            catch (Exception e)
            {
                log.Error(e.Message);
            }
            base.UpdateGraphics(bDrawTrail, worldToRobot, robotToWorld);
        }

        /// <summary>
        /// Update robot visualization with cad data
        /// </summary>
        /// <param name="color">Color to update robot visualization with (CAD)</param>
        /// <param name="colorOutlines">Outline color to update robot visualization with (CAD)</param>
        private void UpdateGraphicsCAD(float[] color, float[] colorOutlines)
        {
            // The GL scene is y-up, so a robot point (x, y, z) is drawn at (x, z, -y); y is
            // negated here and the axes are swapped in the Translate calls below.
            double x1 = position.mat[0, 3]; //right
            double y1 = -position.mat[1, 3]; //forward
            double z1 = position.mat[2, 3]; //up

            GL.PushMatrix();
            // The base frame applies the robot's mounting offset with the same axis mapping;
            // everything up to the matching PopMatrix is drawn relative to it.
            GL.Translate(offsetTrans.x, offsetTrans.z, -offsetTrans.y);
            GL.Rotate(offsetOri.z, new Vector3d(1, 0, 0));
            GL.Rotate(-offsetOri.y, new Vector3d(0, 0, 1));
            GL.Rotate(offsetOri.x, new Vector3d(0, 1, 0));

            SceneGraphics.DrawPose(750, Matrix44.Identity);

            VizMode activeViz;

            activeViz = Visualization(0);

            GL.Color3(0.4, 0.4, 0.4);
            jointsCAD[0]?.Draw(color, colorOutlines, activeViz);

            activeViz = Visualization(1);

            //# first arm
            GL.PushMatrix();
            // Each arm pivots lx1 out and lz0 up from the centre and turns about the GL z axis by
            // axis value minus 90, so an axis value of 90 leaves the mesh unrotated.
            GL.Translate(lx1, lz0, 0);
            GL.Rotate(-90 + position.axis[0], 0, 0, 1);
            jointsCAD[1]?.Draw(color, colorOutlines, activeViz);
            GL.PopMatrix();

            //# third arm
            activeViz = Visualization(3);

            GL.PushMatrix();
            // The arm mesh is turned +120° about the vertical axis for the third arm and -120° for
            // the second, giving three evenly spaced arms.
            GL.Rotate(120, 0, 1, 0);
            GL.Translate(lx1, lz0, 0);
            GL.Rotate(-90 + position.axis[2], 0, 0, 1);
            jointsCAD[1]?.Draw(color, colorOutlines, activeViz);
            GL.PopMatrix();

            //# second arm
            activeViz = Visualization(2);

            GL.PushMatrix();
            GL.Rotate(-120, 0, 1, 0);
            GL.Translate(lx1, lz0, 0);
            GL.Rotate(-90 + position.axis[1], 0, 0, 1);
            jointsCAD[1]?.Draw(color, colorOutlines, activeViz);
            GL.PopMatrix();

            // Popping the base frame lets the platform be placed from the raw pose position, not
            // relative to the mounting offset.
            GL.PopMatrix();//## make it consitent with stl draw modul

            GL.PushMatrix();
            GL.Color3(0.4, 0.4, 0.4);
            GL.Translate(x1, z1, y1);

            GL.Rotate(offsetOri.z, new Vector3d(1, 0, 0));
            GL.Rotate(-offsetOri.y, new Vector3d(0, 0, 1));
            GL.Rotate(offsetOri.x, new Vector3d(0, 1, 0));
            // Shifts the platform mesh down by lz5 after applying the mounting orientation.
            GL.Translate(0, -lz5, 0);

            jointsCAD[3]?.Draw(color, colorOutlines, SceneManager.Instance.VizualizationMode);

            GL.PopMatrix();

            // Lighting is off while the rods are drawn so the lines take the current flat colour;
            // it is re-enabled afterwards for later geometry.
            GL.Disable(EnableCap.Lighting);
            GL.Begin(PrimitiveType.Lines);
            // For arm i the elbow is (lx1, 0, lz0) plus (lx2, 0, 0) turned by the axis angle, and
            // the platform joint is (lx4, 0, lz5); adding and subtracting (0, 10, 0) gives two
            // parallel rods 20 apart.
            for (int i = 0; i < 3; i++)
            {
                Vector3 vl1 = new Vector3(0, 10, 0);
                Vector3 vl2 = new Vector3(lx1, 0, lz0);
                Vector3 vl3 = new Vector3(lx2, 0, 0);
                vl3.RotateYDeg(-position.axis[i]);
                Vector3 p1 = new Vector3(vl2 + vl3 - vl1);
                Vector3 p2 = new Vector3(vl2 + vl3 + vl1);
                Vector3 vl4 = new Vector3(lx4, 0, lz5);
                Vector3 p3 = new Vector3(vl4 + vl1);
                Vector3 p4 = new Vector3(vl4 - vl1);
                // Base points are later drawn with y negated while platform points are not;
                // mirroring in y reverses a z rotation, so +i*120 here and -i*120 for p3/p4 put
                // both rod ends at the same angle, e.g. 120° for i = 1.
                p1.RotateZDeg(i * 120);
                p2.RotateZDeg(i * 120);
                p3.RotateZDeg(-i * 120);
                p4.RotateZDeg(-i * 120);
                Vector3 vp0 = new Vector3(x1, y1, z1);
                GL.Vertex3(offsetTrans.x + p1.x, offsetTrans.z - p1.z, -offsetTrans.y - p1.y);
                GL.Vertex3(vp0.x + p3.x, vp0.z + p3.z, vp0.y + p3.y);
                GL.Vertex3(offsetTrans.x + p2.x, offsetTrans.z - p2.z, -offsetTrans.y - p2.y);
                GL.Vertex3(vp0.x + p4.x, vp0.z + p4.z, vp0.y + p4.y);
            }
            GL.End();
            GL.Enable(EnableCap.Lighting);
        }

        /// <summary>
        /// Update robot visualization with Cubes
        /// </summary>
        private void UpdateGraphicsCubes()
        {
            Vector3 RobotRestColor = new Vector3(0.4f, 0.4f, 0.4f);
            // The box fallback only draws the base, passing a width of 120 (80 × 1.5) and lz0 to
            // Cube; arms and platform are not shown.
            float l2 = 80.0f;
            Cube(l2 * 1.5f, lz0, RobotRestColor);
        }


    }
}
