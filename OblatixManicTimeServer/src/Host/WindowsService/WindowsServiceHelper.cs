using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Host.WindowsService;

public static class WindowsServiceHelper
{
	public const string ServiceName = "ManicTimeServer";

	/// <summary>
	/// A service starts in the system folder; the settings file path is already absolute, so only
	/// the data and logs folders are checked for being reachable.
	/// </summary>
	public static void Initialize(GlobalAppSettings appSettings)
	{
		var snapshot = appSettings.GetSnapshot();
		Directory.CreateDirectory(snapshot.DataDir());
		Directory.CreateDirectory(snapshot.LogsDir());
	}
}
