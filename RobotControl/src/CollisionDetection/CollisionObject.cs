/*
 * Base of every collision object of the scene: a robot, a static object or a peripheral. It holds
 * the collision shapes in primitives, the link matrices in transMat and the placement of the
 * object (OffsetTrans, OffsetOri). The subclasses fix the slot layout of primitives in their
 * constructor, read their geometry in Init and pose the shapes in SetPosition; the base supplies
 * the pairwise collision test, the segment test for picking and the external linear axes: each
 * axis added by AddLinearAxis owns the two slots from externalAxisFirstIdx + 2 * j (rail and
 * carriage), takes its value from axis[6 + j] of the robot state and, unless it is independent,
 * carries the robot base along its direction (AddLinearAxisPositionOffset). Draw and Unload belong
 * to the scene and are only called from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using RobotControl.DataTypes;
using RobotControl.Visualization.Material;

namespace CollisionDetection
{
    public abstract class CollisionObject
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Number of external axes a robot state carries (axis[6] to axis[8]), and so the number of
        /// rail and carriage slot pairs.
        /// </summary>
        private const int MaxExternalAxes = 3;

        public string name = "";
        public string type = "";

        public List<CollisionPrimitive> primitives = new List<CollisionPrimitive>();

        /// <summary>
        /// Link matrices of the kinematic chain, all identity at first.
        /// </summary>
        public Matrix44[] transMat = new Matrix44[20];

        /// <summary>
        /// Placement of the object in the scene (translation and A, B, C in degrees as the scene
        /// applies them, see Matrix44.FromOpenGLConvention).
        /// </summary>
        public Vector3 OffsetTrans { get; set; } = new Vector3();
        public Vector3 OffsetOri { get; set; } = new Vector3();

        /// <summary>
        /// State of the last SetPosition.
        /// </summary>
        public RobotState position = new RobotState();

        /// <summary>
        /// First slot of the external linear axes (two per axis) and of the two-axis table.
        /// </summary>
        protected int externalAxisFirstIdx;
        protected int twoAxisTableFirstIdx;

        /// <summary>
        /// Number of external axes added; their values are axis[6] to axis[6 + nrOfExternalAxis - 1].
        /// </summary>
        protected int nrOfExternalAxis;
        protected bool flagTwoAxisTable;

        /// <summary>
        /// Per external axis: added (flagLinearAxis), moving on its own without carrying the robot
        /// (flagExtAxisIndependent), and the unit direction it carries the robot base in.
        /// </summary>
        protected bool[] flagLinearAxis = new bool[MaxExternalAxes];
        protected bool[] flagExtAxisIndependent = new bool[MaxExternalAxes];
        private readonly Vector3[] linearAxisDirection = new Vector3[MaxExternalAxes];

        /// <summary>
        /// Folder of the configuration file read by Init, with its trailing separator.
        /// </summary>
        private string m_configDirectory = "";

        protected CollisionObject()
        {
            for (int i = 0; i < transMat.Length; i++)
            {
                transMat[i] = new Matrix44();
            }
        }

        /// <summary>
        /// The subclasses read their configuration and meshes and then call this: it remembers the
        /// folder of fn (where the meshes of the linear axes are looked up) and logs the size.
        /// </summary>
        public virtual void Init(string fn)
        {
            m_configDirectory = fn == null ? "" : fn.Substring(0, fn.LastIndexOfAny(new[] { '\\', '/' }) + 1);

            int nrTris = 0;
            foreach (CollisionPrimitive cp in primitives)
            {
                if (cp is CollisionPrimitiveMesh mesh)
                {
                    nrTris += mesh.trisOriginal.Count;
                }
            }
            log.InfoFormat("Collision object {0}: {1} triangles", name, nrTris);
        }

        /// <summary>
        /// Tests every own shape against every shape of co and flags the shapes in contact (see
        /// CollisionPrimitive.TestCollision). Returns 1 if any pair touched, else 0. An object is
        /// not tested against itself here: only a subclass knows which of its parts touch by
        /// design.
        /// </summary>
        public virtual int TestCollision(CollisionObject co)
        {
            if (co == null || co == this)
            {
                return 0;
            }

            int result = 0;
            lock (this)
            {
                for (int i = 0; i < primitives.Count; i++)
                {
                    for (int j = 0; j < co.primitives.Count; j++)
                    {
                        if (primitives[i].TestCollision(co.primitives[j]) > 0)
                        {
                            result = 1;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Segment test for picking: returns 1 + the index of the shape with the nearest hit and
        /// writes the hit point to intsectp, or returns -1 and leaves intsectp unchanged.
        /// </summary>
        public virtual int TestIntersectionSegment(Vector3 start, Vector3 end, ref Vector3 intsectp)
        {
            int idx = -1;
            double minDist = double.MaxValue;
            for (int i = 0; i < primitives.Count; i++)
            {
                Vector3 ip = new Vector3();
                double dist = primitives[i].TestIntersectionWithSegment(start, end, ref ip);
                if (dist >= 0 && dist < minDist)
                {
                    minDist = dist;
                    idx = i + 1;
                    intsectp = ip;
                }
            }
            return idx;
        }

        /// <summary>
        /// The robots pose their links from p. Without a kinematic chain every shape sits at the
        /// placement of the object.
        /// </summary>
        public virtual void SetPosition(RobotState p)
        {
            position = new RobotState(p);
            Matrix44 m = Matrix44.FromOpenGLConvention(OffsetTrans, OffsetOri);
            foreach (CollisionPrimitive cp in primitives)
            {
                cp.SetPosition(m);
            }
        }

        /// <summary>
        /// Moves the object to the placement t, o and poses it again.
        /// </summary>
        public virtual void UpdatePosition(Vector3 t, Vector3 o)
        {
            OffsetTrans = t;
            OffsetOri = o;
            SetPosition(position);
        }

        /// <summary>
        /// Only the articulated arms carry a two-axis table.
        /// </summary>
        public virtual void AddTwoAxisTable(string type, Vector3 ot, Vector3 oo, string fn)
        {
            log.WarnFormat("Collision object {0} ({1}) has no two-axis table", name, this.type);
        }

        /// <summary>
        /// Adds the next external axis (value axis[6 + j], j counting the axes added so far). A
        /// LinearX/Y/Z axis carries the robot base along x, y or z of its base frame; its rail and
        /// carriage meshes are read, when present, from Joint0.obj and Joint1.obj in the folder
        /// LinearAxis beside the robot's folder (the folder of the Init file).
        /// </summary>
        public void AddLinearAxis(ExternalAxis axis)
        {
            if (axis == null)
            {
                return;
            }
            if (nrOfExternalAxis >= MaxExternalAxes)
            {
                log.WarnFormat("Collision object {0}: only {1} external axes are supported", name, MaxExternalAxes);
                return;
            }

            int j = nrOfExternalAxis;
            nrOfExternalAxis++;
            flagLinearAxis[j] = true;
            flagExtAxisIndependent[j] = axis.MotionMode == ExternalAxis.MotionModeType.Independent;
            linearAxisDirection[j] = axis.LinearDirection;

            int slot = externalAxisFirstIdx + 2 * j;
            if (flagExtAxisIndependent[j] || m_configDirectory.Length == 0 || slot + 1 >= primitives.Count)
            {
                return;
            }
            string dir = m_configDirectory.TrimEnd('\\', '/');
            dir = dir.Substring(0, dir.LastIndexOfAny(new[] { '\\', '/' }) + 1) + "LinearAxis" + m_configDirectory[m_configDirectory.Length - 1];
            for (int k = 0; k < 2; k++)
            {
                string fn = dir + "Joint" + k + ".obj";
                if (File.Exists(fn) && primitives[slot + k] is CollisionPrimitiveMesh mesh)
                {
                    mesh.LoadFromFile(fn);
                }
            }
        }

        /// <summary>
        /// Shifts the base pose m by the travel of every external axis that carries the robot:
        /// along the axis direction of the base frame by axis[6 + j].
        /// </summary>
        protected void AddLinearAxisPositionOffset(double[] axis, ref Matrix44 m)
        {
            for (int j = 0; j < nrOfExternalAxis; j++)
            {
                if (flagLinearAxis[j] && !flagExtAxisIndependent[j] && 6 + j < axis.Length)
                {
                    Matrix44 travel = new Matrix44();
                    travel.SetTranslation(axis[6 + j] * linearAxisDirection[j]);
                    m = travel * m;
                }
            }
        }

        /// <summary>
        /// Poses the rail of each carrying external axis at the placement of the object and its
        /// carriage moved along the rail by the axis value.
        /// </summary>
        protected void SetPositionLinearAxis(RobotState p)
        {
            Matrix44 basePose = Matrix44.FromOpenGLConvention(OffsetTrans, OffsetOri);
            for (int j = 0; j < nrOfExternalAxis; j++)
            {
                int slot = externalAxisFirstIdx + 2 * j;
                if (!flagLinearAxis[j] || flagExtAxisIndependent[j] || slot + 1 >= primitives.Count || 6 + j >= p.axis.Length)
                {
                    continue;
                }
                primitives[slot].SetPosition(basePose);
                Matrix44 travel = new Matrix44();
                travel.SetTranslation(p.axis[6 + j] * linearAxisDirection[j]);
                primitives[slot + 1].SetPosition(travel * basePose);
            }
        }

        /// <summary>
        /// Draws the wireframes of all shapes; scene only.
        /// </summary>
        public virtual void Draw(TransformationBuffer trafoBuffer, OpenTK.Matrix4 modelToWorld)
        {
            foreach (CollisionPrimitive cp in primitives)
            {
                cp?.Draw(trafoBuffer, modelToWorld);
            }
        }

        /// <summary>
        /// Releases the OpenGL buffers of all shapes; scene only.
        /// </summary>
        public void Unload()
        {
            foreach (CollisionPrimitive cp in primitives)
            {
                cp?.Unload();
            }
        }
    }
}
