/*
 * Draws the taught motion program as one red-brown line strip, with a coordinate frame at every
 * program point. The program is copied from the shared Blackboard and copied again only when
 * Blackboard flags it as changed. The whole drawing is placed by the GUI offsets plus a vertical
 * offset that Init reads from the robot's XML file. Init must run before drawing for that offset
 * to apply; otherwise the path is drawn with a zero offset.
 */
using RobotControl.DataTypes;
using System;
using System.Collections.Generic;
using System.Globalization;
using log4net;
using System.Reflection;

namespace RobotControl.Visualization
{
    class VisualizationRobotProgram : VisualizationBase
    {
        /// <summary>
        /// A local copy of the Blackboard program, so drawing does not index into the shared list
        /// on every frame.
        /// </summary>
        List<ProgramPoint> program = new List<ProgramPoint>();

        public double[] boundingBox;

        public VisualizationRobotProgram() { }

        public VisualizationRobotProgram(int nr, string name, Vector3 t, Vector3 o, Vector3 col)
        {
            offsetTrans = new Vector3(t);
            offsetOri = new Vector3(o);
            boundingBox = new double[6];
            // The fill color comes from col, and the outlines are black.
            color = new float[3];
            colorOutlines = new float[3];
            color[0] = col.x;
            color[1] = col.y;
            color[2] = col.z;
            colorOutlines[0] = 0;
            colorOutlines[1] = 0;
            colorOutlines[2] = 0;
            lastTime = DateTime.Now;
            nowTime = DateTime.Now;
            this.name = name;
        }

        ////////////////// read joint ini file and initialize visualization //////////////////////////////////////
        public override void Init(string fn)
        {
            base.Init(fn);
            try
            {
                using (var reader = new System.Xml.XmlTextReader(fn))
                {
                    // A null resolver stops the reader from loading external resources that the
                    // file refers to.
                    reader.XmlResolver = null;
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.Name == "ManufacturerJointConfig")
                        {
                            // The invariant culture makes "12.5" parse the same under every
                            // locale. If the attribute is missing, GetAttribute returns null and
                            // the parse throws, which the catch logs. If several matching elements
                            // exist, the last one wins.
                            brandTrafoZOffset = float.Parse(reader.GetAttribute("zOffset"), CultureInfo.InvariantCulture.NumberFormat);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On failure the field keeps its previous value, which is 0 unless it was set
                // elsewhere.
                log.ErrorFormat("VisualizationRobotProgram: Could not read Robot ini file: {0}. Using standard values", ex.Message);
            }
        }

        ///////////////////////// update graphics - apply transformation of robot and update child //////////////////////////
        public override void UpdateGraphics(bool bDrawTrail, Matrix44 worldToRobot, Matrix44 robotToWorld)
        {
            // Integer division maps two consecutive Blackboard numbers onto one program index. For
            // example, GetNr returning 5 or 6 both give (5-1)/2 = 2 and (6-1)/2 = 2.
            int pnr = (Blackboard.Instance.GetNr(name, "Program")-1)/2;
            if (Blackboard.Instance.flagProgramHasChanged[pnr] == true)
            {
                UpdateProgram(pnr);
            }
            try
            {
                OpenTK.Graphics.OpenGL.GL.PushMatrix();

                // Drawing starts from the identity rather than from any transform the caller has
                // on the stack.
                OpenTK.Graphics.OpenGL.GL.LoadIdentity();

                OpenTK.Graphics.OpenGL.GL.Translate(offsetTrans.x, offsetTrans.z, -offsetTrans.y);
                OpenTK.Graphics.OpenGL.GL.Rotate((double)offsetOri.z, 1, 0, 0);
                OpenTK.Graphics.OpenGL.GL.Rotate((double)(-offsetOri.y), 0, 0, 1);
                OpenTK.Graphics.OpenGL.GL.Rotate((double)offsetOri.x, 0, 1, 0);
                // Robot z is GL y here, so the offset raises the path vertically.
                OpenTK.Graphics.OpenGL.GL.Translate(0, brandTrafoZOffset, 0);

                OpenTK.Graphics.OpenGL.GL.Color3(0.6, 0.3, 0.3);
                OpenTK.Graphics.OpenGL.GL.LineWidth(2.0f);
                int np = 0;
                // A single strip links every point to the next. A point with waypoints adds all of
                // them in order; a point without waypoints adds its pose translation (column 3).
                // For example, a point with 3 waypoints followed by a bare point gives 4 vertices.
                OpenTK.Graphics.OpenGL.GL.Begin(OpenTK.Graphics.OpenGL.PrimitiveType.LineStrip);
                for (int i = 0; i < program.Count; ++i)
                {
                    np = program[i].wayPoints.Count;
                    if (np > 0)
                    {
                        for (int j = 0; j < np; ++j)
                        {
                            OpenTK.Graphics.OpenGL.GL.Vertex3(program[i].wayPoints[j].x, program[i].wayPoints[j].z, -program[i].wayPoints[j].y);
                        }
                    }
                    else
                    {
                        OpenTK.Graphics.OpenGL.GL.Vertex3(program[i].position[0, 3], program[i].position[2, 3], -program[i].position[1, 3]);
                    }
                }
                OpenTK.Graphics.OpenGL.GL.End();

                // The frames are drawn after End, because GL accepts only vertex-type calls
                // between Begin and End.
                for (int i = 0; i < program.Count; ++i)
                {
                    Scene.Glu.DrawCoordinateSystem(program[i].position, 20);
                }


                OpenTK.Graphics.OpenGL.GL.PopMatrix();
            }
            catch (Exception ex)
            {
                log.DebugFormat(ex.Message);
            }
        }

        public void UpdateProgram(int pnr)
        {
            // Clearing first means a shorter new program leaves no stale points; an empty program
            // leaves the strip with no vertices.
            program.Clear();
            int lengthProg = Blackboard.Instance.Program[pnr].Count;
            for (int i = 0; i < lengthProg; ++i)
            {
                program.Add(Blackboard.Instance.Program[pnr][i]);
            }
            // Clearing the flag makes the copy happen once per change rather than on every frame.
            Blackboard.Instance.flagProgramHasChanged[pnr] = false;
        }

        DateTime nowTime, lastTime;
		public float brandTrafoZOffset;
		
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private float[] color;
        private float[] colorOutlines;
    }
}
