using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// The static-file root, set from the settings before the host is built.
/// </summary>
public static class FileServer
{
	public static string WebRootPath { get; private set; } = Path.Combine(AppContext.BaseDirectory, "wwwroot");

	public static void Initialize(GlobalAppSettings appSettings)
	{
		WebRootPath = Path.GetFullPath(appSettings.GetSnapshot().Get<string>("WebRootDir") ?? "wwwroot", AppContext.BaseDirectory);
	}
}
