/*
 * Collision model of a robot whose joints are separate modules, posed as
 * VisualizationRobotSeparateJoints draws them: one module per robot axis of the configuration file
 * (Axis elements named A1, A2, ...), standing Spacing millimetres apart along Y (Kinematic
 * attribute, 300 when absent). Each module has its housing (Joint0.obj) and its moving part
 * (Joint1.obj), which the subclass moves by the module's joint value. The slots are two per module
 * for the six joints a robot state carries, then the tool on the last moving part, then the
 * linear-axis meshes; the slots of absent modules stay empty and touch nothing.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using RobotControl.DataTypes;

namespace CollisionDetection
{
    public abstract class CollisionObjectRobotSeparateJoints : CollisionObject
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int MaxJoints = 6;

        private int m_nrOfJoints = 1;
        private float m_spacing = 300;

        protected CollisionObjectRobotSeparateJoints(string nm, string ty)
        {
            name = nm;
            type = ty;

            for (int i = 0; i < MaxJoints; i++)
            {
                primitives.Add(new CollisionPrimitiveMesh(name + "_A" + i + "_Housing"));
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
        }

        /// <summary>
        /// Moves the moving part of a module by its joint value, in the module's frame.
        /// </summary>
        protected abstract Matrix44 JointMotion(double jointValue);

        public override void Init(string fn)
        {
            if (!File.Exists(fn))
            {
                log.Error("Could not read robot configuration file: file does not exist");
                return;
            }

            int nrOfRobotAxes = 0;
            try
            {
                using (XmlTextReader xtr = new XmlTextReader(fn))
                {
                    xtr.XmlResolver = null;
                    xtr.MoveToContent();
                    while (xtr.Read())
                    {
                        if (xtr.NodeType != XmlNodeType.Element)
                            continue;

                        if (xtr.Name == "Kinematic")
                        {
                            string spacing = xtr.GetAttribute("Spacing");
                            if (spacing != null)
                                m_spacing = float.Parse(spacing, CultureInfo.InvariantCulture);
                        }
                        else if (xtr.Name == "Axis")
                        {
                            string axisName = xtr.GetAttribute("Name");
                            if (axisName != null && axisName.StartsWith("A"))
                                nrOfRobotAxes++;
                        }
                    }
                }
                m_nrOfJoints = Math.Max(1, Math.Min(MaxJoints, nrOfRobotAxes));

                // Every module has the same two meshes.
                string[] parts = fn.Split('\\');
                string baseFile = fn.Remove(fn.Length - parts[parts.Length - 1].Length);
                for (int i = 0; i < m_nrOfJoints; i++)
                {
                    ((CollisionPrimitiveMesh)primitives[2 * i]).LoadFromFile(baseFile + "Joint0.obj");
                    ((CollisionPrimitiveMesh)primitives[2 * i + 1]).LoadFromFile(baseFile + "Joint1.obj");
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
            Matrix44 posbase = Matrix44.FromOpenGLConvention(OffsetTrans, OffsetOri);
            AddLinearAxisPositionOffset(p.axis, ref posbase);

            Matrix44 moving = posbase;
            for (int i = 0; i < m_nrOfJoints; i++)
            {
                Matrix44 module = new Matrix44();
                module.SetTranslation(0, i * m_spacing, 0);
                module = module * posbase;
                primitives[2 * i].SetPosition(module);

                moving = JointMotion(p.axis[i]) * module;
                primitives[2 * i + 1].SetPosition(moving);
            }
            primitives[2 * MaxJoints].SetPosition(moving);

            SetPositionLinearAxis(p);
        }
    }
}
