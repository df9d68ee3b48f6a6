using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;

/// <summary>
/// The deployment settings the obsolete setup page saves; the tracker gets them as CyveTorSettings.
/// </summary>
public class JsonDeploymentFile
{
	public PathsSettings? Paths { get; set; }
	public DatabaseSettings? Database { get; set; }
	public SettingsServer? Server { get; set; }
	public GeneralSettings General { get; set; } = new();
	public TrackingSettings Tracking { get; set; } = new();
	public PrivacyAndNotificationsSettings PrivacyAndNotifications { get; set; } = new();
	public ScreenshotsSettings Screenshots { get; set; } = new();
	public LicensingSettings Licensing { get; set; } = new();
	public AutomaticVersionCheckSettings AutomaticVersionCheck { get; set; } = new();

	public static CyveTorSettings CreateCyveTorSettingsFromJson(JsonDeploymentFile file)
	{
		return new CyveTorSettings
		{
			Upgrade = new CyveTorSettingsUpgrade { Check = file.AutomaticVersionCheck.Enabled },
			Paths = file.Paths,
			Database = file.Database,
			Server = file.Server,
			General = file.General,
			Tracking = file.Tracking,
			PrivacyAndNotifications = file.PrivacyAndNotifications,
			Screenshots = file.Screenshots,
			Licensing = file.Licensing,
		};
	}
}

public static class DeploymentFileValidation
{
	/// <summary>
	/// Throws when the file is missing or, with allSections, one of the sections the tracker
	/// settings are built from; a file read only for its stored passwords passes false.
	/// </summary>
	public static void AssertNotNull(JsonDeploymentFile file, bool allSections = true)
	{
		ArgumentNullException.ThrowIfNull(file);
		if (allSections && (file.General == null || file.Tracking == null || file.PrivacyAndNotifications == null
			|| file.Screenshots == null || file.Licensing == null || file.AutomaticVersionCheck == null))
			throw new InvalidOperationException("The deployment file misses a section.");
	}
}

public static class JsonDeploymentFileExtensions
{
	private const string DeploymentFileKey = "DeploymentFile";

	public static JsonDeploymentFile? GetDeploymentFile(this IGlobalAppSettingsSnapshot snapshot)
	{
		return snapshot.Get<JsonDeploymentFile>(DeploymentFileKey);
	}

	public static void SetDeploymentFile(this IGlobalAppSettingsUpdater updater, JsonDeploymentFile file)
	{
		updater.Set(DeploymentFileKey, file);
	}
}
