/*
 * Models a three-axis cartesian gantry as a collision object. The axis meshes sit in the inherited
 * primitives list, and optional arrays of separate segment meshes take the place of axes 0, 1 and
 * 3. Init must run before anything else: it reads the XML configuration, and the outcome of
 * parsing, held in m_bVariableJoints, decides which mesh set gets loaded. SetPosition then places
 * the active set by chaining x, y and z translations onto the base pose. TestIntersectionSegment
 * and Draw branch on the same flag, while TestCollision always works on the primitives list, and
 * both test methods lock the instance.
 */
using System;
using System.IO;
using System.Xml;
using System.Globalization;
using System.Reflection;
using OpenTK;
using log4net;
using RobotControl.Visualization.Material;
using RobotControl.DataTypes;
using Vector3 = RobotControl.DataTypes.Vector3;

namespace CollisionDetection
{
    /// <summary>
    /// The primitives list has a fixed layout that other methods index directly: 0 to 3 are the
    /// axes, 4 is the tool, and each external linear axis j owns the pair starting at
    /// externalAxisFirstIdx + 2 * j.
    /// </summary>
    public class CollisionObjectRobotCartesian1Axis : CollisionObject
    {
        private static readonly ILog log =
            LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Set only when every VariableJoints attribute parses. It stays false by default, so a
        /// file without that element uses the single-mesh axes.
        /// </summary>
        private bool m_bVariableJoints;
        /// <summary>
        /// Base frame segments laid out on a 3 by 3 grid in SetPosition. Grid position ix, iy (each
        /// 0, half or full length) goes to slot 3 * ix + iy.
        /// </summary>
        private CollisionPrimitiveMesh[] m_VariableJoint0;
        /// <summary>
        /// X and Y offsets are subtracted and Z offsets are added when segments are placed.
        /// </summary>
        private float m_OffsetX0;
        private float m_OffsetY0;
        private float m_OffsetZ0;
        /// <summary>
        /// Spans of the base frame. LengthY0 is also reused as the span of the A1 segments.
        /// </summary>
        private float m_LengthX0;
        private float m_LengthY0;

        /// <summary>
        /// Only slots 0 to 2 are created. The remaining six stay null.
        /// </summary>
        private CollisionPrimitiveMesh[] m_VariableJoint1;
        private float m_OffsetX1;
        private float m_OffsetY1;
        private float m_OffsetZ1;

        /// <summary>
        /// Only slots 0 to 2 are created. LengthZ3 stretches slot 1 along Z.
        /// </summary>
        private CollisionPrimitiveMesh[] m_VariableJoint3;
        private float m_OffsetX3;
        private float m_OffsetY3;
        private float m_OffsetZ3;
        private float m_LengthZ3;

        /// <summary>
        /// Per-axis fixed translations used only by the constructor. Entries 4 to 7 keep their
        /// default value.
        /// </summary>
        private Vector3[] dist = new Vector3[8];
        /// <summary>
        /// Subtracted from the requested position in SetPosition. It stays at 50 on each axis
        /// unless a Kinematic element overrides it.
        /// </summary>
        private Vector3 cartOffset = new Vector3(50, 50, 50);

        /// <summary>
        /// Builds the primitive layout in the order that later indices rely on. Inserting an entry
        /// before the external axis primitives would shift externalAxisFirstIdx and every index
        /// derived from it.
        /// </summary>
        public CollisionObjectRobotCartesian1Axis(string nm, string ty)
            : base()
        {
            name = nm;
            type = ty;

            for (int i = 0; i < 4; i++)
            {
                primitives.Add(new CollisionPrimitiveMesh(name + "_A" + i.ToString()));
            }

            primitives.Add(new CollisionPrimitiveMesh(name + "_Tool"));

            // Equals 5 here, so external axis pairs start at 5, 7 and 9.
            externalAxisFirstIdx = primitives.Count;

            // create primitives for the external axis
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_2"));

            // Names run from _A0_1 to _A0_9, matching the Joint0_1 to Joint0_9 files that Init
            // loads into the same slots.
            m_VariableJoint0 = new CollisionPrimitiveMesh[9];
            for (int i = 0; i < 9; i++)
            {
                m_VariableJoint0[i] = new CollisionPrimitiveMesh(name + "_A0_" + (i + 1).ToString());
            }
            // The array length of 9 lets Draw loop all three arrays alike, and its null check
            // skips slots 3 to 8.
            m_VariableJoint1 = new CollisionPrimitiveMesh[9];
            for (int i = 0; i < 3; i++)
            {
                m_VariableJoint1[i] = new CollisionPrimitiveMesh(name + "_A1_" + (i + 1).ToString());
            }
            m_VariableJoint3 = new CollisionPrimitiveMesh[9];
            for (int i = 0; i < 3; i++)
            {
                m_VariableJoint3[i] = new CollisionPrimitiveMesh(name + "_A3_" + (i + 1).ToString());
            }

            dist[0] = new Vector3(0, 0, 205);
            dist[1] = new Vector3(0, 0, 0);
            dist[2] = new Vector3(0, 0, 350);
            dist[3] = new Vector3(0, 0, 0);

            // Each of the four axis transforms gets its translation column from dist. Init
            // replaces these matrices when it finds a Kinematic element.
            for (int i = 0; i < 4; i++)
            {
                transMat[i] = new Matrix44();
                transMat[i].SetColumnVector(3, dist[i]);
            }
        }

