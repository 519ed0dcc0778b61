/*
 * Draws a four-wheeled platform: the body and scanner come from VisuPlatformBase, and the two
 * wheel meshes are each drawn twice, at diagonally opposite corners. SetPosition stores the first
 * four platform joint angles in degrees. Draw uses those angles to place and turn each wheel at a
 * corner.
 */
using OpenTK;
using RobotControl.DataTypes;
using RobotControl.Visualization.Material;

namespace RobotControl.Visualization
{
  class VisuPlatformMecanum : VisuPlatformBase
  {
    private float m_position0 = 0;
    private float m_position1 = 0;
    private float m_position2 = 0;
    private float m_position3 = 0;

    /// <summary>
    /// platformJoints must have at least four entries, in the order the wheels are drawn in Draw.
    /// </summary>
    public override void SetPosition(RobotState robotState)
    {
      m_position0 = (float)robotState.platformJoints[0];
      m_position1 = (float)robotState.platformJoints[1];
      m_position2 = (float)robotState.platformJoints[2];
      m_position3 = (float)robotState.platformJoints[3];
    }

    public override void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
    {
      base.Draw(trafoBuffer, modelToWorld);

      // The translation puts the wheel centre one radius above the base at the (+length, -width)
      // corner.
      Matrix4 matrix1 =
          Matrix4.CreateTranslation(m_lengthHalf, m_wheelRadius, -m_widthHalf) *
          modelToWorld;
      // The rotation is multiplied in first, so it turns the wheel about its own Z axle before the
      // corner offset moves it. The angle is negated for the two wheels on the negative-Z side.
      matrix1 =
          Matrix4.CreateRotationZ(
              MathHelper.DegreesToRadians(-m_position0)) *
          matrix1;
      m_wheelLeftCAD.Draw(trafoBuffer, matrix1, VizMode.Smooth);

      Matrix4 matrix2 =
          Matrix4.CreateTranslation(m_lengthHalf, m_wheelRadius, m_widthHalf) *
          modelToWorld;
      matrix2 =
          Matrix4.CreateRotationZ(
              MathHelper.DegreesToRadians(m_position1)) *
          matrix2;
      m_wheelRightCAD.Draw(trafoBuffer, matrix2, VizMode.Smooth);

      Matrix4 matrix3 =
          Matrix4.CreateTranslation(-m_lengthHalf, m_wheelRadius, m_widthHalf) *
          modelToWorld;
      matrix3 =
          Matrix4.CreateRotationZ(
              MathHelper.DegreesToRadians(m_position2)) *
          matrix3;
      // The left mesh is reused at (-length, +width), diagonal to its first corner.
      m_wheelLeftCAD.Draw(trafoBuffer, matrix3, VizMode.Smooth);

      Matrix4 matrix4 =
          Matrix4.CreateTranslation(-m_lengthHalf, m_wheelRadius, -m_widthHalf) *
          modelToWorld;
      matrix4 =
          Matrix4.CreateRotationZ(
              MathHelper.DegreesToRadians(-m_position3)) *
          matrix4;
      m_wheelRightCAD.Draw(trafoBuffer, matrix4, VizMode.Smooth);
    }
  }
}
