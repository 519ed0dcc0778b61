/*
 * Defines the nested records, exceptions, delegates and helpers used when exchanging data with the
 * robot controller, plus three operations of the client itself. RequestConfigurationServices sends
 * a fixed sequence of configuration requests 50 ms apart, adds the navigation requests only when
 * the loaded robot has a platform, and loads audio last. SetFirmwareParameters downloads a
 * parameter backup, opens the CAN bridge, checks that at least one axis module answers, and then
 * writes the new amplifier parameters. The bridge is always closed and the wait cursor restored
 * afterwards. UIImageUpdate turns a base64 string into an image on an app screen element, and
 * Dispose disconnects and releases the logger and server stream only once.
 */
using log4net;
using RobotControl.DataTypes;
using RobotControl.Hardware.AmpParameter;
using RobotControl.Kinematic;
using RobotControl.PkgUserInterface;
using RobotControl.PkgUserInterface.Message;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Timers;
using System.Windows.Documents;
using Timer = System.Timers.Timer;

namespace RobotControl.Hardware
{
    public partial class LorviRel : HardwareProtocol, IDisposable
    {
        /// <summary>
        /// One logger shared by every instance and by the nested classes, such as UIImageUpdate,
        /// which logs through it from a static context.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static readonly int MaxLogEntryCount = 2000;

        /// <summary>
        /// Frame names carry a leading '#', so they are not plain names and can be told apart from
        /// other frame names.
        /// </summary>
        public static readonly string BaseFrame = "#base";
        public static readonly string ToolFrame = "#tool";

        private static readonly string TOKEN_CRISTART = "CRISTART";
        private static readonly string TOKEN_CRIEND = "CRIEND";
        /// <summary>
        /// The limit is 200 * 1024 = 204800 bytes; by its own comment, crossing it only logs a
        /// warning.
        /// </summary>
        private static readonly int REMOTE_BUFFER_LENGTH_WARNING = 200 * 1024;  // 200 kB (log a warning message at this filesize)

        #region GENERAL PARAMETER SERVICES

        /// <summary>
        /// Plain data record whose string fields start empty rather than null, so readers can use
        /// them without a null check.
        /// </summary>
        public class GeneralProjectConfigInfo
        {
            public string RobotName = "";
            public string ConfigAuthor = "";
        }

        #endregion

        #region LICENSING

        public class LicenseData
        {
            public DateTime lastUpdated;
            public bool valid;
            public string owner = "";
            public string date;
            public int remainingTestDuration; // minutes
            /// <summary>
            /// The set is not created here, so it stays null until it is filled.
            /// </summary>
            public HashSet<string> features;
        }

        #endregion

        #region SAFETY CONTROL

        public class BrakeConfiguration
        {
            public uint BrakeDelay;
            /// <summary>
            /// A value of -1 in these channel fields means no channel is assigned, which is also
            /// the default for a new instance.
            /// </summary>
            public int BrakeDOut = -1;
            public int EStopMonitoringDIn = -1;
            public int EStopMonitoringDelayMS;
        }

        #endregion

        #region INTERFACES

        public class ModbusConfiguration
        {
            public bool IsEnabled;
            public bool IsLoggingEnabled;
            /// <summary>
            /// Defaults to five connections on port 502, the standard Modbus/TCP port.
            /// </summary>
            public int MaxConnections = 5;
            public int Port = 502;
        }

        public class CloudConfiguration
        {
            public bool IsEnabled;
            public bool IsCredentialsSet;
            public bool IsConnected;
            public string ClientID = "";
            public string RobotName = "";
            public string RobotOwner = "";
            public string CameraEnvironmentName = "";
            public string CameraWorkareaName = "";
        }

        #endregion

        #region PATH GENERATION

        public class PathGenerationConfiguration
        {
            /// <summary>
            /// A value of -1 means no look-ahead value has been set.
            /// </summary>
            public int LookAhead = -1;
        }

        #endregion

        #region STATISTICS

