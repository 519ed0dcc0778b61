/*
 * Keeps the state of a viewer camera and changes it for zoom, pan and rotate gestures. The state
 * is a position, two orientation angles, a field of view, and a pivot distance to a point in front
 * of the camera. Orientation X and Z are turned into a rotation matrix whose columns give the
 * pitch, look and up axes used by the movement methods. Zoom moves the camera along look while
 * changing the pivot distance within its limits, and Pan shifts it in the pitch-up plane. The
 * rotate methods turn it in place, around a given point, or around the pivot point. Reset methods
 * restore stored initial values, and view changes are announced through ViewChanged so listeners
 * can react.
 */
using RobotControl.DataTypes;
using System;

namespace RobotControl.Scene
{
    /// <summary>
    /// Camera class represents the (software) camera that is used for
    /// the model viewer.
    /// 
    /// <para>There are several camera parameters that can be influenced
    /// from outside: <br />
    /// - field of view \n
    /// - pivot distance \n
    /// - orientation X \n
    /// - orientation Z
    /// </para>
    /// 
    /// <para>Pivot distance can be influenced by calling
    /// Camera::Zoom(double, double, double). ScaleZoom can be modified to change the
    /// zooming speed.\n
    /// The camera orientation can be directly changed by calling
    /// Camera::RotateAroundCamera(double, double).
    /// Camera::Pan(double, double, double, double, double, double) moves the camera
    /// in its viewing plane.
    /// </para>
    /// 
    /// <para>Changes to the camera trigger the ViewChanged Event which allows
    /// other components to take according action, ie. redraw the scene </para>
    /// 
    /// </summary>
    public class Camera
    {
        public delegate void ViewChangedHandler();
        public event ViewChangedHandler ViewChanged;

        public static readonly Vector3 PositionDefault = new Vector3(1500.0f, -1500.0f, 1000.0f);
        public static readonly double OrientationXDefault = 25.0;
        public static readonly double OrientationZDefault = -45.0;
        public static readonly double ScaleZoomDefault = 2.0;
        public static readonly double ScaleTranslationDefault = 1.0;
        public static readonly double ScaleRotationDefault = 0.1;

        public static readonly float ZNear = 10.0F;
        public static readonly float ZFar = 1000000.0F;
        public static readonly float FieldOfViewDefault = 45.0F;

        /// <summary>
        /// Distance to the point that RotateAroundPointInFront orbits and that Zoom moves toward;
        /// the methods here keep it within 200..10000.
        /// </summary>
        public static readonly double PivotDistanceDefault = 2000.0;
        public static readonly double PivotDistanceMin = 200.0;
        public static readonly double PivotDistanceMax = 10000.0;

        /// <summary>
        /// The setters of Position, both orientations and FieldOfView raise ViewChanged only when
        /// the value actually changes.
        /// </summary>
        public Vector3 Position
        {
            get { return m_position; }
            set
            {
                if (m_position != value)
                {
                    m_position = value;
                    if (ViewChanged != null) ViewChanged();
                }
            }
        }

        public double OrientationX
        {
            get { return m_orientationX; }
            set
            {
                if (m_orientationX != value)
                {
                    m_orientationX = value;
                    if (ViewChanged != null) ViewChanged();
                }
            }
        }

        public double OrientationZ
        {
            get { return m_orientationZ; }
            set
            {
                if (m_orientationZ != value)
                {
                    m_orientationZ = value;
                    if (ViewChanged != null) ViewChanged();
                }
            }
        }

        public Vector3 PositionInitial { get; set; } = new Vector3(PositionDefault);
        public double OrientationXInitial { get; set; } = OrientationXDefault;
        public double OrientationZInitial { get; set; } = OrientationZDefault;

        public float FieldOfView
        {
            get { return m_fieldOfView; }
            set
            {
                if (m_fieldOfView != value)
                {
                    m_fieldOfView = value;
                    if (ViewChanged != null) ViewChanged();
                }
            }
        }

        /// <summary>
        /// Restores the initial values and the scaling factors to their defaults and replaces
        /// ProjectionInfo, then applies the initial values as the current state.
        /// </summary>
        public void ResetToDefault()
        {
            PositionInitial = new Vector3(PositionDefault);
            OrientationXInitial = OrientationXDefault;
            OrientationZInitial = OrientationZDefault;
            ScaleZoom = ScaleZoomDefault;
            ScaleTranslation = ScaleTranslationDefault;
            ScaleRotation = ScaleRotationDefault;
            PivotDistanceInitial = PivotDistanceDefault;
            FieldOfViewInitial = FieldOfViewDefault;

            ProjectionInfo = new ProjectionInfo();

            ResetToInitial();
        }

