namespace RobotControl.Hardware;


using RobotControl.Hardware.AmpParameter;
using System;
using System.Collections.Generic;

public abstract class HardwareProtocol
{
    /// <summary>The tool on the flange: its interface protocol and its state as the controller reports it.</summary>
    public ToolOffset ToolLink { get; } = new ToolOffset();

    #region Events
    public event FileWrittenHandler? ParameterFileWritten = null;
    public event FileErrorHandler? ParameterFileError = null;
    public event CanMessageHandler? CanMessageReceived = null; // got a CAN message from motor control board (for testing)



    public delegate void FileWrittenHandler(string fileName);
    public delegate void FileErrorHandler(string fileName, string errorMsg);
    public delegate void CanMessageHandler(int id, int length, byte[] data, long time);//C 18.02.2015
    #endregion

    #region Methods
    protected void OnCanMessageReceived(int id, int length, byte[] data, long time)
    {
        CanMessageReceived?.Invoke(id, length, data, time);
    }
    #endregion

    #region Properties

    /// <summary>
    /// Gets the name of the protocol implementation
    /// </summary>
    public virtual string ProtocolName => "unknown";

    /// <summary>
    /// Gets the robot name for the connected robot
    /// </summary>
    public string? RobotName { get; protected set; } = "";
    /// <summary>
    /// Gets the robot type for the connected robot
    /// </summary>
    public string? RobotType { get; protected set; } = "";
    public double SupplyVoltage { get; protected set; } // Versorgungsspannung
    public bool ReferencingIsMandatory   // gibt an, ob eine Referenzierung vor der ersten Bewegung des Roboters notwendig ist
    {
        get { return m_bReferencingIsMandatory; }
        set { m_bReferencingIsMandatory = value; }
    }
    private bool m_bReferencingIsMandatory = true;

    /// <summary>
    /// Liefert/Setzt alle AxisModul Objekte des Haupt-Acheisansteuerungsmoduls (Motor). 
    /// <para>Muss in der Protokoll-Implementierung der konkreten Schnittstelle beim Initializieren angelegt werden.</para>
    /// </summary>
    /// <remarks>
    /// Threadsicherer Zugriff auf die Liste erfolgt über die Methode RobotStatus(). 
    /// <para>Direkter Durchgriff auf eine unter RobotAxes zurückgegebene Liste kann zu Fehlern führen, wenn zur gleichen Zeit 
    /// noch andere Module/Threads auf diese Liste zugreifen.</para>
    /// </remarks>
    public List<AxisModule> RobotAxes
    {
        get //vw938
        {
            m_modulesLock.EnterReadLock();
            try
            {
                return new List<AxisModule>(RobotAxesUnsafe);
            }
            finally
            {
                m_modulesLock.ExitReadLock();
            }
        }
        set
        {
            m_modulesLock.EnterWriteLock();
            try
            {
                RobotAxesUnsafe.Clear();
                RobotAxesUnsafe.AddRange(value);
            }
            finally { m_modulesLock.ExitWriteLock(); }
        }
    }

    /// <summary>
    /// Liefert/Setzt alle AxisModul Objekte für den Anbau (Extern). 
    /// <para>Muss in der Protokoll-Implementierung der konkreten Schnittstelle beim Initializieren angelegt werden.</para>
    /// </summary>
    /// <remarks>
    /// Threadsicherer Zugriff auf die Liste erfolgt über die Methode RobotStatus(). 
    /// <para>Direkter Durchgriff auf eine unter RobotAxes zurückgegebene Liste kann zu Fehlern führen, wenn zur gleichen Zeit 
    /// noch andere Module/Threads auf diese Liste zugreifen.</para>
    /// </remarks>
    public List<AxisModule> ExternalAxes
    {
        get //vw938
        {
            m_modulesLock.EnterReadLock();
            try
            {
                return new List<AxisModule>(ExternalAxesUnsafe);
            }
            finally
            {
                m_modulesLock.ExitReadLock();
            }
        }
        set
        {
            m_modulesLock.EnterWriteLock();
            try
            {
                ExternalAxesUnsafe.Clear();
                ExternalAxesUnsafe.AddRange(value);
            }
            finally { m_modulesLock.ExitWriteLock(); }
        }
    }

