/*
 * Configures a camera of type IFMO2D: network endpoint, an image-to-space geometry, and whether
 * incoming coordinates are image or robot coordinates. GetCYVIRELConfiguration writes this state
 * as space-separated tokens, and FromCYVIREL rebuilds a camera from the same tokens read at fixed
 * positions, so the two must change together. Geometry can only be replaced as a whole through
 * SetGeometry, which then announces the configuration change. The simulated position, orientation
 * and model class raise an object-info event and set the new-values flag only when the value
 * actually changes.
 */
using System;
using RobotControl.DataTypes;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Globalization;

namespace RobotControl.Hardware.Camera
{
    public class CameraIFMO2D : CameraInterface
    {
        /// <summary>
        /// This constant is the type token written into the configuration string and compared in
        /// FromCYVIREL. CameraTypeName is only the localized display text.
        /// </summary>
        public const string CameraType = "IFMO2D";
        public static readonly string CameraTypeName = App.LoadString("CameraIFMO2DTypeName");

        public override string Type { get { return CameraType; } }
        public override string TypeUI { get { return CameraTypeName; } }

        /// <summary>
        /// Serialized as "1" for robot coordinates and "0" otherwise.
        /// </summary>
        public enum CoordinateType {
            ImageCoordinates = 0,
            RobotCoordinates = 1
        }
        
        public CoordinateType SourceCoordinateType { get; set; }

        public string IpAddress = "192.168.4.49";
        public int Port = 50010;


        // Geometri
        public double ScaleX { get; private set; } = 4;
        /// <summary>
        /// Geometry setters are private, so outside code changes these values only through
        /// SetGeometry.
        /// </summary>
        public double ScaleY { get; private set; } = 4;
        public Vector3 Origin { get; private set; } = new Vector3(300, 0, 400);
        /// <summary>
        /// By default the camera looks along -Z with its up direction along -X.
        /// </summary>
        private Vector3 _look = new Vector3(0f, 0f, -1f);
        public Vector3 Look { get => _look; private set => _look = value; }
        private Vector3 _up = new Vector3(-1f, 0f, 0f);
        public Vector3 Up { get => _up; private set => _up = value; }
        public double ZDistance { get; private set; } = 250.0;

        /// <summary>
        /// All six values are assigned before a single InvokeConfigurationChanged, so listeners
        /// never see a half-updated geometry.
        /// </summary>
        public void SetGeometry(double scaleX, double scaleY, Vector3 origin, Vector3 look, Vector3 up, double zDistance)
        {
            ScaleX = scaleX;
            ScaleY = scaleY;
            Origin = origin;
            Look = look;
            Up = up;
            ZDistance = zDistance;
            InvokeConfigurationChanged();
        }



        public CameraIFMO2D(string name) : base(name)
        { }

        public override string GetStatusUI()
        {
            switch (RemoteStatus)
            {
                case CameraInterface.Status.INACTIVE:
                    return App.LoadString("CameraIFMO2D_StatusRemoteNotActive");
                case CameraInterface.Status.NOTCONNECTED:
                    return App.LoadString("CameraIFMO2D_StatusRemoteNotConnected");
                case CameraInterface.Status.CONNECTED:
                    // A RemoteModelClass of -1 while connected is reported as a failed
                    // recognition. The simulated model class also starts at -1.
                    if (RemoteModelClass == -1)
                    {
                        return App.LoadString("CameraIFMO2D_StatusRemoteRecogFailed");
                    }
                    return App.LoadString("CameraIFMO2D_StatusRemoteRecogSucceeded");
                case CameraInterface.Status.ERROR:
                    return App.LoadString("CameraIFMO2D_StatusRemoteError");
                case CameraInterface.Status.UNKNOWN:
                default:
                    return App.LoadString("CameraIFMO2D_StatusRemoteUnknown");
            }
        }

        /// <summary>
        /// The string starts with a space. Doubles use three decimals and the invariant culture, so
        /// values round to 0.001. Booleans print as True or False, which bool.Parse in FromCYVIREL
        /// accepts.
        /// </summary>
        public override string GetCYVIRELConfiguration()
        {
            CultureInfo invariantCulture = CultureInfo.InvariantCulture;
            return " " + Type
                + " " + Name
                + " " + Active
                + " " + IpAddress
                + " " + Port
                + " " + ScaleX.ToString("0.000", invariantCulture)
                + " " + ScaleY.ToString("0.000", invariantCulture)
                + " " + Origin.x.ToString("0.000", invariantCulture)
                + " " + Origin.y.ToString("0.000", invariantCulture)
                + " " + Origin.z.ToString("0.000", invariantCulture)
                + " " + Look.x.ToString("0.000", invariantCulture)
                + " " + Look.y.ToString("0.000", invariantCulture)
                + " " + Look.z.ToString("0.000", invariantCulture)
                + " " + Up.x.ToString("0.000", invariantCulture)
                + " " + Up.y.ToString("0.000", invariantCulture)
                + " " + Up.z.ToString("0.000", invariantCulture)
                + " " + (ZDistance).ToString("0.000", invariantCulture)
                + " " + ImageEnabled
                + " " + (SourceCoordinateType == CoordinateType.RobotCoordinates ? "1" : "0");
        }

