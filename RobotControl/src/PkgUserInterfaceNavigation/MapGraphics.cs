/*
 * Renders the robot's floor map onto a WPF Canvas every 500 ms and turns mouse gestures on that
 * canvas into mission steps for the program editor. Each DispatcherTimer tick clears the canvas
 * and rebuilds every shape in map metres. A single RenderTransform maps those metres to pixels, so
 * panning and zooming only change mapCenter and mapWidth/Height and then rebuild that transform.
 * The mouse handlers share flag fields: a context-menu choice arms a rotate, forward or lateral
 * step, mouse moves update a preview line that the next tick draws, and the next left press
 * commits the step. The mission seed follows the robot while stopped, shifts with drift while
 * paused and stays fixed while running.
 */
using log4net;
using log4net.Core;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.Navigation;
using RobotControl.Programs;
using RobotControl.ProgramEditor;
using RobotControl.Sensors;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using DrawingPoint = System.Drawing.Point;
using Line = System.Windows.Shapes.Line;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;

namespace RobotControl.PkgUserInterfaceNavigation
{
    /// <summary>
    /// MapGraphics
    /// </summary>
    public class MapGraphics
    {
        #region enums
        #endregion

        #region vars
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Drives the periodic redraw; Init attaches the Tick handler and StartTimer starts it. A
        /// DispatcherTimer ticks on the UI thread, so the handler can change the canvas directly.
        /// </summary>
        private readonly DispatcherTimer dispatcherTimer = new DispatcherTimer();
        /// <summary>
        /// Trail of past robot poses, oldest first. DrawTrace appends a pose only after the robot
        /// has moved at least 0.1 m and keeps at most 100 entries.
        /// </summary>
        private readonly Queue<Pose> lastPositions = new Queue<Pose>();
        /// <summary>
        /// Visible map extent in metres on each axis. InitializeTransform fits this extent into the
        /// canvas, and the wheel handler scales both sides by the same factor.
        /// </summary>
        private double mapWidth = 10;
        private double mapHeight = 7;

        bool m_bShowSensorRays = true;

        /// <summary>
        /// Pan offset in map metres, applied as the first translation of the canvas transform; the
        /// map point (-mapCenterX, -mapCenterY) lands at the canvas centre.
        /// </summary>
        double mapCenterX;
        double mapCenterY;
        /// <summary>
        /// Size in metres of the area that DrawBackground covers with the grid: the visible area of
        /// the canvas, set by InitializeTransform (zero after Init).
        /// </summary>
        double backgroundWidth;
        double backgroundHeight;

        /// <summary>
        /// Target canvas. Every draw method adds children here in map metres and relies on the
        /// RenderTransform from InitializeTransform to place them on screen; the redraw and the
        /// transform setup return early while it is null.
        /// </summary>
        public System.Windows.Controls.Canvas m_Canvas;

        public Color BrandingHighlightColor = Colors.Aquamarine;

        bool m_bShowAMCLSwarm = false;

        bool m_bShowAvoidanceBounds = false;


        /// <summary>
        /// Plain setters on the display switches. UpdateMapGraphics reads the backing fields on
        /// every tick, so a change shows on the next redraw without any further call.
        /// </summary>
        public bool bShowSensorRays
        {
            get { return m_bShowSensorRays; }
            set {
                if ( m_bShowSensorRays != value )
                {
                    m_bShowSensorRays = value;
                }
            }
        }

        public bool bShowParticleSwarm
        {
            get { return m_bShowAMCLSwarm; }
            set {
                if (m_bShowAMCLSwarm != value)
                {
                    m_bShowAMCLSwarm = value;
                }
            }
        }

        public bool bShowSafetyRadius
        {
            get { return m_bShowAvoidanceBounds; }
            set {
                if ( m_bShowAvoidanceBounds != value )
                {
                    m_bShowAvoidanceBounds = value;
                }
            }
        }

        /// <summary>
        /// Map positions of the drawn mission's way points, refilled by the program editor on every
        /// redraw. A left press within 0.125 m of an entry on both axes counts as a hit on that way
        /// point.
        /// </summary>
        private List<Pose> m_wayPointsLocations = new List<Pose>();

        /// <summary>
        /// Mission seed: the pose from which the editor lays out the mission drawing. It tracks the
        /// robot while the mission is stopped and is shifted by RecomputeMissionSeed while paused.
        /// </summary>
        Pose m_MissionInitialPose = new Pose();
        /// <summary>
        /// Command index recorded when UpdateMissionSeed turns on; -1 means none, and
        /// ResetDrawParams restores that value.
        /// </summary>
        int m_lastCompletedCmd = -1;

        /// <summary>
        /// Name of the mission file to draw. An empty string means none has been chosen yet, which
        /// lets DrawMissionFromEditor fall back to the first mission tab.
        /// </summary>
        string m_activeMission = "";
        /// <summary>
        /// planningPose is the move-to or search-seed pose being placed with the left button;
        /// userMarking is the pose drawn as the user marker during a way-point gesture.
        /// </summary>
        public Pose planningPose = new Pose ();
        public Pose userMarking = new Pose();

        /// <summary>
        /// Preview line and label for a pending rotate, forward or lateral step. Mouse moves update
        /// these same two objects, and each tick re-adds them after Children.Clear has detached
        /// them, because a WPF element can have only one parent.
        /// </summary>
        Line missionLine = new Line();
        TextBlock missionParam = new TextBlock();

        // editorial flags
        public bool flagEditGrid;
        public bool flagShowUserPose = false;

        // mission map seed
        Pose m_prePauseMissionSeed = null;
        bool m_updateMissionSeed = false;
        public bool showMissionOnHW = false;

        #endregion


        #region functions
        /// <summary>
        /// Init Map
        /// </summary>
        public void Init()
        {
            // Restores the default 10 m by 7 m view centred on the origin. The background size
            // stays zero until InitializeTransform computes it.
            mapWidth = 10;
            mapHeight = 7;

            mapCenterX = 0;
            mapCenterY = 0;

            // Background Map width and height
            backgroundWidth = 0;
            backgroundHeight = 0;

            // config timer
            dispatcherTimer.Tick += dispatcherTimer_Tick;
            // 500 ms between full redraws.
            dispatcherTimer.Interval = new TimeSpan(0, 0, 0, 0, 500);

            // config mission graphic
            missionParam.RenderTransform = new ScaleTransform (1, -1);
            missionParam.FontWeight = FontWeights.Bold;
            missionParam.FontSize = 0.3;
            missionParam.Foreground = new SolidColorBrush (Colors.Black);
            missionLine.StrokeThickness = 0.075;
            missionLine.Stroke = Brushes.Gray;

            // register pose change listener
            KinematicsManager.Instance.MapPoseChanged += OnMapPoseChanged; ;
        }

        /// <summary>
        /// Starts the timer.
        /// </summary>
        public void StartTimer()
        {
            // The transform must exist before the first tick, because all shapes are placed in
            // metres. It needs m_Canvas assigned and laid out, since it reads the canvas's actual
            // size.
            InitializeTransform();
            dispatcherTimer.Start();
        }

        /// <summary>
        /// Stops the timer.
        /// </summary>
        public void StopTimer()
        {
            dispatcherTimer.Stop();
        }

        private void dispatcherTimer_Tick(object sender, EventArgs e)
        {
            UpdateMapGraphics();
        }

        /// <summary>
        /// Shutdown timer.
        /// </summary>
        public void Shutdown()
        {
            dispatcherTimer.Stop();
        }

