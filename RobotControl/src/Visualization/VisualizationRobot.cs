/*
 * Adds the equipment every robot view shares on top of VisualizationBase: an attached tool, a
 * sensor mesh, a mobile base, a tool trail and axis handles that can be dragged with the mouse.
 * Tool, sensor and base each sit behind their own ReaderWriterLockSlim, so setters swap them under
 * a write lock while Draw and Load read them under read locks. A removed model is unloaded through
 * the GL control's dispatcher only after its lock is released. SetConfig passes each new robot
 * state on to the base and the trail. Derived classes fill m_draggableAxes and call DrawTool and
 * DrawSensor from their own Draw with the final flange transform.
 */
using System;
using System.Reflection;
using System.Globalization;
using System.Threading;
using System.Xml;

using log4net;
using OpenTK;
using RobotControl.Scene;
using RobotControl.DataTypes;
using RobotControl.Visualization.Tool;
using RobotControl.Kinematic.Tools;
using RobotControl.Visualization.Interaction;
using RobotControl.Visualization.Material;
using RobotControl.Kinematic.Tools.ToolKinematic;
using Vector3 = RobotControl.DataTypes.Vector3;

namespace RobotControl.Visualization
{
    public abstract class VisualizationRobot : VisualizationBase
    {
        // Delegates
        public delegate void ChangedHandler();

        // Tool
        private readonly ReaderWriterLockSlim m_ToolLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Guarded by m_ToolLock; null while no tool is attached or when the tool's kinematic type
        /// matches none of the cases in SetTool.
        /// </summary>
        private VisualizationTool m_Tool;
        /// <summary>
        /// Guarded by m_MobilePlatformLock; null when no base is set or its Init failed.
        /// </summary>
        private VisuPlatformBase m_MobilePlatform;
        private readonly ReaderWriterLockSlim m_MobilePlatformLock = new ReaderWriterLockSlim();
        /// <summary>
        /// Guarded by m_SensorLock, which is declared further down with the sensor methods.
        /// </summary>
        private CADModel m_sensorModel;
        /// <summary>
        /// Receives every robot state in SetConfig, and is drawn and loaded only when
        /// IsCartesianMotionSupported returns true.
        /// </summary>
        public readonly Trail ToolTrail = new Trail();

        /// <summary>
        /// Index of selected axis.
        /// </summary>
        public int SelectedAxis { get; set; } = -1;
        /// <summary>
        /// Index of highlighted axis.
        /// </summary>
        public int HighlightedAxis { get; set; } = -1;
        /// <summary>
        /// Empty here, so dragging does nothing until a derived class replaces the array; entries
        /// may stay null and every use checks for that.
        /// </summary>
        protected IDraggable[] m_draggableAxes = new IDraggable[0];
        /// <summary>
        /// One sign per manufacturer axis, A1 at index 0, filled by ReadManufacturerJointConfig and
        /// applied in DragAxis; 1 means the drag delta is passed on unchanged.
        /// </summary>
        protected readonly float[] m_manufacturerAxisDirections = { 1f, 1f, 1f, 1f, 1f, 1f };

        //**************************************************************************
        // Logger
        //**************************************************************************
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        //**************************************************************************
        // Constructor
        //**************************************************************************
        public VisualizationRobot(string name, string type) : base(name, type) { }

        //**************************************************************************
        // Properties
        //**************************************************************************
        public VisualizationTool Tool
        {
            get
            {
                // The lock covers only reading the reference; once returned, the tool can still be
                // replaced or unloaded by SetTool or RemoveTool on another thread.
                m_ToolLock.EnterReadLock();
                try
                {
                    return m_Tool;
                }
                finally
                {
                    m_ToolLock.ExitReadLock();
                }
            }
        }
        public bool DrawAxisDirections { get; set; }
        //**************************************************************************
        // Methods
        //**************************************************************************
        protected void ReadManufacturerJointConfig(XmlTextReader reader)
        {
            // Reads A1Dir to A6Dir from the reader's current element, so it must be called while
            // the reader is positioned on that element.
            for (int i = 0; i < m_manufacturerAxisDirections.Length; i++)
            {
                string attrName = $"A{i + 1}Dir";
                string attrVal = reader.GetAttribute(attrName);

                // A missing or unparsable attribute resets the entry to 1, so stale values from an
                // earlier config never survive; for example A3Dir="-1" sets index 2 to -1.
                if (attrVal == null)
                {
                    // Default to 1
                    m_manufacturerAxisDirections[i] = 1f;
                    continue;
                }

                // Parse
                if (float.TryParse(attrVal, NumberStyles.Number, CultureInfo.InvariantCulture, out float dir))
                    m_manufacturerAxisDirections[i] = dir;
                else
                    m_manufacturerAxisDirections[i] = 1f; // Fallback
            }
        }

