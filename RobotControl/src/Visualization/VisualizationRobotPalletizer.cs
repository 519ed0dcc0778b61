/*
 * Renders a four-axis palletizer with a parallel linkage as a chain of nine OBJ meshes. Init reads
 * link offsets from the robot's XML configuration and then blocks while LoadCAD reads every mesh
 * concurrently from the folder of that file. Draw walks the kinematic chain on every frame. For
 * each joint it multiplies a local translation or rotation onto the left of the running OpenTK
 * matrix, so each part is placed in its parent's frame, and the two helpers draw the linkage beams
 * from intermediate frames. FlipMeshes, Load and Unload forward to the base class and then to
 * every mesh, so a new mesh must be added to all of them and to LoadCAD.
 */
using OpenTK;
using RobotControl.DataTypes;
using RobotControl.Visualization.Material;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Xml;
using RobotControl.Visualization.Interaction;

namespace RobotControl.Visualization
{
    /// <summary>
    /// Visualization of a 4-DoF Palletizer
    /// </summary>
    public class VisualizationRobotPalletizer : VisualizationRobot
    {
        #region Private variables
        /// <summary>
        /// One mesh per rigid part. Each is created by its field initializer and filled by LoadCAD,
        /// so the null-conditional calls below never skip one of these nine.
        /// </summary>
        private readonly CADModel m_cadBase             = new CADModel();
        private readonly CADModel m_cadShoulder         = new CADModel();
        private readonly CADModel m_cadUpperArm         = new CADModel();
        private readonly CADModel m_cadLowerArm         = new CADModel();
        private readonly CADModel m_cadWrist            = new CADModel();
        private readonly CADModel m_cadParallelBeamUA   = new CADModel();
        private readonly CADModel m_cadParallelAngle    = new CADModel();
        private readonly CADModel m_cadParallelBeamLA   = new CADModel();
        private readonly CADModel m_cadActuatorBeamLA   = new CADModel();

        /// <summary>
        /// Offsets used as translations in Draw and the helpers. They are 0 until Init reads them,
        /// and only lz0–lz3 and lx0–lx2 get fallback values when reading fails.
        /// </summary>
        private float lz0;
        private float lx0;
        private float lz1;
        private float lz2;
        private float lx1;
        private float lx2;
        private float lz3;
        private float px1;
        private float pz1;
        private float px2;
        private float pz2;
        private float rla;
        #endregion

        #region type & init.

        /// <summary>
        /// Robot visualization for 4-DoF Palletizer
        /// </summary>
        /// <param name="name">name if visualization</param>
        /// <param name="type">procedure type or robot-config-file name</param>
        public VisualizationRobotPalletizer(string name, string type) : base(name, type)
        {
            // The palletizer offers no draggable axes, and an empty array rather than null is
            // assigned.
            m_draggableAxes = new IDraggable[0];
        }

