using Oblatix.ManicTime.Server.Setup.DatabaseHandling;
using Oblatix.ManicTime.Shared.Databases;

namespace Oblatix.ManicTime.Server.Setup.DatabaseConnectionHandling;

public interface ISetupDatabaseServiceProvider
{
	/// <summary>
	/// True once the settings file names a database provider, that is, the server is set up.
	/// </summary>
	bool IsInitialized { get; }
}

public class SetupDatabaseServiceProvider : ISetupDatabaseServiceProvider
{
	private readonly SettingsFileUpdater _settingsFileUpdater;

	public SetupDatabaseServiceProvider(SettingsFileUpdater settingsFileUpdater)
	{
		_settingsFileUpdater = settingsFileUpdater;
	}

	public bool IsInitialized => _settingsFileUpdater.GetSnapshot().GetValue(ConnectionInfoSettingsExtensions.DatabaseProviderKey) != null;
}