        /// <summary>
        /// Draws two rings centred on the pose with fixed sizes: a red ring whose radius is the
        /// first constant and a yellow ring whose diameter is the second. Canvas.SetLeft and SetTop
        /// place the top-left corner, so half the diameter is subtracted to centre each ring.
        /// </summary>
        private void DrawAvoidanceThreshold( Pose pose )
        {
            // Avoidance Bounds
            Ellipse ellipse;
            ellipse = new Ellipse();

            ellipse.StrokeThickness = 0.02;
            ellipse.Stroke = Brushes.Red;
            ellipse.Width = 2.0 * 0.48719999999999997;
            ellipse.Height = 2.0 * 0.48719999999999997;
            m_Canvas.Children.Add(ellipse);
            Canvas.SetLeft(ellipse, pose.x - 0.48719999999999997);
            Canvas.SetTop(ellipse, pose.y - 0.48719999999999997);

            ellipse = new Ellipse();
            ellipse.StrokeThickness = 0.02;
            ellipse.Stroke = Brushes.Yellow;
            ellipse.Width = 1.5744 * 1.0;
            ellipse.Height = 1.5744 * 1.0;
            m_Canvas.Children.Add(ellipse);
            Canvas.SetLeft(ellipse, pose.x - ellipse.Width/2.0);
            Canvas.SetTop(ellipse, pose.y - ellipse.Width/2.0);
        }

        /// <summary>
        /// Draws a translucent rectangle around the pose, grown by dist in both directions. With
        /// dist 0.11 it spans 0.567 m along the local x axis and 0.54 m along y. Each corner is
        /// rotated by the heading and then shifted by the position, so the box turns with the
        /// robot.
        /// </summary>
        private void DrawSafetyZone( Pose pose, Brush color, double dist )
        {
            double length = 0.43+ dist;
            double width = 0.457 + dist;
            Vector3[] vertices = new Vector3[]
            {
                new Vector3( width/2.0 , length/2.0 , 0.0  ), //3
                new Vector3( -width/2.0 , length/2.0 , 0.0 ), //2
                new Vector3( -width/2.0 , -length/2.0 , 0.0 ), //1
                new Vector3( width/2.0 , -length/2.0 , 0.0 ), //0
            };

            Polygon poly = new Polygon();
            System.Windows.Media.PointCollection polyPoints = new System.Windows.Media.PointCollection();
            foreach (Vector3 vertex in vertices)
            {
                Vector3 vert = new Vector3(vertex);
                vert.RotateZRad(pose.HeadingRad);
                vert += pose.Position;
                polyPoints.Add(new System.Windows.Point(vert.x, vert.y));
            }

            poly.Points = polyPoints;
            poly.StrokeThickness = 0.01;
            poly.Stroke = color;
            poly.Opacity = 0.5;
            poly.Fill = color;
            poly.StrokeLineJoin = PenLineJoin.Round;
            poly.StrokeStartLineCap = PenLineCap.Round;
            poly.StrokeEndLineCap = PenLineCap.Round;

            m_Canvas.Children.Add(poly);
        }


        /// <summary>
        /// Methods to retrieve view params
        /// </summary>
        public bool GetShowAvoidanceBounds()
        {
            return m_bShowAvoidanceBounds;
        }

        public bool GetShowSensorRays()
        {
            return m_bShowSensorRays;
        }

        public bool GetShowParticles()
        {
            return m_bShowAMCLSwarm;
        }

        public void SetShowSensorRays( bool showSensorRays )
        {
            m_bShowSensorRays = showSensorRays;
        }

        public void SetShowParticles( bool showParticles )
        {
            m_bShowAMCLSwarm = showParticles;
        }

        public void SetShowAvoidanceBounds( bool showAvoidanceBounds )
        {
            m_bShowAvoidanceBounds = showAvoidanceBounds;
        }


        /// <summary>
        /// Marks the map origin with a small cross of two diagonal lines spanning ±0.1 m on each
        /// axis through (0, 0).
        /// </summary>
        private void DrawOrigin(System.Windows.Controls.Canvas canvas)
        {
            Line xline = new Line();
            Line yline = new Line();

            xline.X1 = 0.1f;
            xline.Y1 = 0.1f;
            xline.X2 = -0.1f;
            xline.Y2 = -0.1f;

            yline.X1 = +0.1f;
            yline.Y1 = -0.1f;
            yline.X2 = -0.1f;
            yline.Y2 = 0.1f;

            xline.Opacity = 1.0;
            yline.Opacity = 1.0;

            yline.Stroke = Brushes.Black;
            xline.Stroke = Brushes.Black;
            xline.StrokeThickness = 0.01;
            yline.StrokeThickness = 0.01;
            canvas.Children.Add(xline);
            canvas.Children.Add(yline);
        }

        /// <summary>
        /// Redraws all elements of the map.
        /// </summary>
        ///
        public void UpdateMapGraphics()
        {
            // The redraw is skipped while the right button is held for panning, unless a rotate
            // step is being dragged.
            if ( flagMouseRightPressed && ! flagCalcAngle )
            {
                return;
            }

            if (m_Canvas == null)
            {
                return;
            }

            // Every tick rebuilds the whole scene. The call order below is the drawing order, so
            // later shapes cover earlier ones: background and grid, sensor contour, line map,
            // safety zones, user markers, mission, trace, robot, and particles last.
            m_Canvas.Children.Clear();

            DrawBackground();

            DrawOrigin( m_Canvas );

            List<Pose> particles = new List<Pose>();

            // Particles are fetched even when no robot is connected, but they are drawn only in
            // the connected branch.
            NavigationMaster.Instance.GetParticles(ref particles );

            int numParticles = particles.Count;
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null && robot.IsConnected )
            {
                // With both the contour sensor and SLAM active, the sensor-based pose is drawn and
                // used as the reference; otherwise the platform pose is used.
                Pose robotPose = SensorMaster.Instance.ContourSensor && NavigationMaster.Instance.SLAMactive ? robot.RobotState.platformPositionSensor : robot.RobotState.platformPosition;

                if ( m_bShowSensorRays )
                {
                    SensorMaster.Instance.DrawContour(m_Canvas );
                }

                NavigationMaster.Instance.DrawLineMap( m_Canvas, m_bShowFeatures, m_bShowMap);

                if ( m_bShowAvoidanceBounds )
                {
                    // The wider yellow zone is drawn first so the narrower red zone sits on top of
                    // it.
                    DrawSafetyZone( robotPose, Brushes.Yellow, 0.11);
                    DrawSafetyZone(robotPose, Brushes.Red, 0.06);
                }

                // User graphic - On left press show nothing. On move and release draw arrow on heading
                if (flagAddWayPoint && flagMouseMoved  )
                {
                    DrawPoseWithHeading ( userMarking, Brushes.Black, 0.05, 0.01 );
                }

                // show line on mouse move
                if ( flagCalcAngle || flagCalcVector || flagCalcLatVector )
                {
                    // MyMapControl_MouseMove filled the line and label; the label is anchored at
                    // the line's end point.
                    m_Canvas.Children.Add( missionLine );
                    Canvas.SetLeft(missionParam, missionLine.X2);
                    Canvas.SetTop(missionParam, missionLine.Y2);
                    m_Canvas.Children.Add(missionParam );
                }

                // draw pose where we wait for a heading
                if (positionLockedWaitForHeading )
                {
                    DrawPoseWithHeading(planningPose, Brushes.Black, 0.15, 0.04);
                }

                // draw current mission
                if ( robot.CYVIREL.MissionRunState == RunState.NotRunning )
                {
                    // While stopped, the seed follows the robot every tick, so the drawn mission
                    // starts at the robot. The paused branch below shifts the seed by drift
                    // instead, and while running it is left unchanged.
                    m_MissionInitialPose = robotPose;
                }
                else if ( robot.CYVIREL.MissionRunState == RunState.Paused )
                {
                    RecomputeMissionSeed( robotPose );
                }
                // This must run after the seed update so the mission is drawn from this tick's
                // seed.
                DrawMissionFromEditor( robotPose );

                // draw history of pose
                DrawTrace(robotPose);

                // The robot outline is drawn only after localisation has found the pose in the
                // map. Until then the particles below are shown whatever the particle switch says.
                if (NavigationMaster.Instance.FoundPoseInMap )
                {
                    // draw robot shape
                    DrawRobotMarker(m_Canvas, robotPose, 0.457, 0.31);
                }

                if (numParticles > 0)
                {
                    // draw particles
                    if ( m_bShowAMCLSwarm || !NavigationMaster.Instance.FoundPoseInMap )
                    {
                        for (int i = 0; i < numParticles; i++)
                        {
                            DrawPoseWithHeading(particles[i], Brushes.White, 0.15f, 0.03);
                        }
                    }
                }

                // Stored after drawing so that the next RecomputeMissionSeed measures drift
                // against this tick's pose.
                m_LastPose = new Pose(robotPose);
            }
        }

