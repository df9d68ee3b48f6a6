namespace Oblatix.ManicTime.Server.Resources;

/// <summary>
/// One legacy publish: the schema name, optionally the device, and the folders, groups, group lists
/// and activities to create or update, each under the client's own id.
/// </summary>
public class ActivityUpdatesResource
{
	public string SchemaName { get; set; } = "";
	public string? EnvironmentId { get; set; }
	public string? DeviceName { get; set; }
	public FolderResource[] Folders { get; set; } = [];
	public GroupResource[] Groups { get; set; } = [];
	public GroupListResource[] GroupLists { get; set; } = [];
	public ActivityResource[] Activities { get; set; } = [];
}

public class FolderResource
{
	public string FolderId { get; set; } = "";
	public string? DisplayName { get; set; }
	public string? Color { get; set; }
	public string? DisplayKey { get; set; }
}

/// <summary>A group (an application, a document or site, Active/Away); TextData is legacy XML text data.</summary>
public class GroupResource
{
	public string GroupId { get; set; } = "";
	public string? DisplayName { get; set; }
	public string? Color { get; set; }
	public bool SkipColor { get; set; }
	public byte[]? Icon16 { get; set; }
	public byte[]? Icon32 { get; set; }
	public string? FolderId { get; set; }
	public string TextData { get; set; } = "";
	public string? DisplayKey { get; set; }
}

/// <summary>Several groups on one activity, e.g. the tags of a tag combination.</summary>
public class GroupListResource
{
	public string GroupListId { get; set; } = "";
	public string? Color { get; set; }
	public string[] GroupIds { get; set; } = [];
}

public class ActivityResource
{
	public string ActivityId { get; set; } = "";
	public string? DisplayName { get; set; }
	public string? GroupId { get; set; }
	public string? GroupListId { get; set; }
	public bool? IsActive { get; set; }
	public DateTimeOffset StartTime { get; set; }
	public DateTimeOffset EndTime { get; set; }
	public string TextData { get; set; } = "";
}