        /// <summary>
        /// Gets the visualization mode for a given joint, considering selection and highlighting.
        /// </summary>
        /// <param name="joint">Joint index.</param>
        /// <returns>VizMode.Smooth if default, VizMode.Selected if is selected, VizMode.Highlighted if highlighted.</returns>
        protected override VizMode Visualization(int joint)
        {
            // Highlight mode
            if (SceneManager.Instance.ShowSelection && !SceneManager.Instance.IsPreview)
            {
                // View highlighting
                if (SelectedAxis == joint)
                    return VizMode.Selected;

                // Selection is checked first, so an axis that is both selected and highlighted is
                // drawn as selected; the default of -1 never matches a joint index.
                if (HighlightedAxis == joint)
                    return VizMode.Highlighted;
            }


            // Base Mode
            return VizMode.Smooth;
        }

        /// <summary>
        /// Gates whether the tool trail is drawn and loaded.
        /// </summary>
        public virtual bool IsCartesianMotionSupported()
        {
            return true;
        }

        /// <summary>
        /// RemoveTool runs first, so the old tool is unloaded before the new one is built, and a
        /// null argument just detaches the tool.
        /// </summary>
        public void SetTool(Kinematic.Tools.Tool tool)
        {
            // Remove old tool
            if (m_Tool != null)
                RemoveTool();

            // Set new if new is not null
            if (tool != null)
            {
                m_ToolLock.EnterWriteLock();
                try
                {
                    ToolKinematic kin = tool.GetKinematic();

                    // Picks the view class from the tool's kinematic type; the checks run in order
                    // and the first match wins.
                    if (kin is Digital)
                        m_Tool = new VisualizationToolDigital(tool);
                    else if (kin is Linear)
                        m_Tool = new VisualizationToolLinear(tool);
                    else if (kin is Rotational)
                        m_Tool = new VisualizationToolRotational(tool);
                    else if (kin is RotationalTwoFinger)
                        m_Tool = new VisualizationToolRotationalTwoFinger(tool);
                    else if (kin is Static)
                        m_Tool = new VisualizationToolStatic(tool);

                }
                finally
                {
                    m_ToolLock.ExitWriteLock();
                }
            }
        }

        public void RemoveTool()
        {
            // The reference is taken under the write lock, but Unload is invoked only after
            // ExitWriteLock, and only when a GL control exists.
            VisualizationTool removedTool = null;

            m_ToolLock.EnterWriteLock();
            try
            {
                // Unload
                removedTool = m_Tool;

                // Remove
                m_Tool = null;
            }
            finally
            {
                m_ToolLock.ExitWriteLock();

                // Dispatch OpenGL call without holding any locks to avoid deadlocks
                if (removedTool != null)
                    SceneManager.Instance.MyGLControl?.Dispatcher.Invoke(new Action(removedTool.Unload));
            }
        }