    /// <summary>
    /// Liefert/Setzt alle AxisModul Objekte der Werkzeugachsen 
    /// <para>Muss in der Protokoll-Implementierung der konkreten Schnittstelle beim Initializieren angelegt werden.</para>
    /// </summary>
    /// <remarks>
    /// Threadsicherer Zugriff auf die Liste erfolgt über die Methode RobotStatus(). 
    /// <para>Direkter Durchgriff auf eine unter RobotAxes zurückgegebene Liste kann zu Fehlern führen, wenn zur gleichen Zeit 
    /// noch andere Module/Threads auf diese Liste zugreifen.</para>
    /// </remarks>
    public List<AxisModule> ToolAxes
    {
        get //vw938
        {
            m_modulesLock.EnterReadLock();
            try
            {
                return new List<AxisModule>(ToolAxesUnsafe);
            }
            finally
            {
                m_modulesLock.ExitReadLock();
            }
        }
        set
        {
            m_modulesLock.EnterWriteLock();
            try
            {
                ToolAxesUnsafe.Clear();
                ToolAxesUnsafe.AddRange(value);
            }
            finally { m_modulesLock.ExitWriteLock(); }
        }
    }

    /// <summary>
    /// Liefert/Setzt alle AxisModul Objekte für die Plattform (z.B Drehtisch, Schienensystem) 
    /// <para>Muss in der Protokoll-Implementierung der konkreten Schnittstelle beim Initializieren angelegt werden.</para>
    /// </summary>
    /// <remarks>
    /// Threadsicherer Zugriff auf die Liste erfolgt über die Methode RobotStatus(). 
    /// <para>Direkter Durchgriff auf eine unter RobotAxes zurückgegebene Liste kann zu Fehlern führen, wenn zur gleichen Zeit 
    /// noch andere Module/Threads auf diese Liste zugreifen.</para>
    /// </remarks>
    public List<AxisModule> PlatformAxes
    {
        get //vw938
        {
            m_modulesLock.EnterReadLock();
            try
            {
                return new List<AxisModule>(PlatformAxesUnsafe);
            }
            finally
            {
                m_modulesLock.ExitReadLock();
            }
        }
        set //vw938
        {
            m_modulesLock.EnterWriteLock();
            try
            {
                PlatformAxesUnsafe.Clear();
                PlatformAxesUnsafe.AddRange(value);
            }
            finally { m_modulesLock.ExitWriteLock(); }
        }
    }

    /// <summary>
    /// Liefert/Setzt alle DigitalIO Module. 
    /// <para>Muss in der Protokoll-Implementierung der konkreten Schnittstelle beim Initializieren angelegt werden.</para>
    /// </summary>
    /// <remarks>
    /// Threadsicherer Zugriff auf die Liste erfolgt über die Methode RobotStatus(). 
    /// <para>Direkter Durchgriff auf eine unter RobotAxes zurückgegebene Liste kann zu Fehlern führen, wenn zur gleichen Zeit 
    /// noch andere Module/Threads auf diese Liste zugreifen.</para>
    /// </remarks>
    public List<DigitalIOModule> DigitalIOModules
    {
        get //vw938
        {
            m_modulesLock.EnterReadLock();
            try
            {
                return new List<DigitalIOModule>(DigitalIOModuleUnsafe);
            }
            finally
            {
                m_modulesLock.ExitReadLock();
            }
        }
        set
        {
            m_modulesLock.EnterWriteLock();
            try
            {
                DigitalIOModuleUnsafe.Clear();
                DigitalIOModuleUnsafe.AddRange(value);
            }
            finally { m_modulesLock.ExitWriteLock(); }
        }
    }


    /// <summary>
    /// Combining axes
    /// </summary>
    public List<AxisModule> AllAxes
    {
        get
        {
            m_modulesLock.EnterReadLock();
            try
            {
                List<AxisModule> ret = new();
                ret.AddRange(RobotAxesUnsafe);
                ret.AddRange(ExternalAxesUnsafe);
                ret.AddRange(ToolAxesUnsafe);
                ret.AddRange(PlatformAxesUnsafe);
                return ret;

            }
            finally { m_modulesLock.ExitReadLock(); }
        }
    }


    public List<HardwareModule> AllModules
    {
        get
        {
            m_modulesLock.EnterReadLock();
            try
            {
                List<HardwareModule> ret = new();
                ret.AddRange(RobotAxesUnsafe);
                ret.AddRange(ExternalAxesUnsafe);
                ret.AddRange(ToolAxesUnsafe);
                ret.AddRange(PlatformAxesUnsafe);
                ret.AddRange(DigitalIOModuleUnsafe);
                return ret;
            }
            finally { m_modulesLock.ExitReadLock(); }
        }
    }

    public int AllAxesCount
    {
        get
        {
            m_modulesLock.EnterReadLock();
            try
            {
                return RobotAxesUnsafe.Count + ExternalAxesUnsafe.Count + ToolAxesUnsafe.Count + PlatformAxesUnsafe.Count;
            }
            finally { m_modulesLock.ExitReadLock(); }
        }
    }

