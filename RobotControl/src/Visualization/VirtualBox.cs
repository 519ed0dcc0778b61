/*
 * Shows the kinematics' virtual box as a grid box that follows the changes KinematicsManager
 * announces, and marks the violated face in a warning color. The constructor subscribes to
 * VirtualBoxChanged, whose handler moves the box and shows or hides it. Each Draw reads the
 * current kinematic error state and recolors the faces before delegating to GridBox.Draw.
 */
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.Visualization.Material;
using OpenTK;

using Vector3 = RobotControl.DataTypes.Vector3;
using Matrix4 = OpenTK.Matrix4;

namespace RobotControl.Visualization
{
    /// <summary>
    /// A gridbox adapted to the virtual box calculated by the kinematics
    /// </summary>
    public class VirtualBox : GridBox
    {
        /// <summary>
        /// Color when normal
        /// </summary>
        public Vector3 LineColor { get; set; } = new Vector3(0, 0, 0);

        /// <summary>
        /// Color when violated
        /// </summary>
        public Vector3 LineColorHit { get; set; } = new Vector3(1, 0, 0);

        public VirtualBox(bool isVisible = true) : base(isVisible)
        {
            KinematicsManager kinManager = KinematicsManager.Instance;

            kinManager.VirtualBoxChanged += OnVirtualBoxChanged;
        }

        private void OnVirtualBoxChanged(bool isActive, Vector3 posMin, Vector3 posMax)
        {
            // The event's active flag controls visibility, so an inactive box keeps its last
            // bounds but is not drawn.
            SetPosition(posMin.x, posMax.x, posMin.y, posMax.y, posMin.z, posMax.z);
            IsVisible = isActive;
        }

        public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
        {
            // color each kinematic state change of virtual boxes 
            KinematicState state = Blackboard.Instance.KinErrorHandler.KinematicErrorState;

            // Only the face matching the single current state gets LineColorHit, and every other
            // face reverts to LineColor on each frame. The Y states map crosswise: YPos colors
            // LineColorYMin, which GridBox draws at the -m_YMax offset.
            if (state == KinematicState.ErrVirtualBoxZNeg)
                LineColorZMin = LineColorHit;
            else
                LineColorZMin = LineColor;

            if (state == KinematicState.ErrVirtualBoxZPos)
                LineColorZMax = LineColorHit;
            else
                LineColorZMax = LineColor;

            if (state == KinematicState.ErrVirtualBoxYPos)
                LineColorYMin = LineColorHit;
            else
                LineColorYMin = LineColor;

            if (state == KinematicState.ErrVirtualBoxYNeg)
                LineColorYMax = LineColorHit;
            else
                LineColorYMax = LineColor;

            if (state == KinematicState.ErrVirtualBoxXNeg)
                LineColorXMin = LineColorHit;
            else
                LineColorXMin = LineColor;

            if (state == KinematicState.ErrVirtualBoxXPos)
                LineColorXMax = LineColorHit;
            else
                LineColorXMax = LineColor;

            // draw grids
            base.Draw(trafoBuffer, modelToWorld);
        }
    }
}
