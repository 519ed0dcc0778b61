/*
 * Models a delta robot whose three carriages ride on linear rails as a set of collision meshes.
 * The constructor creates the link, tool and rail meshes with default geometry. Init replaces that
 * geometry from the Kinematic element of an XML file and loads the meshes from the file's folder.
 * PrepareKinematic, called from the constructor and Init, turns the scalar geometry into three rail
 * start points and directions set 120 degrees apart. SetPosition then reads those rail arrays
 * together with a RobotState to place the base, the three carriages and the rail meshes.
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
	/// class CollisionObjectRobotDeltaLinear
	/// </summary>
	public class CollisionObjectRobotDeltaLinear : CollisionObject
	{
        /// <summary>
        /// Only dist[0] is replaced from the file, where it takes the value of mountZ.
        /// </summary>
        private readonly Vector3[] dist = new Vector3[5];   // distance between Links // updated from xml
		/// <summary>
		/// Default geometry, used when the file has no Kinematic element. radius1 and radius2 are
		/// the horizontal distances of a rail's upper and lower ends from the Z axis, and distZ1
		/// and distZ2 set how far those ends drop below mountZ.
		/// </summary>
		private float mountZ = 700;
		private float distZ1 = 100;
		private float distZ2 = 200;
		private float radius1 = 250;
		private float radius2 = 50;
		private float lengthJoint = 400;
		private float distJoint = 30;
		private float tcpRadius = 30;
		private float tcpHeight = 20;

        /// <summary>
        /// Per-rail data indexed 0 to 2 and filled by PrepareKinematic; linAxisCurrent is rewritten
        /// on every SetPosition call.
        /// </summary>
        private readonly Vector3[] linAxisStart = new Vector3[3];
        private readonly Vector3[] linAxisEnd = new Vector3[3];
        private readonly Vector3[] linAxisDirection = new Vector3[3];
        private readonly Vector3[] linAxisCurrent = new Vector3[3];

        private readonly Vector3[] tcpOffsets = new Vector3[3];
        private readonly Vector3[] jointOffsets = new Vector3[3];

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		
		public CollisionObjectRobotDeltaLinear(string nm, string ty)
		{
			name = nm;
			type = ty;

			for (int i=0; i<5; i++)
				primitives.Add(new CollisionPrimitiveMesh(name+"_A"+i));
            
			primitives.Add(new CollisionPrimitiveMesh(name+"_Tool"));

            // The six rail meshes start at index 6, after the five link meshes (0 to 4) and the
            // tool (5).
            externalAxisFirstIdx = primitives.Count;
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_2"));

			dist[0] = new Vector3(0,0,130.0);
			dist[1] = new Vector3(0,0,62.5);
			dist[2] = new Vector3(0,0,190.0);
			dist[3] = new Vector3(0,0,220.0);
			dist[4] = new Vector3(0,0,48.0);

			// Each link matrix carries its link offset in column 3.
			for (int i=0; i<5; i++)
			{
				transMat[i] = new Matrix44();
				transMat[i].SetColumnVector(3,dist[i]);
			}

			// Rails from the defaults until Init reads the configuration, as in the two-rail Delta
			PrepareKinematic();
		}

		public override void Init (string fn)
		{
			// A missing file returns before base.Init, so the base setup is skipped entirely. Any
			// failure after the file is opened is only logged, and base.Init still runs.
			if (!File.Exists(fn))
			{
                log.Error("Could not read robot configuration file: file does not exist");
				return;
			}

			XmlTextReader xtr = null;
			try
			{
				xtr = new XmlTextReader(fn);
				// Clearing the resolver stops the reader from fetching external DTDs or entities
				// that the file refers to.
				xtr.XmlResolver = null;
		
				xtr.MoveToContent();
		
				while (xtr.Read())
				{
					// Every Kinematic element is applied in turn, so the last one wins. A missing
					// attribute makes float.Parse throw; the attributes already read stay stored,
					// the rails keep those built by the constructor, and mesh loading is skipped.
					if ((xtr.NodeType == XmlNodeType.Element) && (xtr.Name == "Kinematic"))
					{
								mountZ       = float.Parse(xtr.GetAttribute("mountZ"), CultureInfo.InvariantCulture);
								distZ1       = float.Parse(xtr.GetAttribute("distZ1"), CultureInfo.InvariantCulture);
								distZ2       = float.Parse(xtr.GetAttribute("distZ2"), CultureInfo.InvariantCulture);
								radius1      = float.Parse(xtr.GetAttribute("radius1"), CultureInfo.InvariantCulture);
								radius2      = float.Parse(xtr.GetAttribute("radius2"), CultureInfo.InvariantCulture);
								lengthJoint  = float.Parse(xtr.GetAttribute("lengthJoint"), CultureInfo.InvariantCulture);
								distJoint    = float.Parse(xtr.GetAttribute("distJoint"), CultureInfo.InvariantCulture);
								tcpRadius    = float.Parse(xtr.GetAttribute("tcpRadius"), CultureInfo.InvariantCulture);
								tcpHeight    = float.Parse(xtr.GetAttribute("tcpHeight"), CultureInfo.InvariantCulture);

                                
 						    dist[0] = new Vector3(0,0,mountZ);
                            for (int i=0; i<5; i++)
                            {
                                transMat[i] = new Matrix44();
                                transMat[i].SetColumnVector(3,dist[0]);
                            }

					}
				}

			    xtr.Close();

                // This also runs when no Kinematic element was found, in which case the rails are
                // built from the defaults.
                PrepareKinematic();

                // read robot model
                string[] parts = fn.Split('\\');
                int lll             = parts[parts.Length-1].Length;
                string baseFile     = fn.Remove(fn.Length-lll);

                string meshfn = baseFile + "Joint0.obj";

                // read CAD file
                ((CollisionPrimitiveMesh)primitives[0]).LoadFromFile(meshfn);

                // The three carriage meshes share one file and differ only in the pose that
                // SetPosition gives them.
                meshfn = baseFile + "Joint1.obj";
                ((CollisionPrimitiveMesh)primitives[1]).LoadFromFile(meshfn);
                ((CollisionPrimitiveMesh)primitives[2]).LoadFromFile(meshfn);
                ((CollisionPrimitiveMesh)primitives[3]).LoadFromFile(meshfn);

                meshfn = baseFile + "Joint2.obj";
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

        private void PrepareKinematic()
        {
            for (int i = 0; i < 3; i++)
            {
                linAxisDirection[i] = new Vector3();
                linAxisStart[i] = new Vector3();
                linAxisEnd[i] = new Vector3();
                linAxisCurrent[i] = new Vector3();
                tcpOffsets[i] = new Vector3();
            }

            // With the defaults (mountZ 700, distZ1 100, distZ2 200, radius1 250, radius2 50), a
            // rail runs from (250,0,600) to (50,0,400). Its direction (-200,0,-200) normalizes to
            // about (-0.707,0,-0.707).
            Vector3 lAStart = new Vector3(radius1, 0, mountZ - distZ1);
            Vector3 lAEnd = new Vector3(radius2, 0, mountZ - distZ1 - distZ2);
            Vector3 lADiff = new Vector3(lAEnd - lAStart);
            Vector3 tcpO = new Vector3(tcpRadius, 0, tcpHeight);
            Vector3 jointO = new Vector3(0, distJoint / 2, 0);

            for (int i = 0; i < 3; i++)
            {
                linAxisStart[i] = new Vector3(lAStart);
                linAxisEnd[i] = new Vector3(lAEnd);
                linAxisDirection[i] = new Vector3(lADiff);
                // Any exception from Normalize is swallowed, and the direction then keeps the raw
                // difference vector.
                try
                {
                    linAxisDirection[i].Normalize();
                }
                catch
                {
                }
                tcpOffsets[i] = new Vector3(tcpO);
                jointOffsets[i] = new Vector3(jointO);
                // Rail i is rail 0 turned about Z by 0, 120 or 240 degrees.
                linAxisStart[i].RotateZDeg(i * 120);
                linAxisEnd[i].RotateZDeg(i * 120);
                linAxisDirection[i].RotateZDeg(i * 120);
                tcpOffsets[i].RotateZDeg(i * 120);
                jointOffsets[i].RotateZDeg(i * 120);
            }
        }

        public override void SetPosition(RobotState p)
		{
			Matrix44 tmat;
            Matrix44 tmatl;
            Matrix44 tmata;
			
            // calculate linear axis positions
            for (int i = 0; i < 3; i++)
            {
                // The axis value is a distance along the rail from its start. With the defaults
                // and a value of 100, carriage 0 sits at about (179.3,0,529.3).
                linAxisCurrent[i] = linAxisStart[i] + p.axis[i] * linAxisDirection[i];
            }

            tmat = Matrix44.FromOpenGLConvention(OffsetTrans, OffsetOri);
            // tmatl keeps the base pose, with the linear-axis offset applied, before any link
            // offset, so the carriages are placed relative to it rather than to the mount.
            AddLinearAxisPositionOffset(p.axis, ref tmat);
            tmatl = new Matrix44(tmat);

			tmat = transMat[0] * tmat;

			((CollisionPrimitiveMesh)primitives[0]).SetPosition(tmat);

            // Each call replaces a carriage matrix's translation with the current carriage point.
            // Carriages 2 and 3 are first turned 120 and 240 degrees about Z to match their rails,
            // so the base orientation still applies to them.
            transMat[1].SetColumnVector(3, linAxisCurrent[0]);
            tmata = transMat[1] * tmatl;
            ((CollisionPrimitiveMesh)primitives[1]).SetPosition(tmata);

            Matrix44 rail = new Matrix44();
            transMat[2].SetColumnVector(3, linAxisCurrent[1]);
            rail.SetRotationDeg(Axis.Z, 120.0);
            tmata = rail * transMat[2] * tmatl;
            ((CollisionPrimitiveMesh)primitives[2]).SetPosition(tmata);

            transMat[3].SetColumnVector(3, linAxisCurrent[2]);
            rail.SetRotationDeg(Axis.Z, 240.0);
            tmata = rail * transMat[3] * tmatl;
            ((CollisionPrimitiveMesh)primitives[3]).SetPosition(tmata);

            // The rail meshes are placed last, from the same state.
            SetPositionLinearAxis(p);
		}
	}
}