        /// <summary>
        /// Initialize the simulation view and the transformatons for the simulation elements.
        /// </summary>
        public void InitializeTransform()
        {
            if (m_Canvas == null)
            {
                return;
            }

            // The transforms apply in order: shift by the pan offset, scale by zoom, flip Y, then
            // move by the canvas height and by (width/2, -height/2). A map point (x, y) ends at
            // pixel (zoom*(x+mapCenterX) + width/2, height/2 - zoom*(y+mapCenterY)). Example: a
            // 1000 by 700 canvas with the default 10 by 7 view gives zoom 100, and map point (1,
            // 1) lands at (600, 250).
            TransformGroup transformGroup = new TransformGroup();

            // Transformation to center the robot
            transformGroup.Children.Add(new TranslateTransform(mapCenterX, mapCenterY));

            // Pixels per metre: the smaller of the two ratios, so the whole mapWidth by mapHeight
            // extent fits on both axes.
            double zoomCanvasWidth = Math.Min(m_Canvas.ActualWidth / mapWidth, m_Canvas.ActualHeight / mapHeight);

            // Transformation to adjust aspect-ratio
            double wScale = (m_Canvas.ActualWidth / m_Canvas.ActualHeight);
            double mapRatio = (mapWidth / mapHeight);

            // The grid area is the visible area. A 1400 by 700 canvas with a 10 by 7 view gives
            // wScale 2 against a ratio of about 1.43, so the background becomes 14 by 7 metres; a
            // 1000 by 1000 canvas gives 10 by 10 metres.
            if (wScale > mapRatio)
            {
                backgroundHeight = mapHeight;
                backgroundWidth = mapHeight * wScale;
            }
            else
            {
                backgroundWidth = mapWidth;
                backgroundHeight = mapWidth / wScale;
            }

            // Transformation to Expand with factor zoomCanvasWidth
            transformGroup.Children.Add(new ScaleTransform(zoomCanvasWidth, zoomCanvasWidth));

            // Transformation to make Y point upwards
            transformGroup.Children.Add(new ScaleTransform(1, -1));
            transformGroup.Children.Add(new TranslateTransform(0, m_Canvas.ActualHeight));
            transformGroup.Children.Add(new TranslateTransform(m_Canvas.ActualWidth / 2, -m_Canvas.ActualHeight / 2));

            m_Canvas.RenderTransform = transformGroup;
        }

        /// <summary>
        /// Draws the background canvas.
        /// </summary>
        protected void DrawBackground()
        {
            // Draws a translucent fill in the branding colour and a grid with a line at every
            // whole metre. FindResource throws when the resource key is missing; the catch logs
            // that, and the rest of the tick still draws.
            try
            {
                // Background
                Rectangle background = new Rectangle();
                background.Width = backgroundWidth;
                background.Height = backgroundHeight;
                background.Fill = new SolidColorBrush( (Color)Application.Current.FindResource( "Branding_HighlightColor" ) );
                background.Opacity = 0.4;
                Canvas.SetLeft(background, -mapCenterX - backgroundWidth / 2);
                Canvas.SetTop(background, -mapCenterY - backgroundHeight / 2);
                m_Canvas.Children.Add(background);

                // Horizontal lines run over whole metres from -halfHeight to +halfHeight, each
                // offset by the whole-metre part of the pan so the grid moves with the map. With
                // backgroundHeight 7 and mapCenterY 1.6, halfHeight is 3 and the lines sit at y =
                // -4 to 2.
                int halfHeight = (int)Math.Truncate(backgroundHeight / 2);
                for (int i = -halfHeight; i <= halfHeight; i++)
                {
                    Line line = new Line();
                    line.StrokeThickness = 0.01;
                    line.Stroke = new SolidColorBrush(Color.FromRgb(70, 70, 70));
                    line.X1 = -mapCenterX - backgroundWidth / 2;
                    line.Y1 = i - (int)Math.Truncate(mapCenterY);
                    line.X2 = -mapCenterX + backgroundWidth / 2;
                    line.Y2 = i - (int)Math.Truncate(mapCenterY);
                    m_Canvas.Children.Add(line);
                }
                // Vertical lines follow the same scheme along x, using mapCenterX.
                int halfWidth = (int)Math.Truncate(backgroundWidth / 2);
                for (int i = -halfWidth; i <= halfWidth; i++)
                {
                    Line line = new Line();
                    line.StrokeThickness = 0.01;
                    line.Stroke = new SolidColorBrush(Color.FromRgb(70, 70, 70));
                    line.Y1 = -mapCenterY - backgroundHeight / 2;
                    line.X1 = i - (int)Math.Truncate(mapCenterX);
                    line.Y2 = -mapCenterY + backgroundHeight / 2;
                    line.X2 = i - (int)Math.Truncate(mapCenterX);
                    m_Canvas.Children.Add(line);
                }
            }
            catch (Exception se)
            {
                log.ErrorFormat("Could not draw map: {0}", se);
            }

        }

        /// <summary>
        /// Draws the robot trace.
        /// </summary>
        protected void DrawTrace(Pose currPos)
        {
            // minDist1 = 10 / 100 = 0.1 m is the minimum step between stored poses, and queSize =
            // 10 / 0.1 = 100. The trail therefore covers roughly the last 10 m of travel before
            // the oldest points drop off.
            const double minDist1Percent = 10; // dThres of minimum distance to prev status in percent
            double minDist1 = minDist1Percent / 100.0; // dThres as ratio. i.e. distance
            // threshold in meters
            int queSize = (int)(10 / minDist1);

            Pose pose = new Pose(currPos);

            int count = lastPositions.Count;
            // draw trace
            for (int i = count - 1; i >= 1; i--)
            {
                Line line = new Line();
                line.StrokeThickness = 0.05;
                line.Stroke = Brushes.Blue;

                line.X1 = lastPositions.ElementAt(i - 1).x;
                line.Y1 = lastPositions.ElementAt(i - 1).y;
                line.X2 = lastPositions.ElementAt(i).x;
                line.Y2 = lastPositions.ElementAt(i).y;
                m_Canvas.Children.Add(line);
            }

            // manage position queue
            if (count > 0)
            {
                double distanceLastPos = Pose.Distance(pose, lastPositions.ElementAt(count - 1));
                if (distanceLastPos >= minDist1)
                {
                    if (count >= queSize)
                    {
                        lastPositions.Dequeue();
                    }

                    lastPositions.Enqueue(new Pose(pose));
                }
            }
            else
            {
                lastPositions.Enqueue(new Pose(pose));
            }
        }

