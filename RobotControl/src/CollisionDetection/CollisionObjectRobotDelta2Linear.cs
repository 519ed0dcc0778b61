/*
 * Collision model of the delta robot with two carriages on linear rails, modelled on the
 * three-rail CollisionObjectRobotDeltaLinear. Init reads mountZ and the rail end points of the
 * Kinematic element as the visualization does (railLUX/LUZ, railLDX/LDZ for the left rail at
 * negative x, railRUX/RUZ, railRDX/RDZ for the right one, heights counted down from mountZ) and
 * loads the meshes from the folder of the file: Joint0.obj the base, Joint2.obj the left and
 * Joint1.obj the right carriage, Joint3.obj the platform at the tool centre point. SetPosition puts
 * each carriage at its rail start plus the joint value along the rail, and the platform at the
 * translation of the pose.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using RobotControl.DataTypes;

namespace CollisionDetection
{
    public class CollisionObjectRobotDelta2Linear : CollisionObject
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Defaults of the visualization, kept until Init reads a Kinematic element.
        /// </summary>
        private float mountZ = 760;
        private float posLUX = 100;
        private float posLUZ = 200;
        private float posLDX = 250;
        private float posLDZ = 50;
        private float posRUX = 100;
        private float posRUZ = 200;
        private float posRDX = 250;
        private float posRDZ = 50;

        /// <summary>
        /// Start point and unit direction of the left (0) and right (1) rail; set by
        /// PrepareKinematic.
        /// </summary>
        private readonly Vector3[] linAxisStart = new Vector3[2];
        private readonly Vector3[] linAxisDirection = new Vector3[2];

        public CollisionObjectRobotDelta2Linear(string nm, string ty)
        {
            name = nm;
            type = ty;

            // Slot 0 is the base, 1 the left and 2 the right carriage, 3 the platform and 4 the
            // tool.
            for (int i = 0; i < 4; i++)
                primitives.Add(new CollisionPrimitiveMesh(name + "_A" + i));
            primitives.Add(new CollisionPrimitiveMesh(name + "_Tool"));

            externalAxisFirstIdx = primitives.Count;
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_2"));

            PrepareKinematic();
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
                        // A missing attribute throws; the values read before it stay and the rails
                        // are not rebuilt.
                        if ((xtr.NodeType == XmlNodeType.Element) && (xtr.Name == "Kinematic"))
                        {
                            mountZ = float.Parse(xtr.GetAttribute("mountZ"), CultureInfo.InvariantCulture);
                            posLUX = float.Parse(xtr.GetAttribute("railLUX"), CultureInfo.InvariantCulture);
                            posLUZ = float.Parse(xtr.GetAttribute("railLUZ"), CultureInfo.InvariantCulture);
                            posLDX = float.Parse(xtr.GetAttribute("railLDX"), CultureInfo.InvariantCulture);
                            posLDZ = float.Parse(xtr.GetAttribute("railLDZ"), CultureInfo.InvariantCulture);
                            posRUX = float.Parse(xtr.GetAttribute("railRUX"), CultureInfo.InvariantCulture);
                            posRUZ = float.Parse(xtr.GetAttribute("railRUZ"), CultureInfo.InvariantCulture);
                            posRDX = float.Parse(xtr.GetAttribute("railRDX"), CultureInfo.InvariantCulture);
                            posRDZ = float.Parse(xtr.GetAttribute("railRDZ"), CultureInfo.InvariantCulture);
                            PrepareKinematic();
                        }
                    }
                }

                // read robot model
                string[] parts = fn.Split('\\');
                string baseFile = fn.Remove(fn.Length - parts[parts.Length - 1].Length);
                ((CollisionPrimitiveMesh)primitives[0]).LoadFromFile(baseFile + "Joint0.obj");
                ((CollisionPrimitiveMesh)primitives[1]).LoadFromFile(baseFile + "Joint2.obj");
                ((CollisionPrimitiveMesh)primitives[2]).LoadFromFile(baseFile + "Joint1.obj");
                ((CollisionPrimitiveMesh)primitives[3]).LoadFromFile(baseFile + "Joint3.obj");
            }
            catch (Exception exc)
            {
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", exc.Message);
            }
            base.Init(fn);
        }

        /// <summary>
        /// Both rails lie in the plane y = 0, the left one at negative x; with the defaults the left
        /// rail runs from (-100, 0, 560) towards (-250, 0, 710).
        /// </summary>
        private void PrepareKinematic()
        {
            linAxisStart[0] = new Vector3(-posLUX, 0, mountZ - posLUZ);
            linAxisDirection[0] = new Vector3(-posLDX, 0, mountZ - posLDZ) - linAxisStart[0];
            linAxisStart[1] = new Vector3(posRUX, 0, mountZ - posRUZ);
            linAxisDirection[1] = new Vector3(posRDX, 0, mountZ - posRDZ) - linAxisStart[1];
            for (int i = 0; i < 2; i++)
            {
                // A rail of zero length keeps its raw (zero) direction.
                try
                {
                    linAxisDirection[i].Normalize();
                }
                catch
                {
                }
            }
        }

        public override void SetPosition(RobotState p)
        {
            Matrix44 tmat = Matrix44.FromOpenGLConvention(OffsetTrans, OffsetOri);
            AddLinearAxisPositionOffset(p.axis, ref tmat);

            Matrix44 local = new Matrix44();
            local.SetTranslation(0, 0, mountZ);
            primitives[0].SetPosition(local * tmat);

            for (int i = 0; i < 2; i++)
            {
                local = new Matrix44();
                local.SetTranslation(linAxisStart[i] + p.axis[i] * linAxisDirection[i]);
                primitives[1 + i].SetPosition(local * tmat);
            }

            // The platform follows the translation of the pose, without its orientation.
            local = new Matrix44();
            local.SetTranslation(p.mat.GetTranslation());
            primitives[3].SetPosition(local * tmat);

            SetPositionLinearAxis(p);
        }
    }
}