        /// <summary>
        /// Position and orientation are written to the fields without their setters, and
        /// ViewChanged is raised once at the end; the FieldOfView setter may raise it an extra time
        /// if the value changes.
        /// </summary>
        public void ResetToInitial()
        {
            m_position = new Vector3(PositionInitial);
            m_orientationX = OrientationXInitial;
            m_orientationZ = OrientationZInitial;
            FieldOfView = FieldOfViewInitial;
            PivotDistance = PivotDistanceInitial;

            if (ViewChanged != null)
                ViewChanged();
        }

        /// <summary>
        /// Applies the default orientation and the initial pivot distance, then places the camera
        /// PivotDistance behind point along look, so point becomes the pivot in front of it; with
        /// pivot 2000 the camera sits 2000 units back from point.
        /// </summary>
        public void ResetToPoint(Vector3 point)
        {
            FieldOfView = FieldOfViewInitial;
            PivotDistance = PivotDistanceInitial;
            m_orientationX = OrientationXDefault;
            m_orientationZ = OrientationZDefault;
            GetCameraSpace(out Vector3 look, out _, out _);
            m_position = point - (PivotDistance * look);
            if (ViewChanged != null)
                ViewChanged();
        }

        public void SetInitial(Vector3 pos, double oriX, double oriZ, double pivotDistance, float fov)
        {
            PositionInitial = pos;
            OrientationXInitial = oriX;
            OrientationZInitial = oriZ;

            // Out-of-range values fall back to defaults, not to the nearest limit: pivot 50
            // becomes 2000, and fov 120 becomes 45.
            if ((pivotDistance >= PivotDistanceMin) && (pivotDistance <= PivotDistanceMax))
                PivotDistanceInitial = pivotDistance;
            else
                PivotDistanceInitial = PivotDistanceDefault;

            if ((fov >= FieldOfViewMin) && (fov <= FieldOfViewMax))
                FieldOfViewInitial = fov;
            else
                FieldOfViewInitial = FieldOfViewDefault;

            ResetToInitial();
        }

        public double ScaleZoom { get; set; } = ScaleZoomDefault;
        public double ScaleTranslation { get; set; } = ScaleTranslationDefault;
        public double ScaleRotation { get; set; } = ScaleRotationDefault;

        /// <summary>
        /// The rotation is built from the negated Z and X orientation angles in degrees, and matrix
        /// columns 0, 1 and 2 are taken as pitch, look and up. If anything throws, all three come
        /// back as new Vector3 values and the method returns false.
        /// </summary>
        public bool GetCameraSpace(out Vector3 look, out Vector3 pitch, out Vector3 up)
        {
            try
            {
                Matrix44 rot = new Matrix44();

                rot.SetRotationABCDeg(-(float)OrientationZ, 0.0F, -(float)OrientationX);

                pitch = rot.GetColumnVector(0);
                pitch.Normalize();

                look = rot.GetColumnVector(1);
                look.Normalize();

                up = rot.GetColumnVector(2);
                up.Normalize();

                return true;
            }
            catch
            {
                pitch = new Vector3();
                look = new Vector3();
                up = new Vector3();
                return false;
            }
        }

        private Vector3 m_position = new Vector3(PositionDefault);

        private double m_orientationX = OrientationXDefault;

        private double m_orientationZ = OrientationZDefault;
        private float FieldOfViewInitial = FieldOfViewDefault;

        private float m_fieldOfView = FieldOfViewDefault;

        static readonly float FieldOfViewMin = 1;
        static readonly float FieldOfViewMax = 100;

        public double PivotDistance { get; private set; } = PivotDistanceDefault;
        private double PivotDistanceInitial = PivotDistanceDefault;

        public ProjectionInfo ProjectionInfo { get; set; } = new ProjectionInfo();

        public void TranslateBase(Vector3 translation)
        {
            Position += translation;
        }

        /// <summary>
        /// Turns a vector given in camera axes into world axes with the same rotation as
        /// GetCameraSpace, so (0, d, 0) moves d along look.
        /// </summary>
        public void TranslateView(Vector3 translation)
        {
            var matrix = new Matrix44();
            matrix.SetRotationABCDeg(-(float)OrientationZ, 0.0F, -(float)OrientationX);
            translation = matrix * translation;

            TranslateBase(translation);
        }

        /// <summary>
        /// dist is scaled by ScaleZoom, e.g. 10 with the default 2.0 becomes 20, before changing
        /// the pivot distance.
        /// </summary>
        public void Zoom(double x, double y, double dist)
        {
            dist *= ScaleZoom;

            ZoomPivotDist(dist);
        }

