/*
 * Describes a locally attached camera chosen by a device number and converts it to and from the
 * CYVIREL text form. GetCYVIRELConfiguration writes Type, Name, Active, DeviceNum and
 * ImageEnabled, and FromCYVIREL reads them back from indices 5 to 9 of a split message, returning
 * null when the type token is not USB.
 */
using System.Globalization;

namespace RobotControl.Hardware.Camera
{
    public class CameraUSB : CameraInterface
    {
        /// <summary>
        /// Loaded from the string resources once, during static initialization, and returned by
        /// TypeUI.
        /// </summary>
        public static readonly string CameraTypeName = App.LoadString("CameraUSBTypeName");
        public const string CameraType = "USB";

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

        public int DeviceNum { get; set; }

        public CameraUSB(string name) : base(name)
        {
            this.Name = name;
        }
        /// <summary>
        /// Returns a human readable text about camera status, affected by remote visualization
        /// </summary>
        public override string GetStatusUI()
        {
            // Same mapping as the bin-picking camera except CONNECTED, which has a single text
            // with no recognition check.
            switch (RemoteStatus)
            {
                case CameraInterface.Status.INACTIVE:
                    return App.LoadString("CameraIFMO2D_StatusRemoteNotActive");
                case CameraInterface.Status.NOTCONNECTED:
                    return App.LoadString("CameraIFMO2D_StatusRemoteNotConnected");
                case CameraInterface.Status.CONNECTED:
                    return App.LoadString("CameraUSB_StatusRemoteConnected");
                case CameraInterface.Status.ERROR:
                    return App.LoadString("CameraIFMO2D_StatusRemoteError");
                default:
                case CameraInterface.Status.UNKNOWN:
                    return App.LoadString("CameraIFMO2D_StatusRemoteUnknown");
            }
        }
        public override string GetCYVIRELConfiguration()
        {
            CultureInfo locale = CultureInfo.InvariantCulture;

            // DeviceNum is formatted with the invariant culture; e.g. an active camera named cam1
            // on device 0 with images disabled gives " USB cam1 True 0 False".
            string value = " " + this.Type + " " + this.Name + " " + this.Active.ToString()
                    + " " + this.DeviceNum.ToString(locale)
                    + " " + ImageEnabled.ToString()
                    ;
            return value;
        }
        /// <summary>
        /// Create camera from CYVIREL message split in parameters
        /// </summary>
        public static CameraUSB FromCYVIREL(string[] splitMsg)
        {
            // At least 11 elements are required; index 8 must be an integer and indices 7 and 9
            // must read True or False in any letter case, or the Parse calls throw.
            if (splitMsg.Length < 11)
            {
                throw new System.Exception("too few arguments for camera of type USB");
            }
            var type = splitMsg[5];
            var name = splitMsg[6];
            if (type == CameraType)
            {
                var camera = new CameraUSB(name);

                camera.Active = bool.Parse(splitMsg[7]);
                camera.DeviceNum = int.Parse(splitMsg[8]);
                camera.ImageEnabled = bool.Parse(splitMsg[9]);

                return camera;
            }

            return null;
        }
    }
}
