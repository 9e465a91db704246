// Stand-in for MelnoTec.Common.Logging and AppTraceListener (maker's logging library): writes timestamped lines to a daily log file.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace MelnoTec.Common
{
	/// <summary>
	/// Each entry holds the local time to the millisecond, the managed thread id, the level and an
	/// optional source, followed by the formatted text, and every Exception among the arguments is
	/// added on the lines after it. AppendLine serializes writes under one lock, creates the folder
	/// and swallows IO and access errors, so a failed write is silently lost. AppTraceListener
	/// sends both Write and WriteLine to the same AppendLine, using a daily file name from
	/// GetLogFileName.
	/// </summary>
	public static class Logging
	{
		private static readonly object s_lock = new object();
		private static string s_dir;

		/// <summary>Folder of the log files; default: the application's folder in the roaming profile.</summary>
		public static string LogDirectory
		{
			get => s_dir ?? (s_dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), UtilityFunctions.ApplicationCompany, UtilityFunctions.ApplicationProduct));
			set => s_dir = value;
		}

		/// <summary>Full name of today's log file.</summary>
		public static string LogFile => Path.Combine(LogDirectory, "Log_" + DateTime.Now.ToString("yyyyMMdd") + ".log");

		public static void WriteDebug(string text, params object[] args) => Write("DEBUG", null, text, args);
		public static void WriteInfo(string text, params object[] args) => Write("INFO", null, text, args);
		public static void WriteWarn(string text, params object[] args) => Write("WARN", null, text, args);
		public static void WriteError(string text, params object[] args) => Write("ERROR", null, text, args);
		public static void WriteException(Exception ex) => Write("ERROR", null, ex?.ToString(), null);
		public static void WriteWarnException(Exception ex) => Write("WARN", null, ex?.ToString(), null);
		public static void WriteInfoWithSource(string source, string text) => Write("INFO", source, text, null);
		public static void WriteErrorWithSource(string source, string text) => Write("ERROR", source, text, null);
		public static void WriteExceptionWithSource(string source, Exception ex) => Write("ERROR", source, ex?.ToString(), null);

		private static void Write(string level, string source, string text, object[] args)
		{
			var sb = new StringBuilder();
			sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" [").Append(System.Threading.Thread.CurrentThread.ManagedThreadId).Append("] ").Append(level).Append(' ');
			if (!string.IsNullOrEmpty(source))
				sb.Append('(').Append(source).Append(") ");
			sb.Append(tr.Format(text, args));
			if (args != null)
				foreach (var ex in args.OfType<Exception>())
					sb.Append(Environment.NewLine).Append(ex);
			AppendLine(LogFile, sb.ToString());
		}

		internal static void AppendLine(string file, string line)
		{
			lock (s_lock)
			{
				try
				{
					Directory.CreateDirectory(Path.GetDirectoryName(file));
					File.AppendAllText(file, line + Environment.NewLine, Encoding.UTF8);
				}
				catch (IOException) { }
				catch (UnauthorizedAccessException) { }
			}
		}
	}

	/// <summary>Trace listener writing the trace output into a file of the log folder named by <see cref="GetLogFileName"/>.</summary>
	public class AppTraceListener : TraceListener
	{
		public AppTraceListener() { }

		public virtual string GetLogFileName(DateTime timestamp) => "Trace_" + timestamp.ToString("yyyyMMdd") + ".log";

		public override void Write(string message) => WriteLine(message);

		public override void WriteLine(string message)
		{
			var now = DateTime.Now;
			Logging.AppendLine(Path.Combine(Logging.LogDirectory, GetLogFileName(now)), now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message);
		}
	}
}
