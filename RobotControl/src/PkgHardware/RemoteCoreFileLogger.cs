/*
 * Writes the log lines streamed from one remote robot into a UTF-8 file under the user data
 * folder. Construction first deletes files dated more than a month back, and Start then opens a
 * new file named from the robot ID, name and connect time. Until Start succeeds, the header and
 * incoming lines are held in a bounded in-memory list. The first message after Start flushes that
 * list ahead of itself. After Dispose, new lines are buffered again and never written.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using RobotControl.Hardware;

namespace RobotControl.PkgHardware
{
	public class RemoteCoreFileLogger : IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Buffers all log entries that appear before this object is properly started.
		/// </summary>
		private readonly LinkedList<String> m_bufferedLines = new LinkedList<string>();
		/// <summary>
		/// Once the buffer reaches this count, further lines are dropped until a writer exists, and
		/// a SNIP marker later records the gap.
		/// </summary>
		private static readonly int BufferedLinesLimit = 1200;

		/// <summary>
		/// Directory where all log output is written to.
		/// </summary>
		public static String LogFileTargetPath { get { return Path.Combine(DataTypes.PathSingleton.Instance.UserDataDirectory, "RemoteLogs"); } }

		/// <summary>
		/// Absolute path of the log file.
		/// </summary>
		private String m_absoluteLogFile;

		/// <summary>
		/// Both are non-null only between a successful Start and Dispose; a null m_streamWriter is
		/// what sends messages into the buffer.
		/// </summary>
		private FileStream m_fileStream = null;
		private StreamWriter m_streamWriter = null;

		/// <summary>
		/// Initializes a new instance of this class.
		/// </summary>
		public RemoteCoreFileLogger()
		{
			CleanupFiles();
		}

		/// <summary>
		/// Call once per connection before any line can reach disk. Failures are rethrown with the
		/// target directory in the message and leave both writers null, so messages keep buffering.
		/// </summary>
		public void Start(String robotID, String robotName)
		{
			String logFileName = GenerateFileName(robotID, robotName);
			m_absoluteLogFile = Path.Combine(LogFileTargetPath, logFileName);

			if (!Directory.Exists(LogFileTargetPath))
			{
				try
				{
					Directory.CreateDirectory(LogFileTargetPath);
				}
				catch (Exception ex)
				{
					throw new Exception(String.Format("Failed to create log file directory \"{0}\": {1}", LogFileTargetPath, ex.Message), ex);
				}
			}
#pragma warning disable CA2000 // Dispose objects before losing scope
			try
			{
				// FileMode.CreateNew throws if a file of that name already exists, so an existing
				// dated log is never overwritten or appended to. The non-day-specific file used
				// without a robot name is appended to instead.
				m_fileStream = new FileStream(m_absoluteLogFile, String.IsNullOrEmpty(robotName) ? FileMode.Append : FileMode.CreateNew, FileAccess.Write);
				m_streamWriter = new StreamWriter(m_fileStream, Encoding.UTF8);
			}
			catch (Exception ex)
			{
				m_streamWriter?.Dispose();
				m_streamWriter = null;
				m_fileStream?.Dispose();
				m_fileStream = null;

				throw new Exception(String.Format("Failed to create log file writer for \"{0}\": {1}", LogFileTargetPath, ex.Message), ex);
			}
#pragma warning restore CA2000 // Dispose objects before losing scope
		}

		private static string GenerateFileName(String robotID, String robotName)
		{
			// Only the first eight characters of the ID are used, and an ID shorter than that
			// becomes noID.
			String robotIDShort = (robotID.Length < 8 ? "noID" : robotID.Substring(0, 8));

			if (String.IsNullOrEmpty(robotName))
			{
				//Write to a non-day-specific file when file is contiouus
				return robotIDShort;
			}
			else
			{
				// For ID 0123456789 and name Cell1 this gives 01234567_Cell1_ followed by the
				// local time as yyyy-MM-dd_HH-mm-ss and .log; CleanupFiles relies on the date
				// sitting between the last two underscores.
				return robotIDShort + "_" + robotName + "_" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss") + ".log";
			}
		}

		/// <summary>
		/// Appends the log header to the file. This should be the first thing written to it.
		/// </summary>
		public void WriteHeader(String address, String robotType, String robotName, String coreVersion)
		{
			// AddFirst puts the header ahead of any lines already buffered, ignores the buffer
			// limit, and reaches the file only when a message after Start flushes the buffer.
			m_bufferedLines.AddFirst("Remote robot log file" + Environment.NewLine +
				"Connect date: " + DateTime.Now.ToString("G") + Environment.NewLine +
				"Network address: " + address + Environment.NewLine +
				"Robot type: " + robotType + Environment.NewLine +
				"Robot name: " + robotName + Environment.NewLine +
				"Core version: " + coreVersion + Environment.NewLine +
				App.LoadString("SWNameShort") + " version: " + App.SWVersionMajorMinorPatch + Environment.NewLine +
				"================================");
		}

		/// <summary>
		/// Receivess a log message from the core process controller and writes it to the log file.
		/// </summary>
		public void OnLogMessageReceived(TimeSpan timeStamp, CoreProcessController.LogEntry.Severity logLevel, String message)
		{
			// Whole hours are kept past 24, so 26 h 5 min 3.042 s prints as 26:05:03.042, followed
			// by a tab, the severity name, a colon, a tab and the message.
			String logLine = String.Format("{0:D2}:{1:D2}:{2:D2}.{3:D3}\t{4}:\t{5}",
				(int)timeStamp.TotalHours, timeStamp.Minutes, timeStamp.Seconds, timeStamp.Milliseconds, logLevel, message);

			if (m_streamWriter == null && m_bufferedLines.Count < BufferedLinesLimit)
			{
				m_bufferedLines.AddLast(logLine);
			}
			else if (m_streamWriter != null)
			{
				// The first write after Start flushes the buffer in order, header first. If the
				// limit was hit, it then adds the SNIP marker so the file shows where lines went
				// missing.
				if (m_bufferedLines.Count > 0)
				{
					foreach (String line in m_bufferedLines)
					{
						m_streamWriter.WriteLine(line);
					}
					if (m_bufferedLines.Count >= BufferedLinesLimit)
						m_streamWriter.WriteLine("SNIP - Lines are omitted since the log buffer reached its limit. You can find a complete log on the embedded control.");
					m_bufferedLines.Clear();
				}

				try
				{
					// AutoFlush is not set, so lines reach disk when the writer's buffer fills or
					// on Dispose.
					m_streamWriter.WriteLine(logLine);
				}
				catch (Exception ex)
				{
					log.ErrorFormat("Could not write line to remote core log file: {0}", ex.Message);
				}
			}
		}

		/// <summary>
		/// Deletes old files.
		/// </summary>
		private static void CleanupFiles()
		{
			if (Directory.Exists(LogFileTargetPath))
			{
				try
				{
					//Only keep the last month
					String dateLimit = DateTime.Now.AddMonths(-1).ToString("yyyy-MM-dd");

					foreach (String file in Directory.GetFiles(LogFileTargetPath))
					{
						// For a name such as 01234567_Cell1_ then date_time.log, the last
						// underscore precedes the time and the one before it precedes the date, so
						// the substring is the yyyy-MM-dd date. Searching from the end keeps this
						// working when the robot name contains underscores. Because that format
						// sorts like the calendar, a string comparison against the date one month
						// back finds the older files.
						int endOfPrefix = file.LastIndexOf('_');
						int startOfPrefix = -1;
						if (endOfPrefix > 0)
							startOfPrefix = file.LastIndexOf("_", endOfPrefix - 1);

						if (startOfPrefix > 0 || endOfPrefix > 0)
						{
							//                        _2012-09-14_ => 2012-09-14
							String datum = file.Substring(startOfPrefix + 1, endOfPrefix - startOfPrefix - 1);
							if (String.Compare(datum, dateLimit) < 0)
							{
								log.InfoFormat("Deleting old core log file \"{0}\"", file);
								try
								{
									File.Delete(file);
								}
								catch (Exception ex)
								{
									log.ErrorFormat("Could not delete core log file \"{0}\": {1}", file, ex.Message);
								}
							}
						}
					}
				}
				catch (Exception ex)
				{
					log.ErrorFormat("Error while deleting old log files: {0}", ex.Message);
				}
			}
		}

		#region IDisposable-Code
		private bool disposedValue;

		/// <summary>
		/// The disposedValue guard makes repeated calls do nothing, and the writer is disposed
		/// before the stream it wraps.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					// Der verwaltete Zustand (verwaltete Objekte) bereinigen
					m_streamWriter?.Dispose();
					m_streamWriter = null;
					m_fileStream?.Dispose();
					m_fileStream = null;
				}
				m_bufferedLines.Clear();

				disposedValue = true;
			}
		}

		public void Dispose()
		{
			Dispose(disposing: true);
			GC.SuppressFinalize(this);
		}
		#endregion
	}
}