        /// <summary>
        /// Tokens 0–4 are not read. After them come type, name, active flag, IP address, port, two
        /// scales, origin, look and up vectors (three tokens each), Z distance, image flag and
        /// coordinate type. Returns null when token 5 is not this camera type.
        /// </summary>
        public static CameraIFMO2D FromCYVIREL(string[] splitMsg)
        {
            CultureInfo invariantCulture = CultureInfo.InvariantCulture;
            if (splitMsg.Length < 24)
                throw new Exception("too few arguments for camera of type ifm O2D");

            string type = splitMsg[5];
            string name = splitMsg[6];
            if (type == CameraType)
            {
                bool active = bool.Parse(splitMsg[7]);
                string ipAddress = splitMsg[8];
                int port = int.Parse(splitMsg[9]);
                // Values are parsed as float and widened to double, so they carry single
                // precision.
                double scaleX = float.Parse(splitMsg[10], invariantCulture);
                double scaleY = float.Parse(splitMsg[11], invariantCulture);
                Vector3 origin = new Vector3(float.Parse(splitMsg[12], invariantCulture), float.Parse(splitMsg[13], invariantCulture), float.Parse(splitMsg[14], invariantCulture));
                Vector3 look = new Vector3(float.Parse(splitMsg[15], invariantCulture), float.Parse(splitMsg[16], invariantCulture), float.Parse(splitMsg[17], invariantCulture));
                Vector3 up = new Vector3(float.Parse(splitMsg[18], invariantCulture), float.Parse(splitMsg[19], invariantCulture), float.Parse(splitMsg[20], invariantCulture));
                float zDistance = float.Parse(splitMsg[21], invariantCulture);
                
                var camera = new CameraIFMO2D(name) {
                    Active = active,
                    IpAddress = ipAddress,
                    Port = port
                };
                camera.ImageEnabled = bool.Parse(splitMsg[22]);
                // The else branch is taken when token 23 is not an integer. Any integer other than
                // 1 selects image coordinates.
                if (splitMsg.Length > 23 && int.TryParse(splitMsg[23], out var scT))
                {
                    camera.SourceCoordinateType = (scT == 1) ? CoordinateType.RobotCoordinates : CoordinateType.ImageCoordinates;
                }
                else
                {
                    // Default for backwards comp.
                    camera.SourceCoordinateType = CoordinateType.ImageCoordinates;
                }
                // Geometry is applied last through SetGeometry, so the configuration-changed event
                // fires once the camera is otherwise fully set up.
                camera.SetGeometry(scaleX, scaleY, origin, look, up, zDistance);
                return camera;
            }
            else
            {
                return null;
            }
        }

        


        private Vector3 simulatedPosition = new Vector3();
        private double simulatedOrientation = 0;
        private int simulatedModelClass = -1;
        /// <summary>
        /// Assigning a value equal by != does nothing. A different value sets
        /// CYVIRELNewValuesAvailable and raises InvokeObjectInfoChanged, and the same pattern holds
        /// for the other two simulated properties.
        /// </summary>
        public Vector3 SimulatedPosition {
            get { return simulatedPosition; }
            set {
                if (simulatedPosition != value)
                {
                    simulatedPosition = value;
                    CYVIRELNewValuesAvailable = true;
                    InvokeObjectInfoChanged();
                }
            }
        }
        public double SimulatedOrientation {
            get { return simulatedOrientation; }
            set {
                if (simulatedOrientation != value)
                {
                    simulatedOrientation = value;
                    CYVIRELNewValuesAvailable = true;
                    InvokeObjectInfoChanged();
                }
            }
        }
        public int SimulatedModelClass {
            get { return simulatedModelClass; }
            set {
                if (simulatedModelClass != value)
                {
                    simulatedModelClass = value;
                    CYVIRELNewValuesAvailable = true;
                    InvokeObjectInfoChanged();
                }
            }
        }

    }
}
