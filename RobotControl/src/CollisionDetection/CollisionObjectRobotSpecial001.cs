/*
 * Collision model of the Special001 plotter, posed as its visualization draws it. Two slides carry
 * the ball joint: slide 1 moves along X by axis 0, slide 2 on it along Z by axis 1, and the ball
 * sits (0, -y0, z0) from slide 2, turned half about Y and then about Z by -axis 2. Apart from that
 * chain, the first external part stands at (x4, -y4, 0) from the base and the second one z4 above
 * it, turned about Z by -axis 3. Like the Palletizer model it carries no external linear axes. Init
 * reads y0, z0, x4, y4 and z4 from the Kinematic element and Joint0.obj to Joint5.obj from the
 * folder of the file.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using RobotControl.DataTypes;

namespace CollisionDetection
{
    public class CollisionObjectRobotSpecial001 : CollisionObject
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Defaults of the visualization, kept when the Kinematic element is missing.
        /// </summary>
        private float y0 = 325;
        private float z0 = 100;
        private float x4 = 100;
        private float y4 = 325;
        private float z4 = 100;

        public CollisionObjectRobotSpecial001(string nm, string ty)
        {
            name = nm;
            type = ty;

            // Slot 0 is the base, 1 and 2 the slides, 3 the ball joint, 4 and 5 the external parts
            // (meshes Joint0 to Joint5) and 6 the tool.
            for (int i = 0; i < 6; i++)
                primitives.Add(new CollisionPrimitiveMesh(name + "_A" + i));
            primitives.Add(new CollisionPrimitiveMesh(name + "_Tool"));

            externalAxisFirstIdx = primitives.Count;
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
                using (XmlTextReader xtr = new XmlTextReader(fn))
                {
                    xtr.XmlResolver = null;
                    xtr.MoveToContent();
                    while (xtr.Read())
                    {
                        // A missing attribute throws; the values read before it stay.
                        if ((xtr.NodeType == XmlNodeType.Element) && (xtr.Name == "Kinematic"))
                        {
                            y0 = float.Parse(xtr.GetAttribute("y0"), CultureInfo.InvariantCulture);
                            z0 = float.Parse(xtr.GetAttribute("z0"), CultureInfo.InvariantCulture);
                            x4 = float.Parse(xtr.GetAttribute("x4"), CultureInfo.InvariantCulture);
                            y4 = float.Parse(xtr.GetAttribute("y4"), CultureInfo.InvariantCulture);
                            z4 = float.Parse(xtr.GetAttribute("z4"), CultureInfo.InvariantCulture);
                        }
                    }
                }

                // read robot model
                string[] parts = fn.Split('\\');
                string baseFile = fn.Remove(fn.Length - parts[parts.Length - 1].Length);
                for (int i = 0; i < 6; i++)
                {
                    ((CollisionPrimitiveMesh)primitives[i]).LoadFromFile(baseFile + "Joint" + i + ".obj");
                }
            }
            catch (Exception exc)
            {
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", exc.Message);
            }
            base.Init(fn);
        }

        public override void SetPosition(RobotState p)
        {
            Matrix44 root = Matrix44.FromOpenGLConvention(OffsetTrans, OffsetOri);
            primitives[0].SetPosition(root);
            // The tool stays at the root, as drawn.
            primitives[6].SetPosition(root);

            // slides
            Matrix44 local = new Matrix44();
            local.SetTranslation(p.axis[0], 0, 0);
            Matrix44 tmat = local * root;
            primitives[1].SetPosition(tmat);

            local = new Matrix44();
            local.SetTranslation(0, 0, p.axis[1]);
            tmat = local * tmat;
            primitives[2].SetPosition(tmat);

            // ball joint: the turn about Z acts first, then the half turn and the offset
            Matrix44 turn = new Matrix44();
            turn.SetRotationDeg(Axis.Z, -p.axis[2]);
            local = new Matrix44();
            local.SetRotationDeg(Axis.Y, 180);
            local.SetTranslation(0, -y0, z0);
            primitives[3].SetPosition(turn * local * tmat);

            // external parts, from the root
            local = new Matrix44();
            local.SetTranslation(x4, -y4, 0);
            tmat = local * root;
            primitives[4].SetPosition(tmat);

            local = new Matrix44();
            local.SetRotationDeg(Axis.Z, -p.axis[3]);
            local.SetTranslation(0, 0, z4);
            primitives[5].SetPosition(local * tmat);
        }
    }
}