        public class OperationStatistics
        {
            public int ProgramStartsTotal;
            public int ProgramStartsSinceStartup;
            public TimeSpan UpTimeComplete;
            public TimeSpan UpTimeEnabled;
            public TimeSpan UpTimeMotion;
            public TimeSpan UpTimeLast;
            public TimeSpan LastProgramDuration;
        }

        /// <summary>
        /// Splits a total minute count with successive remainders and divisions. For example, 1500
        /// gives mins = 1500 % 60 = 0, then 25 hours, so hours = 25 % 24 = 1 and days = 1. Days are
        /// not wrapped. A negative total gives negative parts, because the C# remainder keeps the
        /// sign of the dividend.
        /// </summary>
        internal static void DecodeTime(int minsTotal, out int days, out int hours, out int mins)
        {
            mins = minsTotal % 60;
            minsTotal = minsTotal / 60;
            hours = minsTotal % 24;
            minsTotal = minsTotal / 24;
            days = minsTotal;
        }

        #endregion

        /// <summary>
        /// Success and ErrorMessage report the outcome; MessageID stays -1 unless a result sets it.
        /// </summary>
        public class TranslateKinematicResult
        {
            public bool Success;
            public int MessageID = -1;
            public Vector3 CartPosition = new Vector3();
            public Vector3 CartOrientation = new Vector3(); // RPY (XYZ)
            /// <summary>
            /// The array is fixed at nine entries, and readonly protects the reference, not the
            /// contents, so callers fill it in place.
            /// </summary>
            public readonly float[] Joints = new float[9];
            public string ErrorMessage = "";
        }

        /// <summary>
        /// Holds the referencing state of all axes, of each of six robot axes and three external
        /// axes, and two flags about the referencing program.
        /// </summary>
        public class ReferencingState : IEquatable<ReferencingState>
        {
            /// <summary>
            /// The numeric values are set explicitly, so a cast from an int keeps its meaning.
            /// </summary>
            public enum State
            {
                NotReferenced = 0,
                Referencing = 1,
                Referenced = 2
            }

            public State AllAxes;
            public readonly State[] RobotAxes = new State[6];
            public readonly State[] ExternalAxes = new State[3];
            public bool IsReferencingProgramRunAfterRefAll;
            public bool IsReferencingProgramRunning;

            /// <summary>
            /// Decodes a bit field where bit 0 means referenced and bit 1 means referencing in
            /// progress. Referencing wins when both are set: 3 gives Referencing, 1 gives
            /// Referenced, and 0 or 4 give NotReferenced, because higher bits are ignored.
            /// </summary>
            public static State ToState(int value)
            {
                bool isRef = (value & (1 << 0)) > 0;
                bool isRefing = (value & (1 << 1)) > 0;

                if (isRefing)
                {
                    return State.Referencing;
                }
                if (isRef)
                {
                    return State.Referenced;
                }
                return State.NotReferenced;
            }

            /// <summary>
            /// Text that is not an integer, including null, falls back to NotReferenced instead of
            /// throwing.
            /// </summary>
            public static State ToState(string valueStr)
            {
                int value;
                if (int.TryParse(valueStr, out value))
                    return ToState(value);
                return State.NotReferenced;
            }

            /// <summary>
            /// Compares the per-axis arrays element by element. Both arrays are readonly with fixed
            /// lengths, so the index always fits the other instance too. Then it compares the
            /// overall state and both program flags, and null never equals.
            /// </summary>
            public bool Equals(ReferencingState other)
            {
                if (other == null)
                    return false;

                for (int i = 0; i < RobotAxes.Length; ++i)
                {
                    if (RobotAxes[i] != other.RobotAxes[i])
                        return false;
                }

                for (int i = 0; i < ExternalAxes.Length; ++i)
                {
                    if (ExternalAxes[i] != other.ExternalAxes[i])
                        return false;
                }

                return AllAxes == other.AllAxes
                    && IsReferencingProgramRunAfterRefAll == other.IsReferencingProgramRunAfterRefAll
                    && IsReferencingProgramRunning == other.IsReferencingProgramRunning;
            }
        }

