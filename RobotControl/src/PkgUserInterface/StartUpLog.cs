/*
 * A plain trace of the program's start-up steps in StartUp.log in the user data directory,
 * written line by line so that it survives a start that fails before the regular log is set up.
 * The file is started afresh by the first Write of each run; every line also goes to the log.
 */
using log4net;
using RobotControl.DataTypes;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace RobotControl.PkgUserInterface
{
    /// <summary>
    /// Start-up trace file.
    /// </summary>
    public class StartUpLog
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static StartUpLog Instance { get; } = new StartUpLog();

        private readonly object m_lock = new object();

        private readonly string m_fileName;

        private bool m_started;

        private StartUpLog()
        {
            m_fileName = Path.Combine(PathSingleton.Instance.UserDataDirectory, "StartUp.log");
        }

        /// <summary>
        /// Appends "time [source] message".
        /// </summary>
        public void Write(string source, string message)
        {
            string line = string.Format(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}", DateTime.Now, source, message);
            log.Debug(line);
            lock (m_lock)
            {
                try
                {
                    if (m_started)
                    {
                        File.AppendAllText(m_fileName, line + Environment.NewLine);
                    }
                    else
                    {
                        File.WriteAllText(m_fileName, line + Environment.NewLine);
                        m_started = true;
                    }
                }
                catch (Exception ex)
                {
                    log.WarnFormat("Could not write {0}: {1}", m_fileName, ex.Message);
                }
            }
        }
    }
}
