/*
 * Models a five-axis articulated arm with a tool, linear axes and an optional two-axis table as
 * collision meshes. The constructor lays out the meshes and default link lengths. Init replaces
 * the lengths from the Kinematic element of an XML file and loads the link meshes. AddTwoAxisTable
 * reads a table's lengths and meshes and sets flagTwoAxisTable. SetPosition chains the link
 * matrices from the base using the joint angles, then places the table from the extra axis values
 * when that flag is set.
 */
using System;
using System.Reflection;
using System.Xml;
using System.IO;
using System.Globalization;
using RobotControl.DataTypes;

namespace CollisionDetection
{
	/// <summary>
	/// class CollisionObjectRobotArticulatedArm5Axis
	/// </summary>
	public class CollisionObjectRobotArticulatedArm5Axis : CollisionObject
	{
		/// <summary>
		/// Six Z offsets: five link lengths plus the tool offset in dist[5].
		/// </summary>
		private Vector3[] dist = new Vector3[6];   // distance between Links

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public CollisionObjectRobotArticulatedArm5Axis(string nm, string ty)
		{
			name = nm;
			type = ty;

			for (int i=0; i<6; i++)
				primitives.Add(new CollisionPrimitiveMesh(name+"_A"+i));
            
			primitives.Add(new CollisionPrimitiveMesh(name+"_Tool"));

            // Mesh layout: 0 to 5 are the links, 6 is the tool, 7 to 12 are the linear-axis
            // meshes, and 13 to 15 are the table meshes.
            externalAxisFirstIdx = primitives.Count;
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_2"));

            twoAxisTableFirstIdx=primitives.Count;
            primitives.Add(new CollisionPrimitiveMesh(name+"_Table1"));
            primitives.Add(new CollisionPrimitiveMesh(name+"_Table2"));
            primitives.Add(new CollisionPrimitiveMesh(name+"_Table3"));

            dist[0] = new Vector3(0, 0, 130.0);
            dist[1] = new Vector3(0, 0, 62.5);
            dist[2] = new Vector3(0, 0, 190.0);
            dist[3] = new Vector3(0, 0, 220.0);
            dist[4] = new Vector3(0, 0, 48.0);
            dist[5] = new Vector3(0, 0, 10.0);

			for (int i=0; i<6; i++)
			{
				transMat[i] = new Matrix44();
				transMat[i].SetColumnVector(3,dist[i]);
			}
		}

		public override void Init (string fn)
		{
			// A missing file returns before base.Init. A parse or mesh-load failure is only
			// logged, and base.Init still runs.
			if (!File.Exists(fn))
			{
                log.Error("Could not read robot configuration file: file does not exist");
				return;
			}

			XmlTextReader xtr = null;
			try
			{
				xtr = new XmlTextReader(fn);
				xtr.XmlResolver = null;
		
				xtr.MoveToContent();
		
				while (xtr.Read())
				{
					if ((xtr.NodeType == XmlNodeType.Element) && (xtr.Name == "Kinematic"))
					{
						// If one of lz0 to lz5 is missing, float.Parse throws before transMat is
						// rebuilt, so the previous offsets stay and no mesh is loaded.
						dist[0].z = float.Parse(xtr.GetAttribute("lz0"), CultureInfo.InvariantCulture);
						dist[1].z = float.Parse(xtr.GetAttribute("lz1"), CultureInfo.InvariantCulture);
						dist[2].z = float.Parse(xtr.GetAttribute("lz2"), CultureInfo.InvariantCulture);
						dist[3].z = float.Parse(xtr.GetAttribute("lz3"), CultureInfo.InvariantCulture);
						dist[4].z = float.Parse(xtr.GetAttribute("lz4"), CultureInfo.InvariantCulture);
						dist[5].z = float.Parse(xtr.GetAttribute("lz5"), CultureInfo.InvariantCulture);
						for (int i=0; i<6; i++)
						{
							transMat[i] = new Matrix44();
							transMat[i].SetColumnVector(3,dist[i]);
						}
					}
				}

			    xtr.Close();

                // read robot model
                string[] parts = fn.Split('\\');
                int lll             = parts[parts.Length-1].Length;
                string baseFile     = fn.Remove(fn.Length-lll);

                string meshfn = baseFile + "Joint0.obj";

                // read CAD file
                ((CollisionPrimitiveMesh)primitives[0]).LoadFromFile(meshfn);

                meshfn = baseFile + "Joint1.obj";
                ((CollisionPrimitiveMesh)primitives[1]).LoadFromFile(meshfn);

                meshfn = baseFile + "Joint2.obj";
                ((CollisionPrimitiveMesh)primitives[2]).LoadFromFile(meshfn);

                meshfn = baseFile + "Joint3.obj";
                ((CollisionPrimitiveMesh)primitives[3]).LoadFromFile(meshfn);

                meshfn = baseFile + "Joint4.obj";
                ((CollisionPrimitiveMesh)primitives[4]).LoadFromFile(meshfn);

                meshfn = baseFile + "Joint5.obj";
                ((CollisionPrimitiveMesh)primitives[5]).LoadFromFile(meshfn);
			}
			catch (Exception exc)
			{
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", exc.Message);
			}
			finally
			{
				if (xtr != null)
					xtr.Close();
			}
			base.Init(fn);
		}

