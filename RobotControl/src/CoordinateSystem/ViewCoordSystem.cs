/*
 * Draws a labeled axis gizmo that turns with the scene camera but stays fixed near a screen
 * corner. Draw builds its own view matrix from the camera orientation alone and its own off-center
 * orthographic projection. It stores both in the private m_trafoBuffer and draws through that
 * buffer with an identity world matrix, not through the buffer it is given. Load must run first to
 * load the axes and create the buffer, and Unload releases both.
 */
using OpenTK;
using RobotControl.DataTypes;
using RobotControl.PkgVisualization.CoordinateSystem;
using RobotControl.Scene;
using RobotControl.Visualization;
using RobotControl.Visualization.Material;
using Vector3 = RobotControl.DataTypes.Vector3;

namespace RobotControl.CoordinateSystem
{
    public class ViewCoordSystem : IRenderable
    {
        #region Properties
        public bool ShowRobotOrientation { get; set; }
        #endregion




        #region Members
        private readonly LabeledCoordSystem m_coordSys = new LabeledCoordSystem();
        private readonly TransformationBuffer m_trafoBuffer = new TransformationBuffer();
        private readonly int m_borderDistancePx = 75;
        #endregion




        #region Constructors
        public ViewCoordSystem(bool showRobotOrientation = false)
        {
            ShowRobotOrientation = showRobotOrientation;
        }
        #endregion




        #region Methods
        public void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            Matrix4 mWorld = Matrix4.Identity;
            Camera cam = SceneManager.Instance.Camera;

            // Only the camera's two orientation angles are used, never its position. The axes
            // therefore rotate with the view and stay centred on their own origin. The fixed
            // 1000-unit push along -Z sets their depth for the near and far clip planes.
            Matrix4 mView =
                Matrix4.CreateRotationY(MathHelper.DegreesToRadians((float)cam.OrientationZ)) *
                Matrix4.CreateRotationX(MathHelper.DegreesToRadians((float)cam.OrientationX)) *
                Matrix4.CreateTranslation(0f, 0f, -1000f);

            int screenWidth = cam.ProjectionInfo.ScreenWidth;
            int screenHeight = cam.ProjectionInfo.ScreenHeight;
            int width = screenWidth - 2 * m_borderDistancePx;
            int height = screenHeight - 2 * m_borderDistancePx;

            // The volume spans exactly screenWidth by screenHeight units, one unit per pixel, and
            // is shifted so the origin lands m_borderDistancePx in from the right and top edges.
            // For example, with a 1000 px width and a 75 px border, width is 850, left is -925 and
            // right is 75, so x = 0 maps to NDC 0.85, which is 75 px from the right edge.
            float left = -(float)(screenWidth + width) / 2;
            float right = (float)(screenWidth - width) / 2;
            float bottom = -(float)(screenHeight + height) / 2;
            float top = (float)(screenHeight - height) / 2;

            Matrix4 mOrtho = Matrix4.CreateOrthographicOffCenter(
                left,
                right,
                bottom,
                top,
                cam.ProjectionInfo.ClipNear,
                cam.ProjectionInfo.ClipFar);

            m_trafoBuffer.SetView(mView);
            m_trafoBuffer.SetProjection(mOrtho);

            // The orientation set here stays on m_coordSys across frames. A missing robot, or
            // turning the flag off later, leaves the last orientation in place.
            if (ShowRobotOrientation)
            {
                SceneElementRobot robot = SceneManager.Instance.GetRobotSceneElement();
                if (robot != null) m_coordSys.SetPosition(new Vector3(), robot.OffsetOri);
            }

            m_coordSys.Draw(m_trafoBuffer, mWorld);
        }


        public void Load()
        {
            m_coordSys.Load();
            m_trafoBuffer.Create();
        }


        public void Unload()
        {
            m_coordSys.Unload();
            m_trafoBuffer.Delete();
        }
        #endregion
    }
}