        public class ReferencingConfiguration
        {
            public bool IsReferencingProgramRunAfterRefAll;
            public string ReferencingProgram = "";
        }

        /// <summary>
        /// Status of one app, with its API version split into major, minor and patch, its processes
        /// and its remote connections. The lists are created with the object and are never null.
        /// </summary>
        public class AppStatus
        {
            public class Process
            {
                public string m_binaryName;
                public bool m_isRunning;
                public bool m_binaryExists;
            }

            public class RemoteConnection
            {
            }

            public string m_appName;
            public bool m_isEnabled;
            public bool m_isRunning;
            public bool m_splitscreen;
            public int m_apiVersionMajor;
            public int m_apiVersionMinor;
            public int m_apiVersionPatch;
            public bool m_isApiSupported = true; // default for self-update and update all
            public readonly List<Process> m_processes = new List<Process>();
            public readonly List<RemoteConnection> m_remoteConnections = new List<RemoteConnection>();
        }

        /// <summary>
        /// Immutable result of backing up an app, built only through the two factories, so a
        /// success has a zip path and no message, and an error is the reverse.
        /// </summary>
        public class AppBackup
        {
            public readonly string m_appName;
            public readonly string m_zipFile;
            public readonly string m_errorMessage;

            public bool IsSuccess
            {
                get
                {
                    // Success depends only on the zip path, so a success created with an empty
                    // path still reports failure.
                    return !string.IsNullOrEmpty(m_zipFile);
                }
            }

            private AppBackup(string appName, string zipFile, string errorMessage)
            {
                m_appName = appName;
                m_zipFile = zipFile;
                m_errorMessage = errorMessage;
            }

            public static AppBackup CreateSuccess(string appName, string zipFile)
            {
                return new AppBackup(appName, zipFile, null);
            }

            public static AppBackup CreateError(string appName, string errorMessage)
            {
                return new AppBackup(appName, null, errorMessage);
            }
        }

        public class AppInstallFeedback
        {
            public bool m_success;
            public string m_errorMessage;
        }

        /// <summary>
        /// Tracks one download request. RequestID -1 means no request has been assigned.
        /// </summary>
        public sealed class DownloadData
        {
            public bool IsDownloadComplete;
            public bool DownloadSuccess;
            public int DownloadMode;
            public string DownloadFileName = "";
            public int ChunkCount;
            public bool IsMissingChunk;
            public string ErrorMessage;
            public int RequestID = -1;
            
            public bool IsDownloadFailed
            {
                get
                {
                    // Any non-null message, even an empty one, marks the download as failed.
                    return ErrorMessage != null;
                }
            }
        }

        public sealed class ListFilesData
        {
            public List<string> Data;
            public string ErrorMessage;
            public int RequestID = -1;

            public bool IsRequestComplete
            {
                get
                {
                    // A request counts as finished once either a result list or an error has
                    // arrived; until then both stay null.
                    return Data != null || ErrorMessage != null;
                }
            }

            public ListFilesData(int requestId)
            {
                RequestID = requestId;
            }
        }

        /// <summary>
        /// The exception messages come from localized resources through App.LoadString. The
        /// overloads that take names put the request name and message into the resource text.
        /// </summary>
        public class NotConnectedException : Exception
        {
            public NotConnectedException()
                : base(App.LoadString("LorviRel_EX_NotConnected"))
            {
            }
        }

        public class ConnectionLostException : Exception
        {
            public ConnectionLostException()
                : base(App.LoadString("LorviRel_EX_ConnectionLost"))
            {
            }
        }

        public class RequestTimedOutException : Exception
        {
            public RequestTimedOutException()
                : base(App.LoadString("LorviRel_EX_ReqTimedOut"))
            {
            }

            public RequestTimedOutException(string requestName)
               : base(App.LoadString("LorviRel_EX_ReqNameTimedOut", requestName))
            {
            }
        }

