using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>Reads activities, with their groups, group lists and folders, from timelines' reports.</summary>
public interface IActivityReader
{
	/// <summary>The activities the query selects, with Group, its Folder and GroupList resolved.</summary>
	IAsyncEnumerable<ActivityReportActivity> GetAsync(GetActivitiesQuery query, CancellationToken cancellationToken);

	/// <summary>The activities the query selects, plus every group, group list and folder they reference.</summary>
	Task<ActivityReaderResult> GetBatchAsync(GetActivitiesQuery query, CreateActivityBatchOptions options, CancellationToken cancellationToken);

	/// <summary>
	/// The entities whose last change lies after UpdatedAfter and up to UpdatedTo: activities that
	/// overlap From..To as created or updated, those deleted or now outside the range as deleted.
	/// </summary>
	Task<ActivityReaderUpdatesResult> GetUpdatesAsync(GetUpdatesQuery query, GetUpdatesOptions options, CancellationToken cancellationToken);
}

/// <summary>Which activities to read.</summary>
public abstract record GetActivitiesQuery
{
	private GetActivitiesQuery()
	{
	}

	/// <summary>
	/// The activities of these timelines that overlap From..To (local times); with GroupKeys, only
	/// those whose group has one of these keys.
	/// </summary>
	public sealed record General(string[] TimelineKeys, DateTimeSeconds From, DateTimeSeconds To, string[]? GroupKeys = null) : GetActivitiesQuery;

	/// <summary>The Count most recently created activities of the timeline.</summary>
	public sealed record LastCreated(string TimelineKey, int Count) : GetActivitiesQuery;

	public sealed record ByActivityId(string TimelineKey, int[] ActivityIds) : GetActivitiesQuery;
}

/// <summary>
/// With IncludeReferencedEntities, the groups, group lists and folders that changed activities
/// reference are returned as well, changed or not.
/// </summary>
public record GetUpdatesQuery(string TimelineKey, RandomSequence UpdatedAfter, RandomSequence UpdatedTo, DateTimeSeconds From, DateTimeSeconds To, bool IncludeReferencedEntities);

/// <summary>Translate asks for translated built-in group names; this server has none, so names come as stored.</summary>
public record CreateActivityBatchOptions
{
	public static CreateActivityBatchOptions Default { get; } = new();

	public bool Translate { get; init; }
}

/// <summary>As CreateActivityBatchOptions.</summary>
public record GetUpdatesOptions
{
	public static GetUpdatesOptions Default { get; } = new();

	public bool Translate { get; init; }
}

public class ActivityReaderResult
{
	public Dictionary<int, ActivityReportActivity> Activities { get; init; } = new();
	public Dictionary<int, ActivityReportGroup> Groups { get; init; } = new();
	public Dictionary<int, ActivityReportGroupList> GroupLists { get; init; } = new();
	public Dictionary<int, ActivityReportFolder> Folders { get; init; } = new();
}

public class ActivityReaderUpdatesResult
{
	public Dictionary<int, ActivityReportActivity> CreatedOrUpdatedActivities { get; init; } = new();
	public Dictionary<int, ActivityReportGroup> CreatedOrUpdatedGroups { get; init; } = new();
	public Dictionary<int, ActivityReportGroupList> CreatedOrUpdatedGroupLists { get; init; } = new();
	public Dictionary<int, ActivityReportFolder> CreatedOrUpdatedFolders { get; init; } = new();
	public int[] DeletedActivityIds { get; init; } = [];
	public int[] DeletedGroupIds { get; init; } = [];
	public int[] DeletedGroupListIds { get; init; } = [];
	public int[] DeletedFolderIds { get; init; } = [];
}
