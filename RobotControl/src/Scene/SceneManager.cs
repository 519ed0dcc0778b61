/*
 * The 3D scene of the program: it owns the camera, the shaders and materials, the uniform buffers
 * (transformations, lights), the multisampled off-screen target, the ground plate, the virtual box,
 * the user frame and view orientation frames, the point lights and the scene elements (the robot
 * of KinematicsManager, created and replaced whenever the robot changes). SceneControl hands over
 * its GLWpfControl with SetGLControl: the scene then draws on the control's Render event, which
 * ScheduleRedraw requests through the control's dispatcher, and takes the mouse from it: the left
 * button acts as LeftClickFunction says (select and drag a robot axis to jog it, pan, rotate,
 * zoom), the right button rotates, the middle button pans and the wheel zooms. All OpenGL work
 * runs in the Render handler (GL objects are created on the first frame, elements added later on
 * the next one); the other members only change state and schedule a redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using log4net;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using OpenTK.Wpf;
using RobotControl.CoordinateSystem;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.PkgVisualization.CoordinateSystem;
using RobotControl.Visualization;
using RobotControl.Visualization.Material;
using ErrorCode = OpenTK.Graphics.OpenGL.ErrorCode;
using Vector3 = RobotControl.DataTypes.Vector3;

namespace RobotControl.Scene
{
    /// <summary>
    /// The 3D scene (singleton).
    /// </summary>
    public class SceneManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// What dragging with the left mouse button does.
        /// </summary>
        public enum InteractionType
        {
            Select,
            Pan,
            Rotate,
            Zoom
        }

        /// <summary>
        /// A point light: position in robot coordinates (mm), colour (r, g, b in [0, 1]) and
        /// brightness; the shaders get ColorStrength, the colour scaled by the brightness.
        /// </summary>
        public class Light
        {
            public Light(Vector3 position, Vector3 color, float brightness)
            {
                Position = new Vector3(position);
                Color = new Vector3(color);
                Brightness = brightness;
            }

            public Vector3 Position { get; set; }

            public Vector3 Color { get; set; }

            public float Brightness { get; set; }

            public Vector3 ColorStrength => Color * Brightness;
        }

        /// <summary>
        /// Most point lights the light buffer holds.
        /// </summary>
        public static readonly int PointLightCountMax = LightsBuffer.PointLightsCountMax;

        private static readonly float AmbientLightBrightnessDefault = 0.3f;

        /// <summary>
        /// Samples per pixel of the off-screen target.
        /// </summary>
        private static readonly int AntiAliasingSamples = 4;

        /// <summary>
        /// Get the singleton object instance of this class
        /// </summary>
        public static SceneManager Instance { get; } = new SceneManager();

        #region Events

        /// <summary>
        /// Raised with the new value when IsVisualizationEnabled changed.
        /// </summary>
        public event BoolChangedHandler IsVisualizationEnabledChanged;

        /// <summary>
        /// Raised when LeftClickFunction changed.
        /// </summary>
        public event ChangedHandler LeftClickFuncChanged;

        /// <summary>
        /// Raised with the trail length in percent when the robot's tool trail changed its length.
        /// </summary>
        public event Trail.DoubleChange ToolTrailLengthChanged;

        #endregion

        #region Fields

        private readonly MultisampledFramebuffer m_framebuffer = new MultisampledFramebuffer(PixelInternalFormat.Rgba8);
        private readonly VirtualBox m_virtualBox = new VirtualBox(false);
        private readonly UserCoordSystem m_userCoordSystem = new UserCoordSystem();
        private readonly ViewCoordSystem m_viewCoordSystem = new ViewCoordSystem();
        private readonly PositionMarker m_lightMarker = new PositionMarker(50.0f);

        /// <summary>
        /// Scene elements in drawing order, guarded by m_elementsLock. Elements added after the
        /// graphics were loaded wait in m_elementsToLoad, removed ones in m_elementsToUnload, for
        /// the next frame (the only place with a current OpenGL context).
        /// </summary>
        private readonly List<SceneElement> m_elements = new List<SceneElement>();
        private readonly List<SceneElement> m_elementsToLoad = new List<SceneElement>();
        private readonly List<SceneElement> m_elementsToUnload = new List<SceneElement>();
        private readonly ReaderWriterLockSlim m_elementsLock = new ReaderWriterLockSlim(LockRecursionPolicy.SupportsRecursion);

        private readonly object m_lightsLock = new object();
        private List<Light> m_lights = new List<Light>();
        private float m_ambientLightBrightness = AmbientLightBrightnessDefault;

        private bool m_isVisualizationEnabled = true;
        private InteractionType m_leftClickFunction = InteractionType.Rotate;
        private double m_trailLengthPercent = 10.0;

        /// <summary>
        /// True once the GL objects exist in the context of MyGLControl.
        /// </summary>
        private bool m_isGraphicsLoaded;

        /// <summary>
        /// 1 while a redraw is queued on the dispatcher, so that bursts of requests cost one frame.
        /// </summary>
        private int m_isRedrawScheduled;

        // Mouse interaction (UI thread only)
        private InteractionType? m_activeInteraction;
        private System.Windows.Point m_lastMousePosition;
        private VisualizationRobot m_dragRobot;
        private int m_dragAxis = -1;

        /// <summary>
        /// The robot element that was handed the external axes; AddLinearAxis only adds.
        /// </summary>
        private SceneElementRobot m_linearAxesElement;

        #endregion

        private SceneManager()
        {
            Camera = new Camera();
            Camera.ViewChanged += ScheduleRedraw;

            ShaderManager = new ShaderManager();
            CADModel.RegisterDefaultShaders(ShaderManager);
            CADModelWhiteout.RegisterDefaultShaders(ShaderManager);
            Grid.RegisterDefaultShaders(ShaderManager);
            Trail.RegisterDefaultShaders(ShaderManager);

            TransformationBuffer = new TransformationBuffer();
            LightBuffer = new LightsBuffer();
            GroundPlate = new Grid();

            // The default material library must be known before the first mesh is read, because
            // the OBJ reader resolves its materials while reading.
            try
            {
                MaterialManager.Instance.LoadDefaultMaterials();
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not read the default materials \"{0}\": {1}", MaterialManager.OBJMaterialFileDefault, e.Message);
            }

            SetDefaultLights();

            KinematicsManager.Instance.RobotListChanged += OnRobotChanged;
            KinematicsManager.Instance.AxisConfigChanged += OnAxisConfigChanged;
            OnRobotChanged();
        }

        #region Properties

        /// <summary>
        /// The camera the scene is seen through.
        /// </summary>
        public Camera Camera { get; }

        /// <summary>
        /// The shaders of the scene, by id.
        /// </summary>
        public ShaderManager ShaderManager { get; }

        /// <summary>
        /// Uniform buffer with the view and projection of the current frame.
        /// </summary>
        public TransformationBuffer TransformationBuffer { get; }

        /// <summary>
        /// Uniform buffer with the point lights and the ambient brightness.
        /// </summary>
        public LightsBuffer LightBuffer { get; }

        /// <summary>
        /// The grid on the floor.
        /// </summary>
        public Grid GroundPlate { get; }

        /// <summary>
        /// The OpenGL control the scene draws into; null before SetGLControl.
        /// </summary>
        public GLWpfControl MyGLControl { get; private set; }

        /// <summary>
        /// Mode every scene element is drawn in.
        /// </summary>
        public VizMode VizualizationMode { get; set; } = VizMode.Smooth;

        /// <summary>
        /// True while the scene is drawn as a preview: no selection highlights, no trail.
        /// </summary>
        public bool IsPreview { get; set; }

        /// <summary>
        /// Whether hovered and selected robot axes are highlighted.
        /// </summary>
        public bool ShowSelection { get; set; } = true;

        /// <summary>
        /// Whether the 3D view is shown at all.
        /// </summary>
        public bool IsVisualizationEnabled
        {
            get
            {
                return m_isVisualizationEnabled;
            }
            set
            {
                if (m_isVisualizationEnabled != value)
                {
                    m_isVisualizationEnabled = value;
                    IsVisualizationEnabledChanged?.Invoke(value);
                    ScheduleRedraw();
                }
            }
        }

        /// <summary>
        /// What dragging with the left mouse button does.
        /// </summary>
        public InteractionType LeftClickFunction
        {
            get
            {
                return m_leftClickFunction;
            }
            set
            {
                if (m_leftClickFunction != value)
                {
                    m_leftClickFunction = value;
                    LeftClickFuncChanged?.Invoke();
                }
            }
        }

        /// <summary>
        /// Whether the robot's tool trail is shown; false without robot.
        /// </summary>
        public bool ShowToolTrail
        {
            get
            {
                return GetRobotVisualization()?.ToolTrail.TrailSettings.IsActive ?? false;
            }
            set
            {
                VisualizationRobot vis = GetRobotVisualization();
                if (vis != null)
                {
                    vis.ToolTrail.TrailSettings.IsActive = value;
                    ScheduleRedraw();
                }
            }
        }

        /// <summary>
        /// Length of the robot's tool trail in percent of its longest length; kept for the next
        /// robot when there is none.
        /// </summary>
        public double TrailLengthPercent
        {
            get
            {
                return GetRobotVisualization()?.ToolTrail.TrailLengthPercent ?? m_trailLengthPercent;
            }
            set
            {
                m_trailLengthPercent = value;
                VisualizationRobot vis = GetRobotVisualization();
                if (vis != null)
                {
                    vis.ToolTrail.TrailLengthPercent = value;
                    ScheduleRedraw();
                }
            }
        }

        /// <summary>
        /// Brightness of the ambient light.
        /// </summary>
        public float AmbientLightBrightness
        {
            get
            {
                lock (m_lightsLock)
                {
                    return m_ambientLightBrightness;
                }
            }
            set
            {
                lock (m_lightsLock)
                {
                    m_ambientLightBrightness = value;
                }
            }
        }

        /// <summary>
        /// Whether a marker is drawn at each point light.
        /// </summary>
        public bool ShowLightPosition { get; set; }

        /// <summary>
        /// Number of scene elements.
        /// </summary>
        public int SceneElementsCount
        {
            get
            {
                m_elementsLock.EnterReadLock();
                try
                {
                    return m_elements.Count;
                }
                finally
                {
                    m_elementsLock.ExitReadLock();
                }
            }
        }

        #endregion

        #region Scene elements

        /// <summary>
        /// Scene element number i (0 to SceneElementsCount - 1).
        /// </summary>
        public SceneElement GetSceneElement(int i)
        {
            m_elementsLock.EnterReadLock();
            try
            {
                return m_elements[i];
            }
            finally
            {
                m_elementsLock.ExitReadLock();
            }
        }

        /// <summary>
        /// The robot's scene element; null without robot.
        /// </summary>
        public SceneElementRobot GetRobotSceneElement()
        {
            m_elementsLock.EnterReadLock();
            try
            {
                return m_elements.OfType<SceneElementRobot>().FirstOrDefault();
            }
            finally
            {
                m_elementsLock.ExitReadLock();
            }
        }

        private VisualizationRobot GetRobotVisualization()
        {
            return GetRobotSceneElement()?.Vis as VisualizationRobot;
        }

        /// <summary>
        /// Replaces the robot element by one for the robot of KinematicsManager (none without
        /// robot). The new element reads its meshes here; its GL objects are made on the next frame.
        /// </summary>
        private void OnRobotChanged()
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;

            SceneElementRobot element = null;
            if (robot != null)
            {
                try
                {
                    element = new SceneElementRobot();
                    element.Init(robot.RobotName, robot.RobotType, new Vector3(), new Vector3());
                    if (element.Vis is VisualizationRobot vis)
                    {
                        vis.ToolTrail.TrailLengthPercent = m_trailLengthPercent;
                        vis.ToolTrail.LengthChanged += OnToolTrailLengthChanged;
                    }
                }
                catch (Exception e)
                {
                    log.ErrorFormat("Could not add robot \"{0}\" ({1}) to the scene: {2}", robot.RobotName, robot.RobotType, e.Message);
                    element = null;
                }
            }

            m_elementsLock.EnterWriteLock();
            try
            {
                foreach (SceneElementRobot old in m_elements.OfType<SceneElementRobot>().ToList())
                {
                    if (old.Vis is VisualizationRobot oldVis)
                    {
                        oldVis.ToolTrail.LengthChanged -= OnToolTrailLengthChanged;
                    }
                    m_elements.Remove(old);
                    m_elementsToLoad.Remove(old);
                    m_elementsToUnload.Add(old);
                }
                if (element != null)
                {
                    // The robot is drawn first.
                    m_elements.Insert(0, element);
                    m_elementsToLoad.Add(element);
                }
            }
            finally
            {
                m_elementsLock.ExitWriteLock();
            }

            if (element != null)
            {
                ToolTrailLengthChanged?.Invoke(m_trailLengthPercent);
            }
            ScheduleRedraw();
        }

        private void OnToolTrailLengthChanged(double lengthPercent)
        {
            m_trailLengthPercent = lengthPercent;
            ToolTrailLengthChanged?.Invoke(lengthPercent);
        }

        /// <summary>
        /// When the controller reports its axes (at connect), asks it for its external axes (CONFIG
        /// ExternalAxis) and hands them on to the robot element, once per element.
        /// </summary>
        private void OnAxisConfigChanged()
        {
            SceneElementRobot element = GetRobotSceneElement();
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (element == null || robot == null || element == m_linearAxesElement)
            {
                return;
            }
            m_linearAxesElement = element;
            robot.CYVIREL.GetExternalAxesConfigAsync(TimeSpan.FromSeconds(2)).ContinueWith(task =>
            {
                if (task.Status == System.Threading.Tasks.TaskStatus.RanToCompletion)
                {
                    task.Result.ForEach(element.AddLinearAxis);
                    ScheduleRedraw();
                }
                else
                {
                    log.ErrorFormat("Could not get the external axes of the robot: {0}", task.Exception?.InnerException?.Message);
                }
            });
        }

        /// <summary>
        /// Removes all points of the robot's tool trail.
        /// </summary>
        public void ClearTrail()
        {
            GetRobotVisualization()?.ToolTrail.Clear();
            ScheduleRedraw();
        }

        #endregion

        #region Lights

        /// <summary>
        /// Copies of the point lights.
        /// </summary>
        public Light[] GetLights()
        {
            lock (m_lightsLock)
            {
                return m_lights.Select(l => new Light(l.Position, l.Color, l.Brightness)).ToArray();
            }
        }

        /// <summary>
        /// Replaces all point lights (at most PointLightCountMax are used).
        /// </summary>
        public void SetLights(Light[] lights)
        {
            lock (m_lightsLock)
            {
                m_lights = lights.Where(l => l != null).Take(PointLightCountMax).Select(l => new Light(l.Position, l.Color, l.Brightness)).ToList();
            }
        }

        /// <summary>
        /// Replaces point light i; an index one past the last adds the light.
        /// </summary>
        public void SetLight(int i, Light light)
        {
            if (light == null)
            {
                return;
            }
            lock (m_lightsLock)
            {
                Light copy = new Light(light.Position, light.Color, light.Brightness);
                if (i >= 0 && i < m_lights.Count)
                {
                    m_lights[i] = copy;
                }
                else if (i == m_lights.Count && i < PointLightCountMax)
                {
                    m_lights.Add(copy);
                }
                else
                {
                    log.WarnFormat("No point light {0}", i);
                }
            }
        }

        /// <summary>
        /// Two white point lights diagonally above the cell and the default ambient brightness.
        /// </summary>
        public void SetDefaultLights()
        {
            lock (m_lightsLock)
            {
                m_lights = new List<Light>
                {
                    new Light(new Vector3(3000, -3000, 4000), new Vector3(1, 1, 1), 60f),
                    new Light(new Vector3(-3000, 3000, 4000), new Vector3(1, 1, 1), 60f),
                };
                m_ambientLightBrightness = AmbientLightBrightnessDefault;
            }
        }

        #endregion

        #region Camera

        /// <summary>
        /// Puts the camera back to its initial view, centred on the robot's base.
        /// </summary>
        public void ResetCameraToRobot()
        {
            SceneElementRobot robot = GetRobotSceneElement();
            if (robot == null)
            {
                Camera.ResetToInitial();
            }
            else
            {
                Camera.ResetToPoint(new Vector3(robot.OffsetTrans));
            }
            ScheduleRedraw();
        }

        #endregion

        #region OpenGL control and drawing

        /// <summary>
        /// Logs and clears all pending OpenGL errors under the given message; true if there were
        /// any.
        /// </summary>
        public static bool LogOpenGLErrors(string message)
        {
            bool hasError = false;
            ErrorCode error = GL.GetError();
            // Each glGetError call returns one pending flag; the bound keeps a lost context (which
            // may report an error forever) from hanging here.
            for (int i = 0; error != ErrorCode.NoError && i < 32; i++)
            {
                log.ErrorFormat("{0} {1}", message, error);
                hasError = true;
                error = GL.GetError();
            }
            return hasError;
        }

        /// <summary>
        /// Makes glControl the surface of the scene: the scene draws on its Render event and takes
        /// its mouse input. Null detaches the current control (e.g. when it could not start) and
        /// returns false.
        /// </summary>
        public bool SetGLControl(GLWpfControl glControl)
        {
            GLWpfControl old = MyGLControl;
            if (old != null && old != glControl)
            {
                StopAxisDrag();
                old.Render -= OnRender;
                old.MouseDown -= OnMouseDown;
                old.MouseMove -= OnMouseMove;
                old.MouseUp -= OnMouseUp;
                old.MouseWheel -= OnMouseWheel;
                old.MouseLeave -= OnMouseLeave;
                old.LostMouseCapture -= OnLostMouseCapture;
                // The GL objects belong to the old control's context.
                if (m_isGraphicsLoaded)
                {
                    UnloadGraphics();
                }
                MyGLControl = null;
            }

            if (glControl == null)
            {
                return false;
            }

            if (old != glControl)
            {
                MyGLControl = glControl;
                glControl.Render += OnRender;
                glControl.MouseDown += OnMouseDown;
                glControl.MouseMove += OnMouseMove;
                glControl.MouseUp += OnMouseUp;
                glControl.MouseWheel += OnMouseWheel;
                glControl.MouseLeave += OnMouseLeave;
                glControl.LostMouseCapture += OnLostMouseCapture;
            }

            ScheduleRedraw();
            return true;
        }

        /// <summary>
        /// Asks for one new frame; may be called from any thread, and calls until the frame is
        /// queued are merged into it.
        /// </summary>
        public void ScheduleRedraw()
        {
            GLWpfControl control = MyGLControl;
            if (control == null || Interlocked.Exchange(ref m_isRedrawScheduled, 1) == 1)
            {
                return;
            }

            control.Dispatcher.BeginInvoke(new Action(() =>
            {
                Interlocked.Exchange(ref m_isRedrawScheduled, 0);
                control.InvalidateVisual();
            }));
        }

        /// <summary>
        /// Creates the GL objects of everything in the scene; needs the current context.
        /// </summary>
        private void LoadGraphics()
        {
            ShaderManager.LoadAll();
            TransformationBuffer.Create();
            LightBuffer.Create();

            GroundPlate.Load();
            m_virtualBox.Load();
            m_userCoordSystem.Load();
            m_viewCoordSystem.Load();
            m_lightMarker.Load();

            m_elementsLock.EnterWriteLock();
            try
            {
                foreach (SceneElement element in m_elements)
                {
                    element.Load();
                }
                m_elementsToLoad.Clear();
                m_elementsToUnload.Clear();
            }
            finally
            {
                m_elementsLock.ExitWriteLock();
            }

            m_isGraphicsLoaded = true;
            LogOpenGLErrors("SceneManager: Error while loading the scene:");
        }

        /// <summary>
        /// Deletes the GL objects of everything in the scene; needs the current context.
        /// </summary>
        private void UnloadGraphics()
        {
            m_isGraphicsLoaded = false;

            m_elementsLock.EnterWriteLock();
            try
            {
                foreach (SceneElement element in m_elements.Concat(m_elementsToUnload))
                {
                    element.Unload();
                }
                m_elementsToUnload.Clear();
                m_elementsToLoad.Clear();
            }
            finally
            {
                m_elementsLock.ExitWriteLock();
            }

            m_lightMarker.Unload();
            m_viewCoordSystem.Unload();
            m_userCoordSystem.Unload();
            m_virtualBox.Unload();
            GroundPlate.Unload();

            MaterialManager.Instance.Unload();
            LightBuffer.Delete();
            TransformationBuffer.Delete();
            m_framebuffer.Destroy();
            ShaderManager.UnloadAll();
        }

        /// <summary>
        /// The Render handler of the control (UI thread, context current): draws one frame into
        /// the multisampled target and copies it to the control's framebuffer.
        /// </summary>
        private void OnRender(TimeSpan delta)
        {
            GLWpfControl control = MyGLControl;
            if (control == null || !IsVisualizationEnabled)
            {
                return;
            }

            try
            {
                if (!m_isGraphicsLoaded)
                {
                    LoadGraphics();
                }

                double width = control.ActualWidth;
                double height = control.ActualHeight;
                if (width < 1 || height < 1)
                {
                    return;
                }
                DpiScale dpi = VisualTreeHelper.GetDpi(control);
                int widthPx = Math.Max(1, (int)Math.Round(width * dpi.DpiScaleX));
                int heightPx = Math.Max(1, (int)Math.Round(height * dpi.DpiScaleY));

                // View and projection; the projection info is kept in the units of the mouse
                // positions (device independent pixels) for picking and dragging.
                Matrix4 view = GetViewMatrix();
                Matrix4 projection = Matrix4.CreatePerspectiveFieldOfView(
                    MathHelper.DegreesToRadians(Camera.FieldOfView), (float)(width / height), Camera.ZNear, Camera.ZFar);
                Camera.ProjectionInfo.Set(view, projection, width, height, Camera.ZNear, Camera.ZFar);

                m_framebuffer.UpdateSize(widthPx, heightPx, AntiAliasingSamples);
                m_framebuffer.BindFramebuffer();
                GL.Viewport(0, 0, widthPx, heightPx);

                Vector3 background = GetBackgroundColor(control);
                GL.ClearColor(background.x, background.y, background.z, 1.0f);
                GL.ClearDepth(1.0);
                GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit | ClearBufferMask.StencilBufferBit);
                GL.Enable(EnableCap.DepthTest);
                GL.DepthFunc(DepthFunction.Less);
                GL.DepthMask(true);

                TransformationBuffer.SetView(view);
                TransformationBuffer.SetProjection(projection);

                Light[] lights = GetLights();
                LightBuffer.SetLights(lights, AmbientLightBrightness);

                DrawScene(lights);

                // The orientation frame is drawn over everything in its own corner projection.
                GL.Clear(ClearBufferMask.DepthBufferBit);
                m_viewCoordSystem.Draw(TransformationBuffer, Matrix4.Identity);

                m_framebuffer.CopyToScreen(control.Framebuffer);
                GL.BindFramebuffer(FramebufferTarget.Framebuffer, control.Framebuffer);

                LogOpenGLErrors("SceneManager: Error while drawing the scene:");
            }
            catch (Exception e)
            {
                log.ErrorFormat("SceneManager: Could not draw the scene: {0}", e.Message);
            }
        }

        /// <summary>
        /// Brings the element list up to date and draws the ground plate, the elements (after
        /// their collision tests), the virtual box, the user frame and the light markers.
        /// </summary>
        private void DrawScene(Light[] lights)
        {
            List<SceneElement> elements;
            m_elementsLock.EnterWriteLock();
            try
            {
                foreach (SceneElement element in m_elementsToUnload)
                {
                    element.Unload();
                }
                m_elementsToUnload.Clear();
                foreach (SceneElement element in m_elementsToLoad)
                {
                    element.Load();
                }
                m_elementsToLoad.Clear();
                elements = new List<SceneElement>(m_elements);
            }
            finally
            {
                m_elementsLock.ExitWriteLock();
            }

            GroundPlate.Draw(TransformationBuffer, Matrix4.Identity);

            // Every element is tested against the whole list, itself included (a robot leaves out
            // the links that touch by design); the results show in the flags of their collision shapes.
            for (int i = 0; i < elements.Count; i++)
            {
                elements[i].CollisionTest(i, elements);
            }

            foreach (SceneElement element in elements)
            {
                // The robot is drawn at its offset, built as VisualizationStaticObject.Draw builds
                // its own; the other elements place themselves.
                Matrix4 modelToWorld = Matrix4.Identity;
                if (element is SceneElementRobot robotElement)
                {
                    modelToWorld = Matrix4.CreateTranslation(robotElement.OffsetTrans.x, robotElement.OffsetTrans.z, -robotElement.OffsetTrans.y);
                    modelToWorld = Matrix4.CreateRotationX((float)MathHelper.DegreesToRadians(robotElement.OffsetOri.z)) * modelToWorld;
                    modelToWorld = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(-robotElement.OffsetOri.y)) * modelToWorld;
                    modelToWorld = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(robotElement.OffsetOri.x)) * modelToWorld;
                }
                element.Draw(TransformationBuffer, modelToWorld);
            }

            m_virtualBox.Draw(TransformationBuffer, Matrix4.Identity);

            SceneElementRobot robot = elements.OfType<SceneElementRobot>().FirstOrDefault();
            if (robot != null)
            {
                m_userCoordSystem.SetRobotToWorldTrafo(Matrix44.FromOpenGLConvention(robot.OffsetTrans, robot.OffsetOri));
                m_userCoordSystem.Draw(TransformationBuffer, Matrix4.Identity);
            }

            if (ShowLightPosition && !IsPreview)
            {
                foreach (Light light in lights)
                {
                    // The marker swaps y and z itself, so (x, -y, z) lands at the light.
                    m_lightMarker.SetPosition(new Vector3(light.Position.x, -light.Position.y, light.Position.z), new Vector3());
                    m_lightMarker.Draw(TransformationBuffer, Matrix4.Identity);
                }
            }
        }

        /// <summary>
        /// World (OpenGL axes: x, z, -y of the robot) to camera: move the camera position to the
        /// origin, then turn by OrientationZ about the vertical and by OrientationX about the
        /// horizontal axis, the inverse of the camera frame of Camera.GetCameraSpace.
        /// </summary>
        private Matrix4 GetViewMatrix()
        {
            Vector3 position = Camera.Position.ToOpenGL();
            return Matrix4.CreateTranslation(-position.x, -position.y, -position.z) *
                Matrix4.CreateRotationY(MathHelper.DegreesToRadians((float)Camera.OrientationZ)) *
                Matrix4.CreateRotationX(MathHelper.DegreesToRadians((float)Camera.OrientationX));
        }

        /// <summary>
        /// The viewport colour of the current theme, light grey without one.
        /// </summary>
        private static Vector3 GetBackgroundColor(FrameworkElement control)
        {
            object resource = control.TryFindResource("IRC.Colors.ViewportBackground");
            if (resource is SolidColorBrush brush)
            {
                resource = brush.Color;
            }
            if (resource is Color color)
            {
                return new Vector3(color.R / 255.0, color.G / 255.0, color.B / 255.0);
            }
            return new Vector3(0.95, 0.95, 0.95);
        }

        #endregion

        #region Mouse interaction

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            GLWpfControl control = MyGLControl;
            if (control == null || m_activeInteraction != null)
            {
                return;
            }

            m_lastMousePosition = e.GetPosition(control);
            switch (e.ChangedButton)
            {
                case MouseButton.Left:
                    m_activeInteraction = LeftClickFunction;
                    if (LeftClickFunction == InteractionType.Select)
                    {
                        StartAxisDrag(m_lastMousePosition);
                    }
                    break;
                case MouseButton.Right:
                    m_activeInteraction = InteractionType.Rotate;
                    break;
                case MouseButton.Middle:
                    m_activeInteraction = InteractionType.Pan;
                    break;
                default:
                    return;
            }
            control.CaptureMouse();
            e.Handled = true;
        }

        private void OnMouseMove(object sender, MouseEventArgs e)
        {
            GLWpfControl control = MyGLControl;
            if (control == null)
            {
                return;
            }

            System.Windows.Point position = e.GetPosition(control);
            double dx = position.X - m_lastMousePosition.X;
            double dy = position.Y - m_lastMousePosition.Y;
            m_lastMousePosition = position;

            switch (m_activeInteraction)
            {
                case null:
                    if (LeftClickFunction == InteractionType.Select)
                    {
                        UpdateHighlight(position);
                    }
                    break;
                case InteractionType.Select:
                    DragAxis(position);
                    break;
                case InteractionType.Pan:
                    Camera.Pan(position.X, position.Y, dx, dy, control.ActualWidth, control.ActualHeight);
                    break;
                case InteractionType.Rotate:
                    // Dragging right turns the scene to the right, dragging down shows it more
                    // from above.
                    Camera.RotateAroundPointInFront(Camera.ScaleRotation * dy, Camera.ScaleRotation * dx);
                    ScheduleRedraw();
                    break;
                case InteractionType.Zoom:
                    // Dragging up zooms in.
                    Camera.Zoom(position.X, position.Y, -dy);
                    break;
            }
        }

        private void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (m_activeInteraction == null)
            {
                return;
            }
            MyGLControl?.ReleaseMouseCapture();
            EndInteraction();
            e.Handled = true;
        }

        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            GLWpfControl control = MyGLControl;
            if (control == null)
            {
                return;
            }
            System.Windows.Point position = e.GetPosition(control);
            // One notch (120) moves the camera by 30 zoom steps; rolling forward zooms in.
            Camera.Zoom(position.X, position.Y, e.Delta / 4.0);
            e.Handled = true;
        }

        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            VisualizationRobot vis = GetRobotVisualization();
            if (m_activeInteraction == null && vis != null && vis.HighlightedAxis != -1)
            {
                vis.HighlightedAxis = -1;
                ScheduleRedraw();
            }
        }

        private void OnLostMouseCapture(object sender, MouseEventArgs e)
        {
            EndInteraction();
        }

        private void EndInteraction()
        {
            m_activeInteraction = null;
            StopAxisDrag();
        }

        /// <summary>
        /// Casts the ray under the mouse into the scene and returns the nearest element hit, with
        /// the index of the part hit (for a robot: the joint, 0 is the base) and the hit point in
        /// robot coordinates; null if nothing is hit.
        /// </summary>
        private SceneElement Pick(System.Windows.Point position, out int part, out Vector3 hitPoint)
        {
            part = -1;
            hitPoint = null;

            ProjectionInfo projection = Camera.ProjectionInfo;
            if (!projection.FromScreenSpace(position.X, position.Y, 0.0, out double nx, out double ny, out double nz) ||
                !projection.FromScreenSpace(position.X, position.Y, 1.0, out double fx, out double fy, out double fz))
            {
                return null;
            }

            // OpenGL axes (x, z, -y) back to robot axes
            Vector3 start = new Vector3(nx, -nz, ny);
            Vector3 end = new Vector3(fx, -fz, fy);

            List<SceneElement> elements;
            m_elementsLock.EnterReadLock();
            try
            {
                elements = new List<SceneElement>(m_elements);
            }
            finally
            {
                m_elementsLock.ExitReadLock();
            }

            SceneElement result = null;
            float bestDist = float.MaxValue;
            foreach (SceneElement element in elements)
            {
                // Each element measures from the start point, so the distances compare.
                Vector3 ip = new Vector3(start);
                float dist = float.MaxValue;
                int index = element.TestForSelection(start, end, ref ip, ref dist);
                if (index >= 0 && dist < bestDist)
                {
                    bestDist = dist;
                    result = element;
                    part = index;
                    hitPoint = ip;
                }
            }
            return result;
        }

        /// <summary>
        /// Highlights the robot joint under the mouse.
        /// </summary>
        private void UpdateHighlight(System.Windows.Point position)
        {
            VisualizationRobot vis = GetRobotVisualization();
            if (vis == null || !ShowSelection)
            {
                return;
            }

            int axis = -1;
            if (Pick(position, out int part, out _) is SceneElementRobot robot && robot.Vis == vis)
            {
                axis = part;
            }
            if (vis.HighlightedAxis != axis)
            {
                vis.HighlightedAxis = axis;
                ScheduleRedraw();
            }
        }

        /// <summary>
        /// Starts dragging the robot joint under the mouse: the joint is selected, and while the
        /// button is held the drag jogs it in joint mode.
        /// </summary>
        private void StartAxisDrag(System.Windows.Point position)
        {
            if (!(Pick(position, out int part, out Vector3 hitPoint) is SceneElementRobot robot) ||
                !(robot.Vis is VisualizationRobot vis) || part < 1)
            {
                return;
            }

            m_dragRobot = vis;
            m_dragAxis = part;
            vis.SelectedAxis = part;
            vis.DragAxisStart(part, Camera.ProjectionInfo, hitPoint);

            RobotMaster robotMaster = KinematicsManager.Instance.Robot;
            if (robotMaster?.IsConnected == true && robotMaster.JogMode != MotionType.Joint)
            {
                robotMaster.JogMode = MotionType.Joint;
            }
            ScheduleRedraw();
        }

        /// <summary>
        /// Turns the drag of the selected joint (-1 to 1) into its jog value.
        /// </summary>
        private void DragAxis(System.Windows.Point position)
        {
            if (m_dragRobot == null)
            {
                return;
            }

            double value = m_dragRobot.DragAxis(m_dragAxis, Camera.ProjectionInfo, position.X, position.Y);
            SetJogValue(m_dragAxis - 1, value);
        }

        /// <summary>
        /// Ends a joint drag: the jog value goes back to 0 and the selection is cleared.
        /// </summary>
        private void StopAxisDrag()
        {
            if (m_dragRobot == null)
            {
                return;
            }

            SetJogValue(m_dragAxis - 1, 0.0);
            m_dragRobot.StopDraggingAxis();
            m_dragRobot.SelectedAxis = -1;
            m_dragRobot = null;
            m_dragAxis = -1;
            ScheduleRedraw();
        }

        /// <summary>
        /// Sets the jog value of joint index (0 is A1) and 0 for all other axes; only with a
        /// connected robot.
        /// </summary>
        private static void SetJogValue(int index, double value)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot?.IsConnected != true || index < 0)
            {
                return;
            }

            double[] jog = new double[9];
            if (index < jog.Length)
            {
                jog[index] = Math.Max(-1.0, Math.Min(1.0, value));
            }
            robot.CYVIREL.SetJogValues(jog);
        }

        #endregion
    }
}