        /// <summary>
        /// Parses the configuration, then loads meshes from the folder holding fn. Errors are
        /// logged rather than thrown, so the object stays usable with whatever was loaded before
        /// the failure.
        /// </summary>
        public override void Init(string fn)
        {
            // A missing file returns before base.Init, so the base class is left uninitialised in
            // that case only.
            if (!File.Exists(fn))
            {
                log.Error("Could not read robot configuration file: file does not exist");

                return;
            }

            XmlTextReader textReader = null;
            try
            {
                textReader = new XmlTextReader(fn);
                // With no resolver, external resources referenced by the document are not fetched.
                textReader.XmlResolver = null;
                // Read the file
                textReader.MoveToContent();
                while (textReader.Read())
                {
                    // Read the elements
                    if (textReader.NodeType == XmlNodeType.Element)
                    {
                        // A missing offset attribute makes float.Parse throw. The outer catch then
                        // skips the rest of the file and all mesh loading.
                        if (textReader.Name == "Kinematic")
                        {
                            cartOffset.x = float.Parse(textReader.GetAttribute("xOffset"), CultureInfo.InvariantCulture);
                            cartOffset.y = float.Parse(textReader.GetAttribute("yOffset"), CultureInfo.InvariantCulture);
                            cartOffset.z = float.Parse(textReader.GetAttribute("zOffset"), CultureInfo.InvariantCulture);

                            // Discards the dist translations from the constructor. SetPosition
                            // sets the translation of matrices 0 to 2 on every call anyway.
                            for (int i = 0; i < 4; i++)
                            {
                                transMat[i] = new Matrix44();
                            }
                        }
                        else if (textReader.Name == "VariableJoints")
                        {
                            // GetAttribute returns null for an absent attribute, and float.Parse
                            // rejects it, which the inner catch handles.
                            string cOffsetX0 = textReader.GetAttribute("OffsetX0");
                            string cOffsetY0 = textReader.GetAttribute("OffsetY0");
                            string cOffsetZ0 = textReader.GetAttribute("OffsetZ0");
                            string cLengthX0 = textReader.GetAttribute("LengthX0");
                            string cLengthY0 = textReader.GetAttribute("LengthY0");

                            string cOffsetX1 = textReader.GetAttribute("OffsetX1");
                            string cOffsetY1 = textReader.GetAttribute("OffsetY1");
                            string cOffsetZ1 = textReader.GetAttribute("OffsetZ1");

                            string cOffsetX3 = textReader.GetAttribute("OffsetX3");
                            string cOffsetY3 = textReader.GetAttribute("OffsetY3");
                            string cOffsetZ3 = textReader.GetAttribute("OffsetZ3");
                            string cLengthZ3 = textReader.GetAttribute("LengthZ3");
                            // A failure here only turns segment mode off and reading continues.
                            // Fields parsed before the bad attribute keep their new values.
                            try
                            {
                                m_OffsetX0 = float.Parse(cOffsetX0, CultureInfo.InvariantCulture);
                                m_OffsetY0 = float.Parse(cOffsetY0, CultureInfo.InvariantCulture);
                                m_OffsetZ0 = float.Parse(cOffsetZ0, CultureInfo.InvariantCulture);
                                m_LengthX0 = float.Parse(cLengthX0, CultureInfo.InvariantCulture);
                                m_LengthY0 = float.Parse(cLengthY0, CultureInfo.InvariantCulture);
                                m_OffsetX1 = float.Parse(cOffsetX1, CultureInfo.InvariantCulture);
                                m_OffsetY1 = float.Parse(cOffsetY1, CultureInfo.InvariantCulture);
                                m_OffsetZ1 = float.Parse(cOffsetZ1, CultureInfo.InvariantCulture);
                                m_OffsetX3 = float.Parse(cOffsetX3, CultureInfo.InvariantCulture);
                                m_OffsetY3 = float.Parse(cOffsetY3, CultureInfo.InvariantCulture);
                                m_OffsetZ3 = float.Parse(cOffsetZ3, CultureInfo.InvariantCulture);
                                m_LengthZ3 = float.Parse(cLengthZ3, CultureInfo.InvariantCulture);
                                m_bVariableJoints = true;
                            }
                            catch (Exception e)
                            {
                                log.ErrorFormat("CollisionObjectRobotCartesian1Axis: VariableJoints tag ill-formed: {0}", e.Message);
                                m_bVariableJoints = false;
                            }
                        }
                    }
                }
                // Parsing is finished at this point, and m_bVariableJoints now decides which mesh
                // files are wanted.
                textReader.Close();

                // get meshes for robot	
                string[] filename = fn.Split(new char[] { (char)0x5c });
                // The name after the last separator is removed from fn, leaving the folder path
                // with its trailing separator. If fn has no separator, tmp becomes empty and the
                // mesh names resolve against the working directory.
                int rl = filename[filename.Length - 1].Length;
                string tmp = fn.Remove(fn.Length - rl);
                string retString = "";
                if (m_bVariableJoints)
                {
                    for (int i = 0; i < 9; i++)
                    {
                        // A missing segment file is skipped silently and that slot keeps an empty
                        // mesh.
                        string filenameu = Path.GetFullPath(tmp + "Joint0_" + (i + 1).ToString() + ".obj");
                        if (File.Exists(filenameu))
                        {
                            m_VariableJoint0[i].LoadFromFile(filenameu);
                        }
                    }
                }
                else
                {
                    // Single meshes are loaded without an existence check. A failure here jumps to
                    // the outer catch, so the later joint files are not loaded.
                    retString = tmp + "Joint0.obj";
                    ((CollisionPrimitiveMesh)primitives[0]).LoadFromFile(retString);
                }

                if (m_bVariableJoints)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        string filenameu = Path.GetFullPath(tmp + "Joint1_" + (i + 1).ToString() + ".obj");
                        if (File.Exists(filenameu))
                        {
                            m_VariableJoint1[i].LoadFromFile(filenameu);
                        }
                    }
                }
                else
                {
                    retString = tmp + "Joint1.obj";
                    ((CollisionPrimitiveMesh)primitives[1]).LoadFromFile(retString);
                }

