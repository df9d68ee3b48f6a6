/*
 * Start and stop messages built in ToString, which ApplicationLog.WriteInfo(object) writes; the
 * start message adds version and OS.
 */
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Shared.Logging.LogEntries;

public class ApplicationStartLogEntry
{
	public override string ToString() =>
		$"Application started. Version: {SystemInfo.Current.ApplicationVersionString}, OS: {SystemInfo.Current.OperatingSystem}";
}

public class ApplicationStopLogEntry
{
	public override string ToString() => "Application stopped.";
}
