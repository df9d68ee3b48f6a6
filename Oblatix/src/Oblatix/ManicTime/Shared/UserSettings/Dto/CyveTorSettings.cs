/*
 * Plain settable classes mirroring the sections of the tracker settings file. Every section
 * reference is nullable, so a section missing from the input stays null rather than becoming an
 * empty object. Apart from ShowTrayIcon, every flag defaults to false and every number to zero.
 */
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

/// <summary>
/// The tracker settings file of the obsolete setup page (CyveTorSettings.xml): the sections of the
/// stored deployment file plus the upgrade check.
/// </summary>
public class CyveTorSettings
{
	public CyveTorSettingsUpgrade? Upgrade { get; set; }
	public PathsSettings? Paths { get; set; }
	public DatabaseSettings? Database { get; set; }
	public SettingsServer? Server { get; set; }
	public GeneralSettings? General { get; set; }
	public TrackingSettings? Tracking { get; set; }
	public PrivacyAndNotificationsSettings? PrivacyAndNotifications { get; set; }
	public ScreenshotsSettings? Screenshots { get; set; }
	public LicensingSettings? Licensing { get; set; }
}

public class CyveTorSettingsUpgrade
{
	public bool Check { get; set; }
}

public class PathsSettings
{
	public string? DataDir { get; set; }
}

public class DatabaseSettings
{
	public string? Password { get; set; }
}

public class GeneralSettings
{
	public bool AllowEdit { get; set; }
}

public class TrackingSettings
{
	public bool AllowOffTheRecord { get; set; }
	public bool TrackPrivateBrowsing { get; set; }
	public int AwayWhenInactiveFor { get; set; }
	public TrackingScheduleDto? Schedule { get; set; }
	public TrackingListsDto? TrackingLists { get; set; }
}

public class PrivacyAndNotificationsSettings
{
	/// <summary>
	/// Starts true, so input that leaves this value unset still shows the tray icon.
	/// </summary>
	public bool ShowTrayIcon { get; set; } = true;
	public bool ComingFromAwayNotification { get; set; }
}

public class ScreenshotsSettings
{
	public bool EnableScreenshots { get; set; }
}

/// <summary>
/// License: "name\nkey" or "trial".
/// </summary>
public class LicensingSettings
{
	public string? License { get; set; }
}

public class AutomaticVersionCheckSettings
{
	public bool Enabled { get; set; }
}