        /// <summary>
        /// Draws the task point.
        /// </summary>
        public static void DrawCircle(System.Windows.Controls.Canvas canvas, Pose pose, Brush brush, double radius, double strokeThickness, bool fill)
        {
            Ellipse ellipse = new Ellipse();
            ellipse.StrokeThickness = strokeThickness;
            ellipse.Stroke = brush;
            if (fill)
                ellipse.Fill = brush;
            ellipse.Width = radius * 2;
            ellipse.Height = radius * 2;
            ellipse.Opacity = 0.7;
            canvas.Children.Add(ellipse);
            Canvas.SetLeft(ellipse, pose.x - radius);
            Canvas.SetTop(ellipse, pose.y - radius);
        }

        /// <summary>
        /// Draws an Ellipse labeled with a Heading Line.
        /// </summary>
        private void DrawPoseWithHeading(Pose pose, Brush brush, double radius, double strokeThickness)
        {
            Ellipse ellipse = new Ellipse();
            ellipse.StrokeThickness = strokeThickness;
            ellipse.Stroke = brush;
            ellipse.Width = radius * 2;
            ellipse.Height = radius * 2;
            m_Canvas.Children.Add(ellipse);
            Canvas.SetLeft(ellipse, pose.x - radius);
            Canvas.SetTop(ellipse, pose.y - radius);

            Line line = new Line();
            line.StrokeThickness = strokeThickness;
            line.Stroke = brush;
            line.X1 = pose.x;
            line.Y1 = pose.y;

            line.X2 = pose.x + radius * 3 * Math.Cos(pose.HeadingRad);
            line.Y2 = pose.y + radius * 3 * Math.Sin(pose.HeadingRad);

            m_Canvas.Children.Add(line);
        }

        /// <summary>
        /// Draws an Ellipse labeled with a Heading Line.
        /// </summary>
        public static void DrawPoseWithHeading(System.Windows.Controls.Canvas canvas, Pose pose, Brush brush, double radius, double strokeThickness)
        {
            Ellipse ellipse = new Ellipse();
            ellipse.StrokeThickness = strokeThickness;
            ellipse.Stroke = brush;
            ellipse.Width = radius * 2;
            ellipse.Height = radius * 2;
            canvas.Children.Add(ellipse);
            Canvas.SetLeft(ellipse, pose.x - radius);
            Canvas.SetTop(ellipse, pose.y - radius);

            Line line = new Line();
            line.StrokeThickness = strokeThickness;
            line.Stroke = brush;
            line.X1 = pose.x;
            line.Y1 = pose.y;

            line.X2 = pose.x + radius * 3 * Math.Cos(pose.HeadingRad);
            line.Y2 = pose.y + radius * 3 * Math.Sin(pose.HeadingRad);

            canvas.Children.Add(line);
        }

        /// <summary>
        /// Walks from start to end in 0.1 m steps and adds every even-numbered piece plus the final
        /// one. For a 0.35 m line: 0 to 0.1 is drawn, 0.1 to 0.2 skipped, 0.2 to 0.3 drawn. Then,
        /// since 0.3 is at least 0.35 minus 0.1, the last piece 0.3 to 0.35 ends the loop and is
        /// drawn.
        /// </summary>
        public static void DrawDashedLine( System.Windows.Controls.Canvas canvas, Vector3 start, Vector3 end, Brush brush, double strokeThickness )
        {
            Vector3 baseVec = end - start;
            float length = baseVec.Magnitude();
            baseVec.Normalize();
            double dashedSize = 0.1;
            bool end_reached = false;

            Vector3 currPoint = start;
            int currIteration = 0;
            float currLength = 0;
            while ( ! end_reached)
            {
                Vector3 nextPoint;
                // Once less than one dash length remains, the next point snaps to end, so the
                // dashes never overshoot it.
                if ( currLength >= ( length - (float)dashedSize ) )
                {
                    nextPoint = end;
                    end_reached = true;
                }
                else
                {
                    nextPoint = currPoint + baseVec * (float)dashedSize;
                    currLength += (float) dashedSize;
                }

                // draw line
                Line line = new Line();
                line.X1 = currPoint.x;
                line.Y1 = currPoint.y;

                line.X2 = nextPoint.x;
                line.Y2 = nextPoint.y;
                line.Stroke = brush;
                line.StrokeThickness = strokeThickness;
                line.Opacity = 0.7;

                if ( currIteration % 2 == 0 || end_reached)
                {
                    canvas.Children.Add( line );
                }

                currPoint = nextPoint;
                currIteration++;
            }
        }

        /// <summary>
        /// Draws the robot as a light grey outline turned by the pose heading, with length along
        /// the local x axis and width along y. The twelve vertices trace a rectangle whose long
        /// sides bulge outward by tireLength over the middle mediumTireLength. Each vertex is
        /// rotated by the heading and then shifted to the position.
        /// </summary>
        private void DrawRobotMarker( System.Windows.Controls.Canvas canvas, Pose pose, double length, double width )
        {
            double tireWidth = 0.15;
            double tireLength = 0.05;
            double mediumTireLength = 0.1;

            #region Chassis and Wheels
            // Chassis
            Vector3[] vertices = new Vector3[]
            {
				new Vector3( length/2.0, width/2.0, 0.0 ),
				new Vector3( length/2.0, -width/2.0, 0.0 ),
				new Vector3( length/2.0 - tireWidth, -width/2.0, 0.0 ),
				new Vector3( mediumTireLength/2.0, -width/2.0 - tireLength, 0.0 ),
				new Vector3( -mediumTireLength/2.0, -width/2.0 - tireLength, 0.0 ),
				new Vector3( -(length/2.0 - tireWidth), -width/2.0, 0.0 ),
				new Vector3( -length/2.0, -width/2.0, 0.0 ),
				new Vector3( -length/2.0, width/2.0, 0.0 ),
				new Vector3( -(length/2.0 - tireWidth), width/2.0, 0.0 ),
				new Vector3( -mediumTireLength/2.0, width/2.0 + tireLength, 0.0 ),
				new Vector3( mediumTireLength/2.0, width/2.0 + tireLength, 0.0 ),
				new Vector3( length/2.0 - tireWidth, width/2.0, 0.0 ),
            };

            Polygon poly = new Polygon();
            System.Windows.Media.PointCollection polyPoints = new System.Windows.Media.PointCollection();
            foreach (Vector3 vertex in vertices)
            {
                Vector3 vert = new Vector3(vertex);
                vert.RotateZRad(pose.HeadingRad);
                vert += pose.Position;
                polyPoints.Add(new System.Windows.Point(vert.x, vert.y));
            }

            poly.Points = polyPoints;
            poly.StrokeThickness = 0.01;
            poly.Stroke = Brushes.Black;
            poly.Opacity = 1.0;
            poly.Fill = Brushes.LightGray;
            poly.StrokeLineJoin = PenLineJoin.Round;
            poly.StrokeStartLineCap = PenLineCap.Round;
            poly.StrokeEndLineCap = PenLineCap.Round;

            canvas.Children.Add(poly);

            // draw axis
            DrawArrow(canvas, pose, tireWidth + 0.01, 0.04, Brushes.Red, false);
            DrawArrow(canvas, pose, tireWidth - 0.025, 0.04, Brushes.Green, true);

            // Wheels: 127x50x Diameter=197mm
            double wheelLength = 0.127;
            double wheelWidth = 0.05;
            double yOffset = 0.01; // offset outside of chassis

            // Wheel centres sit 0.01 m in from each end and 0.01 m outside each side, mirrored
            // into the four corners. With length 0.457 and width 0.31, the centres are at x =
            // ±0.155 and y = ±0.19.
            Vector3[] wheelPositions = new Vector3[]
            {
				new Vector3( length/2.0 - wheelLength/2 - 0.01, width/2.0 + wheelWidth/2 + yOffset, 0.0 ),
				new Vector3( length/2.0 - wheelLength/2 - 0.01, -( width/2.0 + wheelWidth/2 + yOffset ), 0.0 ),
				new Vector3( -( length/2.0 - wheelLength/2 - 0.01 ), -( width/2.0 + wheelWidth/2 + yOffset ), 0.0 ),
				new Vector3( -( length/2.0 - wheelLength/2 - 0.01 ), width/2.0 + wheelWidth/2 + yOffset, 0.0 )
            };

            // Each centre is rotated and shifted like the chassis vertices, and each wheel is
            // drawn with the robot's heading so it stays aligned with the body.
            foreach (Vector3 wheelPose in wheelPositions)
            {
                Vector3 rotatedWheelPos = new Vector3(wheelPose);
                rotatedWheelPos.RotateZRad(pose.HeadingRad);
                rotatedWheelPos += pose.Position;
                DrawWheel(canvas, new Pose(rotatedWheelPos, pose.HeadingRad), wheelLength, wheelWidth);
            }
            #endregion
        }

