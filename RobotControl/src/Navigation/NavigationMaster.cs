/*
 * Client-side store of the mobile platform's SLAM state. The CYVIREL client pushes the particle
 * set, the line map, the raw line features, the target marker poses, the map quality and the
 * state flags in here, and keeps the SLAM parameters here between RequestSLAMParameters and
 * SendNewSLAMParameters. The map view reads everything back on each redraw. Line lists hold
 * pairs of points (start, end) in map metres. StatusChanged is raised when SLAMactive, MapFrozen
 * or FoundPoseInMap changes. DrawLineMap is the only member that uses WPF.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using log4net;
using RobotControl.DataTypes;
using Line = System.Windows.Shapes.Line;

namespace RobotControl.Navigation
{
    /// <summary>
    /// SLAM state and parameters of the mobile platform (singleton).
    /// </summary>
    public class NavigationMaster
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static NavigationMaster Instance { get; } = new NavigationMaster();

        /// <summary>Raised when SLAMactive, MapFrozen or FoundPoseInMap changes.</summary>
        public event ChangedHandler StatusChanged;

        private readonly object m_lock = new object();
        private List<Pose> m_particles = new List<Pose>();
        private List<Vector3> m_linePoints = new List<Vector3>();
        private List<Vector3> m_rawFeatures = new List<Vector3>();
        private List<Pose> m_markerPoses = new List<Pose>();
        private bool m_slamActive;
        private bool m_mapFrozen;
        private bool m_foundPoseInMap;

        private NavigationMaster()
        {
        }

        #region SLAM parameters (order of the CYVIREL SLAMParameters message)

        public int UpdatePeriod { get; set; }
        public int MappingParticleCount { get; set; }
        public int SearchParticleCount { get; set; }
        public float MaxNeighbourDist { get; set; }
        public int PointsPerFeature { get; set; }
        public float ResidualFactor { get; set; }
        public float Lambda { get; set; }
        public float AngularResolution { get; set; }
        public float AngleDiffMatching { get; set; }
        public float AngleDiffPruning { get; set; }
        public float LocalMapSize { get; set; }
        public float AvgLineDistance { get; set; }
        public float AvgLineDistPruning { get; set; }
        public float MotionStandardDeviation { get; set; }
        public float WeightRho { get; set; }
        public float WeightTheta { get; set; }
        public float MinimumFeatureLength { get; set; }
        public float FineTuneThreshold { get; set; }
        public float TerminationThreshold { get; set; }

        #endregion

        /// <summary>SLAM runs on the controller.</summary>
        public bool SLAMactive
        {
            get { return m_slamActive; }
            set { SetStatusFlag(ref m_slamActive, value); }
        }

        /// <summary>The controller no longer adds to the map.</summary>
        public bool MapFrozen
        {
            get { return m_mapFrozen; }
            set { SetStatusFlag(ref m_mapFrozen, value); }
        }

        /// <summary>Localisation has found the platform's pose in the map.</summary>
        public bool FoundPoseInMap
        {
            get { return m_foundPoseInMap; }
            set { SetStatusFlag(ref m_foundPoseInMap, value); }
        }

        /// <summary>Map error reported with the last line map.</summary>
        public float MapQuality { get; set; }

        /// <summary>Poses of the target markers found in the map.</summary>
        public List<Pose> MarkerPoses
        {
            get
            {
                lock (m_lock)
                {
                    return new List<Pose>(m_markerPoses);
                }
            }
            set
            {
                List<Pose> copy = value != null ? new List<Pose>(value) : new List<Pose>();
                lock (m_lock)
                {
                    m_markerPoses = copy;
                }
            }
        }

        private void SetStatusFlag(ref bool flag, bool value)
        {
            if (flag == value)
            {
                return;
            }
            flag = value;
            log.InfoFormat("Navigation status: SLAM active {0}, map frozen {1}, pose found {2}", m_slamActive, m_mapFrozen, m_foundPoseInMap);
            StatusChanged?.Invoke();
        }

        /// <summary>Replaces the particle set of the localisation.</summary>
        public void SetParticles(ref List<Pose> particles)
        {
            List<Pose> copy = new List<Pose>(particles);
            lock (m_lock)
            {
                m_particles = copy;
            }
        }

        /// <summary>Fills particles with the current particle set (its previous content is dropped).</summary>
        public void GetParticles(ref List<Pose> particles)
        {
            lock (m_lock)
            {
                particles = new List<Pose>(m_particles);
            }
        }

        /// <summary>Replaces the line map (pairs of start and end points).</summary>
        public void SetLinePoints(List<Vector3> linePoints)
        {
            List<Vector3> copy = new List<Vector3>(linePoints);
            lock (m_lock)
            {
                m_linePoints = copy;
            }
        }

        /// <summary>Replaces the raw line features of the last scan (pairs of start and end points).</summary>
        public void SetRawFeatures(List<Vector3> linePoints)
        {
            List<Vector3> copy = new List<Vector3>(linePoints);
            lock (m_lock)
            {
                m_rawFeatures = copy;
            }
        }

        /// <summary>
        /// Draws the line map (showMap), the raw features (showFeatures) and the target markers onto
        /// the map canvas (map metres).
        /// </summary>
        public void DrawLineMap(Canvas canvas, bool showFeatures, bool showMap)
        {
            List<Vector3> linePoints;
            List<Vector3> rawFeatures;
            List<Pose> markers;
            lock (m_lock)
            {
                linePoints = m_linePoints;
                rawFeatures = m_rawFeatures;
                markers = m_markerPoses;
            }

            if (showMap)
            {
                DrawLines(canvas, linePoints, Brushes.Black, 0.03);
            }
            if (showFeatures)
            {
                DrawLines(canvas, rawFeatures, Brushes.DarkOrange, 0.015);
            }
            foreach (Pose marker in markers)
            {
                DrawMarker(canvas, marker, Brushes.DarkViolet, 0.08, 0.02);
            }
        }

        /// <summary>A circle of the given radius with a heading line three radii long.</summary>
        private static void DrawMarker(Canvas canvas, Pose pose, Brush brush, double radius, double thickness)
        {
            Ellipse circle = new Ellipse();
            circle.Width = radius * 2;
            circle.Height = radius * 2;
            circle.Stroke = brush;
            circle.StrokeThickness = thickness;
            canvas.Children.Add(circle);
            Canvas.SetLeft(circle, pose.x - radius);
            Canvas.SetTop(circle, pose.y - radius);

            Line heading = new Line();
            heading.X1 = pose.x;
            heading.Y1 = pose.y;
            heading.X2 = pose.x + radius * 3 * Math.Cos(pose.HeadingRad);
            heading.Y2 = pose.y + radius * 3 * Math.Sin(pose.HeadingRad);
            heading.Stroke = brush;
            heading.StrokeThickness = thickness;
            canvas.Children.Add(heading);
        }

        private static void DrawLines(Canvas canvas, List<Vector3> points, Brush brush, double thickness)
        {
            for (int i = 0; i + 1 < points.Count; i += 2)
            {
                Line line = new Line();
                line.X1 = points[i].x;
                line.Y1 = points[i].y;
                line.X2 = points[i + 1].x;
                line.Y2 = points[i + 1].y;
                line.Stroke = brush;
                line.StrokeThickness = thickness;
                canvas.Children.Add(line);
            }
        }
    }
}