        public class RequestFailedException : Exception
        {
            public RequestFailedException(string requestName, string message)
               : base(App.LoadString("LorviRel_EX_ReqFailed", requestName, message))
            {
            }
        }

        public delegate void IntermediateGoalsReceived(int cmdNr, ref List<Vector3> subgoals, int activeSubgoal);

        /// <summary>
        /// Readonly record of a command acknowledgement. Each constructor fixes the success flag,
        /// so a success never carries a message and a failure always should.
        /// </summary>
        private readonly struct CmdAck
        {
            public readonly DateTime m_timestamp;
            public readonly bool m_success;
            public readonly string m_errorMessage;

            public CmdAck(DateTime timestamp)
            {
                m_timestamp = timestamp;
                m_success = true;
                m_errorMessage = null;
            }

            public CmdAck(DateTime timestamp, string errorMessage)
            {
                // This check only runs in debug builds; release builds accept a null message
                // without complaint.
                Debug.Assert(errorMessage != null);
                m_timestamp = timestamp;
                m_success = false;
                m_errorMessage = errorMessage;
            }
        }

        /// <summary>
        /// A default instance has all four sets null, so they must be assigned before use.
        /// </summary>
        public struct StaticIPConfig
        {
            public HashSet<string> EthernetIPAddresses;
            public HashSet<string> EthernetRouterIPAddresses;
            public HashSet<string> WiFiIPAddresses;
            public HashSet<string> WiFiRouterIPAddresses;
        }

        public delegate void ActiveFrameChangedHandler();
        public delegate void ConnectionChangeHandler(bool isConnected);
        public delegate void PoseChangedHandler(Pose pose);
        public delegate void LogCYVIRELHandler(TimeSpan timeStamp, CoreProcessController.LogEntry.Severity logLevel, string message);
        public delegate void UserFramesChangedHandler();
        public delegate void VirtualBoxChangeHandler(bool isActive, Vector3 posMin, Vector3 posMax);

        public enum FileTransferMode
        {
            Text = 0,
            Binary = 1
        }

        /// <summary>
        /// Dispose releases the operating-system handle held by the mutex; the wave list itself
        /// needs no cleanup.
        /// </summary>
        private sealed class AudioData : IDisposable
        {
            public bool IsDownloadingWaveList;
            public bool DownloadWasSuccessful;
            public Mutex WaveListMutex { get { return m_WaveListMutex; } }
            public List<string> Waves { get { return m_Waves; } }

            public void Dispose()
            {
                m_WaveListMutex.Dispose();
            }

            private readonly Mutex m_WaveListMutex = new Mutex();
            private readonly List<string> m_Waves = new List<string>();
        }

