/*
 * Older entry point of the robot-status view: it reaches the kinematic error handler (the one
 * kept by Blackboard, under a second name) and reports the Cartesian speed of the robot, which it
 * reads from the connected controller every 500 ms once someone subscribes. It also holds the
 * check for file names that are sent to the controller's Linux file system.
 */
using System.Reflection;
using System.Threading;
using log4net;
using RobotControl.DataTypes;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface;

namespace RobotControl.Hardware
{
    /// <summary>
    /// Robot status services for the status view (singleton).
    /// </summary>
    public class ComCentral
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private const int CartSpeedPollPeriodMs = 500;

        public static ComCentral Instance { get; } = new ComCentral();

        public delegate void VelocityChangedHandler(double vel);

        private readonly object m_lock = new object();
        private VelocityChangedHandler m_cartSpeedChanged;
        private Timer m_cartSpeedTimer;
        private double m_lastCartSpeed = double.NaN;

        private ComCentral()
        {
        }

        /// <summary>The kinematic error handler; the same object as Blackboard.Instance.KinErrorHandler.</summary>
        public KinematicErrorHandler KinErrorHandler
        {
            get { return Blackboard.Instance.KinErrorHandler; }
        }

        /// <summary>Raised with the robot's Cartesian speed (mm/s) when it changes; polling starts with the first subscriber.</summary>
        public event VelocityChangedHandler KinematicCartSpeedChanged
        {
            add
            {
                lock (m_lock)
                {
                    m_cartSpeedChanged += value;
                    if (m_cartSpeedTimer == null)
                    {
                        m_cartSpeedTimer = new Timer(PollCartSpeed, null, CartSpeedPollPeriodMs, CartSpeedPollPeriodMs);
                    }
                }
            }
            remove
            {
                lock (m_lock)
                {
                    m_cartSpeedChanged -= value;
                }
            }
        }

        private void PollCartSpeed(object state)
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            double speed = robot?.IsConnected == true ? robot.CYVIREL.CartVelocity : 0.0;
            VelocityChangedHandler handler;
            lock (m_lock)
            {
                if (speed == m_lastCartSpeed)
                {
                    return;
                }
                m_lastCartSpeed = speed;
                handler = m_cartSpeedChanged;
            }
            handler?.Invoke(speed);
        }

        /// <summary>
        /// True if name can be sent to the controller as a file name relative to its data folder:
        /// not empty, no blank or control characters (the protocol splits at blanks), no backslash,
        /// not absolute and no empty, "." or ".." path part; '/' separates sub folders.
        /// </summary>
        public static bool CheckIfStringIsValidFilenameLinux(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            foreach (char c in name)
            {
                if (char.IsWhiteSpace(c) || char.IsControl(c) || c == '\\')
                {
                    return false;
                }
            }
            foreach (string part in name.Split('/'))
            {
                if (part.Length == 0 || part == "." || part == ".." || part.Length > 255)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
