/*
 * Shows a pose as a marker model that is loaded once in the constructor and then drawn with the
 * stored position and orientation. Size rescales the model only when the value changes.
 * SetPosition replaces the pose, and Draw turns it into a matrix on each call. Load must run with
 * an OpenGL context before Draw is used, and Unload releases that GL state.
 */
using System.IO;
using OpenTK;
using RobotControl.DataTypes;
using Vector3 = RobotControl.DataTypes.Vector3;

namespace RobotControl.Visualization
{
    /// <summary>
    /// The position markers is a marker for showing an edited index
    /// </summary>
    public class PositionMarker : IRenderable
    {
        //==============================
        //        private members
        //==============================
        private readonly CADModel m_model = new CADModel();

        // xyz and abc positions, i.e. the translation and rotation
        private DataTypes.Vector3 m_xyz = new DataTypes.Vector3();
        private DataTypes.Vector3 m_abc = new DataTypes.Vector3();
        private float m_size = 1.0f;

        //==============================
        //        get / set
        //==============================
        /// <summary>
        /// The base size of the marker (not accounting for scaling)
        /// </summary>
        public float Size
        {
            get => m_size;
            set
            {
                // Resize runs only when the value changes. Because m_size starts at 1.0f, a
                // constructor argument of 1.0f never calls Resize.
                if (m_size != value)
                {
                    m_size = value;
                    m_model.Resize(m_size);
                }
            }
        }

        //==============================
        //        con-/destructor
        //==============================
        /// <summary>
        /// The constructor for the position marker
        /// </summary>
        public PositionMarker(float size = 100.0f)
        {
            // The CAD model must be read before Size is assigned, so that the Resize call applies
            // to the loaded model.
            LoadCAD();
            Size = size;
        }

        /// <summary>
        /// This method loads the CAD file in the cell folder specifically
        /// </summary>
        private void LoadCAD()
        {
            // Reads DataDirectory/Cell/Marker.obj. A failed read is only logged, so construction
            // still finishes.
            if (!m_model.ReadFile(Path.Combine(Path.Combine(PathSingleton.Instance.DataDirectory, "Cell"), "Marker.obj"), true))
            {
                log.ErrorFormat("Could not read the CAD file for the position marker");
            }
        }

        //==============================
        //        public interface
        //==============================
        /// <summary>
        /// This method sets the position of the marker.
        /// </summary>
        /// <param name="t">The displacement in xyz</param>
        /// <param name="o">The orientation in ZYX</param>
        public void SetPosition(DataTypes.Vector3 t, DataTypes.Vector3 o)
        {
            // store the position in the marker draw-able
            m_xyz = new DataTypes.Vector3(t);
            // Stores new Vector3 instances built from the arguments instead of keeping the
            // caller's references.
            m_abc = new DataTypes.Vector3(o);
        }

        //==============================
        //        from IRenderable
        //==============================
        /// <summary>
        /// Draws the position marker on the screen using the given viewPortInformation
        /// </summary>
        /// <param name="trafoBuffer">The lookAt matrix from the Camera</param>
        /// <param name="modelToWorld">Matrix for translation, rotation, scale</param>
        public void Draw(Material.TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            // create a new transformation for this primitive
            // remember that the matrix multiplication in OpenGL works right to left
            Matrix4 trafoMatrix = Matrix4.CreateTranslation(
                m_xyz.x,
                m_xyz.z,
                m_xyz.y) * modelToWorld;
            // The final matrix is RotX(c) * RotZ(-b) * RotY(a) * Translation * modelToWorld, with
            // angles in degrees. The translation above passes y and z swapped, so m_xyz = (10, 20,
            // 30) becomes a translation of (10, 30, 20).
            trafoMatrix = Matrix4.CreateRotationY((float)MathHelper.DegreesToRadians(m_abc.x)) * trafoMatrix;
            // The b angle is negated before it becomes a Z rotation, so b = 90 gives a rotation of
            // -90 degrees about Z.
            trafoMatrix = Matrix4.CreateRotationZ((float)MathHelper.DegreesToRadians(-m_abc.y)) * trafoMatrix;
            trafoMatrix = Matrix4.CreateRotationX((float)MathHelper.DegreesToRadians(m_abc.z)) * trafoMatrix;

            // draw the model and all its children, but using the new modelToWorld matrix 
            m_model.Draw(trafoBuffer, trafoMatrix, VizMode.Smooth);
        }

        /// <summary>
        /// This is called once to set up everything that needs a OpenGL context before drawing
        /// </summary>
        public void Load()
        {
            // Needs a current OpenGL context and must run before the first Draw.
            m_model.Load();
        }

        /// <summary>
        /// This is be called once on cleanup to let all drawables unload their GL programs
        /// </summary>
        public void Unload()
        {
            // Called on cleanup so the model can release its GL programs.
            m_model.Unload();
        }


        //==============================
        //        logging
        //==============================
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
    }
}
