/*
 * Models a two-axis Cartesian robot with one horizontal travel and a vertical stroke, as collision
 * meshes that follow the axis values. Init reads offsets and optional variable-joint dimensions
 * from an XML configuration file and loads the joint meshes from its folder. SetPosition then
 * chains translations from the base pose through the X travel and the Z stroke, placing either one
 * mesh per joint or three pieces stretched along an axis for joints 0 and 2. TestCollision and
 * TestIntersectionSegment work on the placed meshes under the instance lock, and Draw renders the
 * set that m_bVariableJoints chooses.
 */
using OpenTK;
using RobotControl.Visualization.Material;
using RobotControl.DataTypes;
using RobotControl.Visualization;
using System;
using System.IO;
using System.Xml;
using System.Collections.Generic;
using System.Reflection;
using System.Xml.Serialization;
using System.Windows.Forms;
using System.Globalization;
using log4net;
using Vector3 = RobotControl.DataTypes.Vector3;

namespace CollisionDetection
{
    /// <summary>
    /// Joint 1, the carriage, always uses the single mesh primitives[1]; only joints 0 and 2 can be
    /// split into pieces.
    /// </summary>
    public class CollisionObjectRobotCartesian2AxisLine : CollisionObject
    {

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Fields

        // Meshes of variable joints
        bool m_bVariableJoints;
        /// <summary>
        /// Joint 0 pieces, loaded from Joint0_1.obj to Joint0_3.obj and laid along X at 0,
        /// LengthX0/2 and LengthX0.
        /// </summary>
        CollisionPrimitiveMesh[] m_VariableJoint0;
        /// <summary>
        /// SetPosition uses these offsets in both modes; they stay 0 unless a VariableJoints
        /// element assigned them.
        /// </summary>
        float m_OffsetX0;
        float m_OffsetY0;
        float m_OffsetZ0;
        float m_LengthX0;

        /// <summary>
        /// Joint 2 pieces, laid along Z over LengthZ2. Only the first three slots are created and
        /// the others stay null, which Draw skips.
        /// </summary>
        CollisionPrimitiveMesh[] m_VariableJoint2;
        float m_OffsetX2;
        float m_OffsetY2;
        float m_OffsetZ2;
        float m_LengthZ2;

        /// <summary>
        /// Translations written into column 3 of transMat by the constructor; only the first three
        /// entries are used there.
        /// </summary>
        private Vector3[] dist = new Vector3[8];


        /// <summary>
        /// Starting values, replaced by the Kinematic element's xOffset, yOffset and zOffset
        /// attributes in Init.
        /// </summary>
        Vector3 cartOffset = new Vector3(50f, 50f, 50f);

        #endregion

        #region Constructors

        /// <summary>
        /// Fixes the primitive order used by index elsewhere: 0 to 2 for the meshes named _A0 to
        /// _A2, 3 for the tool, then three pairs of linear-axis meshes, so externalAxisFirstIdx is
        /// 4.
        /// </summary>
        public CollisionObjectRobotCartesian2AxisLine(string nm, string ty)
        {
            name = nm;
            type = ty;
            for (int i = 0; i < 3; i++)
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

            m_VariableJoint0 = new CollisionPrimitiveMesh[3];
            for (int i = 0; i < 3; i++)
            {
                m_VariableJoint0[i] = new CollisionPrimitiveMesh(name + "_A0_" + (i + 1));
            }
            m_VariableJoint2 = new CollisionPrimitiveMesh[9];
            for (int i = 0; i < 3; i++)
            {
                m_VariableJoint2[i] = new CollisionPrimitiveMesh(name + "_A2_" + (i + 1));
            }

            dist[0] = new Vector3(0.0, 0.0, 205.0);
            dist[1] = new Vector3(0.0, 0.0, 0.0);
            dist[2] = new Vector3(0.0, 0.0, 350.0);
            dist[3] = new Vector3(0.0, 0.0, 0.0);

            // Only the first three transMat entries get dist[i] in column 3 here; Init resets the
            // first four to fresh matrices when a Kinematic element is present.
            for (int i = 0; i < 3; i++)
            {
                transMat[i] = new Matrix44();
                transMat[i].SetColumnVector(3, dist[i]);
            }
        }

        #endregion

        #region Module Functions

