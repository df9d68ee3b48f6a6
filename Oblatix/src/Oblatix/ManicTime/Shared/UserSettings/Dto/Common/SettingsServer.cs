namespace Oblatix.ManicTime.Shared.UserSettings.Dto.Common;

/// <summary>
/// The server a tracker publishes to, with the timelines it publishes.
/// </summary>
public class SettingsServer
{
	public string? Url { get; set; }
	public string? Username { get; set; }
	public string? Password { get; set; }
	public SettingsServerTimelineDto[]? Timelines { get; set; }
	public bool PublishScreenshots { get; set; }
	public int? SyncInterval { get; set; }
	public ApproveTagsType ApproveTagsType { get; set; }

	/// <summary>
	/// The setup page's option for tags loaded from the server, by name ("automatic", "manual").
	/// </summary>
	public static ApproveTagsType ApprovedTagTypeMapper(string option)
	{
		return Enum.Parse<ApproveTagsType>(option, true);
	}
}

public enum ApproveTagsType
{
	None,
	Automatic,
	Manual
}

public class SettingsServerTimelineDto
{
	/// <summary>
	/// "server" for a timeline kept on the server, null for one kept on the computer.
	/// </summary>
	public string? Home { get; set; }
	public string? SchemaName { get; set; }
}
