/*
 * Turns the stored report entities of the requested timelines into activities, together with their
 * groups, group lists and folders. Each call looks a timeline up by key, loads every entity of its
 * publish key, and wraps them in a ReportReader. The reader builds report objects on demand and
 * caches them for that call only. GetAsync streams activities timeline by timeline. GetBatchAsync
 * and GetUpdatesAsync collect them into dictionaries by id, along with what they reference.
 */
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;

/// <summary>
/// Reads activities from the reports of the timelines' publish keys, comparing times as local
/// times: an activity of 09:00-10:00 at its own offset lies in 09:00-10:00.
/// </summary>
public class ReportActivityReader : IActivityReader
{
	private readonly ITimelineService _timelineService;
	private readonly IActivityReportDatabase _activityReportDatabase;

	public ReportActivityReader(ITimelineService timelineService, IActivityReportDatabase activityReportDatabase)
	{
		_timelineService = timelineService;
		_activityReportDatabase = activityReportDatabase;
	}

	/// <summary>
	/// Yields timeline by timeline, in the order of the keys, using the order Select gives within
	/// each timeline. An unknown timeline throws only when the enumeration reaches it, after
	/// earlier timelines' activities were already yielded.
	/// </summary>
	public async IAsyncEnumerable<ActivityReportActivity> GetAsync(GetActivitiesQuery query, [EnumeratorCancellation] CancellationToken cancellationToken)
	{
		foreach (var timelineKey in GetTimelineKeys(query))
		{
			var reader = await GetReportReaderAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			foreach (var activity in reader.Select(query))
			{
				yield return activity;
			}
		}
	}

	/// <summary>
	/// An activity id met again in a later timeline replaces the earlier entry, because results are
	/// keyed by activity id.
	/// </summary>
	public async Task<ActivityReaderResult> GetBatchAsync(GetActivitiesQuery query, CreateActivityBatchOptions options, CancellationToken cancellationToken)
	{
		var result = new ActivityReaderResult();
		foreach (var timelineKey in GetTimelineKeys(query))
		{
			var reader = await GetReportReaderAsync(timelineKey, cancellationToken).ConfigureAwait(false);
			foreach (var activity in reader.Select(query))
			{
				result.Activities[activity.ActivityId] = activity;
				AddReferences(result, activity, reader);
			}
		}

		return result;
	}

	/// <summary>
	/// Takes entities whose change sequence is after UpdatedAfter and at most UpdatedTo; for
	/// example, after 10 up to 15 takes 11 through 15 and leaves out 10.
	/// </summary>
	public async Task<ActivityReaderUpdatesResult> GetUpdatesAsync(GetUpdatesQuery query, GetUpdatesOptions options, CancellationToken cancellationToken)
	{
		var reader = await GetReportReaderAsync(query.TimelineKey, cancellationToken).ConfigureAwait(false);
		var changed = reader.Entities.Entities
			.Where(e => e.ChangeId.Sequence > query.UpdatedAfter.Sequence && e.ChangeId.Sequence <= query.UpdatedTo.Sequence)
			.ToArray();

		var result = new ActivityReaderResult();
		// Deleted entities are never added here; they appear only in the deleted id lists below.
		foreach (var entity in changed.Where(e => !e.IsDeleted))
		{
			var id = entity.EntityId;
			switch (entity.EntityType)
			{
				// A changed activity is kept only if it overlaps [From, To) by local clock time.
				// One that moved out of the window stays out of the result and so is reported as
				// deleted.
				case ChangeEntityTypes.Activity when reader.Activity(entity) is var a && a.StartTime.DateTime < query.To.DateTime && a.EndTime.DateTime > query.From.DateTime:
					result.Activities[id] = a;
					break;
				// Changed groups, lists and folders are returned whatever the time window.
				case ChangeEntityTypes.Group:
					result.Groups[id] = reader.Group(id)!;
					break;
				case ChangeEntityTypes.GroupList:
					result.GroupLists[id] = reader.GroupList(id)!;
					break;
				case ChangeEntityTypes.Folder:
					result.Folders[id] = reader.Folder(id)!;
					break;
			}
		}

		// Adds the references of the kept activities even when those groups, lists or folders did
		// not change in the range.
		if (query.IncludeReferencedEntities)
		{
			result.Activities.Values.ToList().ForEach(a => AddReferences(result, a, reader));
		}

		// An id counts as deleted when it changed in the range but is not in the result. That
		// covers deleted entities and activities outside the window; referenced entities added
		// above count as live.
		int[] Deleted(string entityType, Func<int, bool> isLive) =>
			changed.Where(e => e.EntityType == entityType && !isLive(e.EntityId)).Select(e => e.EntityId).ToArray();

		return new ActivityReaderUpdatesResult
		{
			CreatedOrUpdatedActivities = result.Activities,
			CreatedOrUpdatedGroups = result.Groups,
			CreatedOrUpdatedGroupLists = result.GroupLists,
			CreatedOrUpdatedFolders = result.Folders,
			DeletedActivityIds = Deleted(ChangeEntityTypes.Activity, result.Activities.ContainsKey),
			DeletedGroupIds = Deleted(ChangeEntityTypes.Group, result.Groups.ContainsKey),
			DeletedGroupListIds = Deleted(ChangeEntityTypes.GroupList, result.GroupLists.ContainsKey),
			DeletedFolderIds = Deleted(ChangeEntityTypes.Folder, result.Folders.ContainsKey)
		};
	}