    public int AllModulesCount
    {
        get
        {
            m_modulesLock.EnterReadLock();
            try
            {
                return RobotAxesUnsafe.Count + ExternalAxesUnsafe.Count + ToolAxesUnsafe.Count + PlatformAxesUnsafe.Count + DigitalIOModuleUnsafe.Count;
            }
            finally { m_modulesLock.ExitReadLock(); }
        }
    }

    /// <summary>
    /// Gibt an, ob Statusdaten vom Roboter empfangen wurden (bzw. verbunden wurde)
    /// </summary>
    public bool HasReceivedStatus => (string.IsNullOrEmpty(ErrorShort) == false);

    /// <summary>
    /// Liefert eine Kurzbeschreibung des Fehlers als formatierter String
    /// </summary>
    public string ErrorShort { get; protected set; } = "";
    #endregion

    #region Internal datatypes
    protected readonly System.Threading.ReaderWriterLockSlim m_modulesLock = new();       //vw938: object with ReaderWriterLockSlim

    protected readonly List<AxisModule> RobotAxesUnsafe = new List<AxisModule>();
    protected readonly List<AxisModule> ExternalAxesUnsafe = new List<AxisModule>();
    protected readonly List<AxisModule> ToolAxesUnsafe = new List<AxisModule>();
    protected readonly List<AxisModule> PlatformAxesUnsafe = new List<AxisModule>();
    protected readonly List<DigitalIOModule> DigitalIOModuleUnsafe = new List<DigitalIOModule>();

    private readonly Dictionary<int, ModuleIdentifier> FoundModules = new Dictionary<int, ModuleIdentifier>();

    public class ModuleIdentifier
    {
        public string FirmwareVersionString
        {
            get
            {
                string fixVersion = (FirmwareVersion.Item3 != -1) ? $".{FirmwareVersion.Item3:D2}" : "";
                return $"v{FirmwareVersion.Item1:D2}.{FirmwareVersion.Item2:D2}{fixVersion}";
            }
        }
        public int canId = -1;
        public (int, int, int) FirmwareVersion = (-1, -1, -1);
        public int HardwareIdentification = -1;

        public ModuleIdentifier() { }
        public ModuleIdentifier(int CanId, int verMajor = -1, int verMinor = -1, int verFix = -1, int hardwareId = -1)
        {
            canId = CanId;
            FirmwareVersion = (verMajor, verMinor, verFix);
            HardwareIdentification = hardwareId;
        }
        public static (int, int, int) ParseVersion(uint fwVersionUint)
        {

            int major = (int)((fwVersionUint >> 16) & 0xFF);
            int minor = (int)((fwVersionUint >> 8) & 0xFF);
            int fix = (int)(fwVersionUint & 0xFF);

            return (major, minor, fix);
        }
    }

    public enum AxisType
    {
        Robot = 0,
        External = 1,
        Tool = 2,
        Platform = 3
    }

    #endregion

    #region Constructors

    protected HardwareProtocol()
    {

    }


    public static readonly int MaxRobotAxisCount = 6;
    public static readonly int MaxExternalAxisCount = 10;  // max. 10 Achsen für den Anbau erlaubt
    public static readonly int MaxToolAxisCount = 3;  // max. 3 Achsen für das Werkzeug erlaubt
    public static readonly int MaxPlatformAxisCount = 4;  // max. 4 Achsen für die Plattform erlaubt
    public static readonly int MaxDigitalIOModulesCount = 10;

    //----------------------- abstract interface for a concreate implementation of the control protocoll
    public virtual void Init(String? name, string? type, string? filename)
    {
    }

    public virtual void InitPlatform(int cnt, int[]? CANids, bool flagVelMode, double[]? gearScales,
                                                                double tempScale, double tempZero)
    {
    }
    public virtual void Disconnect(bool bJoin)
    {
    }

    public virtual void ResetError()
    {
    }

    /// <summary>
    /// does a homingrun on all axis
    /// </summary>
    public virtual void ReferenceJoints()
    {
    }

    /// <summary>
    /// does a homingrun on the specified robot, external or platform axis
    /// </summary>
    public virtual void ReferenceSingleJoint(AxisType type, int nr)
    {
    }

    public virtual void EnableMotor(Boolean enable)
    {
    }

    public virtual bool IsMotorsEnabled
    {
        get
        {
            foreach (HardwareModule module in AllModules)
            {
                if (module.ErrorCode != 0)
                    return false;
            }
            return true;
        }
    }

    public virtual void RestartModules()
    {
    }

    // run this command every few sec
    public virtual void GetJoints(ref double[] jointValues)
    {
    }


    public virtual void GetJointsPlatform(ref double[] platformValues)
    {
    }