        /// <summary>
        /// Sends the configuration requests in a fixed order with a 50 ms pause before each one.
        /// Without a platform that is 19 pauses, or 950 ms, plus up to 2 s for the wave list and
        /// the audio download timeouts. With a platform, four more pauses make 1150 ms. The thread
        /// is blocked for the whole time.
        /// </summary>
        private void RequestConfigurationServices()
        {
            RobotMaster kin = KinematicsManager.Instance.Robot;
            // A missing robot model counts as having no platform, so the navigation requests are
            // skipped instead of failing on null.
            bool hasPlatform = kin?.HasPlatform == true;
            int requestDelay = 50;
            System.Threading.Thread.Sleep(requestDelay);
            RequestReferencingInfo();
            System.Threading.Thread.Sleep(requestDelay);
            RequestDIOVisibility();
            System.Threading.Thread.Sleep(requestDelay);
            // REQUEST AXIS CONFIGURATION
            RequestAxesConfig();
            System.Threading.Thread.Sleep(requestDelay);
            RequestZeroTorqueState();
            System.Threading.Thread.Sleep(requestDelay);
            // GET BRAKE SETTINGS
            RequestBrakeConfig();
            System.Threading.Thread.Sleep(requestDelay);
            // GET REACHABLE DIGITAL VALUES
            RequestDIOModules();
            System.Threading.Thread.Sleep(requestDelay);
            RequestInputNames();
            System.Threading.Thread.Sleep(requestDelay);
            RequestOutputNames();
            System.Threading.Thread.Sleep(requestDelay);
            RequestGSigNames();
            System.Threading.Thread.Sleep(requestDelay);
            // Get virtual safety box
            RequestVirtualBox();
            System.Threading.Thread.Sleep(requestDelay);
            // Get tool parameters
            RequestTool();
            System.Threading.Thread.Sleep(requestDelay);
            RequestCameras();
            System.Threading.Thread.Sleep(requestDelay);
            RequestUserFrames();
            System.Threading.Thread.Sleep(requestDelay);
            RequestGantryLength();
            System.Threading.Thread.Sleep(requestDelay);
            RequestPLCInterface();
            System.Threading.Thread.Sleep(requestDelay);
            RequestPLCTriggers();
            if (hasPlatform)
            {
                System.Threading.Thread.Sleep(requestDelay);
                RequestListSensors();
                System.Threading.Thread.Sleep(requestDelay);
                RequestNavigationState();
                System.Threading.Thread.Sleep(requestDelay);
                RequestMarkerPoses();
                System.Threading.Thread.Sleep(requestDelay);
                SyncMapFiles();
            }

            System.Threading.Thread.Sleep(requestDelay);
            RequestAudioStatus();
            System.Threading.Thread.Sleep(requestDelay);

            // Audio failures, such as a timeout while fetching the wave list, are logged and
            // swallowed, so the requests above still count as completed.
            try
            {
                GetWaveList(TimeSpan.FromSeconds(2));
                System.Threading.Thread.Sleep(requestDelay);
                DownloadAudioFiles(DeviceID, TimeSpan.FromSeconds(5), TimeSpan.FromMilliseconds(500));
            }
            catch (Exception e)
            {
                log.ErrorFormat("Could not load audio files: {0}", e.Message);
            }
        }

        #region SOFTWARE UPDATES

        /// <summary>
        /// Returns true when every set was written, and false when not connected, when a set was
        /// not written (version 2 sets are refused) or when any step throws. backupFile carries
        /// the path returned by the backup download, or "ERROR" if none was made.
        /// </summary>
        public bool SetFirmwareParameters(AmpParameterSet[] par, out string backupFile)
        {
            // "ERROR" is the sentinel that GetFirmwareParameters also returns on failure and that
            // the check below tests for.
            backupFile = "ERROR";

            if (!IsConnected)
            {
                string body = App.LoadString("LorviRel_SetAmpParameterNotConnectedMsg");
                string caption = App.LoadString("LorviRel_ConnErrorTitle");
                log.Error(body);
                MessageDialog.ShowError(body, caption);
                return false;
            }

            bool written;
            try
            {
                MainWindow.Instance.PushCursorWait();
                try
                {
                    // Download backup
                    log.Info("Downloading firmware parameter backup...");
                    AmpParameterSet[] currentParameters;
                    // The backup is taken before the CAN bridge is opened and before any writes,
                    // so a failed backup stops the update before the amplifiers are touched.
                    backupFile = GetFirmwareParameters("", false, out currentParameters);
                    if (backupFile == "ERROR")
                    {
                        throw new Exception(App.LoadString("LorviRel_EX_ParamBackupFailed"));
                    }

                    EnableCanBridge();

                    // Check connection
                    List<AxisModule> modules = AllAxes;
                    // Without any axis module there is nothing to test or write, so the update is
                    // aborted with an exception.
                    if (modules.Count == 0)
                    {
                        throw new Exception(App.LoadString("LorviRel_GetAmpParameterNoModules"));
                    }

                    // Test some module
                    log.Info("Testing connection to modules...");
                    bool anyOk = false;
                    // Stops at the first module that answers; each silent module before it is
                    // logged with its message ID in two-digit hex, for example 0x0A.
                    foreach (AxisModule module in modules)
                    {
                        if (TestCANModuleConnection(module.MessageID))
                        {
                            anyOk = true;
                            break;
                        }
                        log.Error(App.LoadString("LorviRel_GetAmpParameterNoResponse", "0x" + module.MessageID.ToString("X2")));
                    }

                    if (!anyOk)
                    {
                        throw new Exception(App.LoadString("LorviRel_GetAmpParameterNoResponse_Any"));
                    }

                    // The parameter sets are written to the joints only after the backup and the
                    // connection test have passed.
                    written = ParameterInterface.WriteToJoints(this, par, false);
                    if (written)
                    {
                        log.Info("Firmware parameters upload finished");
                        rServices.WriteUpdateLog("Firmware parameter update finished successfully");
                    }
                    else
                    {
                        log.Info("Firmware parameters upload failed");
                        rServices.WriteUpdateLog("Firmware parameter update failed");
                    }
                    log.Info("");
                }
                finally
                {
                    // Runs on success and on failure, so the bridge is closed and the wait cursor
                    // popped before the outer handler shows its dialog.
                    DisableCanBridge();
                    MainWindow.Instance.PopCursor();
                }
            }
            catch (Exception e)
            {
                // The outer handler also catches a failure in PushCursorWait, which happens before
                // the inner try begins. It writes the exception to the update log, shows an error
                // dialog and reports false.
                DisableCanBridge();
                string body = App.LoadString("LorviRel_AmpParamUploadError", e.Message);
                rServices.WriteUpdateLog("Firmware parameter update failed with exception: " + e.Message);
                log.Error(body);
                MessageDialog.ShowError(body, App.LoadString("Error"));

                return false;
            }

            return written;
        }

