/*
 * Draws a differential-drive platform: the body and scanner come from VisuPlatformBase, and the two
 * driven wheels sit on one axle across the middle of the body, the left wheel mesh (wheel_B.obj) on
 * the left side and the right wheel mesh (wheel_A.obj) on the right, as on the mecanum platform.
 * SetPosition stores the first two platform joint angles in degrees, left wheel first.
 */
using OpenTK;
using RobotControl.DataTypes;
using RobotControl.Visualization.Material;

namespace RobotControl.Visualization
{
  class VisuPlatformDifferential : VisuPlatformBase
  {
    private float m_positionLeft = 0;
    private float m_positionRight = 0;

    /// <summary>
    /// platformJoints must have at least two entries: the left wheel, then the right wheel.
    /// </summary>
    public override void SetPosition(RobotState robotState)
    {
      m_positionLeft = (float)robotState.platformJoints[0];
      m_positionRight = (float)robotState.platformJoints[1];
    }

    public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
    {
      base.Draw(trafoBuffer, modelToWorld);

      // The left wheel centre lies one radius above the base on the negative-Z (robot left) side
      // of the axle; like on the mecanum platform its angle is negated, so both wheels roll
      // forward for positive values.
      Matrix4 left =
          Matrix4.CreateTranslation(0, m_wheelRadius, -m_widthHalf) *
          modelToWorld;
      left =
          Matrix4.CreateRotationZ(
              MathHelper.DegreesToRadians(-m_positionLeft)) *
          left;
      m_wheelLeftCAD.Draw(trafoBuffer, left, VizMode.Smooth);

      Matrix4 right =
          Matrix4.CreateTranslation(0, m_wheelRadius, m_widthHalf) *
          modelToWorld;
      right =
          Matrix4.CreateRotationZ(
              MathHelper.DegreesToRadians(m_positionRight)) *
          right;
      m_wheelRightCAD.Draw(trafoBuffer, right, VizMode.Smooth);
    }
  }
}