        /// <summary>
        /// Called by derived classes with the flange transform, so the tool follows the last robot
        /// joint.
        /// </summary>
        protected void DrawTool(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            // If tool is set, add tool
            m_ToolLock.EnterReadLock();
            // Load runs on every frame before Draw, so a tool attached from another thread gets
            // its GL resources on the thread that draws.
            try
            {
                // GL Calls are not thread safe -> Dispatch to GL thread
                m_Tool?.Load();

                // Draw tool
                m_Tool?.Draw(trafoBuffer, modelToWorld);
            }
            finally
            {
                m_ToolLock.ExitReadLock();
            }
        }
        //****************************
        // Robot additional equipment
        //****************************
        private readonly ReaderWriterLockSlim m_SensorLock = new ReaderWriterLockSlim();
        /// <summary>
        /// The path is used as a directory prefix and must end with a separator, because
        /// "sensor.obj" is appended directly.
        /// </summary>
        public void AddSensor(string path)
        {
            if (m_sensorModel != null)
                RemoveSensor();

            var sensorVizFilepath = path + "sensor.obj";


            m_SensorLock.EnterWriteLock();
            try
            {
                m_sensorModel = new CADModel();
                // A failed read is only logged; m_sensorModel stays non-null, and drawing goes on
                // with whatever the model holds.
                if (!m_sensorModel.ReadFile(sensorVizFilepath, flagFlipMesh))
                    log.ErrorFormat("Could not load sensor visualization from file {0}", sensorVizFilepath);
            }
            finally
            {
                m_SensorLock.ExitWriteLock();
            }
        }
        /// <summary>
        /// Same pattern as RemoveTool: clear the field under the write lock, then unload on the GL
        /// thread after release.
        /// </summary>
        public void RemoveSensor()
        {
            CADModel removedModel = null;

            m_SensorLock.EnterWriteLock();
            try
            {
                // Unload
                removedModel = m_sensorModel;

                // Remove
                m_sensorModel = null;
            }
            finally
            {
                m_SensorLock.ExitWriteLock();
            }

            // Dispatch OpenGL call without holding any locks to avoid deadlocks
            if (removedModel != null)
                SceneManager.Instance.MyGLControl?.Dispatcher.Invoke(new Action(removedModel.Unload));
        }
        protected void DrawSensor(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            // If sensor is set, draw sensor
            m_SensorLock.EnterReadLock();
            try
            {
                // The sensor always uses the smooth mode, so selection and highlighting never
                // apply to it.
                m_sensorModel?.Draw(trafoBuffer, modelToWorld, VizMode.Smooth);
            }
            finally
            {
                m_SensorLock.ExitReadLock();
            }
        }

        /// <summary>
        /// The base class stores the state first; then the same state moves the mobile base and
        /// appends to the tool trail.
        /// </summary>
        public override void SetConfig(RobotState pos)
        {
            base.SetConfig(pos);

            // Update mobile platform
            m_MobilePlatform?.SetPosition(pos);
            ToolTrail?.Update(pos);
        }

        /// <summary>
        /// The type is matched case-insensitively; any other value, or an exception (including one
        /// from Init or from a null type), leaves no platform, and the previous one is still
        /// unloaded.
        /// </summary>
        public void SetMobilePlatform(string type, string path)
        {
            VisuPlatformBase removedPlatform = null;
            m_MobilePlatformLock.EnterWriteLock();
            try
            {
                removedPlatform = m_MobilePlatform;
                // Set new platform
                if (type.ToLower() == "differential")
                    m_MobilePlatform = new VisuPlatformDifferential();
                else if (type.ToLower() == "mecanum")
                    m_MobilePlatform = new VisuPlatformMecanum();
                else m_MobilePlatform = null;

                // Init
                m_MobilePlatform?.Init(path);
            }
            catch (Exception ex)
            {
                // Only the message is logged; the old platform reference was already saved, so it
                // is still unloaded in the finally block.
                log.ErrorFormat("Could not init mobile platform visualization! {0}", ex.Message);
                m_MobilePlatform = null;
            }
            finally
            {
                m_MobilePlatformLock.ExitWriteLock();

                // Dispatch OpenGL call without holding any locks to avoid deadlocks
                // this should be the only part that needs to be executed in the
                // GL thread if any further GL action is added, please refaktor this
                // function to do only the absolute minimum here.
                if (removedPlatform != null)
                    SceneManager.Instance.MyGLControl?.Dispatcher.Invoke(new Action(removedPlatform.Unload));
            }
        }

        /// <summary>
        /// The tool and the mobile base are not flipped here; only the base class meshes and the
        /// sensor are.
        /// </summary>
        public override void FlipMeshes(bool fm)
        {
            base.FlipMeshes(fm);
            m_sensorModel?.FlipMesh(fm);
        }

        /// <summary>
        /// Draws only the shared equipment; derived classes call this first and then draw the robot
        /// links.
        /// </summary>
        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            // Mobile platform
            m_MobilePlatformLock.EnterReadLock();
            try
            {
                // The base is drawn with the identity matrix, so SetPosition alone places it in
                // world coordinates, independent of modelToWorld.
                m_MobilePlatform?.Draw(trafoBuffer, Matrix4.Identity);
            }
            finally
            {
                m_MobilePlatformLock.ExitReadLock();
            }

            // Trail
            if (IsCartesianMotionSupported())
                ToolTrail?.Draw(trafoBuffer, modelToWorld);

