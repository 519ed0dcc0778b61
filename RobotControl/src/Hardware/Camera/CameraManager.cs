/*
 * The list of cameras configured on the robot controller. The CYVIREL client clears it before it
 * asks for the cameras ("CONFIG GetCameras") and adds one camera per "Camera" configuration answer
 * (CameraInterface.ParseCYVIRELConfiguration builds it); the camera configuration page adds and
 * removes cameras before it sends them back. Names are unique (compared case-sensitively, as the
 * controller does); adding a camera whose name exists replaces the old one. CameraListChange is
 * raised after every change of the list, outside the lock.
 */
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace RobotControl.Hardware.Camera
{
    /// <summary>
    /// Cameras of the connected controller (singleton).
    /// </summary>
    public class CameraManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static CameraManager Instance { get; } = new CameraManager();

        public delegate void CameraManagerEvent(CameraManager manager);

        /// <summary>Raised when a camera was added or removed or the list was cleared.</summary>
        public event CameraManagerEvent CameraListChange;

        private readonly object m_lock = new object();
        private readonly List<CameraInterface> m_cameras = new List<CameraInterface>();

        private CameraManager()
        {
        }

        /// <summary>The cameras in the order they were added (a snapshot).</summary>
        public List<CameraInterface> CameraList
        {
            get
            {
                lock (m_lock)
                {
                    return new List<CameraInterface>(m_cameras);
                }
            }
        }

        /// <summary>The camera with this name, or null.</summary>
        public CameraInterface Get(string name)
        {
            lock (m_lock)
            {
                return m_cameras.Find(c => c.Name == name);
            }
        }

        /// <summary>True if a camera with this name exists.</summary>
        public bool CheckNameExists(string name)
        {
            return Get(name) != null;
        }

        /// <summary>Adds a camera; a different camera of the same name is replaced, the same camera is kept.</summary>
        public void Add(CameraInterface camera)
        {
            lock (m_lock)
            {
                if (m_cameras.Contains(camera))
                {
                    return;
                }
                int index = m_cameras.FindIndex(c => c.Name == camera.Name);
                if (index >= 0)
                {
                    log.InfoFormat("Replacing camera \"{0}\"", camera.Name);
                    m_cameras[index] = camera;
                }
                else
                {
                    log.InfoFormat("Adding camera \"{0}\" of type {1}", camera.Name, camera.Type);
                    m_cameras.Add(camera);
                }
            }
            CameraListChange?.Invoke(this);
        }

        /// <summary>Removes a camera; unknown cameras are ignored.</summary>
        public void Remove(CameraInterface camera)
        {
            lock (m_lock)
            {
                if (!m_cameras.Remove(camera))
                {
                    return;
                }
            }
            log.InfoFormat("Removed camera \"{0}\"", camera.Name);
            CameraListChange?.Invoke(this);
        }

        /// <summary>Removes all cameras.</summary>
        public void Clear()
        {
            lock (m_lock)
            {
                if (m_cameras.Count == 0)
                {
                    return;
                }
                m_cameras.Clear();
            }
            CameraListChange?.Invoke(this);
        }

        /// <summary>
        /// Reads one camera from a split "CONFIG ... Camera" answer of the controller and adds it;
        /// an answer for no camera (count 0, type "None") or one that cannot be read adds nothing.
        /// </summary>
        public void ParseCYVIRELConfigMessage(string[] msgParts)
        {
            CameraInterface camera = CameraInterface.ParseCYVIRELConfiguration(msgParts, out int expectedCameraCount);
            if (camera != null)
            {
                Add(camera);
            }
            log.DebugFormat("Camera configuration read: {0} of {1} cameras known", CameraList.Count, expectedCameraCount);
        }
    }
}