        /// <summary>
        /// Initialize the robot visualization. This will read the configuration file and check for visualization-sub configuration files
        /// </summary>
        /// <param name="path">Path to the robot configuration file</param>
        public override void Init(string path)
        {
            // Runs before the existence check, so the base class is initialized even when the file
            // is missing.
            base.Init(path);

            // A missing file leaves every offset at 0 and loads no meshes, because LoadCAD is
            // never reached.
            if (!File.Exists(path))
            {
                log.Error("Could not read robot configuration file: file does not exist");
                return;
            }

            RobotState pstate = new RobotState(0, 0, 1000);

            try
            {
                using (XmlTextReader reader = new XmlTextReader(path))
                {
                    // MoveToContent moves to the root element. The loop then visits every element
                    // at any depth, so a matching element nested anywhere is read, and a repeated
                    // one overwrites the values read earlier.
                    reader.MoveToContent();
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element) continue;
                        switch (reader.Name)
                        {
                            case "Kinematic":
                                // If any attribute read throws, the whole loop jumps to the catch.
                                // Values assigned before the failure stay, and the later
                                // attributes are not read.
                                lz0 = ReadFloatAttribute(reader, "lz0");
                                lz1 = ReadFloatAttribute(reader, "lz1");
                                lz2 = ReadFloatAttribute(reader, "lz2");
                                lz3 = ReadFloatAttribute(reader, "lz3");
                                lx0 = ReadFloatAttribute(reader, "lx0");
                                lx1 = ReadFloatAttribute(reader, "lx1");
                                lx2 = ReadFloatAttribute(reader, "lx2");
                                px1 = ReadFloatAttribute(reader, "px1");
                                pz1 = ReadFloatAttribute(reader, "pz1");
                                px2 = ReadFloatAttribute(reader, "px2");
                                pz2 = ReadFloatAttribute(reader, "pz2");
                                rla = ReadFloatAttribute(reader, "rla");
                                break;
                            case "Trail":
                                // The trail settings are taken from this element while the reader
                                // is positioned on it.
                                ToolTrail.TrailSettings.FromConfig(reader);
                                break;
                            case "ManufacturerJointConfig":
                                ReadManufacturerJointConfig(reader);
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // If loading kinematic fails, set standard kinematic
                pstate.mat[0, 3] = 400f;
                pstate.mat[1, 3] = 100f;
                pstate.mat[2, 3] = 200f;
                // Only these seven offsets get fallbacks, and they overwrite any value already
                // read. px1, pz1, px2, pz2 and rla keep what was read before the exception, or 0;
                // for example, a failure on px1 leaves all four beam offsets and rla at 0.
                lz0 = 80f;
                lz1 = 100f;
                lz2 = 200f;
                lz3 = 100f;
                lx0 = 50f;
                lx1 = 250f;
                lx2 = 50f;
                log.ErrorFormat("Could not read Robot configuration file: {0}. Using standard values", e.Message);
            }

            // Remove /robot.xml from path to find .obj files
            string[] tmp = path.Split('\\');
            // Only backslashes are split on. For a path such as "C:\cfg\robot.xml" the last
            // segment has 9 characters, and removing them leaves "C:\cfg\" with the trailing
            // separator that the mesh names are appended to. A path with no backslash is removed
            // entirely, and the meshes are then looked up relative to the working directory.
            int len = tmp[tmp.Length - 1].Length;
            string newpath = path.Remove(path.Length - len);
            
            // Blocks until all reads finish. LoadCAD catches its own errors, so a failed mesh is
            // only logged and Init still returns normally.
            LoadCAD(newpath).Wait();
        }

        /// <summary>
        /// Load all .obj meshes for robot visualization
        /// </summary>
        /// <param name="path">Root directory of all visualization files</param>
        private async Task LoadCAD(string path)
        {
            try
            {
                // All nine reads start at once and run concurrently. The base class's flagFlipMesh
                // is passed to every one of them.
                LinkedList<Task> taskList = new LinkedList<Task>();

                taskList.AddLast(m_cadBase.ReadFileAsync(path + "Base.obj", flagFlipMesh));
                taskList.AddLast(m_cadShoulder.ReadFileAsync(path + "Shoulder.obj", flagFlipMesh));
                taskList.AddLast(m_cadUpperArm.ReadFileAsync(path + "UpperArm.obj", flagFlipMesh));
                taskList.AddLast(m_cadLowerArm.ReadFileAsync(path + "LowerArm.obj", flagFlipMesh));
                taskList.AddLast(m_cadWrist.ReadFileAsync(path + "Wrist.obj", flagFlipMesh));
                taskList.AddLast(m_cadParallelBeamUA.ReadFileAsync(path + "ParallelBeamUA.obj", flagFlipMesh));
                taskList.AddLast(m_cadParallelAngle.ReadFileAsync(path + "ParallelAngle.obj", flagFlipMesh));
                taskList.AddLast(m_cadParallelBeamLA.ReadFileAsync(path + "ParallelBeamLA.obj", flagFlipMesh));
                taskList.AddLast(m_cadActuatorBeamLA.ReadFileAsync(path + "ActuatorBeamLA.obj", flagFlipMesh));
                
                //Alltasks Complete and Errorhandling
                await Task.WhenAll(taskList);
            }
            catch (Exception e)
            {
                // Awaiting WhenAll rethrows only the first failed read, so one message is logged
                // even if several files fail, and the meshes that did load are kept.
                log.ErrorFormat("VisualizationRobotPalletizer: Could not read robot visualization: {0}", e.Message);
            }
        }
        #endregion

        #region flipBehaviour & FlipMeshFunctions

        public override void FlipMeshes(bool fm)
        {
            // The base class is flipped first, then every mesh read in LoadCAD.
            base.FlipMeshes(fm);

            m_cadBase?.FlipMesh(fm);
            m_cadShoulder?.FlipMesh(fm);
            m_cadUpperArm?.FlipMesh(fm);
            m_cadLowerArm?.FlipMesh(fm);
            m_cadWrist?.FlipMesh(fm);
            m_cadParallelBeamUA?.FlipMesh(fm);
            m_cadParallelAngle?.FlipMesh(fm);
            m_cadParallelBeamLA?.FlipMesh(fm);
            m_cadActuatorBeamLA?.FlipMesh(fm);
        }

        /// <summary>
        /// Draws the actuator beam and the upper parallel beam from the shoulder-joint frame,
        /// before the upper-arm rotation is applied.
        /// </summary>
        private void UGHelper1(TransformationBuffer trafoBuffer, Matrix4 trafo, VizMode vizMode)
        {
            // The actuator beam starts from trafo turned by −OffsetOri.y, is shifted by −rla in
            // that turned frame, and is then rotated by axis2 − axis1. For example, axis1 = 30 and
            // axis2 = 10 give −20° on top of the offset.
            Matrix4 trans = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(-OffsetOri.y)) * trafo;
            trans = Matrix4.CreateTranslation(0.0f, -rla, 0.0f) * trans;
            trans = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(position.axis[2] - position.axis[1])) * trans;
            m_cadActuatorBeamLA?.Draw(trafoBuffer, trans, vizMode);
            // The upper parallel beam restarts from trafo rather than from the actuator chain. It
            // uses the same −axis1 rotation as the upper arm, so the two stay parallel.
            trans = Matrix4.CreateTranslation(-px1, pz1, 0.0f) * trafo;
            trans = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(-position.axis[1])) * trans;
            m_cadParallelBeamUA?.Draw(trafoBuffer, trans, vizMode);
        }

        /// <summary>
        /// Receives the elbow frame, which already contains the upper arm's −axis1 rotation.
        /// </summary>
        private void UGHelper2(TransformationBuffer trafoBuffer, Matrix4 trafo, VizMode vizMode)
        {
            // +axis1 cancels the upper arm's −axis1, so the parallel angle keeps the shoulder
            // frame's orientation whatever the value of axis 1.
            Matrix4 trans = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(position.axis[1])) * trafo;
            m_cadParallelAngle?.Draw(trafoBuffer, trans, vizMode);
            trans = Matrix4.CreateTranslation(px2, pz2, 0.0f) * trans;
            // After the px2/pz2 offset, the lower parallel beam ends at +axis2 relative to the
            // shoulder frame, because −axis1 + axis1 + axis2 = axis2.
            trans = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(position.axis[2])) * trans;
            m_cadParallelBeamLA?.Draw(trafoBuffer, trans, vizMode);
        }
        #endregion

        #region Draw
        /// <summary>
        /// Draw a Robot using a 3D visualization
        /// If flagLinearAxis is set, external axis 0 is not considered, because the translation is fixed here
        /// Order of OBJ visualization: Base->Shoulder->UpperArm->...->Laser
        /// </summary>
        /// <param name="modelToWorld">transformation from world to model coordinates</param>
        /// <param name="trafoBuffer">buffer for transformations</param>
        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            base.Draw(trafoBuffer, modelToWorld);
            Matrix4 trans = modelToWorld;

            //external axis [3] is done in TransParent
            for (int i = 0; i < nrOfExternalAxis; ++i)
            {
                // Linear external axes that are not independent carry the whole robot. Robot
                // coordinates (x, y, z) are mapped to (x, z, −y), which makes Y the vertical axis
                // of the render frame.
                if (flagLinearAxis[i] && !flagExtAxisIndependent[i])
                {
                    trans = Matrix4.CreateTranslation(positionLinearAxis[i].x, positionLinearAxis[i].z, -positionLinearAxis[i].y) * trans;
                }
            }

            // The base is drawn with only the external-axis offset applied.
            m_cadBase?.Draw(trafoBuffer, trans, this.Visualization(0));

            trans = Matrix4.CreateTranslation(0.0f, lz0, 0.0f) * trans;
            // Axis 0 turns the shoulder about the vertical Y axis. Because each new matrix is
            // multiplied on the left, the rotation acts in the frame already lifted by lz0.
            trans = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(position.axis[0])) * trans;
            m_cadShoulder?.Draw(trafoBuffer, trans, this.Visualization(1));

            trans = Matrix4.CreateTranslation(lx0, lz1, 0.0f) * trans;
            // The linkage is drawn from the joint frame before the upper-arm rotation, because the
            // helpers apply their own angles.
            UGHelper1(trafoBuffer, trans, this.Visualization(2));
            trans = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(-position.axis[1])) * trans;
            m_cadUpperArm?.Draw(trafoBuffer, trans, this.Visualization(2));

            trans = Matrix4.CreateTranslation(0.0f, lz2, 0.0f) * trans;
            UGHelper2(trafoBuffer, trans, this.Visualization(3));
            // −axis2 + axis1 undoes the upper arm's −axis1, so the net angle of the lower arm is
            // −axis2. For example, axis1 = 30 and axis2 = 10 give −30 and then +20, a net of −10.
            trans = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(-position.axis[2] + position.axis[1])) * trans;
            m_cadLowerArm?.Draw(trafoBuffer, trans, this.Visualization(3));

            trans = Matrix4.CreateTranslation(lx1, 0.0f, 0.0f) * trans;
            // +axis2 cancels the net −axis2, so the wrist always keeps the shoulder frame's
            // orientation; in the example above, −30 + 20 + 10 = 0.
            trans = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(position.axis[2])) * trans;
            m_cadWrist?.Draw(trafoBuffer, trans, this.Visualization(4));


            trans = Matrix4.CreateTranslation(lx2, -lz3, 0.0f) * trans;
            // A 180° turn about Z flips the flange frame before axis 3 turns the tool about its Y
            // axis. Tool and sensor are both attached to this final frame.
            trans = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(180)) * trans;
            trans = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(position.axis[3])) * trans;
            DrawTool(trafoBuffer, trans);
            DrawSensor(trafoBuffer, trans);
        }
        #endregion

        #region Load & Unload
        /// <summary>
        /// Load all VBOs and buffers
        /// </summary>
        public override void Load()
        {
            // The base class is loaded first, then the same nine meshes read in LoadCAD.
            base.Load();

            m_cadBase?.Load();
            m_cadShoulder?.Load();
            m_cadUpperArm?.Load();
            m_cadLowerArm?.Load();
            m_cadWrist?.Load();
            m_cadParallelBeamUA?.Load();
            m_cadParallelAngle?.Load();
            m_cadParallelBeamLA?.Load();
            m_cadActuatorBeamLA?.Load();
        }

        /// <summary>
        /// Unload all VBOs and buffers
        /// </summary>
        public override void Unload()
        {
            // Releases in the same order as Load: the base class first, then the nine meshes.
            base.Unload();

            m_cadBase?.Unload();
            m_cadShoulder?.Unload();
            m_cadUpperArm?.Unload();
            m_cadLowerArm?.Unload();
            m_cadWrist?.Unload();
            m_cadParallelBeamUA?.Unload();
            m_cadParallelAngle?.Unload();
            m_cadParallelBeamLA?.Unload();
            m_cadActuatorBeamLA?.Unload();
        }
        #endregion
        #region VARIABLES

        /// <summary>
        /// A static logger named after the declaring type and shared by all instances.
        /// </summary>
        private static readonly log4net.ILog log =
            log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #endregion
    }
}
