/*
 * Appends timestamped lines to a log file next to the application through one shared instance.
 * Each call opens, appends and closes the file under a lock.
 */
using System;
using System.IO;

namespace MelviRix.Log
{
	public enum EventLogEntryType
	{
		SC_INFO,
		SC_ERROR,
		/// <summary>
		/// Error is an alias with the same value as SC_ERROR, so both print as the same name.
		/// </summary>
		Error = SC_ERROR
	}

	/// <summary>
	/// 日志输出: 带时间的一行追加到日志文件
	/// </summary>
	public class LogWriter
	{
		public static readonly LogWriter Instance = new LogWriter();

		public string FilePath { get; } = Path.Combine(AppContext.BaseDirectory, "MelviRix.log");

		public void WriteToLog(EventLogEntryType type, string message)
		{
			// The lock serializes writers within this process only.
			lock (this)
			{
				File.AppendAllText(FilePath, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, type, message, Environment.NewLine));
			}
		}
	}
}
