/*
 * Builds the collision model of a rotary delta robot: a base mesh and three arm meshes placed 120
 * degrees apart around Z. Init reads the arm offset from the Kinematic element of the XML
 * configuration, loads the base mesh and one arm mesh for all three arms and then calls the base
 * class. SetPosition places the base at the offset pose and swings each arm about Y by its joint
 * angle in degrees.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

using OpenTK;
using RobotControl.DataTypes;
using log4net;
using RobotControl.Visualization.Material;
using Vector3 = RobotControl.DataTypes.Vector3;

namespace CollisionDetection
{
	/// <summary>
	/// Robot derived from the delta rot robot
	/// </summary>
	public class CollisionObjectRobotDeltaRot : CollisionObject
	{
		/// <summary>
		/// Uses the same primitives layout as the gantry but with five joints, so the tool is at 5
		/// and the linear-axis meshes start at externalAxisFirstIdx 6.
		/// </summary>
		public CollisionObjectRobotDeltaRot(string nm, string ty)
		{
			this.name = nm;
			this.type = ty;

			for (int i = 0; i < 5; i++)
				this.primitives.Add(new CollisionPrimitiveMesh(this.name + "_A" + i));

			this.primitives.Add(new CollisionPrimitiveMesh(this.name + "_Tool"));
			this.externalAxisFirstIdx = this.primitives.Count;
			this.primitives.Add(new CollisionPrimitiveMesh(this.name + "_LinearAxis1_1"));
            this.primitives.Add(new CollisionPrimitiveMesh(this.name + "_LinearAxis1_2"));
            this.primitives.Add(new CollisionPrimitiveMesh(this.name + "_LinearAxis2_1"));
            this.primitives.Add(new CollisionPrimitiveMesh(this.name + "_LinearAxis2_2"));
            this.primitives.Add(new CollisionPrimitiveMesh(this.name + "_LinearAxis3_1"));
            this.primitives.Add(new CollisionPrimitiveMesh(this.name + "_LinearAxis3_2"));
			

			// Default offsets from which all five transMat entries are built; Init replaces
			// transMat[0..2].
			this.dist[0] = new Vector3(0.0, 0.0, 130.0);
			this.dist[1] = new Vector3(0.0, 0.0, 62.5);
			this.dist[2] = new Vector3(0.0, 0.0, 190.0);
			this.dist[3] = new Vector3(0.0, 0.0, 220.0);
			this.dist[4] = new Vector3(0.0, 0.0, 48.0);
			
			for (int i = 0; i < 5; i++)
			{
				this.transMat[i] = new Matrix44();
				this.transMat[i].SetColumnVector(3, dist[i]);
			}
		}

		/// <summary>
		/// Init from settings file
		/// </summary>
		/// <param name="fn"></param>
		public override void Init(string fn)
		{

			if(File.Exists(fn) == false) 
            {
                log.Error("Could not read robot configuration file: file does not exist");
				return;
            }

			System.Xml.XmlTextReader reader = null;
			try
			{

				reader = new System.Xml.XmlTextReader(fn);
				reader.XmlResolver = null;
				reader.MoveToContent();

				while (reader.Read())
				{
					if (reader.NodeType == System.Xml.XmlNodeType.Element)
					{
						if (reader.Name == "Kinematic")
						{
							// All three arms share one offset: x comes from lx1 and z is mountZ
							// minus lz0, so mountZ 300, lz0 130 and lx1 100 give (100, 0, 170). A
							// missing or malformed attribute jumps to the catch, and no mesh is
							// loaded.
							float z1 = float.Parse(reader.GetAttribute("lz0"), System.Globalization.CultureInfo.InvariantCulture);
							float y1 = float.Parse(reader.GetAttribute("lx1"), System.Globalization.CultureInfo.InvariantCulture);
							float m = float.Parse(reader.GetAttribute("mountZ"), System.Globalization.CultureInfo.InvariantCulture);

                            dist[0].x = y1;
                            dist[0].z = m - z1;

							for (int i = 0; i < 3; i++)
							{
								transMat[i] = new Matrix44();
								transMat[i].SetColumnVector(3, dist[0]);
							}
						}
					}
				}

				reader.Close();

				// now try to load the meshes
				string[] names = fn.Split('\\');
				int namesize = names[names.Length - 1].Length;
				string path_only = fn.Remove(fn.Length - namesize);
				string meshname;

				meshname = path_only + "Joint0.obj";
				(this.primitives[0] as CollisionPrimitiveMesh).LoadFromFile(meshname);
				// Joint1.obj is the single mesh loaded into primitives 1 to 3, one copy per arm.
				meshname = path_only + "Joint1.obj";
				(this.primitives[1] as CollisionPrimitiveMesh).LoadFromFile(meshname);
				(this.primitives[2] as CollisionPrimitiveMesh).LoadFromFile(meshname);
                (this.primitives[3] as CollisionPrimitiveMesh).LoadFromFile(meshname);
                meshname = path_only + "Joint3.obj";

			}
			catch (Exception ex)
			{
				log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", ex.Message);
				if (reader != null)
					reader.Close();

			}

			base.Init(fn);

		}


		/// <summary>
		/// Set pose of this collision object
		/// </summary>
		/// <param name="p"></param>
		public override void SetPosition(RobotState p)
		{
			
			// The base mesh sits at the offset pose and is not rotated.
			Matrix44 matOrthoTemp = Matrix44.FromOpenGLConvention(this.OffsetTrans, this.OffsetOri);
			(this.primitives[0] as CollisionPrimitiveMesh).SetPosition(matOrthoTemp);

			transMat[0].SetRotationDeg(Axis.Y, p.axis[0]);
			Matrix44 matJoint = transMat[0] * matOrthoTemp;
			(this.primitives[1] as CollisionPrimitiveMesh).SetPosition(matJoint);

			//rotational matrix to put the primitix at the correct a1 position
			Matrix44 transR = new Matrix44();
			// Arm 2 is turned 120 degrees about the base Z axis before its own offset and Y
			// rotation are applied; arm 3 uses -120 degrees and arm 1 is not turned.
			transR.SetRotationDeg(Axis.Z, 120.0);

			transMat[1].SetRotationDeg(Axis.Y, p.axis[1]);
			matJoint = transMat[1] * transR * matOrthoTemp;
			(this.primitives[2] as CollisionPrimitiveMesh).SetPosition(matJoint);

			//rotational matrix to put the primitix at the correct a2 position
			transMat[2].SetRotationDeg(Axis.Y, p.axis[2]);
			// Reuses transR and overwrites its +120 degree rotation.
			transR.SetRotationDeg(Axis.Z, -120.0);
			matJoint = transMat[2] * transR * matOrthoTemp;
			(this.primitives[3] as CollisionPrimitiveMesh).SetPosition(matJoint);

		}

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Holds the default offsets; Init overwrites the x and z of dist[0].
        /// </summary>
        readonly Vector3[] dist = new Vector3[5];
	}
}
