/*
 * Builds and moves the collision meshes of a robot with three identical arms spaced 120 degrees
 * apart around its base. The constructor registers the joint, tool and linear-axis meshes with
 * default offsets. Init reads two base dimensions from the Kinematic element and loads the meshes
 * from the XML file's folder, using one arm mesh for all three arms. SetPosition places the base
 * and then poses each arm on its own from the base pose rather than chaining the arms.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using log4net;
using System.Windows.Media.Media3D;
using RobotControl.DataTypes;

namespace CollisionDetection
{
    public class CollisionObjectRobotSCARARRLR : CollisionObject
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Per-link offsets. After Init only dist[0] matters, because its vector is copied into
        /// every transMat entry.
        /// </summary>
        Vector3[] dist = new Vector3[5];

        public CollisionObjectRobotSCARARRLR(string nm, string ty)
        {
            name = nm;
            type = ty;

            for (int i = 0; i < 5; i++)
            {
                // Slots 0–4 are the joint meshes and slot 5 is the tool, so the linear-axis shapes
                // begin at index 6.
                primitives.Add(new CollisionPrimitiveMesh(name + "_A" + i));
            }
            primitives.Add(new CollisionPrimitiveMesh(name + "_Tool"));

            // Add external axis collision shapes
            externalAxisFirstIdx = primitives.Count;
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_2"));

            // These defaults apply only until a Kinematic element is parsed.
            dist[0] = new Vector3(0, 0, 130);
            dist[1] = new Vector3(0, 0, 62.5);
            dist[2] = new Vector3(0, 0, 190);
            dist[3] = new Vector3(0, 0, 220);
            dist[4] = new Vector3(0, 0, 48);

            for (int i = 0; i < 5; i++)
            {
                transMat[i] = new Matrix44();
                transMat[i].SetColumnVector(3, dist[i]);
            }
        }

        public override void Init(string fn)
        {
            if (!System.IO.File.Exists(fn))
            {
                log.Error("Could not read robot configuration file: file does not exist");
                return;
            }

            XmlTextReader textReader = null;
            try
            {
                textReader = new XmlTextReader(fn);
                textReader.MoveToContent();
                while (textReader.Read())
                {
                    if (textReader.NodeType == System.Xml.XmlNodeType.Element)
                    {
                        if (textReader.Name == "Kinematic")
                        {
                            // lz0 sets the z offset and lx1 the x offset. The same vector is then
                            // written into all five transMat entries, so every arm shares one
                            // offset from the base frame.
                            dist[0].z = float.Parse(textReader.GetAttribute("lz0"), System.Globalization.CultureInfo.InvariantCulture);
                            dist[0].x = float.Parse(textReader.GetAttribute("lx1"), System.Globalization.CultureInfo.InvariantCulture);
                            
                            for (int i = 0; i < 5; i++)
                            {
                                transMat[i] = new Matrix44();
                                transMat[i].SetColumnVector(3, dist[0]);
                            }
                        }
                    }
                }
                textReader.Close();

                // load collision shape with relative path
                string[] s = fn.Split('\\');
                // Keeps the folder part of fn, including its trailing backslash, so the meshes are
                // looked up next to the XML file.
                int fieldLength = s[s.Length - 1].Length;
                string fnPath = fn.Remove(fn.Length - fieldLength);

                string fnCollshape;

                fnCollshape = fnPath + "Joint0.obj";
                ((CollisionPrimitiveMesh)primitives[0]).LoadFromFile(fnCollshape);

                // Joint1.obj is loaded into slots 1, 2 and 3, so all three arms share the same
                // geometry; Joint2.obj is not read.
                fnCollshape = fnPath + "Joint1.obj";
                ((CollisionPrimitiveMesh)primitives[1]).LoadFromFile(fnCollshape);
                ((CollisionPrimitiveMesh)primitives[2]).LoadFromFile(fnCollshape);
                ((CollisionPrimitiveMesh)primitives[3]).LoadFromFile(fnCollshape);

                // Slot 4 takes Joint3.obj.
                fnCollshape = fnPath + "Joint3.obj";
                ((CollisionPrimitiveMesh)primitives[4]).LoadFromFile(fnCollshape);
            }
            catch (Exception e)
            {
                // Values parsed before the exception stay in place, and base.Init still runs.
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", e.Message);
                if (textReader != null) textReader.Close();
            }

            // call the base class
            base.Init(fn);
        }

        public override void SetPosition(RobotState p)
        {
            Matrix44 posbase = Matrix44.FromOpenGLConvention(OffsetTrans, OffsetOri);
            // The linear-axis offset is folded into the base pose before anything is placed, so
            // every arm pose below starts from it.
            AddLinearAxisPositionOffset(p.axis, ref posbase);
            ((CollisionPrimitiveMesh)primitives[0]).SetPosition(posbase);

            // Arm angles are measured so that an axis value of 0 tilts the arm 90 degrees about y,
            // while a value of 90 gives no tilt.
            transMat[0].SetRotationDeg(Axis.Y, 90 - p.axis[0]);
            Matrix44 posbrot1 = transMat[0] * posbase;
            ((CollisionPrimitiveMesh)primitives[1]).SetPosition(posbrot1);

            // The second and third arms are first turned by -120 and +120 degrees about z around
            // the base and then tilted like the first arm, which spaces the arms 120 degrees
            // apart. rotshift1 is reused for the +120 turn below.
            Matrix44 rotshift1 = new Matrix44();
            rotshift1.SetRotationDeg(Axis.Z, -120);
            transMat[1].SetRotationDeg(Axis.Y, 90 - p.axis[1]);
            // Each arm is built from posbase rather than from the previous arm, so the arms do not
            // inherit each other's motion.
            Matrix44 posbrot2 = transMat[1] * rotshift1 * posbase;
            ((CollisionPrimitiveMesh)primitives[2]).SetPosition(posbrot2);

            transMat[2].SetRotationDeg(Axis.Y, 90 - p.axis[2]);
            rotshift1.SetRotationDeg(Axis.Z, 120);
            Matrix44 posbrot3 = transMat[2] * rotshift1 * posbase;
            ((CollisionPrimitiveMesh)primitives[3]).SetPosition(posbrot3);

            // Places the external linear-axis shapes from the same robot state.
            SetPositionLinearAxis(p);
        }
    }
}