        /// <summary>
        /// Reads the table config from fn + type + ".xml" and loads Joint0 to Joint2 from the same
        /// fn prefix. For example, fn "tables\" and type "T1" give "tables\T1.xml".
        /// </summary>
        public override void AddTwoAxisTable(string type, Vector3 ot, Vector3 oo, string fn)
        {
            // The lengths start at zero, so a missing or unreadable table file leaves every table
            // offset at 0 while the method still goes on to load meshes.
            double[] lenght=new double[4];

            try
            {
                XmlTextReader xtr = new XmlTextReader(fn + type + ".xml");
                xtr.XmlResolver = null;
		
				xtr.MoveToContent();
		
				while (xtr.Read())
				{
					// Every Kinematic element overwrites the lengths, so the last one wins.
					if ((xtr.NodeType == XmlNodeType.Element) && (xtr.Name == "Kinematic"))
					{
						lenght[0] = float.Parse(xtr.GetAttribute("lz0"), CultureInfo.InvariantCulture);
						lenght[1] = float.Parse(xtr.GetAttribute("lx1"), CultureInfo.InvariantCulture);
						lenght[2] = float.Parse(xtr.GetAttribute("lz2"), CultureInfo.InvariantCulture);
						lenght[3] = float.Parse(xtr.GetAttribute("lz3"), CultureInfo.InvariantCulture);
					}
				}
			    xtr.Close();
			}
			catch (Exception exc)
			{
                log.ErrorFormat("Two axis ini file not read correctly. Using standard values ({0})", exc.Message);
			}

            string meshfn="";
            // flagTwoAxisTable is set only after all three meshes load and the matrices are built.
            // Any failure leaves it unchanged, so SetPosition keeps skipping the table if it was
            // not already set.
            try
            {
                //read CAD file
                meshfn = fn + "Joint0.obj";
                ((CollisionPrimitiveMesh)primitives[twoAxisTableFirstIdx]).LoadFromFile(meshfn);

                meshfn = fn + "Joint1.obj";
                ((CollisionPrimitiveMesh)primitives[twoAxisTableFirstIdx+1]).LoadFromFile(meshfn);

                meshfn = fn + "Joint2.obj";
                ((CollisionPrimitiveMesh)primitives[twoAxisTableFirstIdx+2]).LoadFromFile(meshfn);

                // The first table matrix is translated by ot, the second is raised by lz0, and the
                // third is offset by lx1 along Y and lz2 along Z.
                transMat[twoAxisTableFirstIdx] = new Matrix44();
                transMat[twoAxisTableFirstIdx].SetColumnVector(3,ot);
                Vector3 c=new Vector3(0,0,lenght[0]);
                transMat[twoAxisTableFirstIdx+1] = new Matrix44();
                transMat[twoAxisTableFirstIdx+1].SetColumnVector(3,c);
                c=new Vector3(0,lenght[1],lenght[2]);
                transMat[twoAxisTableFirstIdx+2] = new Matrix44();
                transMat[twoAxisTableFirstIdx+2].SetColumnVector(3,c);

                flagTwoAxisTable=true;
            }
            catch (Exception exc)
            {
                log.ErrorFormat("CollisionObject: Could not init two axis table: {0}", exc.Message);
            }
        }

