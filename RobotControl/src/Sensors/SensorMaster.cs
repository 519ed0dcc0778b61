/*
 * Client-side store of the mobile platform's sensor data. The CYVIREL client reports which
 * sensors the controller has (contour lidar, magnetic track sensor, point cloud) and pushes the
 * latest contour, point cloud, battery voltage and occupancy grid in here; the map view and the
 * configuration pages read them back. Contour and point-cloud points are in the platform frame
 * (metres, x forward, y left). SensorChanged is raised when the set of available sensors changes.
 * DrawContour is the only member that uses WPF.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using log4net;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.Navigation;
using Line = System.Windows.Shapes.Line;

namespace RobotControl.Sensors
{
    /// <summary>
    /// Sensor data of the mobile platform (singleton).
    /// </summary>
    public class SensorMaster
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static SensorMaster Instance { get; } = new SensorMaster();

        /// <summary>Raised when ContourSensor, MagTrackSensor or PointcloudSensor changes.</summary>
        public event ChangedHandler SensorChanged;

        /// <summary>Number of contour points the controller dropped from the last scan (below threshold).</summary>
        public int m_NumThreshPoints;

        private readonly object m_lock = new object();
        private bool m_contourSensor;
        private bool m_magTrackSensor;
        private bool m_pointcloudSensor;
        private List<Vector3> m_contour = new List<Vector3>();
        private List<Vector3> m_pointcloud = new List<Vector3>();
        private double m_voltage;
        private System.Drawing.Bitmap m_occGrid;

        private SensorMaster()
        {
        }

        /// <summary>The platform has a contour (lidar) sensor.</summary>
        public bool ContourSensor
        {
            get { return m_contourSensor; }
            set { SetSensorFlag(ref m_contourSensor, value); }
        }

        /// <summary>The platform has a magnetic track sensor.</summary>
        public bool MagTrackSensor
        {
            get { return m_magTrackSensor; }
            set { SetSensorFlag(ref m_magTrackSensor, value); }
        }

        /// <summary>The platform has a point-cloud sensor.</summary>
        public bool PointcloudSensor
        {
            get { return m_pointcloudSensor; }
            set { SetSensorFlag(ref m_pointcloudSensor, value); }
        }

        /// <summary>World-space corners (order as CommandPltfTargetAlignment.AiOCorners) of the area searched for a target.</summary>
        public Vector3[] HighlightedArea { get; set; }

        /// <summary>DrawContour marks the contour points inside HighlightedArea.</summary>
        public bool HighlightScanInArea { get; set; }

        private void SetSensorFlag(ref bool flag, bool value)
        {
            if (flag == value)
            {
                return;
            }
            flag = value;
            SensorChanged?.Invoke();
        }

        /// <summary>Replaces the contour with the points of the last scan.</summary>
        public void UpdateContour(List<Vector3> points)
        {
            List<Vector3> copy = new List<Vector3>(points);
            lock (m_lock)
            {
                m_contour = copy;
            }
        }

        /// <summary>Empties the point cloud.</summary>
        public void ClearPointcloud()
        {
            lock (m_lock)
            {
                m_pointcloud = new List<Vector3>();
            }
        }

        /// <summary>Replaces the point cloud.</summary>
        public void UpdatePointcloud(List<Vector3> points)
        {
            List<Vector3> copy = new List<Vector3>(points);
            lock (m_lock)
            {
                m_pointcloud = copy;
            }
        }

        /// <summary>Stores the battery voltage reported by the platform.</summary>
        public void UpdateVoltage(float voltage)
        {
            m_voltage = voltage;
        }

        /// <summary>Last reported battery voltage in V (0 before the first report).</summary>
        public double GetVoltage()
        {
            return m_voltage;
        }

        /// <summary>Stores the occupancy grid image of the map; the previous one is disposed.</summary>
        public void SetOccGrid(System.Drawing.Bitmap grid)
        {
            System.Drawing.Bitmap old;
            lock (m_lock)
            {
                old = m_occGrid;
                m_occGrid = grid;
            }
            if (old != null && old != grid)
            {
                old.Dispose();
            }
        }

        /// <summary>
        /// Draws the last contour as rays from the platform pose to each point onto the map canvas
        /// (map metres); points inside HighlightedArea are marked when HighlightScanInArea is set.
        /// </summary>
        public void DrawContour(Canvas canvas)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot == null)
            {
                return;
            }
            Pose pose = NavigationMaster.Instance.SLAMactive ? robot.RobotState.platformPositionSensor : robot.RobotState.platformPosition;

            List<Vector3> contour;
            lock (m_lock)
            {
                contour = m_contour;
            }
            Vector3[] area = HighlightScanInArea ? HighlightedArea : null;
            double cos = Math.Cos(pose.HeadingRad);
            double sin = Math.Sin(pose.HeadingRad);

            foreach (Vector3 point in contour)
            {
                double x = pose.x + cos * point.x - sin * point.y;
                double y = pose.y + sin * point.x + cos * point.y;

                Line ray = new Line();
                ray.X1 = pose.x;
                ray.Y1 = pose.y;
                ray.X2 = x;
                ray.Y2 = y;
                ray.Stroke = Brushes.OrangeRed;
                ray.StrokeThickness = 0.005;
                ray.Opacity = 0.5;
                canvas.Children.Add(ray);

                if (area != null && IsInArea(area, x, y))
                {
                    Ellipse mark = new Ellipse();
                    mark.Width = 0.04;
                    mark.Height = 0.04;
                    mark.Fill = Brushes.Lime;
                    canvas.Children.Add(mark);
                    Canvas.SetLeft(mark, x - 0.02);
                    Canvas.SetTop(mark, y - 0.02);
                }
            }
        }

        /// <summary>True if (x, y) lies in the quadrilateral of the four corners, walked 0, 1, 3, 2.</summary>
        private static bool IsInArea(Vector3[] corners, double x, double y)
        {
            if (corners.Length < 4 || Array.IndexOf(corners, null) >= 0)
            {
                return false;
            }
            int[] order = { 0, 1, 3, 2 };
            int sign = 0;
            for (int i = 0; i < 4; i++)
            {
                Vector3 a = corners[order[i]];
                Vector3 b = corners[order[(i + 1) % 4]];
                double cross = (b.x - a.x) * (y - a.y) - (b.y - a.y) * (x - a.x);
                int s = Math.Sign(cross);
                if (s == 0)
                {
                    continue;
                }
                if (sign == 0)
                {
                    sign = s;
                }
                else if (s != sign)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
