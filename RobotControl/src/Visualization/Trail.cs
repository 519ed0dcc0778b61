/*
 * Records end-effector positions as a bounded, oldest-first list of points, colors each point from
 * one of several data sources, and draws them as an OpenGL line strip. Update adds a point only
 * when it lies farther than the point distance from the newest one, and Add trims the oldest point
 * once the limit is exceeded. Draw runs on the render thread: it compares a snapshot of the
 * settings with the live settings and calls UpdateGeometry to rebuild the vertex buffer when
 * points or settings changed. Load must run before Draw and Unload releases the GL objects, while
 * RegisterDefaultShaders must have put the "Trail" shader into the ShaderManager. The point list
 * is shared between the updating and rendering callers and is guarded by a ReaderWriterLockSlim.
 */
using log4net;
using OpenTK;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL;
using RobotControl.DataTypes;
using RobotControl.Hardware;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface;
using RobotControl.Scene;
using RobotControl.Visualization.Material;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Vector3 = RobotControl.DataTypes.Vector3;

namespace RobotControl.Visualization
{
    public class Trail : IRenderable
    {
        public delegate void BoolChange(bool isVisible);
        /// <summary>
        /// Carries the trail length in percent when LengthChanged fires.
        /// </summary>
        public delegate void DoubleChange(double isVisible);

        /// <summary>
        /// Active state has changed (true is active, false is inactive)
        /// </summary>
        public event BoolChange   IsActiveChanged;
        /// <summary>
        /// Trail length has changed (0 to 100%)
        /// </summary>
        public event DoubleChange LengthChanged;

        /// <summary>
        /// Static reference to the logger instance
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        /// <summary>
        /// Live settings such as color source, point distance, line width and active flag; Draw
        /// compares them against m_trailSettingsBefore to decide whether every point must be
        /// recolored.
        /// </summary>
        public readonly TrailSettings TrailSettings = new TrailSettings();
        /// <summary>
        /// Before data, for comparison. Only updated when changed.
        /// </summary>
        private TrailSettings m_trailSettingsBefore = new TrailSettings();


        /// <summary>
        /// GL buffer handles stay -1 until Load creates the vertex buffer; the vertex array is
        /// created by the first geometry upload.
        /// </summary>
        private int m_vertexBufferObject   = -1;
        private int m_vertexArrayObject    = -1;
        private bool m_isLoaded            = false;
        /// <summary>
        /// Number of vertices last uploaded, used as the count for DrawArrays; 0 means nothing is
        /// drawn.
        /// </summary>
        private int m_primitiveCount       = 0;

        /// <summary>
        /// The default of 200 points corresponds to 10% of MaxPointCnt100Percent.
        /// </summary>
        private int m_maxPointCnt             = 200;
        private readonly int MaxPointCnt100Percent = 2000;
        /// <summary>
        /// Dirty flag set by Clear, Add, shrinking MaxPointCnt and Load, and cleared only by
        /// UpdateGeometry after a rebuild.
        /// </summary>
        private bool m_hasTrailChanged     = false;

        /// <summary>
        /// Maximum number of trail points. Reducing it drops the oldest points.
        /// </summary>
        public int MaxPointCnt
        {
            get
            {
                return m_maxPointCnt;
            }
            set
            {
                // An unchanged value returns early, so LengthChanged does not fire.
                if (m_maxPointCnt == value)
                {
                    return;
                }

                // Only shrinking trims the list; growing just raises the limit and keeps the
                // existing points.
                if (m_maxPointCnt > value)
                {
                    m_trailPointsLock.EnterWriteLock();
                    try
                    {
                        // Removes from the head, where the oldest points are; with 500 points and
                        // a new value of 200, 300 points are dropped.
                        while (m_trailPoints.Count > value)
                        {
                            m_trailPoints.RemoveFirst();
                        }

                        m_hasTrailChanged = true;
                    }
                    finally
                    {
                        m_trailPointsLock.ExitWriteLock();
                    }
                }

                m_maxPointCnt = value;
                // Fires after the field is updated, so listeners read the new percentage.
                LengthChanged?.Invoke(TrailLengthPercent);
            }
        }

        /// <summary>
        /// Trail length in percent of the maximum point count
        /// </summary>
        public double TrailLengthPercent
        {
            get
            {
                // With 200 points this yields 100 * 200 / 2000 = 10%.
                return 100.0 * MaxPointCnt / MaxPointCnt100Percent;
            }
            set
            {
                // The cast truncates: 12.34% gives 2000 * 12.34 / 100 = 246.8, stored as 246
                // points.
                MaxPointCnt = (int)(MaxPointCnt100Percent * value / 100.0);
            }
        }

