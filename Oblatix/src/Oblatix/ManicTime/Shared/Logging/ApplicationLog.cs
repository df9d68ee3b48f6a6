/*
 * Appends timestamped, levelled lines to one log file whose path Initialize sets. Entries written
 * before that are silently dropped. Every write holds one lock, so lines from many threads never
 * interleave, and the folder is created again on each write.
 */
using System.Globalization;

namespace Oblatix.ManicTime.Shared.Logging;

/// <summary>
/// The application log file, ServerLog.txt in the logs folder; one line per entry.
/// </summary>
public static class ApplicationLog
{
	private static readonly object SyncRoot = new();
	private static string? _logFile;

	public static void Initialize(string logsDir)
	{
		lock (SyncRoot)
			_logFile = Path.Combine(logsDir, "ServerLog.txt");
	}

	public static void WriteInfo(object entry) => Write("INFO", entry.ToString());

	/// <summary>
	/// Invariant culture, so numbers and times in the text do not depend on the thread's culture.
	/// </summary>
	public static void WriteInfo(string format, params object[] args) => Write("INFO", string.Format(CultureInfo.InvariantCulture, format, args));

	public static void WriteWarning(string text) => Write("WARN", text);

	public static void WriteError(Exception ex) => Write("ERROR", ex.ToString());

	public static void WriteError(string text) => Write("ERROR", text);

	private static void Write(string level, string? text)
	{
		lock (SyncRoot)
		{
			if (_logFile == null)
				return;
			Directory.CreateDirectory(Path.GetDirectoryName(_logFile)!);
			// Local clock time with milliseconds, then level and text.
			File.AppendAllText(_logFile, $"{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} {level} {text}{Environment.NewLine}");
		}
	}
}