	/// <summary>
	/// A General query may span many timelines, while the other kinds name one. Any other query
	/// kind throws.
	/// </summary>
	private static string[] GetTimelineKeys(GetActivitiesQuery query) => query switch
	{
		GetActivitiesQuery.General general => general.TimelineKeys,
		GetActivitiesQuery.LastCreated lastCreated => new[] { lastCreated.TimelineKey },
		GetActivitiesQuery.ByActivityId byActivityId => new[] { byActivityId.TimelineKey },
		_ => throw new ArgumentOutOfRangeException(nameof(query))
	};

	/// <summary>
	/// Throws NotFoundException for an unknown timeline key. A new reader is built on every call,
	/// so its caches never outlive the call.
	/// </summary>
	private async Task<ReportReader> GetReportReaderAsync(string timelineKey, CancellationToken cancellationToken)
	{
		var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)
			?? throw new NotFoundException($"Timeline {timelineKey} not found.");
		var entities = await _activityReportDatabase.EntityReportDatabase.GetEntitiesAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);

		return new ReportReader(timelineKey, entities);
	}

	/// <summary>Adds the activity's group, group list, the list's groups and the groups' folders.</summary>
	private static void AddReferences(ActivityReaderResult result, ActivityReportActivity activity, ReportReader reader)
	{
		// The list's groups plus the activity's own group: list [3, 5] and group 7 give 3, 5, 7.
		// Ids whose group is not found give null, and OfType drops them.
		var groupIds = (activity.GroupList?.GroupIds ?? []).Append(activity.GroupId);
		foreach (var group in groupIds.Select(id => reader.Group(id)).OfType<ActivityReportGroup>())
		{
			// Keyed by id, so a group shared by several activities is stored once.
			result.Groups[group.GroupId] = group;
			if (group.Folder != null)
			{
				result.Folders[group.Folder.FolderId] = group.Folder;
			}
		}

		if (activity.GroupList != null)
		{
			result.GroupLists[activity.GroupList.GroupListId] = activity.GroupList;
		}
	}

	/// <summary>Builds the report objects of one timeline's entities; each group, group list and folder once.</summary>
	private sealed class ReportReader
	{
		private readonly string _timelineKey;
		/// <summary>
		/// Holds built objects by id, nulls included, so an id with no live entity is searched for
		/// only once per reader.
		/// </summary>
		private readonly Dictionary<int, ActivityReportGroup?> _groups = new();
		private readonly Dictionary<int, ActivityReportGroupList?> _groupLists = new();
		private readonly Dictionary<int, ActivityReportFolder?> _folders = new();

		public ReportReader(string timelineKey, ReportEntitySet entities)
		{
			_timelineKey = timelineKey;
			Entities = entities;
		}

		public ReportEntitySet Entities { get; }

		public IEnumerable<ActivityReportActivity> Select(GetActivitiesQuery query)
		{
			// Only live entities count here, although the set also holds deleted ones.
			var activities = Entities.GetLive(ChangeEntityTypes.Activity);
			// General keeps activities overlapping [From, To) by local clock time, so one ending
			// exactly at From is left out; it also keeps only the given group keys when a list is
			// set, sorted by start. LastCreated gives the Count newest by creation sequence,
			// newest first. ByActivityId gives the listed ids found live, in the set's order.
			return query switch
			{
				GetActivitiesQuery.General general => activities.Select(Activity)
					.Where(a => a.StartTime.DateTime < general.To.DateTime && a.EndTime.DateTime > general.From.DateTime)
					.Where(a => general.GroupKeys == null || general.GroupKeys.Contains(a.Group?.Key))
					.OrderBy(a => a.StartTime),
				GetActivitiesQuery.LastCreated lastCreated => activities.OrderByDescending(e => e.CreatedSequence).Take(lastCreated.Count).Select(Activity),
				GetActivitiesQuery.ByActivityId byActivityId => activities.Where(e => byActivityId.ActivityIds.Contains(e.EntityId)).Select(Activity),
				_ => throw new ArgumentOutOfRangeException(nameof(query))
			};
		}

		public ActivityReportActivity Activity(ReportEntity entity)
		{
			// Missing time values give default start and end. A missing group gives GroupId 0 and
			// a null Group.
			var values = entity.Values!;
			var timeInterval = ActivityTimeInterval.FromValues(values);
			var groupId = values.Get<int?>("groupId");
			var groupListId = values.Get<int?>("groupListId");

			return new ActivityReportActivity
			{
				ActivityId = entity.EntityId,
				TimelineKey = _timelineKey,
				Name = values.Get<string>("name"),
				Notes = values.Get<string>("notes"),
				StartTime = timeInterval?.Start ?? default,
				EndTime = timeInterval?.End ?? default,
				GroupId = groupId ?? 0,
				GroupListId = groupListId,
				Group = Group(groupId),
				GroupList = GroupList(groupListId),
				Values = values
			};
		}

		public ActivityReportGroup? Group(int? groupId)
		{
			return Get(_groups, ChangeEntityTypes.Group, groupId, (id, values) =>
			{
				// A group without a key is keyed by its name, and KeyHash is the hash of that key.
				var key = values.Get<string>("key") ?? values.Get<string>("name");
				var folderId = values.Get<int?>("folderId");
				return new ActivityReportGroup
				{
					GroupId = id,
					Name = values.Get<string>("name"),
					Color = values.Get<string>("color"),
					Key = key,
					KeyHash = HashHelper.GetHashAsBase32String(key ?? ""),
					FolderId = folderId,
					Folder = Folder(folderId),
					Values = values
				};
			});
		}

		public ActivityReportGroupList? GroupList(int? groupListId)
		{
			return Get(_groupLists, ChangeEntityTypes.GroupList, groupListId, (id, values) =>
				new ActivityReportGroupList { GroupListId = id, GroupIds = values.Get<int[]>("groupIds") ?? [], Values = values });
		}

		public ActivityReportFolder? Folder(int? folderId)
		{
			return Get(_folders, ChangeEntityTypes.Folder, folderId, (id, values) =>
				new ActivityReportFolder { FolderId = id, Name = values.Get<string>("name"), Values = values });
		}

		private T? Get<T>(Dictionary<int, T?> created, string entityType, int? entityId, Func<int, EntityValues, T> create) where T : class
		{
			// A null id returns null without touching the cache.
			if (entityId == null)
			{
				return null;
			}

			// Built on first request and cached; the cached value is null when no live entity has
			// that id.
			if (!created.TryGetValue(entityId.Value, out var result))
			{
				var entity = Entities.GetLive(entityType, entityId);
				created[entityId.Value] = result = entity == null ? null : create(entity.EntityId, entity.Values!);
			}

			return result;
		}
	}
}
