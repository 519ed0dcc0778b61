/*
 * Base of the mobile platforms drawn under a robot (VisualizationRobot.SetMobilePlatform). Init
 * reads the half-length, half-width and wheel radius from the Drive element of a per-platform XML
 * file, then loads the body, the two wheel meshes and the scanner mesh from the same folder. Draw
 * puts the body and, while contour sensing is on, the turning scanner; the subclasses add the
 * wheels, posed from the platform joint angles that SetPosition stores.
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
  abstract class VisuPlatformBase : IRenderable
  {
    private static readonly ILog log =
        LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    protected readonly CADModel m_baseCAD = new CADModel();
    protected readonly CADModel m_wheelRightCAD = new CADModel();
    protected readonly CADModel m_wheelLeftCAD = new CADModel();
    protected readonly CADModel m_lidarCAD = new CADModel();

    /// <summary>
    /// These defaults stay in effect when the Drive element or one of its attributes is missing.
    /// </summary>
    protected float m_lengthHalf = 230;
    protected float m_widthHalf = 222.5f;
    protected float m_wheelRadius = 100;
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

    public void Init(string path)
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
            log.Error("VisuPlatform: error parsing " + reader.Name + ": " + ex.Message);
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
    /// Stores the wheel angles (degrees) from robotState.platformJoints.
    /// </summary>
    public abstract void SetPosition(RobotState robotState);

    /// <summary>
    /// Draws the body and the scanner; the subclasses call this and then draw their wheels.
    /// </summary>
    public virtual void Draw(TransformationBuffer trafoBuffer, Matrix4 modelToWorld)
    {
      m_baseCAD.Draw(trafoBuffer, modelToWorld, VizMode.Smooth);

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
        m_lidarCAD.Draw(trafoBuffer, matrix5, VizMode.Smooth);
        // The angle moves 10 degrees for each drawn frame, so a full turn takes 36 frames while
        // contour sensing is on.
        LidarAngle += 10;
      }
    }

    public void Load()
    {
      m_baseCAD.Load();
      m_wheelLeftCAD.Load();
      m_wheelRightCAD.Load();
      m_lidarCAD.Load();
    }

    public void Unload()
    {
      m_baseCAD.Unload();
      m_wheelLeftCAD.Unload();
      m_wheelRightCAD.Unload();
      m_lidarCAD.Unload();
    }
  }
}
