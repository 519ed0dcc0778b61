/*
 * Models a palletizer as four mesh links plus a tool slot, with no linear axes. Default link
 * lengths can be replaced from the Kinematic element of an XML file, and Init loads the base,
 * shoulder, upper-arm and lower-arm meshes from that file's folder. SetPosition chains the link
 * matrices from the fixed base pose. It turns the third joint's value into an angle relative to
 * the upper arm before applying it.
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
	/// class CollisionObjectRobotPalletizer
	/// </summary>
	public class CollisionObjectRobotPalletizer : CollisionObject
	{
        private readonly Vector3[] dist = new Vector3[5];   // distance between Links

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public CollisionObjectRobotPalletizer(string nm, string ty)
		{
			name = nm;
			type = ty;

			// Meshes 0 to 3 are the links and mesh 4 is the tool. externalAxisFirstIdx is 5, and
			// no rail meshes are added after it.
			for (int i=0; i<4; i++)
				primitives.Add(new CollisionPrimitiveMesh(name+"_A"+i));
            
			primitives.Add(new CollisionPrimitiveMesh(name+"_Tool"));

			externalAxisFirstIdx = primitives.Count;

			// dist[4] keeps its value of 10, because Init never reads it from the file.
			dist[0] = new Vector3(0,0,112.0);
			dist[1] = new Vector3(0,0,38.0);
			dist[2] = new Vector3(0,0,175.0);
			dist[3] = new Vector3(0,0,175.0);
			dist[4] = new Vector3(0,0,10.0);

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
						// A missing attribute throws before transMat is rebuilt, so no mesh is
						// loaded. Attribute lx1 goes into dist[3].z.
						dist[0].z = float.Parse(xtr.GetAttribute("lz0"), CultureInfo.InvariantCulture);
						dist[1].z = float.Parse(xtr.GetAttribute("lz1"), CultureInfo.InvariantCulture);
						dist[2].z = float.Parse(xtr.GetAttribute("lz2"), CultureInfo.InvariantCulture);
						dist[3].z = float.Parse(xtr.GetAttribute("lx1"), CultureInfo.InvariantCulture);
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
                int lll             = parts[parts.Length-1].Length;
                string baseFile     = fn.Remove(fn.Length-lll);

                // Meshes are named by link rather than by joint number, and no tool mesh is
                // loaded.
                string meshfn = baseFile + "Base.obj";

                // read CAD file
                ((CollisionPrimitiveMesh)primitives[0]).LoadFromFile(meshfn);

                meshfn = baseFile + "Shoulder.obj";
                ((CollisionPrimitiveMesh)primitives[1]).LoadFromFile(meshfn);

                meshfn = baseFile + "UpperArm.obj";
                ((CollisionPrimitiveMesh)primitives[2]).LoadFromFile(meshfn);

                meshfn = baseFile + "LowerArm.obj";
                ((CollisionPrimitiveMesh)primitives[3]).LoadFromFile(meshfn);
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

			// No linear-axis offset is applied, so the base stays at the fixed offset pose.
			tmat = Matrix44.FromOpenGLConvention(OffsetTrans, OffsetOri);
			
			((CollisionPrimitiveMesh)primitives[0]).SetPosition(tmat);
			
			// The first joint turns about Z and the next two about Y, each premultiplied onto the
			// parent pose.
			transMat[0].SetRotationDeg(Axis.Z,p.axis[0]);
			tmat = transMat[0] * tmat;
			((CollisionPrimitiveMesh)primitives[1]).SetPosition(tmat);

			transMat[1].SetRotationDeg(Axis.Y,p.axis[1]);
			tmat = transMat[1] * tmat;
			((CollisionPrimitiveMesh)primitives[2]).SetPosition(tmat);

			// Subtracting axis[1] makes the lower arm's angle relative to the upper arm. With
			// axis[1] at 30 and axis[2] at 50, the lower arm turns 20 degrees on top of the upper
			// arm's 30, ending at 50 degrees about Y relative to the shoulder.
			transMat[2].SetRotationDeg(Axis.Y,p.axis[2]-p.axis[1]);
			tmat = transMat[2] * tmat;
			((CollisionPrimitiveMesh)primitives[3]).SetPosition(tmat);
		}
	}
}
