namespace Oblatix.ManicTime.Shared.Screenshots;

/// <summary>
/// The screenshot store used when the settings name none.
/// </summary>
public static class ScreenshotStorageConfigurationService
{
	public static string DefaultProviderName { get; set; } = "LocalDisk";
}