            // Draw Manufacturer Axis Directions
            if (DrawAxisDirections)
            {
                // Handles are drawn with the identity matrix because their placement comes from
                // UpdateTransformation, which derived Draw methods call with each joint's
                // transform.
                foreach (var axis in m_draggableAxes)
                    axis?.Draw(trafoBuffer, Matrix4.Identity);
            }
        }

        /// <summary>
        /// The trail and the axis handles are loaded only when they would be drawn, under the same
        /// conditions as in Draw.
        /// </summary>
        public override void Load()
        {
            // Tool
            m_ToolLock.EnterReadLock();
            try
            {
                m_Tool?.Load();
            }
            finally
            {
                m_ToolLock.ExitReadLock();
            }

            // Mobile platform
            m_MobilePlatformLock.EnterReadLock();
            try
            {
                m_MobilePlatform?.Load();
            }
            finally
            {
                m_MobilePlatformLock.ExitReadLock();
            }

            // Trail
            if (IsCartesianMotionSupported())
                ToolTrail?.Load();

            // Draw Manufacturer Axis Directions
            if (DrawAxisDirections)
            {
                foreach (var axis in m_draggableAxes)
                    axis?.Load();
            }
        }

        /// <summary>
        /// Unlike Load, the trail and all axis handles are unloaded unconditionally, so toggling
        /// DrawAxisDirections never leaves GL resources behind.
        /// </summary>
        public override void Unload()
        {
            // Tool
            m_ToolLock.EnterReadLock();
            try
            {
                m_Tool?.Unload();
            }
            finally
            {
                m_ToolLock.ExitReadLock();
            }

            // Mobile platform
            m_MobilePlatformLock.EnterReadLock();
            try
            {
                m_MobilePlatform?.Unload();
            }
            finally
            {
                m_MobilePlatformLock.ExitReadLock();
            }

            // Trail
            ToolTrail?.Unload();

            // Attachments
            foreach (var axis in m_draggableAxes)
                axis?.Unload();
        }

        /// <summary>
        /// Returns the drag delta of one handle, signed by the manufacturer direction of the same
        /// axis; an index outside the handle array, or a null handle, gives 0.
        /// </summary>
        public double DragAxis(int axisIdx, ProjectionInfo projection, double mouseXCur, double mouseYCur)
        {
            if (axisIdx >= 0 && axisIdx < m_draggableAxes.Length)
            {
                // manufacturerAxisDirection -1 = Reversed Axis, 1 = Normal Axis
                // Axis index uses NCGUI Standard -> [0]=1st Axis [1]=2nd Axis, etc.
                // Manufacturer directions are given in 1st axis = [0] as they represent the manufacturer axis configuration
                // which needs the joint angles in this style (1st Axis = [0]...)
                double manufacturerAxisDirection = 1;
                // Handle index 1 reads entry 0, A1Dir: handles count from 1 while manufacturer
                // directions count from 0; handle 0 has no entry and keeps the direction 1.
                if (axisIdx >= 1 && (axisIdx - 1) < m_manufacturerAxisDirections.Length)
                {
                    // Clamping keeps a config value inside [-1, 1]; for example 2 becomes 1, -3
                    // becomes -1, and 0.5 stays 0.5 and halves the delta.
                    manufacturerAxisDirection = m_manufacturerAxisDirections[axisIdx - 1];
                    // Safety for spelling mistakes in config file
                    manufacturerAxisDirection = Math.Min(1, Math.Max(-1, manufacturerAxisDirection));
                }

                return manufacturerAxisDirection * (m_draggableAxes[axisIdx]?.Drag(projection, mouseXCur, mouseYCur) ?? 0);
            }

            return 0;
        }

        /// <summary>
        /// Indices outside the array are ignored, like in DragAxis.
        /// </summary>
        public void DragAxisStart(int axisIdx, ProjectionInfo projection, Vector3 intersectionPoint)
        {
            if (axisIdx >= 0 && axisIdx < m_draggableAxes.Length)
            {
                m_draggableAxes[axisIdx]?.DragStart(projection, intersectionPoint);
            }
        }

        /// <summary>
        /// Every handle is stopped, whichever one was being dragged.
        /// </summary>
        public void StopDraggingAxis()
        {
            foreach(var dragAxis in m_draggableAxes)
                dragAxis?.DragStop();
        }
    }
}
