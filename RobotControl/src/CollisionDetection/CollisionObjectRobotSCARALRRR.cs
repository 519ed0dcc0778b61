/*
 * Builds and moves the collision meshes of a robot whose first axis value is added to a z offset
 * and whose next two or three axes rotate about z. The constructor registers the joint, tool and
 * linear-axis meshes and sets default link offsets. Init replaces those offsets with dimensions
 * from the Kinematic element of an XML file and loads JointN.obj meshes from the same folder.
 * SetPosition must run after Init: it chains the per-link transforms from the mounting pose
 * outward and gives each mesh its pose, then places the external-axis shapes.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using log4net;
using System.Windows.Media.Media3D;
using RobotControl.DataTypes;

namespace CollisionDetection
{
    public class CollisionObjectRobotSCARALRRR : CollisionObject
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Kinematic dimensions that Init overwrites from the Kinematic element. They affect poses
        /// only through dist, which Init rebuilds from them once every attribute has parsed.
        /// </summary>
        private float hbase = 200;
        private float distx1 = 70;
        private float distz1;
        private float distz2;
        private float distz3;
        private float radius1 = 120;
        private float radius2 = 100;
        private float radius3 = 30;

        /// <summary>
        /// Set from the FourthAxis attribute. It decides whether Joint4.obj is loaded and whether
        /// axis 3 moves mesh 4 in SetPosition.
        /// </summary>
        private bool flagFourthAxis = false;

        /// <summary>
        /// Translation of each link frame relative to the previous one. Entry i becomes the
        /// translation column of transMat[i].
        /// </summary>
        Vector3[] dist = new Vector3[5];

        public CollisionObjectRobotSCARALRRR(string nm, string ty)
        {
            name = nm;
            type = ty;

            for (int i = 0; i < 5; i++)
            {
                // Slots 0–4 hold the joint meshes in chain order and slot 5 holds the tool. Init
                // and SetPosition address them by these fixed indices.
                primitives.Add(new CollisionPrimitiveMesh(name + "_A" + i));
            }
            primitives.Add(new CollisionPrimitiveMesh(name + "_Tool"));

            // Add external axis collision shapes
            externalAxisFirstIdx = primitives.Count;
            // The linear-axis shapes therefore start at index 6, five joints plus the tool, which
            // is the value recorded in externalAxisFirstIdx.
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_2"));

            // These fallback offsets stay in use until Init parses a Kinematic element. They are
            // not derived from the field defaults above.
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
            // A missing file returns before base.Init, so the base initialisation is skipped
            // entirely in that case.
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
                        // Each Kinematic element overwrites the one before, so the last one in the
                        // file wins. A missing attribute makes the parse throw, which jumps to the
                        // catch with dist unchanged, although fields parsed before it keep their
                        // new values.
                        if (textReader.Name == "Kinematic")
                        {
                            this.hbase = float.Parse(textReader.GetAttribute("hbase"), System.Globalization.CultureInfo.InvariantCulture);
                            this.distx1 = float.Parse(textReader.GetAttribute("distx1"), System.Globalization.CultureInfo.InvariantCulture);
                            this.radius1 = float.Parse(textReader.GetAttribute("radius1"), System.Globalization.CultureInfo.InvariantCulture);
                            this.radius2 = float.Parse(textReader.GetAttribute("radius2"), System.Globalization.CultureInfo.InvariantCulture);
                            this.radius3 = float.Parse(textReader.GetAttribute("radius3"), System.Globalization.CultureInfo.InvariantCulture);
                            // bool.Parse accepts only True or False in any letter case, so a value
                            // such as 1 throws here.
                            this.flagFourthAxis = bool.Parse(textReader.GetAttribute("FourthAxis"));
                            this.distz1 = float.Parse(textReader.GetAttribute("distz1"), System.Globalization.CultureInfo.InvariantCulture);
                            this.distz2 = float.Parse(textReader.GetAttribute("distz2"), System.Globalization.CultureInfo.InvariantCulture);
                            this.distz3 = float.Parse(textReader.GetAttribute("distz3"), System.Globalization.CultureInfo.InvariantCulture);

                            dist[0] = new Vector3(0, 0, 0);
                            // Example: distx1 = 70, hbase = 200 and distz1 = 50 give dist[1] =
                            // (-70, 0, 250). The radii are then taken as offsets along negative x
                            // to the next link frame.
                            dist[1] = new Vector3(-this.distx1, 0, this.hbase + this.distz1);
                            dist[2] = new Vector3(-this.radius1, 0, this.distz2);
                            dist[3] = new Vector3(-this.radius2, 0, this.distz3);
                            dist[4] = new Vector3(-this.radius3, 0, 0);

                            for (int i = 0; i < 5; i++)
                            {
                                transMat[i] = new Matrix44();
                                transMat[i].SetColumnVector(3, dist[i]);
                            }
                        }
                    }
                }
                textReader.Close();

                // load collision shape with relative path
                string[] s = fn.Split('\\');
                // Removes everything after the last backslash to get the folder with its trailing
                // separator, e.g. robots\scara\kin.xml becomes robots\scara\. A path without a
                // backslash gives an empty prefix, so the meshes are looked up relative to the
                // working directory.
                int fieldLength = s[s.Length - 1].Length;
                string fnPath = fn.Remove(fn.Length - fieldLength);

                string fnCollshape;

                fnCollshape = fnPath + "Joint0.obj";
                ((CollisionPrimitiveMesh)primitives[0]).LoadFromFile(fnCollshape);
                fnCollshape = fnPath + "Joint1.obj";
                ((CollisionPrimitiveMesh)primitives[1]).LoadFromFile(fnCollshape);
                fnCollshape = fnPath + "Joint2.obj";
                ((CollisionPrimitiveMesh)primitives[2]).LoadFromFile(fnCollshape);
                fnCollshape = fnPath + "Joint3.obj";
                ((CollisionPrimitiveMesh)primitives[3]).LoadFromFile(fnCollshape);

                // Joint4.obj is loaded only for a fourth axis; otherwise slot 4 stays unloaded.
                if (this.flagFourthAxis)
                {
                    fnCollshape = fnPath + "Joint4.obj";
                    ((CollisionPrimitiveMesh)primitives[4]).LoadFromFile(fnCollshape);
                }
            }
            catch (Exception e)
            {
                // Anything parsed or loaded before the exception stays in place, and base.Init
                // still runs below.
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", e.Message);
            }
            finally
            {
                if (textReader != null)
                    textReader.Close();
            }

            // call the base class
            base.Init(fn);
        }

        public override void SetPosition(RobotState p)
        {
            // Starts from the mounting pose and turns it 180 degrees about z before the base mesh
            // is placed.
            Matrix44 posbase = Matrix44.FromOpenGLConvention(OffsetTrans, OffsetOri);
            Matrix44 mrot;

            mrot = new Matrix44();
            mrot.SetRotationDeg(Axis.Z, 180);
            posbase = mrot * posbase;

            ((CollisionPrimitiveMesh)primitives[0]).SetPosition(posbase);

            // Working on a copy means the axis 0 value is never written into transMat[0], so it
            // cannot pile up across calls.
            Matrix44 posbrot1 = new Matrix44(transMat[0]);

            Matrix44 pbr = posbrot1;

            // Adds the axis 0 value to the z translation entry (row 2, column 3) of pbr.
            pbr[2, 3] = pbr[2, 3] + (float)p.axis[0];
            posbase = posbrot1 * posbase;
            ((CollisionPrimitiveMesh)primitives[1]).SetPosition(posbase);

            // Each remaining joint rotates about z and is multiplied onto the running pose, so
            // every mesh carries all the joints before it.
            transMat[1].SetRotationDeg(Axis.Z, p.axis[1]);
            posbase = transMat[1] * posbase;
            ((CollisionPrimitiveMesh)primitives[2]).SetPosition(posbase);

            transMat[2].SetRotationDeg(Axis.Z, p.axis[2]);
            posbase = transMat[2] * posbase;
            ((CollisionPrimitiveMesh)primitives[3]).SetPosition(posbase);

            if (this.flagFourthAxis)
            {
                transMat[3].SetRotationDeg(Axis.Z, p.axis[3]);
                posbase = transMat[3] * posbase;
                ((CollisionPrimitiveMesh)primitives[4]).SetPosition(posbase);
            }

            // Places the external linear-axis shapes from the same robot state.
            SetPositionLinearAxis(p);

        }
    }
}
