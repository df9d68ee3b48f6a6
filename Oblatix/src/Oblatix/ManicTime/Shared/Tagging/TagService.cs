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
using static Oblatix.ManicTime.Shared.Timelines.ChangeLogs.ChangeEntityTypes;

namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>A tag activity to save: a new one when ActivityId is null; one without TimeInterval is skipped.</summary>
public record TagActivityToSave(int? ActivityId, string Name, string? Notes, ActivityTimeInterval? TimeInterval);

/// <summary>The timeline after an edit, the changes it appended and the activities they created or changed.</summary>
public record TagEditResult(Timeline UpdatedTimeline, Change[] AddedChanges, ActivityReaderResult? ActivitiesAfterUpdate);

/// <summary>
/// Writes tag activities (name, notes, timeInterval, createdBy, groupListId) to a tag timeline's
/// change log; the group list holds one group (name, key: the lower-cased tag) per tag. Callers
/// hold the timeline's lock (TimelineLockService).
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

	/// <summary>Creates the activity (activityId null) or replaces its values; further intervals become new activities.</summary>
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
		if (entities.GetLive(Activity, activityId) != null)
		{
			changes.Delete(Activity, activityId, createdBy);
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

		// Groups by key and group lists by group ids.
		var ids = entities.GetLive(Group).Select(e => (Key: "group:" + e.Values!.Get<string>("key"), e.EntityId))
			.Concat(entities.GetLive(GroupList).Select(e => (Key: "list:" + string.Join(",", e.Values!.Get<int[]>("groupIds") ?? Array.Empty<int>()), e.EntityId)))
			.DistinctBy(e => e.Key).ToDictionary(e => e.Key, e => e.EntityId);
		int GetOrCreate(string entityType, string key, params KeyValuePair<string, object?>[] values) =>
			ids.TryGetValue(key, out var id) ? id : ids[key] = changes.Create(entityType, EntityValues.CreateNonNullValues(values), createdBy).EntityId;

		foreach (var activity in toSave)
		{
			var groupIds = TagUtil.GetTags(activity.Name)
				.Select(tag => GetOrCreate(Group, "group:" + tag.ToLowerInvariant(), new("name", tag), new("key", tag.ToLowerInvariant()))).Distinct().ToArray();
			int? groupListId = groupIds.Length == 0 ? null : GetOrCreate(GroupList, "list:" + string.Join(",", groupIds), new KeyValuePair<string, object?>("groupIds", groupIds));
			SaveActivity(changes, activity.ActivityId, EntityValues.CreateNonNullValues(new("name", activity.Name), new("notes", activity.Notes),
				activity.TimeInterval!.CreateFieldValue(), new("createdBy", createdBy), new("groupListId", groupListId)), createdBy);
		}

		return await AppendAsync(changes, cancellationToken).ConfigureAwait(false);
	}

	private async Task<TagEditResult> AppendAsync(ChangeSet changes, CancellationToken cancellationToken)
	{
		var timeline = await _timelineService.AppendChangesAsync(changes, cancellationToken).ConfigureAwait(false);
		var activityIds = changes.Changes.Where(c => c.EntityType == Activity && c.Values != null).Select(c => c.EntityId).Distinct().ToArray();
		var activitiesAfterUpdate = await _activityReader.GetBatchAsync(new GetActivitiesQuery.ByActivityId(timeline.TimelineKey, activityIds), CreateActivityBatchOptions.Default, cancellationToken).ConfigureAwait(false);

		return new TagEditResult(timeline, changes.Changes.ToArray(), activitiesAfterUpdate);
	}

	private static void SaveActivity(ChangeSet changes, int? activityId, EntityValues values, string? createdBy)
	{
		_ = activityId == null ? changes.Create(Activity, values, createdBy) : changes.Update(Activity, activityId.Value, values, createdBy);
	}

	/// <summary>Cuts the saved times out of the other activities, e.g. 9-12 cut by 10-11 gives 9-10 and 11-12.</summary>
	private static void CutExistingActivities(ReportEntitySet entities, ChangeSet changes, TagActivityToSave[] toSave, string? createdBy)
	{
		var cuts = toSave.Select(a => a.TimeInterval!).ToArray();
		foreach (var entity in entities.GetLive(Activity).Where(e => toSave.All(a => a.ActivityId != e.EntityId)).ToArray())
		{
			var interval = ActivityTimeInterval.FromValues(entity.Values);
			if (interval == null || !cuts.Any(c => c.Start < interval.End && c.End > interval.Start))
			{
				continue;
			}

			var parts = new[] { (Start: interval.Start, End: interval.End) };
			foreach (var cut in cuts)
			{
				parts = parts.SelectMany(p => new[] { (p.Start, p.End < cut.Start ? p.End : cut.Start), (p.Start > cut.End ? p.Start : cut.End.ToOffset(p.Start.Offset), p.End) }).Where(p => p.Item1 < p.Item2).ToArray();
			}

			var remaining = parts.Select(p => ActivityTimeInterval.CreateValidOrNull(p.Start, p.End)).OfType<ActivityTimeInterval>().ToArray();
			if (remaining.Length == 0)
			{
				changes.Delete(Activity, entity.EntityId, createdBy);
			}

			for (var i = 0; i < remaining.Length; i++)
			{
				SaveActivity(changes, i == 0 ? entity.EntityId : null, EntityValues.CreateNonNullValues(entity.Values!.ToJObject().Properties()
					.Select(p => new KeyValuePair<string, object?>(p.Name, p.Value)).Append(remaining[i].CreateFieldValue()).ToArray()), createdBy);
			}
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