        /// <summary>
        /// Draws a filled black rectangle centred on the pose, with length along the heading and
        /// width across it.
        /// </summary>
        private void DrawWheel( System.Windows.Controls.Canvas canvas, Pose pose, double length, double width )
        {
            // Wheel
            Vector3[] vertices = new Vector3[]
            {
				new Vector3( length/2.0, width/2.0, 0.0 ),
				new Vector3( length/2.0, -width/2.0, 0.0 ),
				new Vector3( -length/2.0, -width/2.0, 0.0 ),
				new Vector3( -length/2.0, width/2.0, 0.0 ),
            };

            Polygon poly = new Polygon();
            System.Windows.Media.PointCollection polyPoints = new System.Windows.Media.PointCollection();
            foreach (Vector3 vertex in vertices)
            {
                Vector3 vert = new Vector3(vertex);
                vert.RotateZRad(pose.HeadingRad);
                vert += pose.Position;
                polyPoints.Add(new System.Windows.Point(vert.x, vert.y));
            }

            poly.Points = polyPoints;
            poly.StrokeThickness = 0.01;
            poly.Stroke = Brushes.Black;
            poly.Opacity = 1.0;
            poly.Fill = Brushes.Black;
            poly.StrokeLineJoin = PenLineJoin.Round;
            poly.StrokeStartLineCap = PenLineCap.Round;
            poly.StrokeEndLineCap = PenLineCap.Round;

            canvas.Children.Add(poly);
        }

        /// <summary>
        /// Draws an arrow from the pose centre: a triangular tip whose apex lies length metres out,
        /// with a base tipsize back and tipsize wide, plus a shaft from the centre to that apex.
        /// rotateNinety turns the arrow to heading plus 90°.
        /// </summary>
        private void DrawArrow( System.Windows.Controls.Canvas canvas, Pose pose, double length, double tipsize, Brush brush, bool rotateNinety )
        {
            // Arrow tip
            Vector3[] vertices = new Vector3[]
            {
				new Vector3( length, 0.0, 0.0 ),
				new Vector3( length - tipsize, tipsize/2.0, 0.0 ),
				new Vector3( length - tipsize, -tipsize/2.0, 0.0 )
            };

            Polygon poly = new Polygon();
            System.Windows.Media.PointCollection polyPoints = new System.Windows.Media.PointCollection();
            foreach (Vector3 vertex in vertices)
            {
                Vector3 vert = new Vector3(vertex);
                if ( rotateNinety )
                {
                    vert.RotateZRad(pose.HeadingRad + Math.PI / 2);
                }
                else
                {
                    vert.RotateZRad(pose.HeadingRad);
                }
                vert += pose.Position;
                polyPoints.Add(new System.Windows.Point(vert.x, vert.y));
            }

            poly.Points = polyPoints;
            poly.StrokeThickness = 0.02;
            poly.Stroke = brush;
            poly.Opacity = 1.0;
            poly.Fill = brush;

            // axis
            Line line = new Line();
            line.StrokeThickness = 0.02;
            line.Stroke = brush;
            line.Opacity = 1.0;
            line.X1 = pose.x;
            line.Y1 = pose.y;

            // The shaft ends at the apex after rotation and shift, so it follows either direction.
            line.X2 = polyPoints[0].X;
            line.Y2 = polyPoints[0].Y;

            canvas.Children.Add( line );
            canvas.Children.Add(poly);
        }

        /// <summary>
        /// Chooses which mission to draw and asks the program editor to draw it from the current
        /// seed. It then records the mission's way points and end point for the mouse handlers.
        /// </summary>
        private void DrawMissionFromEditor( Pose currentPose)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            int currentCmdIdx = -1;
            if (robot != null && robot.IsConnected )
            {
                // A mission reported by the robot takes over. Its current command index is known
                // only in this case; otherwise the index stays -1.
                if ( ! string.IsNullOrEmpty( robot.CYVIREL.MissionFile ) )
                {
                    m_activeMission = robot.CYVIREL.MissionFile;
                    currentCmdIdx = robot.CYVIREL.MissionCurrentCmd;
                }
                // While stopped, a selected mission tab overrides the robot's mission. If the
                // selected tab is not a mission and nothing has been chosen yet, the first mission
                // tab in the editor is used.
                if ( robot.CYVIREL.MissionRunState == RunState.NotRunning )
                {
                    ProgramTabItem tab = ProgramEditorSingleton.Instance.ProgramEditor.MyTabControl.SelectedItem as ProgramTabItem;
                    if ( tab != null && tab.IsMissionTab )
                    {
                        // prioritize selected tab
                        m_activeMission = tab.FileName;
                    }
                    else if ( string.IsNullOrEmpty( m_activeMission ) )
                    {
                        // selected tab not mission - draw first available mission
                        ItemCollection tabItems = ProgramEditorSingleton.Instance.ProgramEditor.MyTabControl.Items;
                        foreach (ProgramTabItem someTab in tabItems)
                        {
                            if ( someTab.IsMissionTab )
                            {
                                m_activeMission = someTab.FileName;
                                break;
                            }
                        }
                    }
                }
            }

            // This runs even without a connected robot, using whatever mission name was last kept,
            // which may be empty.
            ProgramEditorSingleton.Instance.ProgramEditor.ShowTab( m_activeMission );

            // Cleared here because DrawMissionOnMap fills the list through the ref argument. The
            // last entry becomes the end point that right presses and the context menu anchor to;
            // with no way points the current robot pose is used instead.
            m_wayPointsLocations.Clear();

