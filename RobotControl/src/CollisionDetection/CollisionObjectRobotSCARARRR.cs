/*
 * Collision model of a SCARA robot with three revolute joints, all turning about the vertical Z
 * axis; it is the SCARA-LRRR model without the linear lift. The slots are the base and the three
 * links (Joint0.obj to Joint3.obj from the folder of the configuration file), the tool and the
 * linear-axis meshes. Init reads the dimensions of the Kinematic element as the visualization does:
 * hbase and distx1 place joint 0 above and beside the base, radius1 to radius3 are the horizontal
 * links and the optional h1 to h3 their height steps. SetPosition chains the links from the
 * mounting pose.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;
using log4net;
using RobotControl.DataTypes;

namespace CollisionDetection
{
    public class CollisionObjectRobotSCARARRR : CollisionObject
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Defaults of the visualization, kept until Init reads a Kinematic element.
        /// </summary>
        private float hbase = 200;
        private float h1;
        private float h2;
        private float h3;
        private float distx1 = 70;
        private float radius1 = 120;
        private float radius2 = 100;
        private float radius3 = 30;

        public CollisionObjectRobotSCARARRR(string nm, string ty)
        {
            name = nm;
            type = ty;

            // Slots 0–3 are the base and the three links, slot 4 is the tool.
            for (int i = 0; i < 4; i++)
            {
                primitives.Add(new CollisionPrimitiveMesh(name + "_A" + i));
            }
            primitives.Add(new CollisionPrimitiveMesh(name + "_Tool"));

            externalAxisFirstIdx = primitives.Count;
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_2"));

            UpdateLinks();
        }

        /// <summary>
        /// transMat[0] to [2] lead to the joints, transMat[3] to the tool, which the visualization
        /// turns by 90 degrees about Y.
        /// </summary>
        private void UpdateLinks()
        {
            Vector3[] dist =
            {
                new Vector3(distx1, 0, hbase),
                new Vector3(radius1, 0, h1),
                new Vector3(radius2, 0, h2),
                new Vector3(radius3, 0, h3)
            };
            for (int i = 0; i < 4; i++)
            {
                transMat[i] = new Matrix44();
                transMat[i].SetColumnVector(3, dist[i]);
            }
            transMat[3].SetRotationDeg(Axis.Y, 90);
        }

        public override void Init(string fn)
        {
            if (!File.Exists(fn))
            {
                log.Error("Could not read robot configuration file: file does not exist");
                return;
            }

            try
            {
                using (XmlTextReader reader = new XmlTextReader(fn))
                {
                    reader.XmlResolver = null;
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        if (reader.NodeType == XmlNodeType.Element && reader.Name == "Kinematic")
                        {
                            // hbase, distx1 and the radii are required; a missing one throws and
                            // keeps the links as they were. The heights are optional.
                            hbase = float.Parse(reader.GetAttribute("hbase"), CultureInfo.InvariantCulture);
                            distx1 = float.Parse(reader.GetAttribute("distx1"), CultureInfo.InvariantCulture);
                            radius1 = float.Parse(reader.GetAttribute("radius1"), CultureInfo.InvariantCulture);
                            radius2 = float.Parse(reader.GetAttribute("radius2"), CultureInfo.InvariantCulture);
                            radius3 = float.Parse(reader.GetAttribute("radius3"), CultureInfo.InvariantCulture);
                            string att = reader.GetAttribute("h1");
                            if (att != null)
                                h1 = float.Parse(att, CultureInfo.InvariantCulture);
                            att = reader.GetAttribute("h2");
                            if (att != null)
                                h2 = float.Parse(att, CultureInfo.InvariantCulture);
                            att = reader.GetAttribute("h3");
                            if (att != null)
                                h3 = float.Parse(att, CultureInfo.InvariantCulture);
                            UpdateLinks();
                        }
                    }
                }

                // load collision shape with relative path
                string[] s = fn.Split('\\');
                string fnPath = fn.Remove(fn.Length - s[s.Length - 1].Length);
                for (int i = 0; i < 4; i++)
                {
                    ((CollisionPrimitiveMesh)primitives[i]).LoadFromFile(fnPath + "Joint" + i + ".obj");
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", e.Message);
            }

            // call the base class
            base.Init(fn);
        }

        public override void SetPosition(RobotState p)
        {
            Matrix44 posbase = Matrix44.FromOpenGLConvention(OffsetTrans, OffsetOri);
            AddLinearAxisPositionOffset(p.axis, ref posbase);
            primitives[0].SetPosition(posbase);

            // Each joint turns about Z by its axis value in degrees, on top of the links before it.
            for (int i = 0; i < 3; i++)
            {
                transMat[i].SetRotationDeg(Axis.Z, p.axis[i]);
                posbase = transMat[i] * posbase;
                primitives[i + 1].SetPosition(posbase);
            }

            // tool
            posbase = transMat[3] * posbase;
            primitives[4].SetPosition(posbase);

            SetPositionLinearAxis(p);
        }
    }
}
