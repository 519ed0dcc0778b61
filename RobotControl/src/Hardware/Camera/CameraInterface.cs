/*
 * Abstract base for one robot camera: it keeps the user settings, the last reported object pose,
 * class and status, and the latest image, and raises an event whenever one of them actually
 * changes. A subclass or outside code pushes measured results in through SetRemoteResults and
 * pushes images in through Image or EncodedImage. Image writes and base64 reads are serialized by
 * one mutex, so a bitmap is never disposed while it is being encoded. ParseCYVIRELConfiguration reads
 * the camera count and type from a split configuration message and passes the whole array to the
 * matching subclass's FromCYVIREL.
 */
using System;
using System.Drawing;
using RobotControl.DataTypes;
using log4net;
using System.Reflection;

namespace RobotControl.Hardware.Camera
{    
    public abstract class CameraInterface
    {
        public const string NameDefault = "MyCamera";
        public abstract string Type { get; }
        public abstract string TypeUI { get; }
        public abstract string GetStatusUI();
        public abstract string GetCYVIRELConfiguration();

        // Implementations fire these events when properties or images change
        #region events
        public delegate void CameraEvent(CameraInterface Camera);
        public event CameraEvent ConfigurationChanged;
        public event CameraEvent StatusChanged;
        public event CameraEvent ObjectInfoChanged;
        public delegate void CameraImageEvent(CameraInterface Camera, Bitmap image);
        public event CameraImageEvent ImageAvailable;
        public event CameraEvent ImageUnavailable;        
        /// <summary>
        /// Each Invoke helper raises its event only when at least one handler is subscribed; with
        /// no subscribers the call does nothing.
        /// </summary>
        protected void InvokeConfigurationChanged() { if (ConfigurationChanged != null) { ConfigurationChanged(this); } }
        protected void InvokeStatusChanged() { if (StatusChanged != null) { StatusChanged(this); } }
        protected void InvokeObjectInfoChanged() { if (ObjectInfoChanged != null) { ObjectInfoChanged(this); } }
        /// <summary>
        /// This reads the Image getter. It is called from inside the Image setter, so handlers
        /// receive the new bitmap while the mutex is still held.
        /// </summary>
        protected void InvokeImageAvailable() { if (ImageAvailable != null) { ImageAvailable(this, Image); } }
        protected void InvokeImageUnavailable() { if (ImageUnavailable != null) { ImageUnavailable(this); } }
        #endregion events

        #region properties
        private string _name;
        public string Name {
            get
            {
                return _name;
            }
            set
            {
                // Assigning the same name is a no-op, so ConfigurationChanged fires only on real
                // changes. Active and ImageEnabled follow the same rule.
                if(_name == value) { return; }
                _name = value;
                this.InvokeConfigurationChanged();
            }
        }

        private string _description = "";
        public string Description
        {
            get
            {
                return _description;
            }
            set
            {
                if (_description != value)
                {
                    _description = value;
                    if (ConfigurationChanged != null) { ConfigurationChanged(this); }
                }
            }
        }
        private bool _active;
        public bool Active
        {
            get
            {
                return _active;
            }
            set
            {
                if(_active == value) { return; }
                _active = value;
                this.InvokeConfigurationChanged();
            }
        }

        private bool _imageEnabled;
        public bool ImageEnabled
        {
            get
            {
                return _imageEnabled;
            }
            set
            {
                if(_imageEnabled == value) { return; }
                _imageEnabled = value;
                // Turning images off clears Image through its setter. That disposes the stored
                // bitmap and raises ImageUnavailable before ConfigurationChanged fires.
                if (!_imageEnabled) { Image = null; }
                this.InvokeConfigurationChanged();
            }
        }
        #endregion properties

        /// <summary>
        /// These are public flags shared with the messaging code. Within this class only the Image
        /// setter writes CYVIRELNewImageAvailable, and only when a bitmap is set, replaced or
        /// cleared.
        /// </summary>
        public DateTime CYVIRELLastSent = DateTime.Now;
        public bool CYVIRELNewValuesAvailable = false;
        public bool CYVIRELNewImageAvailable = false;
        #region measured_outputs
        private Vector3 _remotePos = new Vector3();
        private Vector3 _remoteOri = new Vector3();
        /// <summary>
        /// A value of -1 means no object class has been reported yet.
        /// </summary>
        private int _remoteModelClass = -1;
        private Status _remoteStatus = Status.UNKNOWN;
        public enum Status
        {
            UNKNOWN = 0,
            INACTIVE = 1,
            NOTCONNECTED = 2,
            CONNECTED = 3,
            ERROR = 4
        }
        #endregion measured_outputs
        #region image
        private Bitmap _image;
        /// <summary>
        /// Guards _image so that swapping and disposing a bitmap never overlaps with EncodedImage
        /// reading it.
        /// </summary>
        private readonly System.Threading.Mutex ImageAccess = new System.Threading.Mutex();
        #endregion image

        /// <summary>
        /// This logger is static, so every subclass writes through the one logger keyed to
        /// CameraInterface.
        /// </summary>
        protected static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region construction
        public CameraInterface(string Name)
        {
            // Goes through the Name setter. No handlers can be attached during construction, so no
            // event is delivered.
            this.Name = Name;
        }

