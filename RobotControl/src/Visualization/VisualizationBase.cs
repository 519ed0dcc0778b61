/*
 * Base of every visualization the scene holds (SceneElement.Vis): the robots, the static objects,
 * the linear axis and the older views that still draw with the fixed-function pipeline. It keeps
 * the state all of them share: the last robot state (position), the placement of the object
 * (OffsetTrans/OffsetOri, also reachable as the fields offsetTrans/offsetOri of the older views),
 * whether the meshes are flipped, and the external linear axes added by AddLinearAxis. SetConfig
 * stores a copy of each new state and works out how far every coupled external axis has carried
 * the robot base (positionLinearAxis); the subclasses read their configuration file in Init and
 * draw themselves in Draw. The older views keep their meshes in jointsCAD, which Load, Unload and
 * FlipMeshes handle for them, and draw in UpdateGraphics with the GL matrix stack.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Xml;
using log4net;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using RobotControl.DataTypes;
using RobotControl.Scene;
using RobotControl.Visualization.Material;
using Vector3 = RobotControl.DataTypes.Vector3;

namespace RobotControl.Visualization
{
    public abstract class VisualizationBase : IRenderable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Number of external axes a robot state carries (axis[6] to axis[8]).
        /// </summary>
        private const int MaxExternalAxes = 3;

        /// <summary>
        /// Name and type of the scene element, as registered on the Blackboard.
        /// </summary>
        protected string name = "";
        protected string type = "";

        /// <summary>
        /// Placement of the object in the scene: translation and the angles the scene applies as
        /// rotations about Y by x, Z by -y and X by z in render axes.
        /// </summary>
        protected Vector3 offsetTrans = new Vector3();
        protected Vector3 offsetOri = new Vector3();

        /// <summary>
        /// Copy of the state passed to the last SetConfig; subclasses may change it further.
        /// </summary>
        public RobotState position = new RobotState();

        /// <summary>
        /// True when the meshes are drawn with the opposite winding (see CADModel.FlipMesh).
        /// </summary>
        protected bool flagFlipMesh;

        /// <summary>
        /// Number of external axes added; their values are axis[6] to axis[6 + nrOfExternalAxis - 1].
        /// </summary>
        protected int nrOfExternalAxis;

        /// <summary>
        /// Per external axis: added (flagLinearAxis), moving on its own without carrying the robot
        /// (flagExtAxisIndependent), and the travel of the robot base along the axis in the base
        /// frame at the last SetConfig (positionLinearAxis, zero for independent axes).
        /// </summary>
        protected bool[] flagLinearAxis = new bool[MaxExternalAxes];
        protected bool[] flagExtAxisIndependent = new bool[MaxExternalAxes];
        protected Vector3[] positionLinearAxis = { new Vector3(), new Vector3(), new Vector3() };
        private readonly Vector3[] m_linearAxisDirection = { new Vector3(), new Vector3(), new Vector3() };

        /// <summary>
        /// Meshes of the older views, one per joint; null entries are skipped.
        /// </summary>
        protected CADModel[] jointsCAD = new CADModel[0];

        /// <summary>
        /// Older views: true draws the meshes, false the plain boxes of Cube.
        /// </summary>
        protected bool flagDetails;

        /// <summary>
        /// Trail settings read by ReadTrailSettings.
        /// </summary>
        protected readonly TrailSettings trailSettings = new TrailSettings();

        /// <summary>
        /// The older views set their name and type themselves.
        /// </summary>
        protected VisualizationBase()
        {
        }

        protected VisualizationBase(string name, string type)
        {
            this.name = name;
            this.type = type;
        }

        public Vector3 OffsetTrans
        {
            get { return offsetTrans; }
            set { offsetTrans = value; }
        }

        public Vector3 OffsetOri
        {
            get { return offsetOri; }
            set { offsetOri = value; }
        }

        /// <summary>
        /// Reads the configuration file fn; the subclasses read their own elements and meshes.
        /// </summary>
        public virtual void Init(string fn)
        {
        }

        /// <summary>
        /// Stores a copy of pos and moves the robot base along every coupled external axis by its
        /// value (axis[6 + j]).
        /// </summary>
        public virtual void SetConfig(RobotState pos)
        {
            position = new RobotState(pos);
            for (int j = 0; j < nrOfExternalAxis; j++)
            {
                bool carries = flagLinearAxis[j] && !flagExtAxisIndependent[j] && 6 + j < position.axis.Length;
                positionLinearAxis[j] = carries ? position.axis[6 + j] * m_linearAxisDirection[j] : new Vector3();
            }
        }

        public virtual void FlipMeshes(bool fm)
        {
            flagFlipMesh = fm;
            foreach (CADModel model in jointsCAD)
            {
                model?.FlipMesh(fm);
            }
        }

        /// <summary>
        /// The base has nothing to draw; the older views draw in UpdateGraphics.
        /// </summary>
        public virtual void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
        }

        public virtual void Load()
        {
            foreach (CADModel model in jointsCAD)
            {
                model?.Load();
            }
        }

        public virtual void Unload()
        {
            foreach (CADModel model in jointsCAD)
            {
                model?.Unload();
            }
        }

        /// <summary>
        /// Mode a joint is drawn in: the scene's mode, unless a subclass marks joints.
        /// </summary>
        protected virtual VizMode Visualization(int joint)
        {
            return SceneManager.Instance.VizualizationMode;
        }

        /// <summary>
        /// Frame of the older views, drawn with the GL matrix stack; the base draws nothing.
        /// </summary>
        public virtual void UpdateGraphics(bool bDrawTrail, Matrix44 worldToRobot, Matrix44 robotToWorld)
        {
        }

        /// <summary>
        /// The attribute attributeName of the reader's current element as a number with a '.'
        /// decimal point; throws when it is missing or not a number.
        /// </summary>
        protected float ReadFloatAttribute(XmlTextReader reader, string attributeName)
        {
            return float.Parse(reader.GetAttribute(attributeName), NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads the Trail element the reader is on (see TrailSettings.FromConfig).
        /// </summary>
        protected void ReadTrailSettings(XmlTextReader reader)
        {
            trailSettings.FromConfig(reader);
        }

        /// <summary>
        /// Adds the next external axis (value axis[6 + j], j counting the axes added so far). A
        /// LinearX/Y/Z axis carries the robot base along x, y or z of its base frame.
        /// </summary>
        public void AddLinearAxis(ExternalAxis axis)
        {
            if (axis == null)
            {
                return;
            }
            if (nrOfExternalAxis >= MaxExternalAxes)
            {
                log.WarnFormat("Visualization {0}: only {1} external axes are supported", name, MaxExternalAxes);
                return;
            }

            int j = nrOfExternalAxis;
            nrOfExternalAxis++;
            flagLinearAxis[j] = true;
            flagExtAxisIndependent[j] = axis.MotionMode == ExternalAxis.MotionModeType.Independent;
            m_linearAxisDirection[j] = axis.LinearDirection;
            positionLinearAxis[j] = new Vector3();
        }

        /// <summary>
        /// No visualization draws a two-axis table yet.
        /// </summary>
        public virtual void AddTwoAxisTable(string type, Vector3 ot, Vector3 oo, string fn)
        {
            log.WarnFormat("Visualization {0} ({1}) has no two-axis table", name, this.type);
        }

        /// <summary>
        /// Older views: a box of width x width standing height high on the current origin (render
        /// y up), filled in color and outlined in dark grey.
        /// </summary>
        protected void Cube(float width, float height, Vector3 color)
        {
            float w = width / 2;
            float[][] quads =
            {
                new[] { w, height, -w, -w, height, -w, -w, height, w, w, height, w },
                new[] { w, height, w, w, 0f, w, w, 0f, -w, w, height, -w },
                new[] { -w, height, w, -w, 0f, w, w, 0f, w, w, height, w },
                new[] { w, 0f, w, -w, 0f, w, -w, 0f, -w, w, 0f, -w },
                new[] { -w, height, -w, -w, 0f, -w, -w, 0f, w, -w, height, w },
                new[] { w, height, -w, w, 0f, -w, -w, 0f, -w, -w, height, -w },
            };

            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
            GL.Color3(color.x, color.y, color.z);
            DrawQuads(quads);

            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Line);
            GL.Color3(0.1f, 0.1f, 0.1f);
            DrawQuads(quads);
            GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
        }

        private static void DrawQuads(float[][] quads)
        {
            GL.Begin(PrimitiveType.Quads);
            foreach (float[] q in quads)
            {
                for (int i = 0; i < q.Length; i += 3)
                {
                    GL.Vertex3(q[i], q[i + 1], q[i + 2]);
                }
            }
            GL.End();
        }
    }
}