        public override void SetPosition(RobotState p)
		{
            // The base pose includes the linear-axis offset, so the arm and tool follow the linear
            // axes.
            Matrix44 tmat = Matrix44.FromOpenGLConvention(OffsetTrans, OffsetOri);
            AddLinearAxisPositionOffset(p.axis, ref tmat);

			((CollisionPrimitiveMesh)primitives[0]).SetPosition(tmat);
			
			// Each joint angle in degrees is written into the link's rotation and then
			// premultiplied onto the parent pose. The first joint turns about Z and the next three
			// about Y.
			transMat[0].SetRotationDeg(Axis.Z,p.axis[0]);
			tmat = transMat[0] * tmat;
			((CollisionPrimitiveMesh)primitives[1]).SetPosition(tmat);

			transMat[1].SetRotationDeg(Axis.Y,p.axis[1]);
			tmat = transMat[1] * tmat;
			((CollisionPrimitiveMesh)primitives[2]).SetPosition(tmat);

			transMat[2].SetRotationDeg(Axis.Y,p.axis[2]);
			tmat = transMat[2] * tmat;
			((CollisionPrimitiveMesh)primitives[3]).SetPosition(tmat);

			transMat[3].SetRotationDeg(Axis.Y,p.axis[3]);
			tmat = transMat[3] * tmat;
			((CollisionPrimitiveMesh)primitives[4]).SetPosition(tmat);

            // The fifth joint turns about Z with a fixed 180 degrees added, so a joint value of 0
            // gives a half turn.
            transMat[4].SetRotationDeg(Axis.Z, 180 + p.axis[4]);
			tmat = transMat[4] * tmat;
			((CollisionPrimitiveMesh)primitives[5]).SetPosition(tmat);

            // tool
            tmat = transMat[5] * tmat;
            ((CollisionPrimitiveMesh)primitives[6]).SetPosition(tmat);

			// position of linear axis
			SetPositionLinearAxis(p);

            SetPositionTwoAxisTable(p);
		}

        /// <summary>
        /// Poses the table, when one was added, from the two axis values after the robot and
        /// external axes.
        /// </summary>
        protected void SetPositionTwoAxisTable(RobotState p)
        {
            if (!flagTwoAxisTable)
            {
                return;
            }

            // The table joints come after the six arm joints and the external axes in p.axis.
            // With nrOfExternalAxis of 3, they are axis[9] and axis[10].
            double twA = (p.axis[6 + nrOfExternalAxis]);
            double twB = (p.axis[6 + nrOfExternalAxis + 1]);
            // The table chain starts from the fixed offset without
            // AddLinearAxisPositionOffset, so it does not move with the linear axes.
            Matrix44 tmat = new Matrix44(OffsetTrans, OffsetOri);

            tmat = transMat[twoAxisTableFirstIdx] * tmat;
            ((CollisionPrimitiveMesh)primitives[twoAxisTableFirstIdx]).SetPosition(tmat);

            // The first table joint tilts about Y, and the second turns about Z on top of that
            // tilt.
            transMat[twoAxisTableFirstIdx+1].SetRotationDeg(Axis.Y, twA);
            tmat = transMat[twoAxisTableFirstIdx+1] * tmat;
            ((CollisionPrimitiveMesh)primitives[twoAxisTableFirstIdx+1]).SetPosition(tmat);

            transMat[twoAxisTableFirstIdx+2].SetRotationDeg(Axis.Z, twB);
            tmat = transMat[twoAxisTableFirstIdx+2] * tmat;
            ((CollisionPrimitiveMesh)primitives[twoAxisTableFirstIdx+2]).SetPosition(tmat);
        }
	}
}