        public virtual bool CanTriggerImage { get { return false; } }
        /// <summary>
        /// The base version builds new Vector3 objects from the stored pose and always returns 1.
        /// Subclasses may override it.
        /// </summary>
        public virtual int GetTargetPos(out Vector3 pos, out Vector3 oriEuler, out int modelClass)
        { 
            pos = new Vector3(RemotePos);
            oriEuler = new Vector3(RemoteOri);
            modelClass = RemoteModelClass;
            return 1; 
        }

        protected Vector3 RemotePos
        {
            get { return _remotePos; }
            set { if (_remotePos != value) { _remotePos = value; InvokeObjectInfoChanged(); } }
        }

        protected Vector3 RemoteOri
        {
            get { return _remoteOri; }
            set { if (_remoteOri != value) { _remoteOri = value; InvokeObjectInfoChanged(); } }
        }

        protected int RemoteModelClass
        {
            get { return _remoteModelClass; }
            set { if (_remoteModelClass != value) { _remoteModelClass = value; InvokeObjectInfoChanged(); } }
        }

        protected Status RemoteStatus
        {
            get { return _remoteStatus; }
            set { if (_remoteStatus != value) { _remoteStatus = value; InvokeStatusChanged(); } }
        }

        /// <summary>
        /// Each field is assigned separately, so one call can raise ObjectInfoChanged up to three
        /// times and then StatusChanged once; handlers may see a partly updated pose.
        /// </summary>
        public void SetRemoteResults(Vector3 pos, Vector3 ori, int modelClass, Status status)
        {
            RemotePos = pos;
            RemoteOri = ori;
            RemoteModelClass = modelClass;
            RemoteStatus = status;
        }

        /// <summary>
        /// returns an object depending on the camera type given within the configuration array
        /// </summary>
        public static CameraInterface ParseCYVIRELConfiguration(string[] splitMsg, out int expectedCameraCount)
        {

            // Reset first so that every early exit and every caught exception leaves the count at
            // 0 unless field 4 was parsed. Example: fields [.., .., .., .., "1", "USB", "Cam1",
            // ...] give a count of 1, type "USB" and a CameraUSB.
            expectedCameraCount = 0;
            try
            {
                if (splitMsg.Length > 4)
                {
                    // A non-numeric field throws here; the catch logs it, the count stays 0 and
                    // null is returned.
                    expectedCameraCount = Int32.Parse(splitMsg[4]);
                    // If the count is 0 or fewer, or there are seven or fewer fields, the method
                    // returns null without logging, but the parsed count is still passed out.
                    if (expectedCameraCount > 0 && splitMsg.Length > 6)
                    {
                        string type = splitMsg[5];
                        string name = splitMsg[6];
                        switch (type)
                        {
                            // "None" is a valid type that yields no camera object, so it returns
                            // null without logging an error.
                            case "None":
                                break;
                            case "IFMO2D":
                                return CameraIFMO2D.FromCYVIREL(splitMsg);
                            case "SolutionBinPicking":
                                return CameraSolutionBinPicking.FromCYVIREL(splitMsg);
                            case "USB":
                                return CameraUSB.FromCYVIREL(splitMsg);
                            default:
                            
                                log.ErrorFormat("LorviRel: Could not parse configuration for camera {0} of type {1}, invalid type or number of arguments", name, type);
                                break;
                        }
                    }
                }
                else
                {
                    log.Error("LorviRel: Could not read camera configuration: too few arguments");
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("LorviRel: Could not read camera configuration: {0}", e.Message);
            }
            return null;
        }
        #endregion construction

        #region cyvirel_messaging
        public Bitmap Image
        {
            get { return _image; }
            protected set
            {
                // Waiting on the mutex blocks until any EncodedImage read finishes. The replaced
                // bitmap is disposed only after the new one is stored.
                ImageAccess.WaitOne();
                Bitmap old = _image;
                _image = value;
                if (_image != null) { CYVIRELNewImageAvailable = true; this.InvokeImageAvailable(); }
                if (old != null)
                {
                    if (_image == null) { this.InvokeImageUnavailable(); }
                    old.Dispose();
                    // This also raises the flag when an existing bitmap is cleared.
                    CYVIRELNewImageAvailable = true;
                }
                ImageAccess.ReleaseMutex();
            }
        }

        public string EncodedImage
        {
            get
            {
                string s = null;
                ImageAccess.WaitOne();
                // The encoding runs while the mutex is held, so a concurrent setter cannot dispose
                // the bitmap partway through. The getter returns null when there is no image.
                if (Image != null) { s = BitmapEncoder.EncodeBase64(Image, BitmapEncoder.EncodingType.RAW_32BPP_COMPRESSED); }
                ImageAccess.ReleaseMutex();
                return s;
            }
            set
            {
                if (value != null)
                {
                    // The decoded bitmap goes through the Image setter, so the usual events,
                    // disposal of the previous bitmap and flag updates all apply.
                    Image = BitmapEncoder.DecodeBase64(value);
                }
                else
                {
                    Image = null;
                }
            }
        }
        #endregion cyvirel_messaging
    }
}
