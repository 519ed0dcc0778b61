/*
 * Models a two-axis Cartesian robot whose carriage moves in a plane, as collision meshes that
 * follow the axis values. Init reads offsets and optional variable-joint dimensions from an XML
 * configuration file and loads the joint meshes from the same folder. SetPosition then chains
 * translations from the base pose through the X travel to the Y travel, placing either one mesh
 * per joint or a grid of scaled pieces. TestCollision and TestIntersectionSegment work on the
 * placed meshes under the instance lock, and Draw renders whichever mesh set m_bVariableJoints
 * selects, so Init has to run before the others give meaningful results.
 */
using OpenTK;
using RobotControl.Visualization.Material;
using RobotControl.DataTypes;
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
    /// Keeps two mesh sets, the primitives list and the variable-joint piece arrays;
    /// m_bVariableJoints decides which of them SetPosition places, TestIntersectionSegment searches
    /// and Draw renders for joints 0 and 1.
    /// </summary>
    public class CollisionObjectRobotCartesian2AxisPlane : CollisionObject
    {

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Fields

        // Meshes of variable joints
        bool m_bVariableJoints;
        /// <summary>
        /// Nine pieces of joint 0, loaded from Joint0_1.obj to Joint0_9.obj and placed by
        /// SetPosition on a 3×3 grid whose X positions are 0, LengthX0/2 and LengthX0 and whose Y
        /// positions are 0, LengthY0/2 and LengthY0.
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
        float m_LengthY0;
        /// <summary>
        /// Joint 1 pieces: only the first three slots are created and positioned, along Y at 0,
        /// LengthY0/2 and LengthY0. The remaining slots stay null, and Draw skips them.
        /// </summary>
        CollisionPrimitiveMesh[] m_VariableJoint1;
        float m_OffsetX1;
        float m_OffsetY1;
        float m_OffsetZ1;

        /// <summary>
        /// Translations written into column 3 of transMat by the constructor; only the first four
        /// entries are set.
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
        /// Builds the primitive list in a fixed order that the other methods index into: 0 to 3 for
        /// the meshes named _A0 to _A3, 4 for the tool, then three pairs of linear-axis meshes.
        /// </summary>
        public CollisionObjectRobotCartesian2AxisPlane(string nm, string ty)
        {
            name = nm;
            type = ty;
            for (int i = 0; i < 4; i++)
            {
                primitives.Add(new CollisionPrimitiveMesh(name + "_A" + i));
            }
            primitives.Add(new CollisionPrimitiveMesh(name + "_Tool"));
            // Read before the axis meshes are added, so it is 5 here and points at the first mesh
            // of the first linear-axis pair.
            externalAxisFirstIdx = primitives.Count;
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_2"));

            m_VariableJoint0 = new CollisionPrimitiveMesh[9];
            for( int i=0; i<9; i++ )
            {
                m_VariableJoint0[i] = new CollisionPrimitiveMesh(name + "_A0_" + (i+1));
            }

            m_VariableJoint1 = new CollisionPrimitiveMesh[9];
            for (int i = 0; i < 3; i++)
            {
                m_VariableJoint1[i] = new CollisionPrimitiveMesh(name + "_A1_" + (i + 1));
            }

            dist[0] = new Vector3(0.0, 0.0, 205.0);
            dist[1] = new Vector3(0.0, 0.0, 0.0);
            dist[2] = new Vector3(0.0, 0.0, 350.0);
            dist[3] = new Vector3(0.0, 0.0, 0.0);

            // Each of the first four transMat entries starts as a fresh matrix with dist[i] in
            // column 3. Init replaces them with fresh matrices when it meets a Kinematic element,
            // and SetPosition sets new translations on transMat[0] and transMat[1] on every call.
            for (int i = 0; i < 4; i++)
            {
                transMat[i] = new Matrix44();
                transMat[i].SetColumnVector(3, dist[i]);
            }
        }

        #endregion

        #region Module Functions

        /// <summary>
        /// Reads the configuration, then loads the meshes from the configuration file's folder. A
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
                        // A missing xOffset, yOffset or zOffset attribute makes float.Parse throw.
                        // That ends the whole read through the outer catch, so no meshes are
                        // loaded.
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

                        else if( reader.Name.Equals("VariableJoints") )
                        {
                            // All eight attributes must parse. Variable-joint mode is switched on
                            // only after the last one succeeds. Any failure is logged and falls
                            // back to the single meshes Joint0.obj and Joint1.obj, while fields
                            // parsed before the failure keep their new values.
                            string OffsetX0 = reader.GetAttribute("OffsetX0");
                            string OffsetY0 = reader.GetAttribute("OffsetY0");
                            string OffsetZ0 = reader.GetAttribute("OffsetZ0");
                            string LengthX0 = reader.GetAttribute("LengthX0");
                            string LengthY0 = reader.GetAttribute("LengthY0");
                            string OffsetX1 = reader.GetAttribute("OffsetX1");
                            string OffsetY1 = reader.GetAttribute("OffsetY1");
                            string OffsetZ1 = reader.GetAttribute("OffsetZ1");

                            try
                            {
                                m_OffsetX0 = float.Parse(OffsetX0, CultureInfo.InvariantCulture);
                                m_OffsetY0 = float.Parse(OffsetY0, CultureInfo.InvariantCulture);
                                m_OffsetZ0 = float.Parse(OffsetZ0, CultureInfo.InvariantCulture);
                                m_LengthX0 = float.Parse(LengthX0, CultureInfo.InvariantCulture);
                                m_LengthY0 = float.Parse(LengthY0, CultureInfo.InvariantCulture);
                                m_OffsetX1 = float.Parse(OffsetX1, CultureInfo.InvariantCulture);
                                m_OffsetY1 = float.Parse(OffsetY1, CultureInfo.InvariantCulture);
                                m_OffsetZ1 = float.Parse(OffsetZ1, CultureInfo.InvariantCulture);

                                m_bVariableJoints = true;
                            }
                            catch (Exception ex)
                            {
                                log.ErrorFormat("CollisionObjectRobotCartesian2AxisPlane: VariableJoints tag ill-formed: {0}", ex.Message);
                                m_bVariableJoints = false;
                            }
                        }
                    }
                }
                reader.Close();

                // Cuts off the text after the last backslash to get the folder with its trailing
                // separator. For C:\cfg\robot.xml the last segment robot.xml has length 9, leaving
                // C:\cfg\. A name with no backslash leaves an empty folder, so the mesh names
                // become relative.
                string[] strs = fn.Split('\\');
                int n = strs[strs.Length - 1].Length;
                string path = fn.Remove(fn.Length - n);

                string fileName = "";

                if (m_bVariableJoints)
                {
                    // Joint 0
                    for (int i = 0; i < 9; i++)
                    {
                        // A piece file that does not exist is skipped without a message, and that
                        // piece gets no loaded geometry.
                        string path2 = Path.GetFullPath(path + "Joint0_" + (i + 1) + ".obj");
                        if (File.Exists(path2))
                        {
                            m_VariableJoint0[i].LoadFromFile(path2);
                        }
                    }
                }
                else
                {
                    // Without variable joints, joints 0 and 1 each use one mesh, kept at
                    // primitives[0] and primitives[1]; Joint2.obj below is loaded in both modes.
                    fileName = path + "Joint0.obj";
                    ((CollisionPrimitiveMesh)primitives[0]).LoadFromFile(fileName);
                }

                if (m_bVariableJoints)
                {
                    // Joint 1
                    for (int i = 0; i < 3; i++)
                    {
                        string path2 = Path.GetFullPath(path + "Joint1_" + (i + 1) + ".obj");
                        if (File.Exists(path2))
                        {
                            m_VariableJoint1[i].LoadFromFile(path2);
                        }
                    }
                }
                else
                {
                    fileName = path + "Joint1.obj";
                    ((CollisionPrimitiveMesh)primitives[1]).LoadFromFile(fileName);
                }

                // Joint 2
                fileName = path + "Joint2.obj";
                ((CollisionPrimitiveMesh)primitives[2]).LoadFromFile(fileName);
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

            // Runs whenever the file exists, even after a read or load failure was logged.
            base.Init(fn);
        }

        /// <summary>
        /// Checks for collision of this and the given object
        /// </summary>
        /// <param name="co">Collided with</param>
        /// <returns>Always 0</returns>
        public override int TestCollision(CollisionObject co)
        {
            // The instance lock is held for the whole pair loop.
            lock (this)
            {
                int nrOfBoxes = co.primitives.Count;

                bool bIsStatic = false;

                // Testing the object against itself flags nothing. Otherwise every primitive of co
                // is tested against every primitive here, and a positive result marks only this
                // object's primitive. Flags are set here, never cleared.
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
        /// Finds the nearest hit of the segment start–end among the joint meshes and the coupled
        /// linear-axis meshes. A hit is a non-negative distance from TestIntersectionWithSegment,
        /// and a candidate replaces the current one only when it is strictly nearer, so on a tie
        /// the group tested first wins. Returns -1 when nothing is hit, 1, 2 or 3 for joints 0, 1
        /// and 2, or a linear-axis mesh index. intsectp is written only for an accepted hit;
        /// otherwise the caller's value is left as it was.
        /// </summary>
        public override int TestIntersectionSegment(Vector3 start, Vector3 end, ref Vector3 intsectp)
        {
            int intersected = -1;
            double dist;
            double minDist = double.MaxValue;
            Vector3 intpoint = new Vector3();

            lock (this)
            {
                // In variable mode joint 0 is tested through its nine pieces, otherwise through
                // primitives[0]; either way a hit reports code 1.
                if( m_bVariableJoints )
                {
                    for (int i = 0; i < 9; i++)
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

                if (m_bVariableJoints)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        dist = m_VariableJoint1[i].TestIntersectionWithSegment(start, end, ref intpoint);
                        if (dist >= 0.0)
                        {
                            if (dist < minDist)
                            {
                                intersected = 2;
                                minDist = dist;
                                intsectp = intpoint;
                            }
                        }
                    }
                }
                else
                {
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
                }

                // Joint 2 always uses primitives[2], in both modes.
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

                // Only the first mesh of each linear-axis pair is tested, and only for axes
                // flagged linear and not independent. The code returned is that mesh's index (5, 7
                // or 9 here), which stays apart from the joint codes 1 to 3.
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
            // Starts from the base pose, and AddLinearAxisPositionOffset receives it by ref
            // together with p.axis before any joint is placed.
            Matrix44 mat = Matrix44.FromOpenGLConvention(OffsetTrans, OffsetOri);

            AddLinearAxisPositionOffset(p.axis, ref mat);

            // Each stage multiplies its local translation onto the left of the running matrix.
            // This shift and transMat[0] sit next to each other in the product, so their X0 and Y0
            // terms cancel, and joint 1 moves by px along X and −OffsetZ1 along Z. transMat[1]
            // then adds py along Y and +OffsetZ1, which puts joint 2 at (px, py, 0) from the
            // adjusted base.
            Matrix44 offsetMatrix = new Matrix44();
            offsetMatrix[0, 3] = -m_OffsetX0;
            offsetMatrix[1, 3] = -m_OffsetY0;
            offsetMatrix[2, 3] = +m_OffsetZ0 - m_OffsetZ1;
            mat = offsetMatrix * mat;

            // axis[0] drives X and axis[1] drives Y. For px = 200 and py = 150, the joint-2 mesh
            // sits 200 along X and 150 along Y from the adjusted base.
            float px = (float)p.axis[0]; 
            float py = (float)p.axis[1];

            // Corner pieces are only translated. Edge and centre pieces also get a scale matrix
            // that holds the length on a diagonal entry, and they sit at half length. For LengthY0
            // = 1000, piece 0 is at y = 0, piece 2 is at y = 1000, and piece 1 is at y = 500 with
            // Y scaled by 1000. All nine are placed before transMat[0] is applied, so they do not
            // follow px.
            if (m_bVariableJoints)
            {
                // m_VariableJoint0[0]
                Matrix44 m0 = new Matrix44();
                m0.SetTranslation(0.0f, 0.0f, 0.0f);
                m_VariableJoint0[0].SetPosition(m0 * mat);

                // m_VariableJoint0[2]
                Matrix44 m1 = new Matrix44();
                m1.SetTranslation(0.0f, m_LengthY0, 0.0f);
                m_VariableJoint0[2].SetPosition(m1 * mat);

                // m_VariableJoint0[1]
                Matrix44 m2 = new Matrix44();
                m2.SetTranslation(0.0f, 0.5f * m_LengthY0, 0.0f);
                Matrix44 dim2 = new Matrix44();
                dim2[1, 1] = m_LengthY0;
                m_VariableJoint0[1].SetPosition(dim2 * m2 * mat);

                // m_VariableJoint0[3]
                Matrix44 m3 = new Matrix44();
                m3.SetTranslation(0.5f*m_LengthX0, 0.0f, 0.0f);
                Matrix44 dim3 = new Matrix44();
                dim3[0, 0] = m_LengthX0;
                m_VariableJoint0[3].SetPosition(dim3 * m3 * mat);

                // m_VariableJoint0[4]
                Matrix44 m5 = new Matrix44();
                m5.SetTranslation(0.5f * m_LengthX0, 0.5f * m_LengthY0, 0.0f);
                Matrix44 dim5 = new Matrix44();
                dim5[0, 0] = m_LengthX0;
                dim5[1, 1] = m_LengthY0;
                m_VariableJoint0[4].SetPosition(dim5 * m5 * mat);

                // m_VariableJoint0[5]
                Matrix44 m7 = new Matrix44();
                m7.SetTranslation(0.5f * m_LengthX0, m_LengthY0, 0.0f);
                Matrix44 dim7 = new Matrix44();
                dim7[0, 0] = m_LengthX0;
                m_VariableJoint0[5].SetPosition(dim7 * m7 * mat);

                // m_VariableJoint0[6]
                Matrix44 m10 = new Matrix44();
                m10.SetTranslation(m_LengthX0, 0.0f, 0.0f);
                m_VariableJoint0[6].SetPosition(m10 * mat);

                // m_VariableJoint0[7]
                Matrix44 m11 = new Matrix44();
                m11.SetTranslation(m_LengthX0, 0.5f * m_LengthY0, 0.0f);
                Matrix44 dim11 = new Matrix44();
                dim11[1, 1] = m_LengthY0;
                m_VariableJoint0[7].SetPosition(dim11 * m11 * mat);

                // m_VariableJoint0[8]
                Matrix44 m13 = new Matrix44();
                m13.SetTranslation(m_LengthX0, m_LengthY0, 0.0f);
                m_VariableJoint0[8].SetPosition(m13 * mat);

            }
            else
            {
                ((CollisionPrimitiveMesh)primitives[0]).SetPosition(mat);
            }
            transMat[0].SetTranslation(m_OffsetX0+px, m_OffsetY0, -m_OffsetZ0);
            mat = transMat[0] * mat;

            // Joint 1 pieces sit at −OffsetX1 and −OffsetY1, raised by OffsetZ1, and along Y at 0,
            // LengthY0/2 and LengthY0. They follow px but not py.
            if (m_bVariableJoints)
            {
                // m_VariableJoint1[0] 
                Matrix44 m0 = new Matrix44();
                m0.SetTranslation(-m_OffsetX1, -m_OffsetY1, m_OffsetZ1);
                m_VariableJoint1[0].SetPosition(m0 * mat);

                // m_VariableJoint1[2]
                Matrix44 m1 = new Matrix44();
                m1.SetTranslation(-m_OffsetX1, -m_OffsetY1 + m_LengthY0, m_OffsetZ1);
                m_VariableJoint1[2].SetPosition(m1 * mat);

                // m_VariableJoint1[1]
                Matrix44 m2 = new Matrix44();
                m2.SetTranslation(-m_OffsetX1, -m_OffsetY1 + 0.5f * m_LengthY0, m_OffsetZ1);
                Matrix44 dim2 = new Matrix44();
                dim2[1, 1] = m_LengthY0;
                m_VariableJoint1[1].SetPosition(dim2 * m2 * mat);

            }
            else
            {
                ((CollisionPrimitiveMesh)primitives[1]).SetPosition(mat);
            }
            // axis[1] enters only here, so of the joint meshes only the joint-2 mesh follows py.
            transMat[1].SetTranslation(0.0f, py, m_OffsetZ1);
            mat = transMat[1] * mat;
            ((CollisionPrimitiveMesh)primitives[2]).SetPosition(mat);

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
            // In variable mode the piece arrays stand in for primitives[0] and primitives[1], and
            // null slots are skipped. Of the primitives list only joint 2 is drawn, so the tool
            // and linear-axis meshes are not shown. Otherwise every primitive is drawn.
            if (m_bVariableJoints)
            {
                foreach (CollisionPrimitiveMesh col in m_VariableJoint0)
                {
                    col?.Draw(trafoBuffer, modelToWorld);
                }
                foreach (CollisionPrimitiveMesh col in m_VariableJoint1)
                {
                    col?.Draw(trafoBuffer, modelToWorld);
                }
                primitives[2]?.Draw(trafoBuffer, modelToWorld);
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