        /// <summary>
        /// Snapshot of one sampled robot state; UpdateGeometry checks Color against null to decide
        /// whether a color still has to be computed.
        /// </summary>
        private class TrailPoint
        {
            public TrailPoint(Vector3 pos)
            {
                Position = pos;
            }

            public TrailPoint(Vector3 pos, float vel, float oriA, float oriB, float oriC, ulong din, ulong dout, ulong gsigLower, ulong gsigUpper)
            {
                Position = pos;
                Velocity = vel;
                OrientationA = oriA;
                OrientationB = oriB;
                OrientationC = oriC;
                DigitalIn = din;
                DigitalOut = dout;
                GsigLower = gsigLower;
                GsigUpper = gsigUpper;
            }

            public Vector3 Position;
            public float Velocity;
            public float OrientationA;
            public float OrientationB;
            public float OrientationC;
            public ulong DigitalIn;
            public ulong DigitalOut;
            public ulong GsigLower;
            public ulong GsigUpper;
            public Vector3 Color;

            private static readonly Vector3 VelocityColorLow  = new Vector3(0f, 1f, 0f);
            private static readonly Vector3 VelocityColorMid  = new Vector3(1f, 1f, 0f);
            private static readonly Vector3 VelocityColorHigh = new Vector3(1f, 0f, 0f);

            /// <summary>
            /// Blends green to yellow for the lower half of velocityMax and yellow to red for the
            /// upper half. For a velocity of 75 and a maximum of 100 the ratio 0.75 becomes (0.75 -
            /// 0.5) * 2 = 0.5, giving the color (1, 0.5, 0). Negative ratios clamp to green and
            /// ratios above 1 clamp to red; with velocityMax zero, a zero velocity yields NaN,
            /// which fails every comparison and so ends up red.
            /// </summary>
            public void UpdateColorVelocity(float velocityMax)
            {
                double ratio = Velocity / velocityMax;

                if (ratio < 0)
                {
                    Color = VelocityColorLow;
                }
                else if (ratio <= 0.5)
                {
                    ratio *= 2;
                    Color = (1 - ratio) * VelocityColorLow + ratio * VelocityColorMid;
                }
                else if (ratio <= 1.0)
                {
                    ratio = (ratio - 0.5) * 2;
                    Color = (1 - ratio) * VelocityColorMid + ratio * VelocityColorHigh;
                }
                else
                {
                    Color = VelocityColorHigh;
                }
            }

            /// <summary>
            /// Shifts each angle by 180 and divides by 360, mapping -180..180 degrees to 0..1 per
            /// channel; A = 90 gives a red value of 270 / 360 = 0.75.
            /// </summary>
            public void UpdateColorOrientation()
            {
                Color = new Vector3();

                double dblA = OrientationA + 180f;
                double dblB = OrientationB + 180f;
                double dblC = OrientationC + 180f;

                Color.x = (float)dblA / 360f;
                Color.y = (float)dblB / 360f;
                Color.z = (float)dblC / 360f;
            }

