using System.ComponentModel.DataAnnotations;
using Autofac;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>A tag activity to save: a new one when ActivityId is null; one without TimeInterval is skipped.</summary>
public record TagActivityToSave(int? ActivityId, string Name, string? Notes, ActivityTimeInterval? TimeInterval);

/// <summary>The timeline after an edit, the changes it appended and the activities they created or changed.</summary>
public record TagEditResult(Timeline UpdatedTimeline, Change[] AddedChanges, ActivityReaderResult? ActivitiesAfterUpdate);

/// <summary>
/// Writes tag activities to a tag timeline's change log. A tag activity has name, notes,
/// timeInterval, createdBy (when someone other than the owner edits) and groupListId: the list of
/// one group per tag of its name (group values name and key, the lower-cased tag), shared by all
/// activities with those tags. The caller holds the timeline's lock (TimelineLockService).
/// </summary>
public class TagService
{
	private readonly ITimelineService _timelineService;
	private readonly IActivityReportDatabase _activityReportDatabase;
	private readonly IActivityReader _activityReader;

	public TagService(ITimelineService timelineService, IActivityReportDatabase activityReportDatabase, IActivityReader activityReader)
	{
		_timelineService = timelineService;
		_activityReportDatabase = activityReportDatabase;
		_activityReader = activityReader;
	}

	/// <summary>
	/// Creates the activity (activityId null) or replaces its values; each further interval
	/// becomes a new activity with the same values. Other activities stay as they are.
	/// </summary>
	public Task<TagEditResult> SaveTagActivityAsync(Timeline timeline, Report? report, ActivityReaderResult existing, int? activityId, string name, string? notes,
		ActivityTimeInterval?[] timeIntervals, string? createdBy, CancellationToken cancellationToken)
	{
		var intervals = timeIntervals.OfType<ActivityTimeInterval>().ToArray();
		if (intervals.Length == 0)
		{
			throw new ValidationException("Invalid time interval.");
		}

		return SaveAsync(timeline, intervals.Select((t, i) => new TagActivityToSave(i == 0 ? activityId : null, name, notes, t)).ToArray(), TagMode.Merge, createdBy, cancellationToken);
	}

