namespace Oblatix.ManicTime.Shared.StartupServices;

public class StorageConfigurationStartupService
{
	public static string DefaultProviderName { get; set; } = "SQLite";
}