        /// <summary>
        /// Unprojects the screen point at depths 0 and 0.1 and uses their difference, reordered as
        /// (x, -z, y), as the move direction. Returns without moving if either unprojection fails
        /// or normalizing throws.
        /// </summary>
        private void ZoomMove(double x, double y, double dist)
        {
            double p1, p2, p3;
            if (!ProjectionInfo.FromScreenSpace(x, y, 0.0, out p1, out p2, out p3))
                return;

            double p4, p5, p6;
            if (!ProjectionInfo.FromScreenSpace(x, y, 0.1, out p4, out p5, out p6))
                return;

            var dir = new Vector3((float)(p4 - p1), -(float)(p6 - p3), (float)(p5 - p2));

            try
            {
                dir.Normalize();
                TranslateBase(dist * dir);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The new FOV is (FieldOfView - 0.05) * dist and is applied only if strictly between 1 and
        /// 100; e.g. 45 with dist 1.1 gives about 49.45.
        /// </summary>
        private void ZoomFOV(double dist)
        {
            double scale = 0.05f;

            double fov = (FieldOfView - scale) * dist;

            if ((fov > FieldOfViewMin) && (fov < FieldOfViewMax))
                FieldOfView = (float)fov;
        }

        private void ZoomPivotDist(double dist)
        {
            double centerScale = 10.0;
            // The step grows with distance. At PivotDistance 2000, scale = 0.01 + 10*2000/9800 ≈
            // 2.05, so dist 20 gives delta ≈ 41 and a new distance ≈ 1959.
            double scale = 0.01 + ((centerScale * PivotDistance) / (PivotDistanceMax - PivotDistanceMin));
            scale = Math.Min(100.0, Math.Max(0.01, scale));

            double delta = scale * dist;
            // Clamping makes delta the change actually applied. For example, from 250 a requested
            // delta of 265 stops at 200, so delta becomes 50 and the camera moves only 50.
            double newPivotDist = Math.Min(PivotDistanceMax, Math.Max(PivotDistanceMin, PivotDistance - delta));
            delta = PivotDistance - newPivotDist;
            PivotDistance -= delta;

            // Moves along look by exactly the amount the pivot distance shrank, so the pivot point
            // stays at the same place in space.
            TranslateView(new Vector3(0, delta, 0));
        }

        public void Pan(double x, double y, double dx, double dy, double viewWidth, double viewHeight)
        {
            float scale = 500.0F;

            GetCameraSpace(out Vector3 look, out Vector3 pitch, out Vector3 up);

            // The drag is normalised by the shorter view side and scaled by 500. In an 800x600
            // view, dx 60 gives tX = -0.1 and a move of -50 along pitch.
            double maxD = Math.Min(viewWidth, viewHeight);
            double tX = -dx / maxD;
            double tY = dy / maxD;

            TranslateBase(scale * ((tX * pitch) + (tY * up)));
        }

        /// <summary>
        /// Only the angles change and the position stays, so the view turns around the camera
        /// itself.
        /// </summary>
        public void RotateAroundCamera(double dx, double dz)
        {
            m_orientationX += dx;
            m_orientationZ += dz;

            if (ViewChanged != null)
                ViewChanged();
        }

        public void RotateAroundPoint(double dx, double dz, Vector3 rotationCenter)
        {
            // The offset from the center is rotated about the horizontal axis perpendicular to it
            // and about world Z, then added back to the center.
            var posRotationCenter = Position - rotationCenter;

            var up = new Vector3(0, 0, 1);
            var tmp = Vector3.Cross(posRotationCenter, up);
            // If any step throws, the angles stay unchanged, the position is set to the unrotated
            // offset plus center (its old value), and ViewChanged still fires.
            try
            {
                Vector3.Angle(up.Normalized(), posRotationCenter.Normalized());
                tmp.Normalize();
                posRotationCenter.RotateFreeRad(tmp, (dx / 180.0) * Math.PI);
                posRotationCenter.RotateZRad(-(dz / 180.0) * Math.PI);

                m_orientationX += dx;
                m_orientationZ += dz;
            }
            catch
            {
            }
            m_position = posRotationCenter + rotationCenter;

            if (ViewChanged != null)
                ViewChanged();
        }

        public void RotateAroundPointInFront(double dx, double dz)
        {
            try
            {
                GetCameraSpace(out Vector3 k, out Vector3 pitch, out _);

                // The pivot lies PivotDistance ahead along look. The camera's offset from it is
                // rotated about pitch and world Z, and the angles are updated even if the rotation
                // throws.
                Vector3 rotPoint = Position + (PivotDistance * k);
                var position = new Vector3((Position - rotPoint));
                position.RotateFreeRad(pitch, -(dx / 180.0) * Math.PI);
                position.RotateZRad(-(dz / 180.0) * Math.PI);
                m_position = position + rotPoint;
            }
            catch
            {
            }
            m_orientationX += dx;
            m_orientationZ += dz;

            if (ViewChanged != null)
                ViewChanged();
        }
    }
}
