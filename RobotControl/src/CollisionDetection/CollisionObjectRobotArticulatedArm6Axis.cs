/*
 * Builds, moves and collision-tests the meshes of a six-axis articulated arm with optional
 * external linear axes and an optional two-axis table. The constructor fixes the slot layout:
 * joints in 0–6, the tool in 7, six linear-axis shapes from 8 and three table shapes from 14. Init
 * replaces the link offsets with Kinematic dimensions and loads JointN.obj meshes from the XML
 * file's folder, while AddTwoAxisTable reads a separate table description. SetPosition chains the
 * joint transforms from the base outward for each robot state. TestCollision then flags own meshes
 * that touch another object's meshes, skipping neighbouring links when the robot is tested against
 * itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using log4net;
using RobotControl.DataTypes;

namespace CollisionDetection
{
    public class CollisionObjectRobotArticulatedArm6Axis : CollisionObject
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Link offsets in chain order. Entries 0–6 become the translation columns of transMat 0–6;
        /// entry 7 is never copied into a matrix.
        /// </summary>
        readonly Vector3[] dist = new Vector3[8];

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="nm">The object name</param>
        /// <param name="type">The object type</param>
        public CollisionObjectRobotArticulatedArm6Axis(string nm, string type)
        {
            this.name = nm;
            this.type = type;

            // collision shapes affected by robot axes
            for (int i = 0; i < 7; i++)
            {
                // Slots 0–6 are the joint meshes and slot 7 is the tool.
                primitives.Add(new CollisionPrimitiveMesh(name + "_A" + i));
            }
            primitives.Add(new CollisionPrimitiveMesh(name + "_Tool"));

            // Add external axis collision shapes
            externalAxisFirstIdx = primitives.Count;
            // With seven joints plus the tool, externalAxisFirstIdx is 8 and the six linear-axis
            // shapes occupy 8–13.
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis1_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis2_2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_LinearAxis3_2"));

            // This makes twoAxisTableFirstIdx 14, so the three table shapes sit in 14–16, which is
            // where SetPosition places the table.
            twoAxisTableFirstIdx = primitives.Count;
            primitives.Add(new CollisionPrimitiveMesh(name + "_Table1"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_Table2"));
            primitives.Add(new CollisionPrimitiveMesh(name + "_Table3"));

            // These defaults hold until a Kinematic element is parsed.
            dist[0] = new Vector3(0, 0, 205);
            dist[1] = new Vector3(0, 0, 0);
            dist[2] = new Vector3(0, 0, 350);
            dist[3] = new Vector3(0, 0, 0);
            dist[4] = new Vector3(0, 0, 305);
            dist[5] = new Vector3(0, 0, 55.75);
            dist[6] = new Vector3(0, 0, 0);
            dist[7] = new Vector3(0, 0, 0);

            for (int i = 0; i < 7; i++)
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
                            // Attribute names do not map one-to-one onto components: lx2, lx3, lx4
                            // and lx6 are stored in z, and lz3 is stored negated in x. dist[6] is
                            // forced to zero, so transMat[6], which places the tool mesh, has no
                            // translation.
                            dist[0].z = float.Parse(textReader.GetAttribute("lz0"), System.Globalization.CultureInfo.InvariantCulture);
                            dist[1].x = float.Parse(textReader.GetAttribute("lx1"), System.Globalization.CultureInfo.InvariantCulture);
                            dist[1].z = float.Parse(textReader.GetAttribute("lz1"), System.Globalization.CultureInfo.InvariantCulture);
                            dist[2].z = float.Parse(textReader.GetAttribute("lx2"), System.Globalization.CultureInfo.InvariantCulture);
                            dist[3].x = -float.Parse(textReader.GetAttribute("lz3"), System.Globalization.CultureInfo.InvariantCulture);
                            dist[3].z = float.Parse(textReader.GetAttribute("lx3"), System.Globalization.CultureInfo.InvariantCulture);
                            dist[4].z = float.Parse(textReader.GetAttribute("lx4"), System.Globalization.CultureInfo.InvariantCulture);
                            dist[5].z = float.Parse(textReader.GetAttribute("lx6"), System.Globalization.CultureInfo.InvariantCulture);
                            dist[6].z = 0;

                            // All seven matrices are rebuilt, which drops any rotation that an
                            // earlier SetPosition left in them.
                            for (int i = 0; i < 7; i++)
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
                // Keeps the folder part of fn, including its trailing backslash, as the prefix for
                // the mesh files.
                int fieldLength = s[s.Length - 1].Length;
                string fnPath = fn.Remove(fn.Length - fieldLength);

                string fnCollshape;
                
                // Slot i takes Jointi.obj for i from 0 to 6; the tool slot 7 is not loaded here.
                fnCollshape = fnPath + "Joint0.obj";
                ((CollisionPrimitiveMesh)primitives[0]).LoadFromFile(fnCollshape);
                fnCollshape = fnPath + "Joint1.obj";
                ((CollisionPrimitiveMesh)primitives[1]).LoadFromFile(fnCollshape);
                fnCollshape = fnPath + "Joint2.obj";
                ((CollisionPrimitiveMesh)primitives[2]).LoadFromFile(fnCollshape);
                fnCollshape = fnPath + "Joint3.obj";
                ((CollisionPrimitiveMesh)primitives[3]).LoadFromFile(fnCollshape);
                fnCollshape = fnPath + "Joint4.obj";
                ((CollisionPrimitiveMesh)primitives[4]).LoadFromFile(fnCollshape);
                fnCollshape = fnPath + "Joint5.obj";
                ((CollisionPrimitiveMesh)primitives[5]).LoadFromFile(fnCollshape);
                fnCollshape = fnPath + "Joint6.obj";
                ((CollisionPrimitiveMesh)primitives[6]).LoadFromFile(fnCollshape);
            }
            catch (Exception e)
            {
                // Anything parsed or loaded before the exception stays in place, and base.Init
                // still runs.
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

        /// <summary>
        /// Builds the table file name by plain concatenation (fn + type + ".xml", then fn +
        /// "JointN.obj"), so fn must already end in a folder separator.
        /// </summary>
        public override void AddTwoAxisTable(string type, Vector3 ot, Vector3 oo, string fn)
        {
            // These stay at zero if the table file cannot be read, and the meshes below are still
            // loaded and positioned using those zero offsets.
            double[] distt = new double[4];

            // read additional table kinematic configuration
            try
            {
                XmlTextReader textReader = new XmlTextReader(fn + type + ".xml");
                textReader.MoveToContent();
                while (textReader.Read())
                {
                    if (textReader.NodeType == System.Xml.XmlNodeType.Element)
                    {
                        if (textReader.Name == "Kinematic")
                        {
                            // The values are parsed as float and widened to double; a missing
                            // attribute throws and leaves the remaining entries at zero.
                            distt[0] = float.Parse(textReader.GetAttribute("lz0"), System.Globalization.CultureInfo.InvariantCulture);
                            distt[1] = float.Parse(textReader.GetAttribute("lx1"), System.Globalization.CultureInfo.InvariantCulture);
                            distt[2] = float.Parse(textReader.GetAttribute("lz2"), System.Globalization.CultureInfo.InvariantCulture);
                            distt[3] = float.Parse(textReader.GetAttribute("lz3"), System.Globalization.CultureInfo.InvariantCulture);
                        }
                    }
                }
                textReader.Close();
            }
            catch (Exception e)
            {
                log.ErrorFormat("Two axis ini file not read correctly. Using standard values ({0})", e.Message);
            }


            // This block runs even when the XML failed. flagTwoAxisTable is set only if all three
            // meshes load, so a failing mesh keeps the table out of SetPosition and TestCollision.
            try
            {
                string fnCollshape;
                // The meshes are loaded into the table slots from twoAxisTableFirstIdx (14–16),
                // and their offsets go into the transMat entries of the same index.
                fnCollshape = fn + "Joint0.obj";
                ((CollisionPrimitiveMesh)primitives[twoAxisTableFirstIdx]).LoadFromFile(fnCollshape);
                fnCollshape = fn + "Joint1.obj";
                ((CollisionPrimitiveMesh)primitives[twoAxisTableFirstIdx + 1]).LoadFromFile(fnCollshape);
                fnCollshape = fn + "Joint2.obj";
                ((CollisionPrimitiveMesh)primitives[twoAxisTableFirstIdx + 2]).LoadFromFile(fnCollshape);

                int nrTris = 0;
                // Counts the triangles of the three loaded meshes for the log.
                nrTris = ((CollisionPrimitiveMesh)primitives[twoAxisTableFirstIdx]).trisOriginal.Count + ((CollisionPrimitiveMesh)primitives[twoAxisTableFirstIdx + 1]).trisOriginal.Count + ((CollisionPrimitiveMesh)primitives[twoAxisTableFirstIdx + 2]).trisOriginal.Count; ;
                log.InfoFormat("Collision Shapes Table: {0} polygons", nrTris.ToString());

                transMat[twoAxisTableFirstIdx] = new Matrix44();
                // The first table matrix translates by the placement ot, the second lifts by lz0,
                // and the third shifts by lx1 along y and lz2 along z. Example: lz0 = 300, lx1 = 0
                // and lz2 = 150 give (0, 0, 300) and (0, 0, 150).
                transMat[twoAxisTableFirstIdx].SetColumnVector(3, ot);

                Vector3 distTmp = new Vector3(0, 0, distt[0]);
                transMat[twoAxisTableFirstIdx + 1] = new Matrix44();
                transMat[twoAxisTableFirstIdx + 1].SetColumnVector(3, distTmp);

                distTmp = new Vector3(0, distt[1], distt[2]);
                transMat[twoAxisTableFirstIdx + 2] = new Matrix44();
                transMat[twoAxisTableFirstIdx + 2].SetColumnVector(3, distTmp);

                flagTwoAxisTable = true;
            }
            catch (Exception e)
            {
                log.ErrorFormat("CollisionObject: Could not init two axis table: {0}", e.Message);
            }

        }


        // override the collision test of the parent list
        public override int TestCollision(CollisionObject co)
        {
            // Holds the lock on this object for the whole pass. Each own primitive i is tested
            // against each primitive j of co, and a hit only sets
            // primitives[i].flagCollisionOccured.
            lock (this)
            {
                int numCol0 = co.primitives.Count;

                // test collision of own primitives with those of the other object
                bool flagIdent = false;
                // When co is this robot, only links 2–7 are tested. They are checked against all
                // own primitives except themselves and the neighbour pairs listed below.
                if (co.Equals(this)) // if robot is compared with robot itself wee need to exclude certain elements from test
                    flagIdent = true;
                
                for (int j = 0; j < numCol0; j++)
                {
                    for (int i = 0; i < primitives.Count; i++)
                    {
                        // Each axis owns two slots: with nrOfExternalAxis = 1, slots 8 and 9 are
                        // skipped, and slots 10 and up are skipped unless a two-axis table was added.
                        if ((i >= 8 && i < 8 + 2 * nrOfExternalAxis) || (i > 9 && !flagTwoAxisTable)) // if we add an external axis exclude them from test. This is due to the prolem that we cannot determine which external axes belongs to which robot.
                            continue; 

                        // In the self-test, i < 2 drops the base and the first link, i > 7 drops
                        // everything after the tool, and i == j would compare a mesh with itself.
                        if (flagIdent == true && (i < 2 || i > 7 || i == j))
                        {
                            continue;
                        }
                        // The pairs below always touch: link 2 is skipped against 0, 1, 3 and 4;
                        // link 3 against 0, 1, 2 and 4; link 4 against 2, 3 and 5; link 5 against
                        // 4, 6 and 7; links 6 and 7 against 5 and each other. Example: i = 4, j =
                        // 6 is still tested, while i = 4, j = 5 is not.
                        if (i == 2 && j == 0 && flagIdent == true)
                        {
                            continue; // remove base and first axis of articulated arms from collision test. The robot would always collide with itself
                        }
                        if (i == 2 && j == 1 && flagIdent == true)
                        {
                            continue;
                        }
                        if (i == 2 && j == 3 && flagIdent == true)
                        {
                            continue;
                        }
                        if (i == 2 && j == 4 && flagIdent == true)
                        {
                            continue;
                        }
                        if (i == 3 && j == 0 && flagIdent == true)
                        {
                            continue; // remove base and first axis of articulated arms from collision test. The robot would always collide with itself
                        }
                        if (i == 3 && j == 1 && flagIdent == true)
                        {
                            continue;
                        }
                        if (i == 3 && j == 2 && flagIdent == true)
                        {
                            continue;
                        }
                        if (i == 3 && j == 4 && flagIdent == true)
                        {
                            continue;
                        }
                        if (i == 4 && j == 2 && flagIdent == true)
                        {
                            continue;
                        }
                        if (i == 4 && j == 3 && flagIdent == true)
                        {
                            continue;
                        }
                        if (i == 4 && j == 5 && flagIdent == true)
                        {
                            continue;
                        }
                        if (i == 5 && j == 4 && flagIdent == true)
                        {
                            continue;
                        }
                        if (i == 5 && j == 6 && flagIdent == true)
                        {
                            continue;
                        }
                        if (i == 5 && j == 7 && flagIdent == true)
                        {
                            continue;
                        }
                        if (i == 6 && j == 5 && flagIdent == true)
                        {
                            continue;
                        }
                        if (i == 6 && j == 7 && flagIdent == true)
                        {
                            continue;
                        }
                        // The tool is excluded only against links 5 and 6, so it is still tested
                        // against links 2–4.
                        if (i == 7 && j == 5 && flagIdent == true)
                        {
                            continue;
                        }
                        if (i == 7 && j == 6 && flagIdent == true)
                        {
                            continue;
                        }
                        // This method only sets the flag and never clears it.
                        if (primitives[i].TestCollision(co.primitives[j]) > 0)
                        {
                            primitives[i].flagCollisionOccured = true;
                        }
                    }
                }
            }
            // Always 0; the result is carried only by the flags set above.
            return (0);
        }

        public override void SetPosition(RobotState p)
        {
            Matrix44 posbase = Matrix44.FromOpenGLConvention(OffsetTrans, OffsetOri);
            // The linear-axis offset goes into the base pose first, so every link below starts
            // from it.
            AddLinearAxisPositionOffset(p.axis, ref posbase);
            ((CollisionPrimitiveMesh)primitives[0]).SetPosition(posbase);
            // Joint rotation axes run Z, Y, Y, Z, Y, Z for axes 0–5. Each transform is multiplied
            // onto the running pose, so mesh i+1 carries every joint up to axis i.
            transMat[0].SetRotationDeg(Axis.Z, p.axis[0]);
            posbase = transMat[0] * posbase;
            ((CollisionPrimitiveMesh)primitives[1]).SetPosition(posbase);
            transMat[1].SetRotationDeg(Axis.Y, p.axis[1]);
            posbase = transMat[1] * posbase;
            ((CollisionPrimitiveMesh)primitives[2]).SetPosition(posbase);
            transMat[2].SetRotationDeg(Axis.Y, p.axis[2]);
            posbase = transMat[2] * posbase;
            ((CollisionPrimitiveMesh)primitives[3]).SetPosition(posbase);
            transMat[3].SetRotationDeg(Axis.Z, p.axis[3]);
            posbase = transMat[3] * posbase;
            ((CollisionPrimitiveMesh)primitives[4]).SetPosition(posbase);
            transMat[4].SetRotationDeg(Axis.Y, p.axis[4]);
            posbase = transMat[4] * posbase;
            ((CollisionPrimitiveMesh)primitives[5]).SetPosition(posbase);
            transMat[5].SetRotationDeg(Axis.Z, p.axis[5]);
            posbase = transMat[5] * posbase;
            ((CollisionPrimitiveMesh)primitives[6]).SetPosition(posbase);
            // transMat[6] is not re-rotated here; it places the tool mesh in slot 7 relative to
            // the last joint.
            posbase = transMat[6] * posbase;
            ((CollisionPrimitiveMesh)primitives[7]).SetPosition(posbase);

            SetPositionLinearAxis(p);

            // tabletop
            if (flagTwoAxisTable)
            {                
                // The table axis values come after the six robot axes and the external linear axes
                // in p.axis. With nrOfExternalAxis = 1, A is p.axis[7] and B is p.axis[8].
                double axisA = p.axis[6 + nrOfExternalAxis]; // add num of external axis
                double axisB = p.axis[6 + nrOfExternalAxis + 1];
                // The table pose restarts from the robot offsets without the linear-axis offset,
                // then chains the table's own transforms starting at twoAxisTableFirstIdx.
                posbase = new Matrix44(OffsetTrans, OffsetOri);
                posbase = transMat[twoAxisTableFirstIdx] * posbase;
                ((CollisionPrimitiveMesh)primitives[twoAxisTableFirstIdx]).SetPosition(posbase);

                // Axis A tilts about y and axis B turns about z on top of it, so the top mesh
                // follows both.
                transMat[twoAxisTableFirstIdx + 1].SetRotationDeg(Axis.Y, axisA);
                posbase = transMat[twoAxisTableFirstIdx + 1] * posbase;
                ((CollisionPrimitiveMesh)primitives[twoAxisTableFirstIdx + 1]).SetPosition(posbase);
                transMat[twoAxisTableFirstIdx + 2].SetRotationDeg(Axis.Z, axisB);
                posbase = transMat[twoAxisTableFirstIdx + 2] * posbase;
                ((CollisionPrimitiveMesh)primitives[twoAxisTableFirstIdx + 2]).SetPosition(posbase);
            }
        }
    }
}
