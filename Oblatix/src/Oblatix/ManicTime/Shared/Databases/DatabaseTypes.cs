using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;

namespace Oblatix.ManicTime.Shared.Databases;

public enum DatabaseTypes
{
	Core,
	Reports
}

/// <summary>
/// The database provider ("SQLite", "PostgreSql" or "MsSql") and the connection string of one
/// database; a null connection string means the default SQLite file in the data folder.
/// </summary>
public record ConnectionInfo(string Provider, string? ConnectionString);

public static class ConnectionInfoSettingsExtensions
{
	public const string DatabaseProviderKey = "DatabaseProvider";
	public const string ConnectionStringsKey = "ConnectionStrings";

	public static ConnectionInfo GetConnectionInfo(this IGlobalAppSettingsSnapshot snapshot, DatabaseTypes databaseType)
	{
		var connectionStrings = snapshot.GetValue(ConnectionStringsKey) as JObject;
		return new ConnectionInfo(
			snapshot.Get<string>(DatabaseProviderKey) ?? StorageConfigurationStartupService.DefaultProviderName,
			connectionStrings?.Value<string>(databaseType.ToString()));
	}
}
