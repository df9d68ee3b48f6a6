using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Databases;

namespace Oblatix.ManicTime.Server.Setup.DatabaseHandling;

/// <summary>
/// Reads and writes the JSON settings file in the program folder while the server is set up.
/// </summary>
public class SettingsFileUpdater
{
	private readonly GlobalAppSettings _appSettings;

	public SettingsFileUpdater(GlobalAppSettings appSettings)
	{
		_appSettings = appSettings;
	}

	/// <summary>
	/// The values of the settings file as it is now.
	/// </summary>
	public IGlobalAppSettingsSnapshot GetSnapshot() => new FileSnapshot(_appSettings.ReadSettingsFile());

	/// <summary>
	/// Stores the database provider and the connection strings of the two databases; without
	/// connection strings (SQLite in the data folder) any earlier ones are removed.
	/// </summary>
	public void SetDatabase(string provider, string? coreConnectionString = null, string? reportsConnectionString = null)
	{
		var settings = _appSettings.ReadSettingsFile();
		settings[ConnectionInfoSettingsExtensions.DatabaseProviderKey] = provider;
		settings.Remove(ConnectionInfoSettingsExtensions.ConnectionStringsKey);
		if (coreConnectionString != null || reportsConnectionString != null)
			settings[ConnectionInfoSettingsExtensions.ConnectionStringsKey] = new JObject
			{
				[nameof(DatabaseTypes.Core)] = coreConnectionString,
				[nameof(DatabaseTypes.Reports)] = reportsConnectionString
			};
		_appSettings.WriteSettingsFile(settings);
	}

	private record FileSnapshot(JObject Settings) : IGlobalAppSettingsSnapshot
	{
		public JToken? GetValue(string key) => Settings[key];
	}
}
