namespace Oblatix.ManicTime.Shared.Databases.Sql;

/// <summary>
/// The names of the two databases, as shown to the administrator who creates them.
/// </summary>
public static class DatabaseTypeFullName
{
	public const string CyveTorCore = "ServerCore";
	public const string CyveTorReports = "ServerReports";
}
