/*
 * Describes a bin-picking camera by its network endpoint and a viewing geometry in the robot
 * frame, and converts it to and from the space-separated CYVIREL text form.
 * GetCYVIRELConfiguration writes Type, Name, Active, address, port, the Origin, Look and Up
 * vectors, ZDistance and ImageEnabled in that order. FromCYVIREL reads the same tokens back from
 * indices 5 to 20 of a split message. Geometry changes go through SetGeometry, which raises the
 * configuration-changed notification. The simulated pose and class setters set the CYVIREL
 * new-values flag and raise the object-info notification.
 */
using System;
using System.Globalization;
using RobotControl.DataTypes;

namespace RobotControl.Hardware.Camera
{
    public class CameraSolutionBinPicking : CameraInterface
    {
        /// <summary>
        /// Display name returned by TypeUI, while CameraType is the token written to and matched in
        /// CYVIREL messages.
        /// </summary>
        public static readonly string CameraTypeName = "Solution BinPicking";
        public const string CameraType = "SolutionBinPicking";

        /// <summary>
        /// Written as the fourth token of the configuration string and read back from index 8, with
        /// Port following at index 9.
        /// </summary>
        public string IpAddress = "127.0.0.1";
        public int Port = 50020;

        public override string Type
        {
            get
            {
                return CameraType;
            }
        }
        public override string TypeUI
        {
            get
            {
                return CameraTypeName;
            }
        }
        /// Origin (in robot frame) of the point that camera is looking at
        public Vector3 Origin { get; private set; } = new Vector3(300, 0, 400);
        /// <summary>
        /// Camera optical axis (in robot frame)
        /// </summary>
        public Vector3 Look
        {
            get { return _look; }
            private set { _look = value; }
        }
        private Vector3 _look = new Vector3(0, 0, -1);
        /// <summary> 
        /// Camera x axis (in robot frame)
        /// </summary>
        public Vector3 Up
        {
            get { return _up; }
            private set { _up = value; }
        }
        private Vector3 _up = new Vector3(-1, 0, 0);
        /// <summary>
        /// Working distance (in mm).
        /// </summary>
        public double ZDistance { get; private set; } = 250;
        /// <summary>
        /// Replaces all four geometry values before raising a single configuration-changed
        /// notification, so the notification comes only after every value is in place; look and up
        /// are stored as given, with no normalization.
        /// </summary>
        public void SetGeometry(Vector3 origin, Vector3 look, Vector3 up, double zDistance)
        {
            this.Origin = origin;
            this.Look = look;
            this.Up = up;
            this.ZDistance = zDistance;
            InvokeConfigurationChanged();
        }

        private double _simX;
        public double SimX
        {
            get
            {
                return _simX;
            }
            set
            {
                // Assigning an equal value does nothing, so setting SimX to 10 when it already is
                // 10 raises no event; the new-values flag is set before observers are notified,
                // and since this is a double comparison a NaN value always counts as a change.
                if (_simX != value)
                {
                    _simX = value;
                    CYVIRELNewValuesAvailable = true;
                    InvokeObjectInfoChanged();   // inform observers
                }
            }
        }
        private double _simY;
        public double SimY
        {
            get
            {
                return _simY;
            }
            set
            {
                // Same change check and flag-then-notify order as SimX.
                if (_simY != value)
                {
                    _simY = value;
                    CYVIRELNewValuesAvailable = true;
                    InvokeObjectInfoChanged();   // inform observers
                }
            }
        }
        private double _simA;
        public double SimA
        {
            get
            {
                return _simA;
            }
            set
            {
                if (_simA != value)
                {
                    _simA = value;
                    CYVIRELNewValuesAvailable = true;
                    InvokeObjectInfoChanged();   // inform observers
                }
            }
        }

        /// <summary>
        /// Starts at -1, the same value that GetStatusUI treats as failed recognition when it
        /// appears in RemoteModelClass.
        /// </summary>
        private int _simModelClass = -1;
        public int SimModelClass
        {
            get
            {
                return _simModelClass;
            }
            set
            {
                if (_simModelClass != value)
                {
                    _simModelClass = value;
                    CYVIRELNewValuesAvailable = true;
                    InvokeObjectInfoChanged();   // inform observers
                }
            }
        }

