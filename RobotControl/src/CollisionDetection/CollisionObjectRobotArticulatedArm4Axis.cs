/*
 * Models a four-axis articulated arm as a chain of mesh links. The constructor sets default link
 * lengths, and Init may replace them from the Kinematic element of an XML file and loads one mesh
 * per link from that file's folder. SetPosition walks the chain from the base, multiplying each
 * link's local matrix onto the pose of its parent. The transMat matrices are shared state: Init
 * rebuilds them and SetPosition writes the joint angles into them on every call.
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
	/// class CollisionObjectRobotArticulatedArm4Axis
	/// </summary>
	public class CollisionObjectRobotArticulatedArm4Axis : CollisionObject
	{
		private readonly Vector3[] dist = new Vector3[5];   // distance between Links

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public CollisionObjectRobotArticulatedArm4Axis(string nm, string ty)
		{
			name = nm;
			type = ty;

			// Mesh layout: 0 is the base, 1 to 4 are the links, 5 is the tool, and 6 to 11 are the
			// linear-axis meshes.
			for (int i=0; i<5; i++)
				primitives.Add(new CollisionPrimitiveMesh(name+"_A"+i));
            
			primitives.Add(new CollisionPrimitiveMesh(name+"_Tool"));

            externalAxisFirstIdx = primitives.Count;
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_2"));

			// Default Z offsets between links, kept when the file gives none.
			dist[0] = new Vector3(0,0,130.0);
			dist[1] = new Vector3(0,0,62.5);
			dist[2] = new Vector3(0,0,190.0);
			dist[3] = new Vector3(0,0,220.0);
			dist[4] = new Vector3(0,0,48.0);

			for (int i=0; i<5; i++)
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
						// A missing attribute among lz0 to lz4 makes float.Parse throw. transMat
						// then keeps its previous offsets, because it is rebuilt only after all
						// five values are read, and no mesh is loaded.
						dist[0].z = float.Parse(xtr.GetAttribute("lz0"), CultureInfo.InvariantCulture);
						dist[1].z = float.Parse(xtr.GetAttribute("lz1"), CultureInfo.InvariantCulture);
						dist[2].z = float.Parse(xtr.GetAttribute("lz2"), CultureInfo.InvariantCulture);
						dist[3].z = float.Parse(xtr.GetAttribute("lz3"), CultureInfo.InvariantCulture);
						dist[4].z = float.Parse(xtr.GetAttribute("lz4"), CultureInfo.InvariantCulture);
						for (int i=0; i<5; i++)
						{
							transMat[i] = new Matrix44();
							transMat[i].SetColumnVector(3,dist[i]);
						}
					}
				}

			    xtr.Close();

                // read robot model
                string[] parts = fn.Split('\\');
                // Gives the config file's folder with its trailing backslash; Joint0.obj to
                // Joint4.obj are read from there.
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

        public override void SetPosition(RobotState p)
		{
			Matrix44 tmat;

            tmat = Matrix44.FromOpenGLConvention(OffsetTrans, OffsetOri);
            // The base pose is shifted by the linear-axis values before the chain starts, so every
            // link follows the linear axes.
            AddLinearAxisPositionOffset(p.axis, ref tmat);

			((CollisionPrimitiveMesh)primitives[0]).SetPosition(tmat);
			
			// Each step writes the joint angle in degrees into the link's rotation, then
			// premultiplies it onto the parent pose. The base joint turns about Z and the next
			// three about Y, and every later link inherits each earlier step.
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

            tmat = transMat[4] * tmat;
            ((CollisionPrimitiveMesh)primitives[5]).SetPosition(tmat);

            // position of linear axis
            SetPositionLinearAxis(p);
		}
	}
}