            /// <summary>
            /// The first three configured signals drive the red, green and blue channels, each
            /// fully on when its bit is set and off otherwise; signals beyond the third are
            /// evaluated but change no channel.
            /// </summary>
            public void UpdateColorDIO(TrailSettings settings)
            {
                Color = new Vector3();

                for (int i = 0; i < settings.TrailSignals.Length; i++)
                {
                    TrailSettings.TrailSignal signal = settings.TrailSignals.ElementAt(i);

                    float cIncrement = 0.0f;

                    switch (signal.Type)
                    {
                        case TrailSettings.DIOType.DOut:
                            // 0....63
                            if (signal.Number >= 0 && signal.Number < 64)
                            {
                                // Shift binds tighter than &, so this tests bit signal.Number of
                                // the digital output word.
                                if ((DigitalOut >> signal.Number & 0x1) != 0)
                                {
                                    cIncrement = 1;
                                }
                            }
                            break;
                        case TrailSettings.DIOType.DIn:
                            // 0..63
                            if (signal.Number >= 0 && signal.Number < 64)
                            {
                                if ((DigitalIn >> signal.Number & 0x1) != 0)
                                {
                                    cIncrement = 1;
                                }
                            }
                            break;
                        // General signals span two words: numbers 0 to 63 read GsigLower, and 64
                        // to 99 read GsigUpper at number minus 64, so signal 70 reads bit 6 of
                        // GsigUpper. Numbers outside these ranges leave the channel at 0.
                        case TrailSettings.DIOType.GSig:
                            // 0..63 (lower)
                            if (signal.Number >= 0 && signal.Number < 64)
                            {
                                cIncrement = (((GsigLower >> signal.Number) & 0x1) != 0) ? 1 : 0;
                            }
                            // 64..99 (upper)
                            else if (signal.Number >= 64 && signal.Number < 100)
                            {
                                cIncrement = (((GsigUpper >> (signal.Number - 64)) & 0x1) != 0) ? 1 : 0;
                            }
                            break;
                        default:
                            break;
                    }

                    switch (i)
                    {
                        case 0:
                            Color.x = cIncrement;
                            break;
                        case 1:
                            Color.y = cIncrement;
                            break;
                        case 2:
                            Color.z = cIncrement;
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Oldest point at the head, newest at the tail; the lock below guards every change to this
        /// list.
        /// </summary>
        private readonly LinkedList<TrailPoint> m_trailPoints = new LinkedList<TrailPoint>();
        private readonly ReaderWriterLockSlim m_trailPointsLock = new ReaderWriterLockSlim();

        /// <summary>
        /// Shader id (to get from SceneManager)
        /// </summary>
        private static readonly string ShaderID = "Trail";

        /// <summary>
        /// Shader code, adapted from p.40 of book for openTK
        /// </summary>
        private static readonly string m_vertexShaderCode =
                    @"
            #version 140

            in vec3 inPosition;
            in vec3 inColor;

            uniform mat4 model;

            layout(std140) uniform Transformations
            {
	            mat4 view;
	            mat4 projection;
            };

            out vec3 color;

            void main(void)
            {
                gl_Position = projection * view * model * vec4(inPosition, 1.0);
                color = inColor;
            }
        ";
        /// <summary>
        /// Outputs the interpolated vertex color fully opaque.
        /// </summary>
        private static readonly string m_fragmentShaderCode =
                    @"
            #version 140

            in vec3 color;
            out vec4 outputColor;

            void main(void)
            {
                outputColor = vec4(color, 1.0);
            }
        ";

        /// <summary>
        /// Forwards the settings' active-state event, so subscribers only need to listen to the
        /// Trail.
        /// </summary>
        public Trail()
        {
            // setup hooks
            TrailSettings.IsActiveChanged += (isActive) => {
                IsActiveChanged?.Invoke(isActive);
            };
        }
            
        /// <summary>
        /// Clears the trail.
        /// </summary>
        public void Clear()
        {
            // The next Draw sees the dirty flag and an empty list, sets the primitive count to 0
            // and draws nothing.
            m_trailPointsLock.EnterWriteLock();
            try
            {
                m_trailPoints.Clear();
                m_hasTrailChanged = true;
            }
            finally
            {
                m_trailPointsLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Since each call adds exactly one point and the setter trims on shrinking, a single
        /// RemoveFirst is enough to keep the count within m_maxPointCnt.
        /// </summary>
        private void Add(TrailPoint point)
        {
            m_trailPointsLock.EnterWriteLock();
            try
            {
                m_trailPoints.AddLast(point);
                // Drop of old points
                if (m_trailPoints.Count > m_maxPointCnt)
                {
                    m_trailPoints.RemoveFirst();
                }

                m_hasTrailChanged = true;
            }
            finally
            {
                m_trailPointsLock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Update the trail with the new robot state
        /// </summary>
        public void Update(RobotState robotState)
        {
            // Invalid robot states add no point.
            if (!robotState.IsValid)
            {
                return;
            }
            // Add only a new point if the trail is empty
            // or distance between endeffector and the last item exceeds the point distance
            Vector3 eeWorldPos = robotState.mat.GetTranslation();
            // The threshold is strict: with PointDist 5 and the last point at (0,0,0), a position
            // of (3,4,0) has distance exactly 5 and is skipped, while (3,4,1) is added.
            if (m_trailPoints.Count == 0 ||
                    (m_trailPoints.Last().Position - eeWorldPos).Magnitude() > TrailSettings.PointDist)
            {
                var kinManager = KinematicsManager.Instance;

                // When no robot or no such interface is present, every signal word falls back to
                // 0, so DIO coloring turns all channels off for these points.
                LorviRel cyvirel = kinManager.Robot?.CYVIREL;
                ulong din = cyvirel?.DigitalInStates ?? 0;
                ulong dout = cyvirel?.DigitalOutStates ?? 0;
                ulong gsigLower = cyvirel?.GsigLower ?? 0;
                ulong gsigUpper = cyvirel?.GsigUpper ?? 0;

                // Velocity and the A, B, C orientation angles are narrowed to float for storage.
                Add(new TrailPoint(eeWorldPos, (float) robotState.CartVelocity, (float)robotState.A, (float)robotState.B, (float)robotState.C, din, dout, gsigLower, gsigUpper));
            }
        }

        /// <summary>
        /// Add a trail point if the distance to the last point is greater than the point distance.
        /// </summary>
        public void Update(Vector3 position)
        {
            // Add only a new point if the trail is empty
            // or distance between endeffector and the last item exceeds the point distance
            if (m_trailPoints.Count == 0 ||
                    (m_trailPoints.Last().Position - position).Magnitude() > TrailSettings.PointDist)
            {
                // Only the position is stored; velocity, orientation and signal words stay at
                // their defaults, so data-driven coloring treats them as zero.
                Add(new TrailPoint(position));
            }
        }

        /// <summary>
        /// Must run with the GL context current, which is why only Draw calls it. With updateColors
        /// true every point is recolored; otherwise only points without a color get one. Early
        /// returns leave the dirty flag set, so the rebuild is retried on the next Draw.
        /// </summary>
        private void UpdateGeometry(bool updateColors)
        {
            if (!m_isLoaded)
            {
                return;
            }

            Shader shader = SceneManager.Instance.ShaderManager.Get(ShaderID);

            if (shader == null)
            {
                log.ErrorFormat("Could not load CADModel, shader \"{0}\" not found!", ShaderID);
                return;
            }

            // Copy data of deque bucket, where we assume that there are only a few
            // point updates

            float[] geometry = null;

            m_trailPointsLock.EnterReadLock();
            try
            {
                // A line strip needs at least two vertices; with zero or one point geometry stays
                // null and the primitive count becomes 0.
                if (m_trailPoints.Count > 1)
                {
                    /// x-,y-,z-coordinates and 3 floats for color (RGB) for the vertexes
                    geometry = new float[m_trailPoints.Count * 6];
                    int i = 0;
                    foreach (TrailPoint point in m_trailPoints)
                    {
                        if (updateColors || point.Color == null)
                        {
                            switch (TrailSettings.DataSource)
                            {
                                case TrailSettings.Source.None:
                                    point.Color = TrailSettings.Color;
                                    break;
                                case TrailSettings.Source.Orientation:
                                    point.UpdateColorOrientation();
                                    break;
                                case TrailSettings.Source.DIOGSig:
                                    point.UpdateColorDIO(TrailSettings);
                                    break;
                                case TrailSettings.Source.Velocity:
                                    point.UpdateColorVelocity((Single)TrailSettings.VelocityMax);
                                    break;
                                default:
                                    point.Color = TrailSettings.Color;
                                    break;
                            }
                        }

                        // Reorders axes as (x, z, -y), turning the robot's z-up coordinates into
                        // OpenGL's y-up frame while keeping handedness.
                        geometry[i + 0] = point.Position.x;
                        geometry[i + 1] = point.Position.z;
                        geometry[i + 2] = -point.Position.y;

                        geometry[i + 3] = point.Color.x;
                        geometry[i + 4] = point.Color.y;
                        geometry[i + 5] = point.Color.z;

                        i = i + 6;
                    }
                }
            }
            finally
            {
                m_trailPointsLock.ExitReadLock();
            }



            /// Load new Data
            if (geometry != null && geometry.Length > 0)
            {
                // One vertex per six floats, so 300 points give 1800 floats and 300 vertices.
                m_primitiveCount = geometry.Length / 6;

                GL.BindBuffer(BufferTarget.ArrayBuffer, m_vertexBufferObject);
                // The whole buffer is re-uploaded on each rebuild, not just the new points.
                GL.BufferData(BufferTarget.ArrayBuffer, geometry.Length * sizeof(float), geometry, BufferUsageHint.DynamicDraw);

                // The vertex array is recreated on each rebuild; the attribute pointers below
                // capture the array buffer bound just above.
                if (m_vertexArrayObject >= 0)
                    GL.DeleteVertexArray(m_vertexArrayObject);

                m_vertexArrayObject = GL.GenVertexArray();
                GL.BindVertexArray(m_vertexArrayObject);

                int inPositionLocation = GL.GetAttribLocation(shader.ProgramIndex, "inPosition");
                int inColorLocation = GL.GetAttribLocation(shader.ProgramIndex, "inColor");

                // Stride is 6 floats (24 bytes); position starts at offset 0 and color at offset
                // 12 bytes.
                GL.VertexAttribPointer(inPositionLocation, 3, VertexAttribPointerType.Float, false, sizeof(float) * (3 + 3), 0);
                GL.VertexAttribPointer(inColorLocation, 3, VertexAttribPointerType.Float, false, sizeof(float) * (3 + 3), 3 * sizeof(float));

                GL.EnableVertexAttribArray(inPositionLocation);
                GL.EnableVertexAttribArray(inColorLocation);
            }
            else
            {
                m_primitiveCount = 0;
            }

            // Reached after a successful upload or an empty list, marking the geometry as current.
            m_hasTrailChanged = false;
        }

        /// <summary>
        /// Render the trail
        /// Call load before rendering and unload before destruction!
        /// </summary>
        public void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            if (!m_isLoaded)
            {
                return;
            }

            SceneManager sceneManager = SceneManager.Instance;

            // Hidden while the trail is inactive or the scene is in preview mode; points are still
            // collected by Update meanwhile.
            if (!(TrailSettings.IsActive && !sceneManager.IsPreview))
            {
                return;
            }

            // The snapshot is copied only after a rebuild, so any later change to the live
            // settings is detected on the following frame.
            bool settingsChanged = !m_trailSettingsBefore.Equals(TrailSettings);

            if(m_hasTrailChanged | settingsChanged)
            {
                UpdateGeometry(settingsChanged);
                if(settingsChanged)
                {
                    m_trailSettingsBefore = new TrailSettings(TrailSettings);
                }
            }

            if (m_primitiveCount <= 0)
            {
                return;
            }

            /// Setup shader stuff
            Shader shader = SceneManager.Instance.ShaderManager.Get(ShaderID);

            if (shader == null)
            {
                log.ErrorFormat("Could not draw Trail, shader \"{0}\" not found!", ShaderID);
                return;
            }

            // The program must be in use before the model matrix uniform is set on it.
            shader.Use();
            // Set model matrix
            shader.SetTransformModelToWorld(modelToWorld);
            
            // Bind Transformation matrices to this shader
            shader.BindUniformBlockToBindingPoint("Transformations", UniformBufferObject.BINDING_POINT_TRANSFORMATIONS);

            // link our uniform buffer
            GL.BindBufferBase(BufferRangeTarget.UniformBuffer, UniformBufferObject.BINDING_POINT_TRANSFORMATIONS, trafoBuffer.Index);



            GL.BindBuffer(BufferTarget.ArrayBuffer, m_vertexBufferObject);
            GL.BindVertexArray(m_vertexArrayObject);

            GL.LineWidth(TrailSettings.LineWidth);
            // Connects the points in list order, from oldest to newest.
            GL.DrawArrays(PrimitiveType.LineStrip, 0, m_primitiveCount);
        }

        /* IRenderable stuff */

        // Needs load, before being rendered.
        public void Load()
        {
            // Repeated calls are ignored. Setting the dirty flag makes the first Draw upload
            // whatever points were collected before loading.
            if (m_isLoaded)
            {
                return;
            }

            m_vertexBufferObject = GL.GenBuffer();
            m_isLoaded = true;
            m_hasTrailChanged = true;
        }

        public void Unload()
        {
            if (!m_isLoaded)
            {
                return;
            }

            m_isLoaded = false;

            // Unbinds buffer, vertex array and program before deleting this object's buffers.
            GL.BindBuffer(BufferTarget.ArrayBuffer, 0);
            GL.BindVertexArray(0);
            GL.UseProgram(0);

            if (m_vertexBufferObject >= 0)
                GL.DeleteBuffer(m_vertexBufferObject);

            if (m_vertexArrayObject >= 0)
                GL.DeleteVertexArray(m_vertexArrayObject);
        }

        /// <summary>
        /// Must be called before the trail can be drawn; a failure is logged instead of thrown,
        /// after which UpdateGeometry and Draw log the missing shader and skip drawing.
        /// </summary>
        public static void RegisterDefaultShaders(ShaderManager shaderManager)
        {
            try
            {
                Shader shader = new Shader(ShaderID, m_vertexShaderCode, m_fragmentShaderCode);
                shaderManager.Set(shader.ID, shader);
            }
            catch (Exception e)
            {
                log.Error(string.Format("Could not register shader \"{0}\"", ShaderID), e);
            }
        }
    }
}