        public CameraSolutionBinPicking(string name) : base(name)
        {
        }
        /// <summary>
        /// Returns a human readable text about camera status, affected by remote visualization
        /// </summary>
        public override string GetStatusUI()
        {
            // Maps the remote status to a localized string; any value not listed falls through the
            // default label into the UNKNOWN text.
            switch (RemoteStatus)
            {
                case CameraInterface.Status.INACTIVE:
                    return App.LoadString("CameraIFMO2D_StatusRemoteNotActive");
                case CameraInterface.Status.NOTCONNECTED:
                    return App.LoadString("CameraIFMO2D_StatusRemoteNotConnected");
                case CameraInterface.Status.CONNECTED:
                    // A connected camera whose RemoteModelClass is -1 is reported as a failed
                    // recognition, any other class as a success.
                    if (RemoteModelClass == -1)
                        return App.LoadString("CameraIFMO2D_StatusRemoteRecogFailed");
                    return App.LoadString("CameraIFMO2D_StatusRemoteRecogSucceeded");
                case CameraInterface.Status.ERROR:
                    return App.LoadString("CameraIFMO2D_StatusRemoteError");
                default:
                case CameraInterface.Status.UNKNOWN:
                    return App.LoadString("CameraIFMO2D_StatusRemoteUnknown");
            }
        }
        public override string GetCYVIRELConfiguration()
        {
            // Invariant culture with format 0.000 gives a period separator and three decimals,
            // e.g. the default Origin.x of 300 becomes 300.000, which the invariant float.Parse in
            // FromCYVIREL reads back.
            CultureInfo locale = CultureInfo.InvariantCulture;

            // Every token, the first included, is preceded by a space; bools are written as True
            // or False, which bool.Parse accepts.
            string value = " " + this.Type + " " + this.Name + " " + this.Active.ToString()
                    + " " + this.IpAddress
                    + " " + this.Port.ToString()
                    + " " + Origin.x.ToString("0.000", locale)
                    + " " + Origin.y.ToString("0.000", locale)
                    + " " + Origin.z.ToString("0.000", locale)
                    + " " + Look.x.ToString("0.000", locale)
                    + " " + Look.y.ToString("0.000", locale)
                    + " " + Look.z.ToString("0.000", locale)
                    + " " + Up.x.ToString("0.000", locale)
                    + " " + Up.y.ToString("0.000", locale)
                    + " " + Up.z.ToString("0.000", locale)
                    + " " + ZDistance.ToString("0.000", locale)
                    + " " + ImageEnabled.ToString()
                    ;
            return value;
        }
        /// <summary>
        /// Create camera from CYVIREL message split in parameters
        /// </summary>
        public static CameraSolutionBinPicking FromCYVIREL(string[] splitMsg)
        {
            CultureInfo locale = CultureInfo.InvariantCulture;

            // Arrays of fewer than 22 elements are rejected before any index is read; indices 0 to
            // 4 are not looked at here.
            if (splitMsg.Length < 22)
            {
                throw new System.Exception("too few arguments for camera of type SolutionBinPicking");
            }
            var type = splitMsg[5];
            var name = splitMsg[6];
            // A type token other than SolutionBinPicking yields null rather than an exception,
            // while a malformed later token still makes its Parse call throw.
            if (type == CameraType)
            {
                var camera = new CameraSolutionBinPicking(name);

                camera.Active = bool.Parse(splitMsg[7]);
                camera.IpAddress = splitMsg[8];
                camera.Port = int.Parse(splitMsg[9]);
                // Vector components are parsed as float with the invariant culture and the
                // distance is widened from float to double, so these values keep only float
                // precision.
                Vector3 origin = new Vector3(float.Parse(splitMsg[10], locale), float.Parse(splitMsg[11], locale),
                        float.Parse(splitMsg[12], locale));
                Vector3 look = new Vector3(float.Parse(splitMsg[13], locale), float.Parse(splitMsg[14], locale),
                    float.Parse(splitMsg[15], locale));
                Vector3 up = new Vector3(float.Parse(splitMsg[16], locale), float.Parse(splitMsg[17], locale),
                    float.Parse(splitMsg[18], locale));
                float distance = float.Parse(splitMsg[19], locale);
                camera.ImageEnabled = bool.Parse(splitMsg[20]);
                // Geometry is applied last through SetGeometry, which raises the
                // configuration-changed notification on the new camera.
                camera.SetGeometry(origin, look, up, distance);

                return camera;
            }

            return null;
        }
    }
}
