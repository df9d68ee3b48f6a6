using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>
/// An activity of a report, with its group (and the group's folder) and group list resolved.
/// Values holds all stored values, including text data fields such as "notes" or "desktop".
/// </summary>
public class ActivityReportActivity
{
	public int ActivityId { get; set; }
	public string TimelineKey { get; set; } = "";
	public string? Name { get; set; }
	public string? Notes { get; set; }
	public DateTimeOffset StartTime { get; set; }
	public DateTimeOffset EndTime { get; set; }
	public int GroupId { get; set; }
	public int? GroupListId { get; set; }
	public ActivityReportGroup? Group { get; set; }
	public ActivityReportGroupList? GroupList { get; set; }
	public EntityValues? Values { get; set; }
}

/// <summary>A group of a report (an application, a document or site, Active/Away, a tag).</summary>
public class ActivityReportGroup
{
	public int GroupId { get; set; }
	public string? Name { get; set; }
	public string? Color { get; set; }
	/// <summary>The display key; the name when the group has none.</summary>
	public string? Key { get; set; }
	/// <summary>HashHelper.GetHashAsBase32String of Key.</summary>
	public string KeyHash { get; set; } = "";
	public int? FolderId { get; set; }
	public ActivityReportFolder? Folder { get; set; }
	public EntityValues? Values { get; set; }
}

/// <summary>A group list of a report: several groups on one activity.</summary>
public class ActivityReportGroupList
{
	public int GroupListId { get; set; }
	public int[] GroupIds { get; set; } = [];
	public EntityValues? Values { get; set; }
}

public class ActivityReportFolder
{
	public int FolderId { get; set; }
	public string? Name { get; set; }
	public EntityValues? Values { get; set; }
}

/// <summary>The all-time first activity start and last activity end of one timeline's report.</summary>
public record TimelineActivitySummary(string TimelinePublishKey, DateTimeSeconds FirstActivityStartTime, DateTimeSeconds LastActivityEndTime);