            ProgramEditorSingleton.Instance.ProgramEditor.DrawMissionOnMap(m_activeMission, m_Canvas, m_MissionInitialPose, 
                m_prePauseMissionSeed, currentPose, m_lastCompletedCmd, ref m_wayPointsLocations, currentCmdIdx );
            if ( m_wayPointsLocations.Count > 0 )
            {
                m_missionEndPoint = m_wayPointsLocations.Last();
            }
            else
            {
                m_missionEndPoint = currentPose;
            }
        }

        // Map pose changes shift the seed only while paused, and each drift is applied once.
        private void OnMapPoseChanged( Pose currentPose)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if ( robot != null && robot.IsConnected && robot.CYVIREL.MissionRunState == RunState.Paused )
            {
                RecomputeMissionSeed( currentPose );
                m_LastPose = new Pose( currentPose );
            }
        }

        // use this method to resolve changes to mission seed caused by drift / slippage
        private void RecomputeMissionSeed( Pose currentPose)
        {
            // Moves the seed with the robot so the drawn mission keeps its place relative to it.
            // The seed is first rotated about the robot by the heading change since m_LastPose,
            // then shifted by the position change. Example: last pose (0,0,0°), current
            // (0.1,0,5°), seed (1,0). The offset (0.9,0) rotated by 5° is (0.897,0.078), giving
            // (0.997,0.078). Adding (0.1,0) gives (1.097,0.078), and the seed heading gains 5°.
            double angleDriftRad = currentPose.HeadingRad - m_LastPose.HeadingRad;

            // mission seed adjustments
            Vector3 rotatedSeed = m_MissionInitialPose.Position - currentPose.Position;
            rotatedSeed.RotateZRad(angleDriftRad);
            m_MissionInitialPose.Position = rotatedSeed + currentPose.Position;
            m_MissionInitialPose.HeadingRad += angleDriftRad;

            // calculate drift from last known position
            Vector3 globalDrift = currentPose.Position - m_LastPose.Position;

            // add drift to current seed
            m_MissionInitialPose.Position += globalDrift;
        }

        /// <summary>
        /// Clears the saved pre-pause seed and the last completed command. The seed-update flag is
        /// set directly, without the snapshot that the UpdateMissionSeed setter takes.
        /// </summary>
        public void ResetDrawParams( bool runstateStopped = false )
        {
            m_prePauseMissionSeed = null;
            m_lastCompletedCmd = -1;
            m_updateMissionSeed = runstateStopped;
        }

        #endregion

        /// <summary>
        /// Returns the seed object itself. While the mission is stopped, the next tick replaces any
        /// assigned value with the robot pose.
        /// </summary>
        public Pose InitialPose
        {
            get { return m_MissionInitialPose; }
            set { m_MissionInitialPose = value; }
        }

        /// <summary>
        /// Only a change from false to true has an effect: it records the robot's current command
        /// index (when connected) and snapshots the seed, and DrawMissionFromEditor passes both to
        /// the editor. Setting the same value again does nothing, and setting false keeps the
        /// snapshot.
        /// </summary>
        public bool UpdateMissionSeed
        {
            get { return m_updateMissionSeed; }
            set
            {
                if ( m_updateMissionSeed != value )
                {
                    m_updateMissionSeed = value;
                    if ( value )
                    {
                        // save relative distance of last completed command for later mission resume
                        RobotMaster robot = KinematicsManager.Instance.Robot;
                        if (robot != null && robot.IsConnected )
                        {
                            m_lastCompletedCmd = robot.CYVIREL.MissionCurrentCmd;
                        }
                        m_prePauseMissionSeed = new Pose( m_MissionInitialPose );
                    }
                }
            }
        }

        /// <summary>
        /// A non-empty name first sets the editor's current command for that mission to -1 and then
        /// becomes the active mission; null or empty stores the empty string.
        /// </summary>
        public string ActiveMission
        {
            get { return m_activeMission; }
            set
            {
                if ( !string.IsNullOrEmpty( value ) )
                {
                    ProgramEditorSingleton.Instance.ProgramEditor.SetCurrentCommand( value, -1 );
                    m_activeMission = value;
                }
                else
                {
                    m_activeMission = "";
                }
            }
        }

        /// <summary>
        /// Passed with bShowFeatures to NavigationMaster.DrawLineMap on each tick; by default the
        /// map layer is on and features are off.
        /// </summary>
        public bool bShowMap
        {
            get
            {
                return m_bShowMap;
            }
            set
            {
                if ( m_bShowMap != value )
                {
                    m_bShowMap = value;
                }
            }
        }

        bool m_bShowMap = true;
        bool m_bShowFeatures = false;

        public bool bShowFeatures
        {
            get
            {
                return m_bShowFeatures;
            }
            set
            {
                if (m_bShowFeatures != value)
                {
                    m_bShowFeatures = value;
                }
            }
        }

        #region context menu
        /// <summary>
        /// A left press first commits any step armed from the context menu, using the value
        /// computed by the last mouse move, and then disarms it. Because all three flags are clear
        /// afterwards, the same press also goes on to the way-point check below.
        /// </summary>
        public void MyMapControl_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ProgramEditor.ProgramEditor editor = ProgramEditorSingleton.Instance.ProgramEditor;

            flagMouseMoved = false;

            if (flagCalcVector)
            {
                List<float> Par = new List<float>();
                Par.Add(m_FwdDistance);
                ProgramEditorSingleton.Instance.ProgramEditor.AddCommandForward(m_FwdDistance);
                flagCalcVector = false;
            }

            if (flagCalcAngle)
            {
                List<float> Par = new List<float>();
                Par.Add( (float)m_CmdAngle );
                editor.AddCommandRotate((float)m_CmdAngle);
                flagCalcAngle = false;
            }

            if ( flagCalcLatVector)
            {
                List<float> Par = new List<float>();
                Par.Add(m_FwdDistance);
                editor.AddCommandLateral(m_FwdDistance);
                flagCalcLatVector = false;
            }

            if (!flagCalcAngle && !flagCalcVector && !flagCalcLatVector  )       // do an actual click
            {
                // check if position is close to an existing way point
                bool closeToMissionWayPoint = false;

                // GetPosition relative to the canvas undoes its RenderTransform, so this position
                // is in map metres and compares directly with poses.
                posOnLeftPress = e.GetPosition (m_Canvas);

                int cmdIdx = 0;
                foreach (Pose wayPoint in m_wayPointsLocations)
                {
                    double diffX = posOnLeftPress.X - wayPoint.x;
                    double diffY = posOnLeftPress.Y - wayPoint.y;

                    // A hit is a 0.25 m square around a way point, meaning within 0.125 m on both
                    // axes.
                    if ( Math.Abs( diffX ) <= 0.125 &&  Math.Abs ( diffY ) <= 0.125 )
                    {
                        closeToMissionWayPoint = true;
                    }
                    cmdIdx++;
                }

                // && binds tighter than ||. Placement starts when an armed move-to press misses
                // every way point, or on any press while the robot is not localised. The heading
                // starts at 0 and is set by dragging; the release completes the placement.
                if ( !closeToMissionWayPoint && m_waitForMoveToPose || !NavigationMaster.Instance.FoundPoseInMap )
                {
                    m_waitForMoveToPose = false;
                    // wait for mouse up to define heading for moveTo pose
                    planningPose.x = posOnLeftPress.X;
                    planningPose.y = posOnLeftPress.Y;
                    planningPose.HeadingDeg = 0.0;
                    positionLockedWaitForHeading = true;
                }
            }
        }

        public void MyMapControl_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            posOnLeftRelease = e.GetPosition(m_Canvas);

            // On release, if the robot is not localised, the placed pose goes to the robot through
            // SendPoseSearchSeed; otherwise it becomes a move-to command in the editor.
            if ( positionLockedWaitForHeading )
            {
                if ( !NavigationMaster.Instance.FoundPoseInMap )
                {
                    KinematicsManager.Instance.Robot?.CYVIREL?.SendPoseSearchSeed( new Pose( planningPose ) );
                    positionLockedWaitForHeading = false;
                }
                else
                {
                    ProgramEditorSingleton.Instance.ProgramEditor.AddCommandMoveTo(new Pose(planningPose));
                    positionLockedWaitForHeading = false;
                }
            }
        }

        public void MyMapControl_MouseMove(object sender, MouseEventArgs e)
        {
            flagMouseMoved = true;

            currentPoint = e.GetPosition(m_Canvas);

            // While a step is armed, the cursor offset from m_clickedPose, the anchor chosen when
            // the menu opened, sets the preview line, the label and the pending value. The next
            // left press commits that value.
            if ( flagCalcAngle || flagCalcVector || flagCalcLatVector)
            {
                Point currPos = e.GetPosition(m_Canvas);
                Vector3 dirVec = new Vector3(currPos.X - m_clickedPose.x, currPos.Y - m_clickedPose.y, 0.0);
                Vector3 forward = new Vector3(1.0f, 0.0f, 0.0f);
                forward.RotateZRad(m_clickedPose.HeadingRad);

                if (flagCalcVector)
                {
                    // The cursor offset is projected onto the anchor's heading. The line shows
                    // that projection, while m_FwdDistance takes the full straight distance to the
                    // cursor with the projection's sign. Example: with heading 0 and the cursor at
                    // (1.234, 0.5) from the anchor, the line ends at (1.234, 0) and the distance
                    // is 1.3315 m, which the hundredths rounding below makes 1.33.
                    float dirVecDotForward = Vector3.Dot(dirVec, forward);
                    dirVecDotForward /= forward.Magnitude();
                    forward *= dirVecDotForward;
                    m_diffPose.x = forward.x;
                    m_diffPose.y = forward.y;
                    m_diffPose.HeadingDeg = 0.0;

                    double dx = m_clickedPose.x - currPos.X;
                    double dy = m_clickedPose.y - currPos.Y;
                    Vector3 normVec = new Vector3(dx, dy, 0.0);
                    float sign = dirVecDotForward / normVec.Magnitude();
                    m_FwdDistance = normVec.Magnitude() * Math.Sign(sign);
                    m_FwdDistance = (float)(Math.Round((Double)(m_FwdDistance * 100f))) / 100f;

                    missionLine.X1 = m_clickedPose.x;
                    missionLine.Y1 = m_clickedPose.y;

                    missionLine.X2 = m_clickedPose.x + forward.x;
                    missionLine.Y2 = m_clickedPose.y + forward.y;

                    missionParam.Text = string.Format("Move Forward {0:N2}m", m_FwdDistance);
                }

                if (flagAddWayPoint )
                {
                    double dirAngle = Math.Atan2(currPos.Y, currPos.X);
                    if (dirAngle > Math.PI)
                        dirAngle -= 2 * Math.PI;
                    else if (dirAngle <= -Math.PI)
                        dirAngle += 2 * Math.PI;
                    userMarking.HeadingRad = dirAngle;
                }

                if (flagCalcAngle)
                {
                    // The angle from the anchor heading to the cursor direction is wrapped into
                    // (-π, π]. Heading 3 rad and direction -3 rad give -6, and adding 2π gives
                    // 0.283 rad. The angle is then converted to degrees and rounded to 0.05°
                    // (33.337° becomes 33.35°), and the preview line is 0.5 m long toward the
                    // cursor.
                    double angleCurrDirFwd = m_clickedPose.HeadingRad;
                    double angleDirVec = Math.Atan2(dirVec.y, dirVec.x);
                    m_CmdAngle = angleDirVec - angleCurrDirFwd;
                    if (m_CmdAngle > Math.PI)
                        m_CmdAngle -= 2 * Math.PI;
                    else if (m_CmdAngle <= -Math.PI)
                        m_CmdAngle += 2 * Math.PI;

                    m_diffPose.x = 0.0;
                    m_diffPose.y = 0.0;
                    m_diffPose.HeadingRad = m_CmdAngle;

                    m_CmdAngle = m_CmdAngle * 180f / Math.PI;
                    m_CmdAngle = Math.Round(m_CmdAngle * 20f) / 20f; // round to 0.05

                    dirVec.Normalize();
                    dirVec *= 0.5f;
                    missionLine.X1 = m_clickedPose.x;
                    missionLine.Y1 = m_clickedPose.y;
                    missionLine.X2 = m_clickedPose.x + dirVec.x;
                    missionLine.Y2 = m_clickedPose.y + dirVec.y;

                    missionParam.Text = string.Format("Rotate {0:N2}°", m_CmdAngle);
                }

                if (flagCalcLatVector)
                {
                    // The lateral step uses the same projection as the forward step, but on the
                    // axis turned 90° from the heading.
                    forward.RotateZDeg(90.0);
                    float lat_comp = Vector3.Dot(dirVec, forward);
                    lat_comp /= forward.Magnitude();
                    forward *= lat_comp;
                    m_diffPose.x = forward.x;
                    m_diffPose.y = forward.y;
                    m_diffPose.HeadingDeg = 0.0;

                    double dx = m_clickedPose.x - currPos.X;
                    double dy = m_clickedPose.y - currPos.Y;
                    Vector3 normVec = new Vector3(dx, dy, 0.0);
                    float sign = lat_comp / normVec.Magnitude();
                    m_FwdDistance = normVec.Magnitude() * Math.Sign(sign);
                    m_FwdDistance = (float)(Math.Round((Double)(m_FwdDistance * 100f))) / 100f;

                    missionLine.X1 = m_clickedPose.x;
                    missionLine.Y1 = m_clickedPose.y;

                    missionLine.X2 = m_clickedPose.x + forward.x;
                    missionLine.Y2 = m_clickedPose.y + forward.y;

                    missionParam.Text = string.Format("Move lateral {0:N2}m", m_FwdDistance);
                }
            }

            // move map with right button down
            if (flagMouseRightPressed)
            {
                // Panning adds the cursor's offset from the press point, in metres, to the map
                // centre and rebuilds the transform.
                double ddX = currentPoint.X - posOnRightPress.X;
                double ddY = currentPoint.Y - posOnRightPress.Y;

                mapCenterX = mapCenterX + ddX;
                mapCenterY = mapCenterY + ddY;

                this.InitializeTransform();
            }

            // define heading
            if ( positionLockedWaitForHeading)
            {
                // While a pose is being placed, its heading points from the press point to the
                // cursor.
                Vector3 dirVec = new Vector3(currentPoint.X - posOnLeftPress.X, currentPoint.Y - posOnLeftPress.Y, 0.0);
                planningPose.HeadingRad = Math.Atan2(dirVec.y, dirVec.x);
            }
        }

        /// <summary>
        /// A right press near the anchor opens the step menu; anywhere else it starts panning. The
        /// anchor is the robot's platform pose when a robot object exists and the selected tab has
        /// no commands. Otherwise it is the end of the drawn mission, so new steps chain onto the
        /// mission's last pose.
        /// </summary>
        public void MyMapControl_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            flagMouseRightPressed = true;
            flagMouseMoved = false;

            Pose setPose = new Pose();
            RobotMaster robot = KinematicsManager.Instance.Robot;
            ProgramTabItem tab = ProgramEditorSingleton.Instance.ProgramEditor.MyTabControl.SelectedItem as ProgramTabItem;
            if (robot != null && (tab == null || tab.ProgramControl.CommandCount <= 0)) // connect to hardware and no commands loaded - show offset
            {
                setPose = robot.RobotState.platformPosition;
            }
            else
            {
                // show end of mission or pose of robot
                setPose = m_missionEndPoint;
            }

            posOnRightPress = e.GetPosition(m_Canvas);
            double diffX = posOnRightPress.X - setPose.x;
            double diffY = posOnRightPress.Y - setPose.y;

            // This uses the same 0.125 m per-axis hit box as the way points, and panning is
            // cancelled when the menu opens.
            if ( Math.Abs( diffX ) <= 0.125 && Math.Abs( diffY ) <= 0.125)
            {
                OpenContextMenu();
                flagMouseRightPressed = false;
            }
        }

        public void OpenContextMenu()
        {
            Pose setPose;
            ProgramTabItem tab = ProgramEditorSingleton.Instance.ProgramEditor.MyTabControl.SelectedItem as ProgramTabItem;
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot != null && (tab == null || tab.ProgramControl.CommandCount <= 0)) // connect to hardware and no commands loaded - show offset
            {
                setPose = robot.RobotState.platformPosition;
            }
            else
            {
                // show end of mission or pose of robot
                setPose = m_missionEndPoint;
            }
            // Recomputes the same anchor as the right press and stores it as the origin that the
            // preview measures from.
            m_clickedPose = setPose;

            Point mapPoint = new Point(setPose.x, setPose.y);
            // PointToScreen applies the canvas transform, turning the anchor's map metres into the
            // screen coordinates that the Windows Forms menu expects.
            Point offsetPoint = m_Canvas.PointToScreen(mapPoint);
            ContextMenuStrip cms = CreateContextMenu();
            cms.Show(new DrawingPoint((int)offsetPoint.X, (int)offsetPoint.Y));
        }

        public void MyMapControl_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            flagMouseRightPressed = false;
            posOnRightRelease = e.GetPosition(m_Canvas);
        }

        public void MyMapControl_MouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Scrolling down widens the view by 10%, zooming out (10 by 7 becomes 11 by 7.7 m).
            // Scrolling up narrows it by 10% only while both sides exceed 3 m, which limits the
            // zoom-in.
            if (e.Delta < 0)
            {
                mapHeight *= 1.1;
                mapWidth *= 1.1;
            }
            else if (mapHeight > 3 && mapWidth > 3 )
            {
                mapHeight *= 0.9;
                mapWidth *= 0.9;
            }
            this.InitializeTransform();
        }

        /// <summary>
        /// Builds a new menu on every open. Rotate, forward and lateral only arm a preview flag and
        /// stop panning, and the step is added on the next left press. Wait adds a 1.0 wait
        /// immediately.
        /// </summary>
        private ContextMenuStrip CreateContextMenu()
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            bool q5SLAMenabled = robot != null && robot.IsConnected;

            ContextMenuStrip menu = new ContextMenuStrip();

            ToolStripMenuItem menuItem = new ToolStripMenuItem( App.LoadString("MapGraphics_AddRotate") );
            menuItem.Click += delegate(Object sender, EventArgs eventArgs)
            {
                flagCalcAngle = true;
                this.flagMouseRightPressed = false;
            };

            menu.Items.Add(menuItem);

            // option to add forward part
            menuItem = new ToolStripMenuItem ( App.LoadString("MapGraphics_AddForward") );
            menuItem.Click += delegate (Object sender, EventArgs eventArgs)
            {
                flagCalcVector = true;
                this.flagMouseRightPressed = false;
            };

            menu.Items.Add(menuItem);

            // option to add wait part
            menuItem = new ToolStripMenuItem ( App.LoadString("MapGraphics_AddWait") );
            menuItem.Click += delegate (Object sender, EventArgs eventArgs)
            {
                ProgramEditorSingleton.Instance.ProgramEditor.AddCommandPltfWait(1.0f);
            };

            menu.Items.Add(menuItem);

            menuItem = new ToolStripMenuItem ( App.LoadString("MapGraphics_AddLateral") );
            menuItem.Click += delegate(Object sender, EventArgs eventArgs)
            {
                flagCalcLatVector = true;
                this.flagMouseRightPressed = false;
            };

            menu.Items.Add(menuItem);

            // The track, alignment and move-to entries appear only with a connected robot and the
            // matching sensor. Move-to also needs SLAM active, and it only arms
            // m_waitForMoveToPose for the next left press.
            if ( q5SLAMenabled )
            {
                if (SensorMaster.Instance.MagTrackSensor)
                {
                    menuItem = new ToolStripMenuItem( App.LoadString("MapGraphics_FollowTrack"));
                    menuItem.Click += delegate (Object sender, EventArgs eventArgs)
                    {
                        // If the track dialog throws, the error is logged and a follow-track
                        // command is still added with an empty name.
                        string tagName = "";
                        try
                        {
                            DefineMagneticTrack win = new DefineMagneticTrack();
                            win.Owner = MainWindow.Instance;
                            win.ShowDialog();
                            tagName = win.GetTrackName();
                        }
                        catch (Exception exception)
                        {
                            log.ErrorFormat(exception.Message);
                        }

                        ProgramEditorSingleton.Instance.ProgramEditor.AddCommandFollowTrack(tagName);
                    };
                    menu.Items.Add(menuItem);
                }

                if ( SensorMaster.Instance.ContourSensor )
                {
                    menuItem = new ToolStripMenuItem ( App.LoadString("MapGraphics_AddTargetAlignment") );
                    menuItem.Click += delegate (Object sender, EventArgs eventArts)
                    {
                        ProgramEditorSingleton.Instance.ProgramEditor.AddCommandTargetAlignment();
                    };
                    
                    menu.Items.Add(menuItem);

                    if ( NavigationMaster.Instance.SLAMactive )
                    {
                        menuItem = new ToolStripMenuItem( App.LoadString("MapGraphics_AddMoveToCommand") );
                        menuItem.Click += delegate (Object sender, EventArgs eventArgs)
                        {
                            m_waitForMoveToPose = true;
                        };

                        menu.Items.Add(menuItem);
                    }
                }
            }

            // option to add mission with navigation
            menuItem = new ToolStripMenuItem ( App.LoadString("MapGraphics_AddRobotProgram") );
            menuItem.Click += delegate (Object sender, EventArgs eventArgs)
            {
                try
                {
                    // Create OpenFileDialog
                    Microsoft.Win32.OpenFileDialog dlg = new Microsoft.Win32.OpenFileDialog();

                    // Set filter for file extension and default file extension
                    dlg.InitialDirectory = PathSingleton.Instance.ProgramsBaseDir;
                    dlg.Filter = App.LoadString("ProgramFilesFilter");

                    // Display OpenFileDialog by calling ShowDialog method
                    bool? result = dlg.ShowDialog();

                    // Get the selected file name and add it as command
                    if (result == true)
                    {
                        // Open document
                        string filename = System.IO.Path.GetFileName(dlg.FileName);
                        // Only the file name is stored, without its directory.
                        ProgramEditorSingleton.Instance.ProgramEditor.AddCommandExecuteProgram(filename);
                    }
                }
                catch (Exception exception)
                {
                    // The error is logged and then rethrown out of the click handler.
                    log.ErrorFormat(exception.Message);
                    throw;
                }
            };

            menu.Items.Add(menuItem);
            return menu;
        }
        #endregion
        #region vars
        private Pose m_SearchSeed = new Pose();
        Pose m_MissionSeed = new Pose();
        /// <summary>
        /// m_CmdAngle (degrees) and m_FwdDistance (metres) hold the value that the last mouse move
        /// computed for the armed step. m_missionEndPoint is the menu anchor once a mission has
        /// been drawn, and m_LastPose is the previous tick's robot pose used to measure drift.
        /// </summary>
        private double m_CmdAngle;
        private float m_FwdDistance;
        private Pose m_missionEndPoint = new Pose();
        Pose m_LastPose = new Pose();
        Pose m_diffPose = new Pose();
        Pose m_clickedPose = new Pose();
        #endregion


        private bool flagMouseRightPressed;
        private bool flagMouseMoved;
        private Point currentPoint;
        Point posOnLeftPress;
        private Point posOnLeftRelease;
        private Point posOnRightPress;
        private Point posOnRightRelease;

        private bool m_waitForMoveToPose = false;

        /// <summary>
        /// Gesture state shared by the mouse handlers and the timer redraw. The menu sets the three
        /// calc flags and the next left press clears them; positionLockedWaitForHeading lasts from
        /// a placement press until its release.
        /// </summary>
        bool flagCalcLatVector = false;
        bool flagCalcVector = false;
        bool flagCalcAngle = false;
        bool flagAddWayPoint = false;
        bool positionLockedWaitForHeading = false;

        #region Properties

        #endregion
    }
}
