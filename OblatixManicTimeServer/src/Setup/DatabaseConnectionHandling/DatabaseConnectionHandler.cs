using Oblatix.ManicTime.Server.Setup.DatabaseHandling;

namespace Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;

/// <summary>
/// Takes the database provider chosen in setup and names the next setup page.
/// </summary>
public class DatabaseConnectionHandler
{
	private readonly SettingsFileUpdater _settingsFileUpdater;

	public DatabaseConnectionHandler(SettingsFileUpdater settingsFileUpdater)
	{
		_settingsFileUpdater = settingsFileUpdater;
	}

	/// <summary>
	/// SQLite keeps its files in the data folder, so it is stored at once and setup ends at the
	/// index. A database server (new or existing databases alike) needs the connection strings first.
	/// </summary>
	public Task<string> HandleDatabaseProviderSelectedAndGetNavigationUrlAsync(string provider, bool createNewDatabase)
	{
		if (provider != "SQLite")
			return Task.FromResult(Urls.ConnectionStrings(provider));
		_settingsFileUpdater.SetDatabase(provider);
		return Task.FromResult(Urls.Index());
	}
}
