/*
 * Builds the collision model of a three-axis gantry from a fixed set of mesh primitives: four
 * joints, a tool and six linear-axis meshes. Optional multi-part meshes replace joints 0, 1 and 3
 * when the configuration file has a VariableJoints element. Init reads offsets and lengths from
 * that XML file, loads the .obj meshes from the same folder and then calls the base class.
 * SetPosition chains translation matrices from the base offset through the three prismatic axes
 * and places each part along the way; TestCollision, TestIntersectionSegment and Draw then work on
 * those placed parts. m_bVariableJoints, set only by Init, decides in each method whether the
 * single joint meshes or the part arrays are used.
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
    /// Robot derived from the 3 axis cartesian robot
    /// </summary>
    public class CollisionObjectRobotCartesian3Axis : CollisionObject
    {
        /// <summary>
        /// Fills primitives in a fixed order that the other methods index into: 0 to 3 are joints
        /// A0 to A3 and 4 is the tool. From externalAxisFirstIdx (5) come two meshes per linear
        /// axis, so axis 1 uses 5 and 6, axis 2 uses 7 and 8, and axis 3 uses 9 and 10.
        /// </summary>
        public CollisionObjectRobotCartesian3Axis(string nm, string ty )
        {
            this.name = nm;
            this.type = ty;

            for (int i = 0; i < 4; i++)
                this.primitives.Add(new CollisionPrimitiveMesh(this.name + "_A" + i));

            this.primitives.Add(new CollisionPrimitiveMesh(this.name + "_Tool"));

            this.externalAxisFirstIdx = this.primitives.Count;
            this.primitives.Add(new CollisionPrimitiveMesh(this.name + "_LinearAxis1_1"));
            this.primitives.Add(new CollisionPrimitiveMesh(this.name + "_LinearAxis1_2"));
            this.primitives.Add(new CollisionPrimitiveMesh(this.name + "_LinearAxis2_1"));
            this.primitives.Add(new CollisionPrimitiveMesh(this.name + "_LinearAxis2_2"));
            this.primitives.Add(new CollisionPrimitiveMesh(this.name + "_LinearAxis3_1"));
            this.primitives.Add(new CollisionPrimitiveMesh(this.name + "_LinearAxis3_2"));

            // Joint 0 uses all nine slots, while joints 1 and 3 allocate nine but fill only the
            // first three; the null-conditional calls in Draw skip the empty slots.
            m_VariableJoint0 = new CollisionPrimitiveMesh[9];
            for (int i = 0; i < 9; i++)
                m_VariableJoint0[i] = new CollisionPrimitiveMesh(this.name + "_A0" + "_" + (i + 1).ToString());
            m_VariableJoint1 = new CollisionPrimitiveMesh[9];
            for (int i = 0; i < 3; i++)
                m_VariableJoint1[i] = new CollisionPrimitiveMesh(this.name + "_A1" + "_" + (i + 1).ToString());
            m_VariableJoint3 = new CollisionPrimitiveMesh[9];
            for (int i = 0; i < 3; i++)
                m_VariableJoint3[i] = new CollisionPrimitiveMesh(this.name + "_A3" + "_" + (i + 1).ToString());

            // Default z offsets between joints, written into the translation column of
            // transMat[0..3]; a Kinematic element in Init replaces these matrices with new ones.
            dist[0] = new Vector3(0.0, 0.0, 205.0);
            dist[1] = new Vector3(0.0, 0.0, 0.0);
            dist[2] = new Vector3(0.0, 0.0, 350.0);
            dist[3] = new Vector3(0.0, 0.0, 0.0);

            for (int i = 0; i < 4; i++)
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
            // A missing file returns before base.Init, so the base class is not initialised from
            // this file either.
            if (File.Exists(fn) == false)
            {
                log.Error("Could not read robot configuration file: file does not exist");
                return;
            }

            System.Xml.XmlTextReader reader = null;
            try
            {
                reader = new System.Xml.XmlTextReader(fn);
                // With no resolver, DTDs and external entities referenced by the file are not
                // fetched.
                reader.XmlResolver = null;
                reader.MoveToContent();
                
                while (reader.Read())
                {
                    if (reader.NodeType == System.Xml.XmlNodeType.Element)
                    {
                        // float.Parse throws on a missing attribute (null) or a malformed number.
                        // That exception leaves through the outer catch, so no meshes are loaded,
                        // but base.Init still runs.
                        if (reader.Name == "Kinematic")
                        {
                            this.cartOffset.x = float.Parse( reader.GetAttribute("xOffset"), System.Globalization.CultureInfo.InvariantCulture );
                            this.cartOffset.y = float.Parse(reader.GetAttribute("yOffset"), System.Globalization.CultureInfo.InvariantCulture);
                            this.cartOffset.z = float.Parse(reader.GetAttribute("zOffset"), System.Globalization.CultureInfo.InvariantCulture);

                            // Replacing the matrices drops the constructor's dist translations;
                            // SetPosition sets the translations of transMat[0..2] again on every
                            // call.
                            for (int i = 0; i < 4; i++)
                                transMat[i] = new Matrix44();
                        }
                        if (reader.Name == "VariableJoints")
                        {
                            // All twelve attributes are read first and parsed together, so one
                            // missing or malformed value turns off part mode for the whole robot.
                            string ox0 = reader.GetAttribute("OffsetX0");
                            string oy0 = reader.GetAttribute("OffsetY0");
                            string oz0 = reader.GetAttribute("OffsetZ0");
                            string lx0 = reader.GetAttribute("LengthX0");
                            string ly0 = reader.GetAttribute("LengthY0");                            
                            
                            string ox1 = reader.GetAttribute("OffsetX1");
                            string oy1 = reader.GetAttribute("OffsetY1");
                            string oz1 = reader.GetAttribute("OffsetZ1");                            
                            
                            string ox3 = reader.GetAttribute("OffsetX3");
                            string oy3 = reader.GetAttribute("OffsetY3");
                            string oz3 = reader.GetAttribute("OffsetZ3");
                            string lz3 = reader.GetAttribute("LengthZ3");

                            // Values parsed before a failing one keep their new contents even
                            // though m_bVariableJoints ends up false.
                            try
                            {
                                m_OffsetX0 = float.Parse(ox0, CultureInfo.InvariantCulture);
                                m_OffsetY0 = float.Parse(oy0, CultureInfo.InvariantCulture);
                                m_OffsetZ0 = float.Parse(oz0, CultureInfo.InvariantCulture);
                                m_LengthX0 = float.Parse(lx0, CultureInfo.InvariantCulture);
                                m_LengthY0 = float.Parse(ly0, CultureInfo.InvariantCulture);

                                m_OffsetX1 = float.Parse(ox1, CultureInfo.InvariantCulture);
                                m_OffsetY1 = float.Parse(oy1, CultureInfo.InvariantCulture);
                                m_OffsetZ1 = float.Parse(oz1, CultureInfo.InvariantCulture);

                                m_OffsetX3 = float.Parse(ox3, CultureInfo.InvariantCulture);
                                m_OffsetY3 = float.Parse(oy3, CultureInfo.InvariantCulture);
                                m_OffsetZ3 = float.Parse(oz3, CultureInfo.InvariantCulture);
                                m_LengthZ3 = float.Parse(lz3, CultureInfo.InvariantCulture);

                                m_bVariableJoints = true;
                            }
                            catch (Exception ex)
                            {
                                log.ErrorFormat("CollisionObjectRobotCartesian3Axis: VariableJoints tag ill-formed: {0}", ex.Message);
                                m_bVariableJoints = false;
                            }

                        }
                    }
                } 

                reader.Close();

                // now try to load the meshes
                string[] names = fn.Split('\\');
                // Strips the file name to get the folder with its trailing backslash: for
                // C:\cfg\robot.xml the last segment robot.xml has 9 characters, and removing them
                // leaves C:\cfg\. A path without backslashes leaves an empty prefix, so the mesh
                // names become bare file names.
                int namesize = names[names.Length - 1].Length;
                string path_only = fn.Remove(fn.Length - namesize);
                string meshname;

                // In part mode a missing Joint0_n.obj is skipped and leaves that part without a
                // mesh; in single mode Joint0.obj goes into primitives[0] with no existence check.
                if (m_bVariableJoints)
                {
                    for (int i = 0; i < 9; i++)
                    {
                        string fname = System.IO.Path.GetFullPath(path_only + "Joint0_" + (i + 1).ToString() + ".obj");
                        if (File.Exists(fname))
                            m_VariableJoint0[i].LoadFromFile(fname);
                    }
                }
                else
                {
                    meshname = path_only + "Joint0.obj";
                    (this.primitives[0] as CollisionPrimitiveMesh).LoadFromFile(meshname);
                }
                
                if (m_bVariableJoints)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        string fname = System.IO.Path.GetFullPath(path_only + "Joint1_" + (i + 1).ToString() + ".obj");
                        if (File.Exists(fname))
                            m_VariableJoint1[i].LoadFromFile(fname);
                    }
                }
                else
                {
                    meshname = path_only + "Joint1.obj";
                    (this.primitives[1] as CollisionPrimitiveMesh).LoadFromFile(meshname);
                }

                // Joint 2 always uses one mesh, in both modes.
                meshname = path_only + "Joint2.obj";
                (this.primitives[2] as CollisionPrimitiveMesh).LoadFromFile(meshname);

                if (m_bVariableJoints)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        string fname = System.IO.Path.GetFullPath(path_only + "Joint3_" + (i + 1).ToString() + ".obj");
                        if (File.Exists(fname))
                            m_VariableJoint3[i].LoadFromFile(fname);
                    }
                }
                else
                {
                        
                    meshname = path_only + "Joint3.obj";
                    (this.primitives[3] as CollisionPrimitiveMesh).LoadFromFile(meshname);
                }

            }
            catch (Exception ex)
            {
                // Any exception lands here, including one from mesh loading; fields parsed before
                // it keep their values.
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", ex.Message);

            }
            finally
            {
                if (reader != null)
                    reader.Close();
            }

            // Runs whether or not the reading above succeeded, as long as the file exists.
            base.Init(fn);
        }
        /// <summary>
        /// Test collision between this collision object and another one
        /// </summary>
        /// <param name="co"></param>
        /// <returns></returns>
        public override int TestCollision(CollisionObject co)
        {
            // Only this object is locked; co is read without its own lock.
            lock (this)
            {
                int num = co.primitives.Count;
                // When co is this object, every pair test is skipped and nothing is flagged, so a
                // self test never reports a collision.
                bool bTestCompleteCo = false;
                // check if the test was called with the same object
                if(co.Equals(this))
                    bTestCompleteCo = true;

                // Tests every primitive of co against every primitive of this object, including
                // the tool and linear-axis meshes; the part arrays of the variable joints are not
                // in primitives and take no part. A hit sets the flag only on this object's
                // primitive, and flags are never cleared here.
                for (int i = 0; i < num; i++)
                {
                    for (int j = 0; j < this.primitives.Count; j++)
                    {
                        if ( bTestCompleteCo == false && this.primitives[j].TestCollision(co.primitives[i]) > 0)
                            this.primitives[j].flagCollisionOccured = true;
                    }
                }
            }
            // Always returns 0; callers read the results from the flagCollisionOccured flags.
            return 0;
        }
        /// <summary>
        /// Test for intersection with segement
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        /// <param name="intsectp"></param>
        /// <returns></returns>
        public override int TestIntersectionSegment(Vector3 start, Vector3 end, ref Vector3 intsectp)
        {
            // minindex records the nearest hit group. It holds 1 to 4 for joints 0 to 3,
            // externalAxisFirstIdx + 2 * i for linear axis i, and -1 for no hit. intsectp is
            // written only when a closer hit is found, so on -1 the caller's value is left
            // unchanged.
            int minindex = -1;
            double tempdist, mindist = System.Double.MaxValue;
            Vector3 tempintsectp = new Vector3();
            lock (this)
            {
                //find closest (mindist) first intersection point in this object
                if (m_bVariableJoints)
                {
                    for (int i = 0; i < 9; i++)
                    {
                        tempdist = m_VariableJoint0[i].TestIntersectionWithSegment(start, end, ref tempintsectp);
                        // A negative distance counts as a miss for that mesh.
                        if (tempdist >= 0 && tempdist < mindist)
                        {
                            minindex = 1;
                            mindist = tempdist;
                            intsectp = tempintsectp;
                        }
                    }
                }
                else
                {
                    tempdist = primitives[0].TestIntersectionWithSegment(start, end, ref tempintsectp);
                    if (tempdist >= 0 && tempdist < mindist)
                    {
                        minindex = 1;
                        mindist = tempdist;
                        intsectp = tempintsectp;
                    }
                }
                if (m_bVariableJoints)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        tempdist = m_VariableJoint1[i].TestIntersectionWithSegment(start, end, ref tempintsectp);
                        if (tempdist >= 0 && tempdist < mindist)
                        {
                            minindex = 2;
                            mindist = tempdist;
                            intsectp = tempintsectp;
                        }
                    }
                }
                else
                {
                    tempdist = primitives[1].TestIntersectionWithSegment(start, end, ref tempintsectp);
                    if (tempdist >= 0 && tempdist < mindist)
                    {
                        minindex = 2;
                        mindist = tempdist;
                        intsectp = tempintsectp;
                    }
                }


                tempdist = primitives[2].TestIntersectionWithSegment(start, end, ref tempintsectp);
                if (tempdist >= 0 && tempdist < mindist)
                {
                    minindex = 3;
                    mindist = tempdist;
                    intsectp = tempintsectp;
                }
                if (m_bVariableJoints)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        tempdist = m_VariableJoint3[i].TestIntersectionWithSegment(start, end, ref tempintsectp);
                        if (tempdist >= 0 && tempdist < mindist)
                        {
                            minindex = 4;
                            mindist = tempdist;
                            intsectp = tempintsectp;
                        }
                    }
                }
                else
                {
                    tempdist = primitives[3].TestIntersectionWithSegment(start, end, ref tempintsectp);
                    if (tempdist >= 0 && tempdist < mindist)
                    {
                        minindex = 4;
                        mindist = tempdist;
                        intsectp = tempintsectp;
                    }
                }
                // Only the first mesh (_1) of each linear axis is tested, and only for axes
                // flagged linear and not independent. For example, with externalAxisFirstIdx 5,
                // axis index 1 tests primitives[7] and returns 7 on a hit. The tool mesh at index
                // 4 is not tested.
                for (int i = 0; i < this.nrOfExternalAxis; i++)
                {
                    if (this.flagLinearAxis[i] && this.flagExtAxisIndependent[i] == false)
                    {
                        tempdist = primitives[this.externalAxisFirstIdx + 2 * i].TestIntersectionWithSegment(start, end, ref tempintsectp);
                        if (tempdist >= 0 && tempdist < mindist)
                        {
                            minindex = this.externalAxisFirstIdx + 2 * i;
                            mindist = tempdist;
                            intsectp = tempintsectp;
                        }
                    }
                }
            }
            return minindex;
        }
        /// <summary>
        /// Set pose of this collision object
        /// </summary>
        /// <param name="p"></param>
        public override void SetPosition(RobotState p)
        {
            // Each step multiplies a local matrix on the left (local * parent), so the local
            // transform is applied in the frame built up so far.
            Matrix44 matOrthoTemp = Matrix44.FromOpenGLConvention(this.OffsetTrans, this.OffsetOri);

            // The linear-axis offset is added before any joint, so every joint rides on the
            // external axes.
            this.AddLinearAxisPositionOffset(p.axis, ref matOrthoTemp);

            // Moves to the joint 0 origin with negated X and Y and positive Z; transMat[0] below
            // applies the opposite signs, so the two translations cancel and only da0 remains.
            Matrix44 matTrans = new Matrix44();
            matTrans[0, 3] = -m_OffsetX0;
            matTrans[1, 3] = -m_OffsetY0;
            matTrans[2, 3] = m_OffsetZ0;
            matOrthoTemp = matTrans * matOrthoTemp;

            float da0 = (float)p.axis[0];
            float da1 = (float)p.axis[1];
            float da2 = (float)p.axis[2];

            // Joint 0 is a 3 by 3 grid of parts over a LengthX0 by LengthY0 rectangle. Corner
            // parts 0, 2, 6 and 8 are only moved, while edge and centre parts are scaled by the
            // edge length and placed at its midpoint; for example, LengthY0 400 gives part 1 a Y
            // scale of 400 at y = 200.
            if (m_bVariableJoints)
            {
                Matrix44 trans = new Matrix44();
                trans.SetTranslation(0.0f, 0.0f, 0.0f);
                m_VariableJoint0[0].SetPosition(trans * matOrthoTemp);

                trans.SetTranslation(0.0f, m_LengthY0, 0.0f);
                m_VariableJoint0[2].SetPosition(trans * matOrthoTemp);

                Matrix44 trans2 = new Matrix44();
                trans2.SetTranslation(0.0f, 0.5f * m_LengthY0, 0.0f);
                Matrix44 matDeltaLength2 = new Matrix44();
                matDeltaLength2[1, 1] = (double)m_LengthY0;
                // The scale sits leftmost, so it stretches the mesh in its own frame before the
                // mesh is moved to the midpoint.
                m_VariableJoint0[1].SetPosition(matDeltaLength2 * trans2 * matOrthoTemp);

                Matrix44 trans3 = new Matrix44();
                trans3.SetTranslation(0.5f * m_LengthX0, 0.0f, 0.0f);
                Matrix44 matDeltaLength3 = new Matrix44();
                matDeltaLength3[0, 0] = (double)m_LengthX0;
                m_VariableJoint0[3].SetPosition(matDeltaLength3 * trans3 * matOrthoTemp);

                Matrix44 trans4 = new Matrix44();
                trans4.SetTranslation(0.5f * m_LengthX0, 0.5f * m_LengthY0, 0.0f);
                Matrix44 matDeltaLength4 = new Matrix44();
                matDeltaLength4[0, 0] = (double)m_LengthX0;
                matDeltaLength4[1, 1] = (double)m_LengthY0;
                m_VariableJoint0[4].SetPosition(matDeltaLength4 * trans4 * matOrthoTemp);

                Matrix44 trans5 = new Matrix44();
                trans5.SetTranslation(0.5f * m_LengthX0, m_LengthY0, 0.0f);
                Matrix44 matDeltaLength5 = new Matrix44();
                matDeltaLength5[0, 0] = (double)m_LengthX0;
                m_VariableJoint0[5].SetPosition(matDeltaLength5 * trans5 * matOrthoTemp);

                trans.SetTranslation(m_LengthX0, 0.0f, 0.0f);
                m_VariableJoint0[6].SetPosition(trans * matOrthoTemp);
                
                Matrix44 trans6 = new Matrix44();
                trans6.SetTranslation(m_LengthX0, 0.5f * m_LengthY0, 0.0f);
                Matrix44 matDeltaLength6 = new Matrix44();
                matDeltaLength6[1, 1] = (double)m_LengthY0;
                m_VariableJoint0[7].SetPosition(matDeltaLength6 * trans6 * matOrthoTemp);

                trans.SetTranslation(m_LengthX0, m_LengthY0, 0.0f);
                m_VariableJoint0[8].SetPosition(trans * matOrthoTemp);
            }
            else
            {
                (this.primitives[0] as CollisionPrimitiveMesh).SetPosition(matOrthoTemp);
            }


            // Axis 0 travels along X. With OffsetX0 100 and da0 50, the frame moves by -100 and
            // then by +150, a net +50 along X; the Y and Z offsets cancel fully.
            transMat[0].SetTranslation(m_OffsetX0 + da0, m_OffsetY0, -m_OffsetZ0);
            matOrthoTemp = transMat[0] * matOrthoTemp;

            // Joint 1 parts span LengthY0 along Y, the same length as joint 0's frame, and are
            // shifted by the joint 1 offsets with the same sign pattern as joint 0.
            if (m_bVariableJoints)
            {
                Matrix44 trans = new Matrix44();
                trans.SetTranslation(-m_OffsetX1, -m_OffsetY1, m_OffsetZ1);
                m_VariableJoint1[0].SetPosition(trans * matOrthoTemp);

                trans.SetTranslation(-m_OffsetX1, -m_OffsetY1 + m_LengthY0, m_OffsetZ1);
                m_VariableJoint1[2].SetPosition(trans * matOrthoTemp);

                Matrix44 trans2 = new Matrix44();
                trans2.SetTranslation(-m_OffsetX1, -m_OffsetY1 + 0.5f * m_LengthY0, m_OffsetZ1);
                Matrix44 matDeltaLength2 = new Matrix44();
                matDeltaLength2[1, 1] = (double)m_LengthY0;
                m_VariableJoint1[1].SetPosition(matDeltaLength2 * trans2 * matOrthoTemp);
            }
            else
            {
                (this.primitives[1] as CollisionPrimitiveMesh).SetPosition(matOrthoTemp);
            }

            // Axis 1 travels along Y, and joint 2 is placed in the frame that results.
            transMat[1].SetTranslation(0.0f, da1, 0.0f);
            matOrthoTemp = transMat[1] * matOrthoTemp;
            (this.primitives[2] as CollisionPrimitiveMesh).SetPosition(matOrthoTemp);

            // Axis 2 is negated onto Z, so a positive value lowers the joint 3 frame.
            transMat[2].SetTranslation(0.0f, 0.0f, -da2);
            matOrthoTemp = transMat[2] * matOrthoTemp;

            // Joint 3 parts run along Z over LengthZ3: part 0 at the start, part 2 at the end, and
            // part 1 scaled by LengthZ3 at the middle.
            if (m_bVariableJoints)
            {
                Matrix44 trans = new Matrix44();
                trans.SetTranslation(-m_OffsetX3, -m_OffsetY3, m_OffsetZ3);
                m_VariableJoint3[0].SetPosition(trans * matOrthoTemp);

                trans.SetTranslation(-m_OffsetX3, -m_OffsetY3, m_OffsetZ3 + m_LengthZ3);
                m_VariableJoint3[2].SetPosition(trans * matOrthoTemp);

                Matrix44 trans2 = new Matrix44();
                trans2.SetTranslation(-m_OffsetX3, -m_OffsetY3, m_OffsetZ3 + 0.5f * m_LengthZ3);
                Matrix44 matDeltaLength2 = new Matrix44();
                matDeltaLength2[2, 2] = (double)m_LengthZ3;
                m_VariableJoint3[1].SetPosition(matDeltaLength2 * trans2 * matOrthoTemp);
            }
            else
            {
                (this.primitives[3] as CollisionPrimitiveMesh).SetPosition(matOrthoTemp);
            }

            // The base class places the linear-axis meshes last, from the same state.
            this.SetPositionLinearAxis(p);
        }

        /// <summary>
        /// Draw this object
        /// </summary>
        /// <param name="trafoBuffer"></param>
        /// <param name="modelToWorld"></param>
        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            // Part mode draws the part arrays, joint 2 and the tool only, so primitives 0, 1 and 3
            // and the linear-axis meshes are not drawn; single mode draws every primitive.
            if (m_bVariableJoints)
            {
                foreach (var primitive in m_VariableJoint0)
                    primitive?.Draw(trafoBuffer, modelToWorld);
                foreach (var primitive in m_VariableJoint1)
                    primitive?.Draw(trafoBuffer, modelToWorld);
                foreach (var primitive in m_VariableJoint3)
                    primitive?.Draw(trafoBuffer, modelToWorld);
                primitives[2]?.Draw(trafoBuffer, modelToWorld);
                primitives[4]?.Draw(trafoBuffer, modelToWorld);
            }
            else
            {
                foreach (var primitive in primitives)
                    primitive?.Draw(trafoBuffer, modelToWorld);
            }
        }

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Selects single-mesh or part mode in Init, SetPosition, TestIntersectionSegment and Draw;
        /// only Init sets it.
        /// </summary>
        private bool m_bVariableJoints = false;

        // offset for joint 0
        CollisionPrimitiveMesh[] m_VariableJoint0 = null;
        /// <summary>
        /// Offsets and lengths come from the VariableJoints element and stay 0 when it is absent,
        /// so the translations in SetPosition reduce to the axis values alone.
        /// </summary>
        float m_OffsetX0 = 0.0f;
        float m_OffsetY0 = 0.0f;
        float m_OffsetZ0 = 0.0f;
        float m_LengthX0 = 0.0f;
        float m_LengthY0 = 0.0f;

        // offset for joint 1
        CollisionPrimitiveMesh[] m_VariableJoint1 = null;
        float m_OffsetX1 = 0.0f;
        float m_OffsetY1 = 0.0f;
        float m_OffsetZ1 = 0.0f;

        // offset for joint 3
        CollisionPrimitiveMesh[] m_VariableJoint3 = null;
        float m_OffsetX3 = 0.0f;
        float m_OffsetY3 = 0.0f;
        float m_OffsetZ3 = 0.0f;
        float m_LengthZ3 = 0.0f;

        /// <summary>
        /// Only entries 0 to 3 are set, in the constructor.
        /// </summary>
        Vector3[] dist = new Vector3[8];

        Vector3 cartOffset = new Vector3(50.0f, 50.0f, 50.0f);

    }
}
