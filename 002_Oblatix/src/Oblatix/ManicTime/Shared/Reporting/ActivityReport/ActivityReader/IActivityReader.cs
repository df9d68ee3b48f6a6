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

/// <summary>Translate asks for translated names of built-in groups; this server stores none, so names are returned as stored.</summary>
public record CreateActivityBatchOptions
{
	public static CreateActivityBatchOptions Default { get; } = new();

	public bool Translate { get; init; }
}

/// <summary>Translate asks for translated names of built-in groups; this server stores none, so names are returned as stored.</summary>
public record GetUpdatesOptions
{
	public static GetUpdatesOptions Default { get; } = new();

	public bool Translate { get; init; }
}

public class ActivityReaderResult
{
	public IReadOnlyDictionary<int, ActivityReportActivity> Activities { get; init; } = new Dictionary<int, ActivityReportActivity>();
	public IReadOnlyDictionary<int, ActivityReportGroup> Groups { get; init; } = new Dictionary<int, ActivityReportGroup>();
	public IReadOnlyDictionary<int, ActivityReportGroupList> GroupLists { get; init; } = new Dictionary<int, ActivityReportGroupList>();
	public IReadOnlyDictionary<int, ActivityReportFolder> Folders { get; init; } = new Dictionary<int, ActivityReportFolder>();
}

public class ActivityReaderUpdatesResult
{
	public IReadOnlyDictionary<int, ActivityReportActivity> CreatedOrUpdatedActivities { get; init; } = new Dictionary<int, ActivityReportActivity>();
	public IReadOnlyDictionary<int, ActivityReportGroup> CreatedOrUpdatedGroups { get; init; } = new Dictionary<int, ActivityReportGroup>();
	public IReadOnlyDictionary<int, ActivityReportGroupList> CreatedOrUpdatedGroupLists { get; init; } = new Dictionary<int, ActivityReportGroupList>();
	public IReadOnlyDictionary<int, ActivityReportFolder> CreatedOrUpdatedFolders { get; init; } = new Dictionary<int, ActivityReportFolder>();
	public int[] DeletedActivityIds { get; init; } = Array.Empty<int>();
	public int[] DeletedGroupIds { get; init; } = Array.Empty<int>();
	public int[] DeletedGroupListIds { get; init; } = Array.Empty<int>();
	public int[] DeletedFolderIds { get; init; } = Array.Empty<int>();
}