                // Axis A2 has no segment variant and always loads a single mesh.
                retString = tmp + "Joint2.obj";
                ((CollisionPrimitiveMesh)primitives[2]).LoadFromFile(retString);

                if (m_bVariableJoints)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        string filenameu = Path.GetFullPath(tmp + "Joint3_" + (i + 1).ToString() + ".obj");
                        if (File.Exists(filenameu))
                        {
                            m_VariableJoint3[i].LoadFromFile(filenameu);
                        }
                    }
                }
                else
                {
                    retString = tmp + "Joint3.obj";
                    ((CollisionPrimitiveMesh)primitives[3]).LoadFromFile(retString);
                }

            }
            catch (Exception e)
            {
                // Logged rather than rethrown, so construction of the surrounding scene continues.
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", e.Message);
            }
            finally
            {
                if (textReader != null)
                    textReader.Close();
            }

            // Reached after both success and a caught failure.
            base.Init(fn);
        }

        /// <summary>
        /// The result is reported through each own primitive's flagCollisionOccured, and the return
        /// value is always 0. Flags are only set here, never cleared.
        /// </summary>
        public override int TestCollision(CollisionObject co)
        {
            lock (this)
            {
                int count = co.primitives.Count;
                bool flagSelfCollCheck = false;
                // When tested against itself, the inner check below is skipped for every pair, so
                // no flag changes.
                if (co.Equals(this))
                {
                    flagSelfCollCheck = true;
                }
                for (int i = 0; i < count; i++)
                {
                    for (int j = 0; j < primitives.Count; j++)
                    {
                        // self collision
                        if (flagSelfCollCheck == false)
                        {
                            // Every own primitive, including the external axis primitives, is
                            // tested against every primitive of co.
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
        /// Returns 1 to 4 for axes A0 to A3, the primitive index of an external axis, or -1 if
        /// nothing is hit. intsectp changes only when a nearer hit is found.
        /// </summary>
        public override int TestIntersectionSegment(Vector3 start, Vector3 end, ref Vector3 intsectp)
        {
            int idx = -1;
            // This local hides the dist field. A non-negative value counts as a hit and is
            // compared as a distance.
            double dist = -1;
            double mindist = double.MaxValue;
            Vector3 intp = new Vector3();

            lock (this)
            {
                if (m_bVariableJoints)
                {
                    // Every segment is tested, so the nearest hit of the joint is kept.
                    for (int i = 0; i < 9; i++)
                    {
                        dist = m_VariableJoint0[i].TestIntersectionWithSegment(start, end, ref intp);
                        if (dist >= 0 && dist < mindist)
                        {
                            idx = 1;
                            mindist = dist;
                            intsectp = intp;
                        }
                    }
                }
                else
                {
                    dist = primitives[0].TestIntersectionWithSegment(start, end, ref intp);
                    if (dist >= 0 && dist < mindist)
                    {
                        idx = 1;
                        mindist = dist;
                        intsectp = intp;
                    }
                }
                if (m_bVariableJoints)
                {
                    for (int i = 0; i < 3; i++)
                    {
                        // The A1 segments are tested against the best distance found on A0.
                        dist = m_VariableJoint1[i].TestIntersectionWithSegment(start, end, ref intp);
                        if (dist >= 0 && dist < mindist)
                        {
                            idx = 2;
                            mindist = dist;
                            intsectp = intp;
                        }
                    }
                }
                else
                {
                    dist = primitives[1].TestIntersectionWithSegment(start, end, ref intp);
                    if (dist >= 0 && dist < mindist)
                    {
                        idx = 2;
                        mindist = dist;
                        intsectp = intp;
                    }
                }
                // A2 is always the single mesh, whatever the mode.
                dist = primitives[2].TestIntersectionWithSegment(start, end, ref intp);
                if (dist >= 0 && dist < mindist)
                {
                    idx = 3;
                    mindist = dist;
                    intsectp = intp;
                }
                if (m_bVariableJoints)
                {
                    // All three A3 segments are tested, as Draw draws them.
                    for (int i = 0; i < 3; i++)
                    {
                        dist = m_VariableJoint3[i].TestIntersectionWithSegment(start, end, ref intp);
                        if (dist >= 0 && dist < mindist)
                        {
                            idx = 4;
                            mindist = dist;
                            intsectp = intp;
                        }
                    }
                }
                else
                {
                    dist = primitives[3].TestIntersectionWithSegment(start, end, ref intp);
                    if (dist >= 0 && dist < mindist)
                    {
                        idx = 4;
                        mindist = dist;
                        intsectp = intp;
                    }
                }

                // check external axis
                for (int j = 0; j < nrOfExternalAxis; j++)
                {
                    // For a linear axis that is not independent, only the first primitive of its
                    // pair is tested. With externalAxisFirstIdx 5, axis 1 reports index 7.
                    if (flagLinearAxis[j])
                    {
                        if (flagExtAxisIndependent[j] == false)
                        {
                            dist = primitives[externalAxisFirstIdx + 2 * j].TestIntersectionWithSegment(start, end, ref intp);
                            if (dist >= 0 && dist < mindist)
                            {
                                idx = externalAxisFirstIdx + 2 * j;
                                mindist = dist;
                                intsectp = intp;
                            }
                        }
                    }
                }
            }

            return idx;
        }

        /// <summary>
        /// Computes every part pose from the base pose, stacking the x, y and z carriage
        /// translations in that order. Each axis inherits all the translations of the axes before
        /// it.
        /// </summary>
        public override void SetPosition(RobotState p)
        {
            Matrix44 matPos = Matrix44.FromOpenGLConvention(OffsetTrans, OffsetOri);
            // Shifts the base pose by the external axis position, so the whole gantry travels with
            // that axis.
            AddLinearAxisPositionOffset(p.axis, ref matPos);

            // Joint travel is the tool translation minus cartOffset. A translation of (550, 300,
            // 200) with the default offset gives x 500, y 250 and z 150.
            float x = (float)(p.mat[0, 3] - cartOffset.x);
            float y = (float)(p.mat[1, 3] - cartOffset.y);
            float z = (float)(p.mat[2, 3] - cartOffset.z);

            if (m_bVariableJoints)
            {
                // Corners 0, 2, 6 and 8 are only translated. The other slots also get a scale
                // equal to a length, so a segment mesh one unit long and centred on its origin
                // spans the gap between two corners.
                Matrix44 m0 = new Matrix44();
                m0.SetTranslation(-m_OffsetX0, -m_OffsetY0, m_OffsetZ0);
                m_VariableJoint0[0].SetPosition(m0 * matPos);

                Matrix44 m2 = new Matrix44();
                m2.SetTranslation(-m_OffsetX0, -m_OffsetY0 + m_LengthY0, m_OffsetZ0);
                m_VariableJoint0[2].SetPosition(m2 * matPos);

                // The scale factor goes on the left and the parent pose on the right, the same
                // order as transMat[0] * matPos below. With OffsetY0 50 and LengthY0 400, slot 1
                // is centred at y 150 and stretched 400 along Y.
                Matrix44 mt1 = new Matrix44();
                mt1.SetTranslation(-m_OffsetX0, -m_OffsetY0 + 0.500f * m_LengthY0, m_OffsetZ0);

                Matrix44 ms1 = new Matrix44();
                ms1[1, 1] = m_LengthY0;
                m_VariableJoint0[1].SetPosition(ms1 * mt1 * matPos);

                Matrix44 mt3 = new Matrix44();
                mt3.SetTranslation(-m_OffsetX0 + 0.500f * m_LengthX0, -m_OffsetY0, m_OffsetZ0);

                Matrix44 ms3 = new Matrix44();
                ms3[0, 0] = m_LengthX0;
                m_VariableJoint0[3].SetPosition(ms3 * mt3 * matPos);

                // The centre slot is stretched along both X and Y.
                Matrix44 mt4 = new Matrix44();
                mt4.SetTranslation(-m_OffsetX0 + 0.500f * m_LengthX0, -m_OffsetY0 + 0.500f * m_LengthY0, m_OffsetZ0);

                Matrix44 ms4 = new Matrix44();
                ms4[0, 0] = m_LengthX0;
                ms4[1, 1] = m_LengthY0;
                m_VariableJoint0[4].SetPosition(ms4 * mt4 * matPos);

                Matrix44 mt5 = new Matrix44();
                mt5.SetTranslation(-m_OffsetX0 + 0.500f * m_LengthX0, -m_OffsetY0 + m_LengthY0, m_OffsetZ0);

                Matrix44 ms5 = new Matrix44();
                ms5[0, 0] = m_LengthX0;
                m_VariableJoint0[5].SetPosition(ms5 * mt5 * matPos);

                Matrix44 mt6 = new Matrix44();
                mt6.SetTranslation(-m_OffsetX0 + m_LengthX0, -m_OffsetY0, m_OffsetZ0);
                m_VariableJoint0[6].SetPosition(mt6 * matPos);

                Matrix44 mt7t = new Matrix44();
                mt7t.SetTranslation(-m_OffsetX0 + m_LengthX0, -m_OffsetY0 + 0.500f * m_LengthY0, m_OffsetZ0);

                Matrix44 mt7s = new Matrix44();
                mt7s[1, 1] = m_LengthY0;
                m_VariableJoint0[7].SetPosition(mt7s * mt7t * matPos);

                Matrix44 mt8 = new Matrix44();
                mt8.SetTranslation(-m_OffsetX0 + m_LengthX0, -m_OffsetY0 + m_LengthY0, m_OffsetZ0);
                m_VariableJoint0[8].SetPosition(mt8 * matPos);
            }
            else
            {
                ((CollisionPrimitiveMesh)primitives[0]).SetPosition(matPos);
            }

            // From here on, poses include the x travel, so the A1 parts ride the x carriage.
            transMat[0].SetTranslation(x, 0, 0);
            matPos = transMat[0] * matPos;

            if (m_bVariableJoints)
            {
                Matrix44 m0 = new Matrix44();
                m0.SetTranslation(-m_OffsetX1, -m_OffsetY1, m_OffsetZ1);
                m_VariableJoint1[0].SetPosition(m0 * matPos);

                Matrix44 m2 = new Matrix44();
                // Uses the base frame's LengthY0, so the A1 end piece sits the same Y span away as
                // the base frame's far corner.
                m2.SetTranslation(-m_OffsetX1, -m_OffsetY1 + m_LengthY0, m_OffsetZ1);
                m_VariableJoint1[2].SetPosition(m2 * matPos);

                Matrix44 mt1 = new Matrix44();
                mt1.SetTranslation(-m_OffsetX1, -m_OffsetY1 + 0.500f * m_LengthY0, m_OffsetZ1);

                Matrix44 ms1 = new Matrix44();
                ms1[1, 1] = m_LengthY0;
                m_VariableJoint1[1].SetPosition(ms1 * mt1 * matPos);
            }
            else
            {
                ((CollisionPrimitiveMesh)primitives[1]).SetPosition(matPos);
            }

            // Adds the y travel on top of x for A2.
            transMat[1].SetTranslation(0, y, 0);
            matPos = transMat[1] * matPos;

            ((CollisionPrimitiveMesh)primitives[2]).SetPosition(matPos);

            // Adds the z travel for A3, which carries all three translations.
            transMat[2].SetTranslation(0, 0, z);
            matPos = transMat[2] * matPos;

            if (m_bVariableJoints)
            {
                Matrix44 m0 = new Matrix44();
                // The Z offsets of the base frame and A1 are added to A3's own offset, placing the
                // A3 segments relative to that stacked height.
                m0.SetTranslation(-m_OffsetX3, -m_OffsetY3, m_OffsetZ3 + m_OffsetZ0 + m_OffsetZ1);
                m_VariableJoint3[0].SetPosition(m0 * matPos);

                Matrix44 m2 = new Matrix44();
                m2.SetTranslation(-m_OffsetX3, -m_OffsetY3, m_OffsetZ3 + m_LengthZ3 + m_OffsetZ0 + m_OffsetZ1);
                m_VariableJoint3[2].SetPosition(m2 * matPos);

                Matrix44 mt1 = new Matrix44();
                // Slot 1 is centred halfway along LengthZ3 and stretched by it, bridging slots 0
                // and 2.
                mt1.SetTranslation(-m_OffsetX3, -m_OffsetY3, m_OffsetZ3 + 0.500f * m_LengthZ3 + m_OffsetZ0 + m_OffsetZ1);

                Matrix44 ms1 = new Matrix44();
                ms1[2, 2] = m_LengthZ3;
                m_VariableJoint3[1].SetPosition(ms1 * mt1 * matPos);
            }
            else
            {
                ((CollisionPrimitiveMesh)primitives[3]).SetPosition(matPos);
            }

            // The external axis primitives are positioned last, separately from the gantry chain.
            SetPositionLinearAxis(p);
        }

        /// <summary>
        /// Draws either the segment meshes or the whole primitives list, depending on the mode.
        /// </summary>
        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            if (m_bVariableJoints)
            {
                // Null checks skip the unfilled slots 3 to 8 of the A1 and A3 arrays.
                for (int i = 0; i < 9; i++) { if (m_VariableJoint0[i] != null) { m_VariableJoint0[i].Draw(trafoBuffer, modelToWorld); } }
                for (int i = 0; i < 9; i++) { if (m_VariableJoint1[i] != null) { m_VariableJoint1[i].Draw(trafoBuffer, modelToWorld); } }
                for (int i = 0; i < 9; i++) { if (m_VariableJoint3[i] != null) { m_VariableJoint3[i].Draw(trafoBuffer, modelToWorld); } }
                // In segment mode only A2 and the tool are drawn from primitives. The single
                // meshes for 0, 1 and 3 and the external axis primitives are not drawn.
                if (primitives[2] != null) { primitives[2].Draw(trafoBuffer, modelToWorld); }
                if (primitives[4] != null) { primitives[4].Draw(trafoBuffer, modelToWorld); }
            }
            else
            {
                // In single-mesh mode every primitive is drawn, including the tool and the
                // external axis parts.
                foreach (CollisionPrimitive p in primitives)
                {
                    if (p != null)
                    {
                        p.Draw(trafoBuffer, modelToWorld);
                    }
                }
            }
        }
    }
}