	/// <summary>Deletes the activity; nothing is appended (AddedChanges is empty) when the timeline has no such activity.</summary>
	public async Task<TagEditResult> DeleteTagActivityAsync(Timeline timeline, Report? report, int activityId, string? createdBy, CancellationToken cancellationToken)
	{
		var entities = await _activityReportDatabase.EntityReportDatabase.GetEntitiesAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
		var changes = new ChangeSet(timeline);
		if (entities.GetLive(ChangeEntityTypes.Activity, activityId) != null)
		{
			changes.Delete(ChangeEntityTypes.Activity, activityId, createdBy);
		}

		return await AppendAsync(changes, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Saves the activities; with TagMode.Overwrite other tag activities are first cut out of their time.</summary>
	public async Task<TagEditResult> SaveAsync(Timeline timeline, TagActivityToSave[] activities, TagMode tagMode, string? createdBy, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("TagService.Save");
		// Read again, so a timeline read before its lock was taken is not out of date.
		timeline = await _timelineService.GetTimelineAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false)
			?? throw new TimelineNotFoundException($"Timeline {timeline.TimelineKey} not found.");
		var entities = await _activityReportDatabase.EntityReportDatabase.GetEntitiesAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
		var changes = new ChangeSet(timeline);
		var toSave = activities.Where(a => a.TimeInterval != null).ToArray();

		if (tagMode == TagMode.Overwrite)
		{
			CutExistingActivities(entities, changes, toSave, createdBy);
		}

		var tagGroups = new TagGroups(entities, changes, createdBy);
		foreach (var activity in toSave)
		{
			var values = EntityValues.CreateNonNullValues(new("name", activity.Name), new("notes", activity.Notes), activity.TimeInterval!.CreateFieldValue(),
				new("createdBy", createdBy), new("groupListId", tagGroups.GetGroupListId(activity.Name)));
			if (activity.ActivityId is { } activityId)
			{
				changes.Update(ChangeEntityTypes.Activity, activityId, values, createdBy);
			}
			else
			{
				changes.Create(ChangeEntityTypes.Activity, values, createdBy);
			}
		}

		return await AppendAsync(changes, cancellationToken).ConfigureAwait(false);
	}

	private async Task<TagEditResult> AppendAsync(ChangeSet changes, CancellationToken cancellationToken)
	{
		var timeline = await _timelineService.AppendChangesAsync(changes, cancellationToken).ConfigureAwait(false);
		var activityIds = changes.Changes.Where(c => c.EntityType == ChangeEntityTypes.Activity && c.Values != null).Select(c => c.EntityId).Distinct().ToArray();
		var activitiesAfterUpdate = await _activityReader.GetBatchAsync(new GetActivitiesQuery.ByActivityId(timeline.TimelineKey, activityIds), CreateActivityBatchOptions.Default, cancellationToken).ConfigureAwait(false);

		return new TagEditResult(timeline, changes.Changes.ToArray(), activitiesAfterUpdate);
	}

	/// <summary>
	/// Cuts the time of the saved activities out of the other live activities: one that is fully
	/// covered is deleted, one that keeps a part is updated to it, and each further part becomes a
	/// new activity with the same values (e.g. 9-12 cut by 10-11 gives 9-10 and 11-12).
	/// </summary>
	private static void CutExistingActivities(ReportEntitySet entities, ChangeSet changes, TagActivityToSave[] toSave, string? createdBy)
	{
		var cuts = toSave.Select(a => a.TimeInterval!).ToArray();
		foreach (var entity in entities.GetLive(ChangeEntityTypes.Activity).Where(e => toSave.All(a => a.ActivityId != e.EntityId)).ToArray())
		{
			var interval = ActivityTimeInterval.FromValues(entity.Values);
			if (interval == null || !cuts.Any(c => c.Start < interval.End && c.End > interval.Start))
			{
				continue;
			}

			var parts = new[] { (Start: interval.Start, End: interval.End) };
			foreach (var cut in cuts)
			{
				parts = parts.SelectMany(p => new[] { (p.Start, p.End < cut.Start ? p.End : cut.Start), (p.Start > cut.End ? p.Start : cut.End.ToOffset(p.Start.Offset), p.End) }).ToArray();
			}

			var remaining = parts.Select(p => ActivityTimeInterval.CreateValidOrNull(p.Start, p.End)).OfType<ActivityTimeInterval>().ToArray();
			if (remaining.Length == 0)
			{
				changes.Delete(ChangeEntityTypes.Activity, entity.EntityId, createdBy);
			}

			for (var i = 0; i < remaining.Length; i++)
			{
				var values = EntityValues.CreateNonNullValues(entity.Values!.ToJObject().Properties().Select(p => new KeyValuePair<string, object?>(p.Name, p.Value))
					.Append(remaining[i].CreateFieldValue()).ToArray());
				if (i == 0)
				{
					changes.Update(ChangeEntityTypes.Activity, entity.EntityId, values, createdBy);
				}
				else
				{
					changes.Create(ChangeEntityTypes.Activity, values, createdBy);
				}
			}
		}
	}

	/// <summary>The groups (by key) and group lists (by group ids) of a timeline, creating those missing in the change set.</summary>
	private sealed class TagGroups
	{
		private readonly ChangeSet _changes;
		private readonly string? _createdBy;
		private readonly Dictionary<string, int> _groupIds;
		private readonly Dictionary<string, int> _groupListIds;

		public TagGroups(ReportEntitySet entities, ChangeSet changes, string? createdBy)
		{
			_changes = changes;
			_createdBy = createdBy;
			_groupIds = entities.GetLive(ChangeEntityTypes.Group).GroupBy(e => e.Values!.Get<string>("key") ?? "").ToDictionary(g => g.Key, g => g.First().EntityId);
			_groupListIds = entities.GetLive(ChangeEntityTypes.GroupList).GroupBy(e => string.Join(",", e.Values!.Get<int[]>("groupIds") ?? Array.Empty<int>()))
				.ToDictionary(g => g.Key, g => g.First().EntityId);
		}

		/// <summary>Null for a name without tags.</summary>
		public int? GetGroupListId(string name)
		{
			var groupIds = TagUtil.GetTags(name)
				.Select(tag => GetOrCreate(_groupIds, tag.ToLowerInvariant(), ChangeEntityTypes.Group, new("name", tag), new("key", tag.ToLowerInvariant())))
				.Distinct().ToArray();

			return groupIds.Length == 0 ? null : GetOrCreate(_groupListIds, string.Join(",", groupIds), ChangeEntityTypes.GroupList, new KeyValuePair<string, object?>("groupIds", groupIds));
		}

		private int GetOrCreate(Dictionary<string, int> ids, string key, string entityType, params KeyValuePair<string, object?>[] values)
		{
			if (!ids.TryGetValue(key, out var id))
			{
				ids[key] = id = _changes.Create(entityType, EntityValues.CreateNonNullValues(values), _createdBy).EntityId;
			}

			return id;
		}
	}
}

public class TaggingModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<TagService>().SingleInstance();
	}
}