        #endregion

        public struct WiFiStatus
        {
            public RemoteServices.WiFiModeIwconfig Mode;
            public bool IsEnabled;
            public double LinkQuality;
            public double BitRate;
            public string SSID;
        }

        /// <summary>
        /// Carries one pending image change for a named UI element of an app, as base64 text.
        /// </summary>
        private sealed class UIImageUpdate
        {
            public RobotControl.Apps.App app;
            public string uielement;
            public string base64;

            internal void SetImage()
            {
                try
                {
                    // An empty string clears the element's image. A null string throws here and
                    // ends up in the catch below.
                    if (base64.Length > 0)
                    {
                        using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(base64)))
                        {
                            using (Image image = Image.FromStream(stream))
                            {
                                // Copying into a new Bitmap detaches the image from the memory stream.
                                // GDI+ needs the source stream to stay open for an image loaded from
                                // it, and this stream is disposed when the using block ends.
                                app.SetUIImage(uielement, new Bitmap(image));
                            }
                        }
                    }
                    else
                    {
                        app.SetUIImage(uielement, null);
                    }
                }
                catch (Exception e)
                {
                    // Decoding or assignment errors are logged with the element name and never
                    // passed on to the caller.
                    log.ErrorFormat("LorviRel: Could not set image for app UI element '{0}': {1}", uielement, e.Message);
                }
            }
        }

        /// <summary>
        /// Holds a flag that the callback sets once triggers have arrived, so a waiting caller can
        /// poll it.
        /// </summary>
        private sealed class TriggerReception
        {
            public bool triggersReceived;

            internal void OnTriggersReceived()
            {
                triggersReceived = true;
            }
        }

        #region IDisposable Support

        /// <summary>
        /// disposedValue makes repeated calls do nothing. Managed resources are released only when
        /// disposing is true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    Disconnect(true);

                    if (m_remoteCoreFileLogger != null)
                    {
                        // The handler is unsubscribed before the logger is disposed, so no log
                        // event can reach a disposed logger.
                        LogCYVIREL -= m_remoteCoreFileLogger.OnLogMessageReceived;
                        m_remoteCoreFileLogger.Dispose();
                    }

                    m_AudioData.Dispose();

                    serverStream?.Dispose();
                    // The reference is cleared after disposal, so later code sees null instead of
                    // a disposed stream.
                    serverStream = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // The object has already been cleaned up here, so the garbage collector skips any
            // finalizer for it.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
