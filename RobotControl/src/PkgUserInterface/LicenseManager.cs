/*
 * The license the program runs under, as the connected robot controller reports it. The manager
 * asks the controller over CYVIREL (LICENSE GetInfo and GetFeatures, LorviRel.GetLicenseAsync)
 * when a connection comes up and when UpdateLicense is called, and keeps the answer. It decides
 * nothing itself: no request answered means no license, so without a connection, on a timeout or
 * on a refused or invalid answer the license is not valid and no evaluation time is left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using log4net;
using RobotControl.Hardware;
using RobotControl.Kinematic;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Singleton holding the controller's license answer for the license page.
    /// </summary>
    public class LicenseManager
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// How long a license request waits for the controller's answer.
        /// </summary>
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(2);

        /// <summary>
        /// License as the program shows it; built only from a controller answer.
        /// </summary>
        public class LicenseData
        {
            public enum LicenseType
            {
                DemoLicense,
                StandardLicense
            }

            public enum Feature
            {
                /// <summary>
                /// The license is valid and its evaluation time, if it has one, is not used up.
                /// </summary>
                ValidNotExceeded
            }

            /// <summary>
            /// The empty license: not valid, no owner, no features.
            /// </summary>
            public LicenseData()
            {
            }

            /// <summary>
            /// Takes over the controller's answer; a license with an evaluation time left is a demo
            /// license.
            /// </summary>
            public LicenseData(LorviRel.LicenseData answer, string programVersion)
            {
                Valid = answer.valid;
                Company = answer.owner ?? "";
                Date = answer.date ?? "";
                ProgramVersion = programVersion ?? "";
                Type = answer.remainingTestDuration > 0 ? LicenseType.DemoLicense : LicenseType.StandardLicense;
                EvaluationEnd = answer.lastUpdated.AddSeconds(Math.Max(0, answer.remainingTestDuration));
                m_features = answer.features != null ? new List<string>(answer.features) : new List<string>();
            }

            private readonly List<string> m_features = new List<string>();

            public bool Valid { get; }

            /// <summary>
            /// Owner of the license.
            /// </summary>
            public string Company { get; } = "";

            /// <summary>
            /// Date of the license as the controller sends it.
            /// </summary>
            public string Date { get; } = "";

            /// <summary>
            /// Version of the controller that answered.
            /// </summary>
            public string ProgramVersion { get; } = "";

            public LicenseType Type { get; } = LicenseType.DemoLicense;

            /// <summary>
            /// End of the evaluation time; MinValue without an answer.
            /// </summary>
            public DateTime EvaluationEnd { get; } = DateTime.MinValue;

            public bool IsFeatureEnabled(Feature feature)
            {
                switch (feature)
                {
                    case Feature.ValidNotExceeded:
                        return Valid && (Type == LicenseType.StandardLicense || EvaluationEnd > DateTime.Now);
                    default:
                        return false;
                }
            }

            /// <summary>
            /// The licensed extra features, separated by commas; empty without any.
            /// </summary>
            public string GetFeaturesUI()
            {
                return string.Join(", ", m_features.OrderBy(f => f, StringComparer.OrdinalIgnoreCase));
            }
        }

        public static LicenseManager Instance { get; } = new LicenseManager();

        private volatile LicenseData m_license = new LicenseData();

        private LicenseManager()
        {
            KinematicsManager.Instance.ConnectionChanged += OnConnectionChanged;
        }

        /// <summary>
        /// The last answer of the controller; the empty license before any answer.
        /// </summary>
        public LicenseData License => m_license;

        /// <summary>
        /// Device ID of the connected controller, which a license is issued for; empty without one.
        /// </summary>
        public string DeviceID
        {
            get
            {
                RobotMaster robot = KinematicsManager.Instance.Robot;
                return robot?.IsConnected == true ? robot.CYVIREL.DeviceID : "";
            }
        }

        public bool IsDeviceIDAvailable => DeviceID.Length > 0;

        /// <summary>
        /// Evaluation time left by the last answer; zero when it is used up or nothing answered.
        /// </summary>
        public TimeSpan GetRemainingTestDuration()
        {
            TimeSpan remaining = m_license.EvaluationEnd - DateTime.Now;
            return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
        }

        /// <summary>
        /// Asks the connected controller for its license and waits for the answer (at most the
        /// request timeout). Any failure leaves the program unlicensed.
        /// </summary>
        public void UpdateLicense()
        {
            RobotMaster robot = KinematicsManager.Instance.Robot;
            if (robot?.IsConnected != true)
            {
                m_license = new LicenseData();
                return;
            }

            try
            {
                LorviRel.LicenseData answer = robot.CYVIREL.GetLicenseAsync(RequestTimeout).Result;
                m_license = answer != null ? new LicenseData(answer, robot.CYVIREL.ServerVersion) : new LicenseData();
            }
            catch (Exception ex)
            {
                log.WarnFormat("No license answer from the robot control: {0}", ex.GetBaseException().Message);
                m_license = new LicenseData();
            }
        }

        private void OnConnectionChanged(bool isConnected)
        {
            if (isConnected)
            {
                Task.Run(() => UpdateLicense());
            }
            else
            {
                m_license = new LicenseData();
            }
        }
    }
}