        /// <summary>
        /// Parses the configuration, then loads the meshes from the configuration file's folder. A
        /// missing file is logged and returns before base.Init. Any exception while reading or
        /// loading is logged, the rest of the try block is skipped, and base.Init still runs.
        /// </summary>
        public override void Init(string fn)
        {
            if (!File.Exists(fn))
            {
                log.Error("Could not read robot configuration file: file does not exist");
                return;
            }

            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(fn);
                reader.MoveToContent();
                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        // A missing offset attribute makes float.Parse throw, which ends the read
                        // through the outer catch before any mesh is loaded.
                        if (reader.Name.Equals("Kinematic"))
                        {
                            cartOffset.x = float.Parse(reader.GetAttribute("xOffset"), CultureInfo.InvariantCulture);
                            cartOffset.y = float.Parse(reader.GetAttribute("yOffset"), CultureInfo.InvariantCulture);
                            cartOffset.z = float.Parse(reader.GetAttribute("zOffset"), CultureInfo.InvariantCulture);

                            for (int i = 0; i < 4; i++)
                            {
                                transMat[i] = new Matrix44();
                            }
                        }

                        else if (reader.Name.Equals("VariableJoints"))
                        {
                            // Variable-joint mode is switched on only if all eight attributes
                            // parse. A failure is logged and leaves single meshes for joints 0 and
                            // 2, while fields parsed before it keep their values.
                            string OffsetX0 = reader.GetAttribute("OffsetX0");
                            string OffsetY0 = reader.GetAttribute("OffsetY0");
                            string OffsetZ0 = reader.GetAttribute("OffsetZ0");
                            string LengthX0 = reader.GetAttribute("LengthX0");
                            string OffsetX2 = reader.GetAttribute("OffsetX2");
                            string OffsetY2 = reader.GetAttribute("OffsetY2");
                            string OffsetZ2 = reader.GetAttribute("OffsetZ2");
                            string LengthZ2 = reader.GetAttribute("LengthZ2");

                            try
                            {
                                m_OffsetX0 = float.Parse(OffsetX0, CultureInfo.InvariantCulture);
                                m_OffsetY0 = float.Parse(OffsetY0, CultureInfo.InvariantCulture);
                                m_OffsetZ0 = float.Parse(OffsetZ0, CultureInfo.InvariantCulture);
                                m_LengthX0 = float.Parse(LengthX0, CultureInfo.InvariantCulture);
                                m_OffsetX2 = float.Parse(OffsetX2, CultureInfo.InvariantCulture);
                                m_OffsetY2 = float.Parse(OffsetY2, CultureInfo.InvariantCulture);
                                m_OffsetZ2 = float.Parse(OffsetZ2, CultureInfo.InvariantCulture);
                                m_LengthZ2 = float.Parse(LengthZ2, CultureInfo.InvariantCulture);

                                m_bVariableJoints = true;
                            }
                            catch (Exception ex)
                            {
                                log.ErrorFormat("CollisionObjectRobotCartesian2AxisLine: VariableJoints tag ill-formed: {0}", ex.Message);
                                m_bVariableJoints = false;
                            }

                        }
                    }
                }
                reader.Close();

                string[] strs = fn.Split('\\');
                int n = strs[strs.Length - 1].Length;
                string path = fn.Remove(fn.Length - n);

                string fileName = "";

                if (m_bVariableJoints)
                {
                    // Joint 0
                    for (int i = 0; i < 3; i++)
                    {
                        // A piece file that does not exist is skipped without a message.
                        string path2 = Path.GetFullPath(path + "Joint0_" + (i + 1) + ".obj");
                        if (File.Exists(path2))
                        {
                            m_VariableJoint0[i].LoadFromFile(path2);
                        }
                    }
                }
                else
                {
                    // Without variable joints, Joint0.obj and Joint2.obj fill primitives[0] and
                    // primitives[2]; Joint1.obj is loaded in both modes.
                    fileName = path + "Joint0.obj";
                    ((CollisionPrimitiveMesh)primitives[0]).LoadFromFile(fileName);
                }

                // Joint 1
                fileName = path + "Joint1.obj";
                ((CollisionPrimitiveMesh)primitives[1]).LoadFromFile(fileName);

                if (m_bVariableJoints)
                {
                    // Joint 2
                    for (int i = 0; i < 3; i++)
                    {
                        string path2 = Path.GetFullPath(path + "Joint2_" + (i + 1) + ".obj");
                        if (File.Exists(path2))
                        {
                            m_VariableJoint2[i].LoadFromFile(path2);
                        }
                    }
                }
                else
                {
                    fileName = path + "Joint2.obj";
                    ((CollisionPrimitiveMesh)primitives[2]).LoadFromFile(fileName);
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", ex.Message);
            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }

            // Runs whenever the file exists, even after a logged failure.
            base.Init(fn);
        }

        /// <summary>
        /// Marks this object's primitives that touch any primitive of co, and testing against
        /// itself marks nothing. Results are reported only through flagCollisionOccured, and the
        /// return value is 0 on every path.
        /// </summary>
        public override int TestCollision(CollisionObject co)
        {
            lock (this)
            {
                int nrOfBoxes = co.primitives.Count;

                bool bIsStatic = false;

                if (co.Equals(this))
                {
                    bIsStatic = true;
                }

                for (int i = 0; i < nrOfBoxes; i++)
                {
                    for (int j = 0; j < primitives.Count; j++)
                    {
                        if (!bIsStatic)
                        {
                            if (primitives[j].TestCollision(co.primitives[i]) > 0)
                            {
                                primitives[j].flagCollisionOccured = true;
                            }
                        }
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Returns -1 if the segment hits nothing, 1, 2 or 3 for the nearest joint 0, 1 or 2, or a
        /// linear-axis mesh index. A hit is a non-negative distance, and a candidate wins only when
        /// strictly nearer. intsectp changes only when a hit is accepted.
        /// </summary>
        public override int TestIntersectionSegment(Vector3 start, Vector3 end, ref Vector3 intsectp)
        {
            int intersected = -1;
            double dist;
            double minDist = double.MaxValue;
            Vector3 intpoint = new Vector3();

            lock (this)
            {
                if (m_bVariableJoints)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        dist = m_VariableJoint0[i].TestIntersectionWithSegment(start, end, ref intpoint);
                        if (dist >= 0.0)
                        {
                            if (dist < minDist)
                            {
                                intersected = 1;
                                minDist = dist;
                                intsectp = intpoint;
                            }
                        }
                    }
                }
                else
                {
                    dist = primitives[0].TestIntersectionWithSegment(start, end, ref intpoint);
                    if (dist >= 0.0)
                    {
                        if (dist < minDist)
                        {
                            intersected = 1;
                            minDist = dist;
                            intsectp = intpoint;
                        }
                    }
                }

                // The carriage mesh primitives[1] is tested in both modes.
                dist = primitives[1].TestIntersectionWithSegment(start, end, ref intpoint);
                if (dist >= 0.0)
                {
                    if (dist < minDist)
                    {
                        intersected = 2;
                        minDist = dist;
                        intsectp = intpoint;
                    }
                }

                if (m_bVariableJoints)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        dist = m_VariableJoint2[i].TestIntersectionWithSegment(start, end, ref intpoint);
                        if (dist >= 0.0)
                        {
                            if (dist < minDist)
                            {
                                intersected = 3;
                                minDist = dist;
                                intsectp = intpoint;
                            }
                        }
                    }
                }
                else
                {
                    dist = primitives[2].TestIntersectionWithSegment(start, end, ref intpoint);
                    if (dist >= 0.0)
                    {
                        if (dist < minDist)
                        {
                            intersected = 3;
                            minDist = dist;
                            intsectp = intpoint;
                        }
                    }
                }


                // Only the first mesh of each linear-axis pair is tested, for axes flagged linear
                // and not independent. Its index (4, 6 or 8 here) is the code returned, apart from
                // the joint codes 1 to 3.
                for (int i = 0; i < nrOfExternalAxis; i++)
                {
                    if (flagLinearAxis[i] && !flagExtAxisIndependent[i])
                    {
                        dist = primitives[externalAxisFirstIdx + 2 * i].TestIntersectionWithSegment(start, end, ref intpoint);
                        if (dist >= 0.0)
                        {
                            if (dist < minDist)
                            {
                                intersected = externalAxisFirstIdx + 2 * i;
                                minDist = dist;
                                intsectp = intpoint;
                            }
                        }
                    }
                }
            }
            return intersected;
        }
        #endregion

        #region robot specific

        /// <summary>
        /// Places the joint meshes according to the given robot state
        /// </summary>
        /// <param name="p">robot state with the axis values</param>
        public override void SetPosition(RobotState p)
        {
            // Base pose, adjusted by AddLinearAxisPositionOffset from p.axis before any joint is
            // placed.
            Matrix44 mat = Matrix44.FromOpenGLConvention(OffsetTrans, OffsetOri);

            AddLinearAxisPositionOffset(p.axis, ref mat);
            // This shift and transMat[0] are adjacent in the product, so their offsets cancel and
            // the carriage moves by (px, 0, 0). transMat[1] then adds (0, 0, −pz), which puts
            // joint 2 at (px, 0, −pz) from the adjusted base.
            Matrix44 offsetMatrix = new Matrix44();
            offsetMatrix[0, 3] = -m_OffsetX0;
            offsetMatrix[1, 3] = m_OffsetY0;
            offsetMatrix[2, 3] = -m_OffsetZ0;
            mat = offsetMatrix * mat;

            // axis[1] is the vertical stroke, and a positive value moves joint 2 toward negative
            // Z. For px = 300 and pz = 120, joint 2 sits at (300, 0, −120).
            float px = (float)p.axis[0];
            float pz = (float)p.axis[1];

            // Joint 0 pieces are placed before transMat[0], so they do not follow px. For LengthX0
            // = 800, piece 0 is at x = 0, piece 2 is at x = 800, and piece 1 is at x = 400 with X
            // scaled by 800.
            if (m_bVariableJoints)
            {
                // m_VariableJoint0[0]
                Matrix44 m0 = new Matrix44();
                m0.SetTranslation(0.0f, 0.0f, 0.0f);
                m_VariableJoint0[0].SetPosition(m0 * mat);
                
                // m_VariableJoint0[2]
                Matrix44 m1 = new Matrix44();
                m1.SetTranslation(m_LengthX0, 0.0f, 0.0f);
                m_VariableJoint0[2].SetPosition(m1 * mat);

                // m_VariableJoint0[1]
                Matrix44 m2 = new Matrix44();
                m2.SetTranslation(0.5f * m_LengthX0, 0.0f, 0.0f);
                Matrix44 dim2 = new Matrix44();
                dim2[0, 0] = m_LengthX0;
                m_VariableJoint0[1].SetPosition(dim2 * m2 * mat);
            }
            else
            {
                ((CollisionPrimitiveMesh)primitives[0]).SetPosition(mat);
            }
            // The carriage mesh primitives[1] follows px in both modes.
            transMat[0].SetTranslation(m_OffsetX0 + px, -m_OffsetY0, m_OffsetZ0);
            mat = transMat[0] * mat;
            ((CollisionPrimitiveMesh)primitives[1]).SetPosition(mat);

            transMat[1].SetTranslation(0.0f, 0.0f, -pz);
            mat = transMat[1] * mat;

            // Joint 2 pieces sit at −OffsetX2 and −OffsetY2, and along Z at OffsetZ2, OffsetZ2 +
            // LengthZ2/2 and OffsetZ2 + LengthZ2 with the middle piece scaled by LengthZ2. They
            // follow both px and pz.
            if (m_bVariableJoints)
            {
                // m_VariableJoint2[0]
                Matrix44 m0 = new Matrix44();
                m0.SetTranslation(-m_OffsetX2, -m_OffsetY2, m_OffsetZ2);
                m_VariableJoint2[0].SetPosition(m0 * mat);

                // m_VariableJoint2[2]
                Matrix44 m1 = new Matrix44();
                m1.SetTranslation(-m_OffsetX2, -m_OffsetY2, m_OffsetZ2 + m_LengthZ2);
                m_VariableJoint2[2].SetPosition(m1 * mat);

                // m_VariableJoint2[1]
                Matrix44 m2 = new Matrix44();
                m2.SetTranslation(-m_OffsetX2, -m_OffsetY2, m_OffsetZ2 + 0.5f*m_LengthZ2);
                Matrix44 dim2 = new Matrix44();
                dim2[2, 2] = m_LengthZ2;
                m_VariableJoint2[1].SetPosition(dim2 * m2 * mat);
            }
            else
            {
                ((CollisionPrimitiveMesh)primitives[2]).SetPosition(mat);
            }


            // Linear-axis meshes are handled last, from the same robot state.
            SetPositionLinearAxis(p);
        }

        #endregion


        #region Draw Function

        /// <summary>
        /// Draws the current CollisionPrimitives to the screen
        /// </summary>
        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            // In variable mode the piece arrays stand in for primitives[0] and primitives[2], and
            // null slots are skipped. Of the primitives list only the carriage is drawn, so the
            // tool and linear-axis meshes are not shown. Otherwise every primitive is drawn.
            if (m_bVariableJoints)
            {
                foreach (CollisionPrimitiveMesh col in m_VariableJoint0)
                {
                    col?.Draw(trafoBuffer, modelToWorld);
                }
                foreach (CollisionPrimitiveMesh col in m_VariableJoint2)
                {
                    col?.Draw(trafoBuffer, modelToWorld);
                }
                primitives[1]?.Draw(trafoBuffer, modelToWorld);
            }
            else
            {
                foreach (CollisionPrimitive prim in primitives)
                {
                    prim?.Draw(trafoBuffer, modelToWorld);
                }
            }
        }

        #endregion
    }
}
