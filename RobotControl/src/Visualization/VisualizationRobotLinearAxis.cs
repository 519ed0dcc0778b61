/*
 * Draws a linear travel axis as two CAD parts, a fixed base and a moving carriage, inside the
 * transform set by the GUI offsets. SetConfig takes the axis position into the carriage pose.
 * UpdateGraphics draws the parts and then hands over to the base class for the child
 * visualizations. The drawing brackets all of its transforms in a matrix push/pop pair, so none of
 * them reach the children.
 */
using System;
using log4net;
using System.Reflection;

namespace RobotControl.Visualization
{
    public class VisualizationRobotLinearAxis : VisualizationBase
    {

        ////////////////// Constructor //////////////////////////////////////
        public VisualizationRobotLinearAxis()
        {
            position = new DataTypes.RobotState(0, 0, 0);
            nrOfAxis = 1;
            // Two slots, since nrOfAxis is 1: slot 0 holds the fixed base and slot 1 the carriage.
            jointsCAD = new CADModel[(nrOfAxis + 1)];
            // True sends UpdateGraphics down the CAD path rather than the cube path.
            flagDetails = true;
        }

        ////////////////// Configure visualization for a specified position //////////////////////////////////////
        public override void SetConfig(DataTypes.RobotState pos)
        {
            base.SetConfig(pos);
			// additional transformations
			position.mat[0, 3] = lx0;
			// The carriage translation is rebuilt after the base call: x and z take the fixed
			// lx0/lz0, and y takes the axis value. For example, axis[0] = 500 puts the carriage at
			// y = 500.
			position.mat[1, 3] = (float)pos.axis[0];
			position.mat[2, 3] = lz0;
			position.C = 0;
			position.B = 180;
			position.A = 180;
        }

        ////////////////// Read lz0/lx0 from the Kinematic element, then the CAD files beside the file //////////////////////////////////////
        public override void Init(String path)
        {
            base.Init(path);
            try
            {
                using (var reader = new System.Xml.XmlTextReader(path))
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.Name == "Kinematic")
                        {
                            lz0 = ReadFloatAttribute(reader, "lz0");
                            lx0 = ReadFloatAttribute(reader, "lx0");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not read linear axis configuration: {0}", ex.Message);
            }
            LoadCAD(path.Substring(0, path.LastIndexOfAny(new[] { '\\', '/' }) + 1));
        }

        ////////////////// Load graphical representation of robot from CAD files //////////////////////////////////////
        private void LoadCAD(String path)
        {
            // geometry is only loaded here if at least one external axis is not independent
            Boolean flagExternalAxisIsAttached = true;
            for (int i = 0; i < nrOfExternalAxis; ++i)
            {
				if (flagExtAxisIndependent[i] == false)
				{
                    flagExternalAxisIsAttached = false;
                    break;
				}
            }
			// When nrOfExternalAxis is 0 the flag stays true, so nothing is loaded.
			if (flagExternalAxisIsAttached == true)
				return;
			
			try
            {
                jointsCAD = new CADModel[(nrOfAxis + 1)];

				jointsCAD[0] = new CADModel();
                jointsCAD[0].ReadFile(path + "Joint0.obj");

				jointsCAD[1] = new CADModel();
                jointsCAD[1].ReadFile(path + "Joint1.obj");

                log.Info("Robot loaded successfully!");
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not read robot visualization: {0}", ex.Message);
            }
        }

        ////////////////// Update graphics - apply transformation of robot and update until child visualizations //////////////////////////
        public override void UpdateGraphics(bool bDrawTrail, DataTypes.Matrix44 worldToRobot, DataTypes.Matrix44 robotToWorld)
        {
            try
            {
				if (flagDetails == true)
					UpdateGraphicsCAD(color, colorOutlines);
				else
					UpdateGraphicsCubes();
            }
            catch (Exception ex)
            {
                // The error is only logged, so the children below are still updated when this draw
                // fails.
                log.Error(ex.Message);
            }
			
            // update child's graphics
            base.UpdateGraphics(bDrawTrail, worldToRobot, robotToWorld);
        }

        private void UpdateGraphicsCAD(float[] color, float[] colorOutlines)
        {
			OpenTK.Graphics.OpenGL.GL.PushMatrix();
			try
			{
			
			// overall offsets and rotations induced by GUI
			OpenTK.Graphics.OpenGL.GL.Rotate(90, 0 , 1, 0);
			// Robot coordinates (x, y, z) map to GL as (x, z, -y), so the robot's z axis becomes
			// GL's up axis.
			OpenTK.Graphics.OpenGL.GL.Translate(offsetTrans.x, offsetTrans.z, -offsetTrans.y);
			OpenTK.Graphics.OpenGL.GL.Rotate(offsetOri.z, new OpenTK.Vector3d(1, 0 ,0));
			OpenTK.Graphics.OpenGL.GL.Rotate(-offsetOri.y, new OpenTK.Vector3d(0, 0 ,1));
			OpenTK.Graphics.OpenGL.GL.Rotate(offsetOri.x, new OpenTK.Vector3d(0, 1 ,0));

			// decide which amount of details should be displayed
			VizMode vizMode = Visualization(0);

			OpenTK.Graphics.OpenGL.GL.Color3(0.4f, 0.4f, 0.4f);
			// The null-conditional call skips any part that was not loaded.
			jointsCAD[0]?.Draw(color, colorOutlines, vizMode);

			vizMode = Visualization(1);

			OpenTK.Graphics.OpenGL.GL.Color3(0.4f, 0.4f, 0.4f);
			
			// Moves to the carriage origin and slides it along GL -z, which is robot y, by the
			// current axis value.
			OpenTK.Graphics.OpenGL.GL.Translate(lx0, lz0, -position.axis[0]);
			jointsCAD[1]?.Draw(color, colorOutlines, vizMode);
	
			}
			finally
			{
				OpenTK.Graphics.OpenGL.GL.PopMatrix();
			}
        }
		
		private void UpdateGraphicsCubes()
		{
		}
		
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		
		private float lz0;
		private float lx0;
		private int nrOfAxis;
		private float[] color;
		private float[] colorOutlines;
    }
}