    public virtual void GetGripperPos(ref double[] gripperValues)
    {
    }

    public virtual bool IsConnected
    {
        get;
        protected set;
    }


    public virtual void SetFirmwareParameters(string? file)
    {
    }

    public virtual string GetFirmwareParameters(string? file, bool flagMsgBox, out AmpParameterSet[] parameters)
    {
        parameters = new AmpParameterSet[0];
        return "na";
    }

    public virtual void SendCANMessage(int id, Byte[] data, int length)
    {
    }


    public virtual void FlushCANDevice()
    {
    }

    public virtual void GetLastCANMessage(int id, ref Byte[] data, ref int nrOfBytes, ref long time)
    {
    }

    protected void OnParameterFileWritten(string? filename)
    {
        ParameterFileWritten?.Invoke(filename);
    }

    protected void OnParameterFileError(string? filename, string? errorMsg)
    {
        ParameterFileError?.Invoke(filename, errorMsg);
    }

    #endregion

    #region Methods

    private void OnCanWriteMessageReceived(int id, int length, byte[] data, long time)
    {
        const byte PING_REPLY = 0x01;

        //check for received startup message ID 1: Ping message


        if (data[0] == PING_REPLY && data[1] == 0x02 && data[2] == 0x03 && data[3] == 0x04)
        {
            int canId = id - 2;
            (int, int, int) fwVersion = ModuleIdentifier.ParseVersion(fwVersionUint: ((uint)data[6] << 16 | (uint)data[7] << 8));
            fwVersion.Item3 = -1;//heueristic to say that we didnt receive the fix version.
            int hardwareID = (int)data[5];
            ModuleIdentifier ret = new ModuleIdentifier();

            lock (FoundModules)
            {
                if (FoundModules.ContainsKey(canId) == false)
                {
                    ret.canId = canId;
                    ret.HardwareIdentification = hardwareID;
                    ret.FirmwareVersion = fwVersion;
                    ret.FirmwareVersion.Item3 = -1;
                    FoundModules[canId] = ret;
                }
                else
                {
                    ret = FoundModules[canId];
                }
            }
            log.InfoFormat($"Startup message from Module at ID 0x{ret.canId.ToString("X2")}: HW:{ret.HardwareIdentification},  FW:{ret.FirmwareVersionString}");

            // Check if firmware version has changed
            if (ret.FirmwareVersion.Item1 != fwVersion.Item1 || ret.FirmwareVersion.Item2 != fwVersion.Item2)
            {
                log.InfoFormat(string.Format($"Firmware of Module at ID 0x{ret.canId:X2} changed. Prevously: {ret.FirmwareVersionString} Now: v{fwVersion.Item1:D2}.{fwVersion.Item2:D2}.x"));
            }

        }
    }

    //attempts to get the firmware version from the respective module ring buffer
    // due to the asynchronous nature of CAN, this may take multiple calls to GetModuleIdentifier

    public bool GetModuleIdentifier(int moduleCanId, ref ModuleIdentifier ret)
    {
        if (!IsConnected)
        {
            log.ErrorFormat("No Connection while trying to get module identifier for ID 0x{0}", moduleCanId.ToString("X2"));
            return false;
        }

        bool known;
        lock (FoundModules) known = FoundModules.ContainsKey(moduleCanId);
        if (known == false)
        {
            CanMessageReceived += OnCanWriteMessageReceived; // check the recieved data for the firmware version
            try
            {
                WaitMS(100);
                FlushCANDevice();
                WaitMS(50);
                byte[]? data = new byte[] { 0x1, 0xCC, 0, 0, 0, 0, 0, 0 };
                SendCANMessage(moduleCanId, data, 2);
                for (int i = 0; i < 10; i++)
                {
                    lock (FoundModules)
                    {
                        if (FoundModules.ContainsKey(moduleCanId) == true)
                        {
                            ret = FoundModules[moduleCanId];
                            return true;
                        }
                    }
                    WaitMS(100);
                }
            }
            finally { CanMessageReceived -= OnCanWriteMessageReceived; }
        }

        lock (FoundModules)
        {
            if (FoundModules.ContainsKey(moduleCanId) == true)
            {
                ret = FoundModules[moduleCanId];
                return true;
            }
        }
        return false;
    }



    public bool TestCANModuleConnection(int moduleCanId)
    {
        //dont do anything if we have no connection

        ModuleIdentifier ret = new ModuleIdentifier();
        return GetModuleIdentifier(moduleCanId, ref ret);
    }



    private void WaitMS(long ms)
    {
        System.Threading.Thread.Sleep(TimeSpan.FromMilliseconds(ms));
    }


    #endregion

    #region Logging
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    #endregion
}
