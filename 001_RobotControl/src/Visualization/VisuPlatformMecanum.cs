/*
 * Draws a four-wheeled platform from a body mesh, two wheel meshes and a scanner mesh. Init reads
 * the half-length, half-width and wheel radius from the Drive element of a per-platform XML file,
 * then loads the meshes from the same folder. SetPosition stores the first four platform joint
 * angles in degrees. Draw uses those angles to place and turn each wheel at a corner. Each wheel
 * mesh is drawn twice, at diagonally opposite corners.
 */
using log4net;
using OpenTK;
using RobotControl.DataTypes;
using RobotControl.Sensors;
using RobotControl.Visualization.Material;
using System;
using System.Globalization;
using System.Reflection;
using System.Xml;

namespace RobotControl.Visualization
{
  class VisuPlatformMecanum : VisuPlatformBase
  {
    private static readonly ILog log =
        LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    private readonly CADModel m_baseCAD = new CADModel();
    private readonly CADModel m_wheelRightCAD = new CADModel();
    private readonly CADModel m_wheelLeftCAD = new CADModel();
    private readonly CADModel m_lidarCAD = new CADModel();

    private float m_position0 = 0;
    private float m_position1 = 0;
    private float m_position2 = 0;
    private float m_position3 = 0;
    /// <summary>
    /// These defaults stay in effect when the Drive element or one of its attributes is missing.
    /// </summary>
    private float m_lengthHalf = 230;
    private float m_widthHalf = 222.5f;
    private float m_wheelRadius = 100;
    private float m_lidarAngle = 0;
    /// <summary>
    /// A value above 360 is reduced by 360 once, so 355 + 10 = 365 becomes 5, while exactly 360 is
    /// kept.
    /// </summary>
    float LidarAngle
    {
      get
      {
        return m_lidarAngle;
      }
      set
      {
        if (value > 360)
        {
          m_lidarAngle = value - 360;
        }
        else
        {
          m_lidarAngle = value;
        }
      }
    }
    
    public override void Init(string path)
    {
      string dir = System.IO.Path.Combine(
          PathSingleton.Instance.PlatformsBaseDir, path);
      // For path "P" this opens PlatformsBaseDir\P\P.xml, so the folder and the file share the
      // platform's name.
      using (var reader = new XmlTextReader(dir + "\\" + path + ".xml"))
      {
        reader.MoveToContent();
        while (reader.Read())
        {
          // A value that fails to parse is logged, its field keeps its earlier value, and reading
          // goes on with later nodes.
          try
          {
            if ((reader.NodeType == XmlNodeType.Element) &&
                (reader.Name == "Drive")
                )
            {
              string r = reader.GetAttribute("WheelRadius");
              string width = reader.GetAttribute("PlatformWidth");
              string length = reader.GetAttribute("PlatformLength");

              if (!string.IsNullOrEmpty(r))
              {
                m_wheelRadius =
                    float.Parse(r, CultureInfo.InvariantCulture);
              }

              if (!string.IsNullOrEmpty(width))
              {
                // The attribute holds the full width, and the corner offsets need half of it: a
                // width of 445 gives 222.5.
                m_widthHalf =
                    0.5f * float.Parse(width, CultureInfo.InvariantCulture);
              }

              if (!string.IsNullOrEmpty(length))
              {
                m_lengthHalf =
                    0.5f * float.Parse(length, CultureInfo.InvariantCulture);
              }
            }
          }
          catch (Exception ex)
          {
            log.Error("VizMecanum: error parsing " + reader.Name + ": " + ex.Message);
          }
        }
        reader.Close();
      }

      // A missing or unreadable mesh is only logged, so Init still returns normally.
      try
      {
        m_baseCAD.ReadFile(dir + "\\body.obj", false);
        m_baseCAD.FlipMesh(true);

        m_wheelRightCAD.ReadFile(dir + "\\wheel_A.obj", false);
        m_wheelRightCAD.FlipMesh(true);

        m_wheelLeftCAD.ReadFile(dir + "\\wheel_B.obj", false);
        m_wheelLeftCAD.FlipMesh(true);

        m_lidarCAD.ReadFile(dir + "\\Lidar.obj", false);
        m_lidarCAD.FlipMesh(true);
      }
      catch (Exception e)
      {
        log.ErrorFormat("Could not read robot visualization: {0}", e.Message);
      }
    }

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
      m_baseCAD.Draw(trafoBuffer, modelToWorld, VizMode.Smooth);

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

      // Lidar
      if (SensorMaster.Instance.ContourSensor)
      {
        // The scanner sits at a fixed offset of -150 along X and 170 up, not taken from the
        // configuration.
        Matrix4 matrix5 =
            Matrix4.CreateTranslation(-150, 170, 0) *
            modelToWorld;
        matrix5 =
            Matrix4.CreateRotationY(
                MathHelper.DegreesToRadians(-LidarAngle)) *
            matrix5;
        m_lidarCAD?.Draw(trafoBuffer, matrix5, VizMode.Smooth);
        // The angle moves 10 degrees for each drawn frame, so a full turn takes 36 frames while
        // contour sensing is on.
        LidarAngle += 10;
      }
    }

    public override void Load()
    {
      // Load and Unload pass through only to the body and wheel meshes.
      m_baseCAD.Load();
      m_wheelLeftCAD.Load();
      m_wheelRightCAD.Load();
    }

    public override void Unload()
    {
      m_baseCAD.Unload();
      m_wheelLeftCAD.Unload();
      m_wheelRightCAD.Unload();
    }
  }
}
