/*
 * Stores timelines and their change logs in two cached document collections and keeps each
 * timeline's report in step through the entity report database. An append first updates the
 * Timeline document with the set's last change id and last entity id, then stores the set's
 * changes as one TimelineChanges document, then passes the timeline's full ordered change log to
 * the report kept under PublishKey. Reading changes gathers every TimelineChanges document owned
 * by the timeline key and sorts the changes by sequence. Configure must run before any other
 * method, since both collections stay null until then.
 */
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// Keeps the timelines as "Timeline" documents (key: timeline key, owner: owner id) and each
/// append of a change log as one "TimelineChanges" document owned by the timeline key, in the Core
/// database; reports are updated through IActivityReportDatabase.
/// </summary>
public class TimelineService : ITimelineService, IDocumentDatabase
{
	private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
	private readonly IActivityReportDatabase _activityReportDatabase;
	/// <summary>
	/// Both collections are set only in IDocumentDatabase.Configure; any service call made before
	/// it fails with a NullReferenceException.
	/// </summary>
	private DocumentDatabaseWithCaching<Timeline, int, Timeline> _timelines = null!;
	private DocumentDatabaseWithCaching<TimelineChanges, int, TimelineChanges> _changes = null!;

	public TimelineService(DocumentDatabaseWithCachingFactory documentDatabaseFactory, IActivityReportDatabase activityReportDatabase)
	{
		_documentDatabaseFactory = documentDatabaseFactory;
		_activityReportDatabase = activityReportDatabase;
	}

	public Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default)
	{
		return _timelines.GetByKeyAsync(timelineKey, cancellationToken);
	}

	public Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken)
	{
		return _timelines.GetAllAsync(cancellationToken);
	}

	public async Task<Timeline> CreateTimelineAsync(Timeline timeline, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("TimelineService.CreateTimeline");
		// Id 0 lets the store assign the auto-increment id, and an empty key gets a 32-character
		// hex GUID. A timeline with a Source always gets a null change log, even when one is
		// passed. Any other timeline keeps the given log or gets an empty one with no last change
		// id and last entity id 0.
		var newTimeline = timeline with
		{
			Id = 0,
			TimelineKey = timeline.TimelineKey.Length > 0 ? timeline.TimelineKey : Guid.NewGuid().ToString("N"),
			PublishKey = timeline.PublishKey.Length > 0 ? timeline.PublishKey : Guid.NewGuid().ToString("N"),
			PublicChangeLog = timeline.Source == null ? timeline.PublicChangeLog ?? new ChangeLog(null, 0) : null
		};

		// One command goes in, so Single expects exactly one stored timeline back.
		return (await _timelines.ExecuteBatchAsync(new[] { DocumentDatabaseBatchCommand.Create(newTimeline) }, cancellationToken).ConfigureAwait(false)).Single();
	}

	public async Task<Timeline> SetPropertyUpdatesAsync(Timeline timeline, TimelinePropertyUpdates updates, CancellationToken cancellationToken)
	{
		// Deletes are dropped first, then the Sets are appended, and the last entry per name wins.
		// So a set beats an existing property, and a name that is both deleted and set ends up
		// set. For example, {a=1, b=2} with Deletes [b] and Sets [a=3, c=4] gives {a=3, c=4}.
		var properties = timeline.Properties.Values
			.Where(p => updates.Deletes?.Contains(p.Name) != true)
			.Concat(updates.Sets)
			.GroupBy(p => p.Name)
			.ToDictionary(g => g.Key, g => g.Last());

		return (await _timelines.ExecuteBatchAsync(new[] { DocumentDatabaseBatchCommand.Update(timeline with { Properties = properties }) }, cancellationToken).ConfigureAwait(false)).Single();
	}

	public async Task<Timeline> AppendChangesAsync(ChangeSet changes, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("TimelineService.AppendChanges");
		var timeline = changes.Timeline;
		// An empty set writes nothing and returns the same instance, so the timeline's timestamp
		// does not move.
		if (changes.Changes.Count == 0)
		{
			return timeline;
		}

		// The timeline's document timestamp makes this update fail when another append came first,
		// before any change is stored.
		var updated = (await _timelines.ExecuteBatchAsync(new[]
		{
			DocumentDatabaseBatchCommand.Update(timeline with { PublicChangeLog = new ChangeLog(changes.LastChangeId, changes.LastEntityId) })
		}, cancellationToken).ConfigureAwait(false)).Single();

		// The document key reads Changes[0], so this write needs at least one change, which the
		// check above guarantees.
		await _changes.ExecuteBatchAsync(new[]
		{
			DocumentDatabaseBatchCommand.Create(new TimelineChanges { TimelineKey = timeline.TimelineKey, Changes = changes.Changes.ToArray() })
		}, cancellationToken).ConfigureAwait(false);

		// All changes after the report's position are applied, so a report left behind catches up.
		await _activityReportDatabase.EntityReportDatabase
			.ApplyChangesAsync(updated.PublishKey, await GetChangesAsync(updated, cancellationToken).ConfigureAwait(false), cancellationToken)
			.ConfigureAwait(false);

		// The returned timeline carries the new timestamp and change log. Callers must use it for
		// their next write, because the instance they passed in is now out of date.
		return updated;
	}

	public async Task<Change[]> GetChangesAsync(Timeline timeline, CancellationToken cancellationToken)
	{
		// The owner query returns one document per append. Flattening them and sorting by
		// ChangeId.Sequence restores log order across appends.
		return (await _changes.GetByOwnerAsync(timeline.TimelineKey, cancellationToken).ConfigureAwait(false))
			.SelectMany(c => c.Changes)
			.OrderBy(c => c.ChangeId.Sequence)
			.ToArray();
	}

	public async Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken = default)
	{
		var timeline = await GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);
		if (timeline == null)
		{
			return;
		}

		// Changes and the report are deleted only after the timeline document is gone. They are
		// found by timeline key and publish key, which were read first.
		await _timelines.ExecuteBatchAsync(new[] { DocumentDatabaseBatchCommand.Delete(timeline) }, cancellationToken).ConfigureAwait(false);
		var changes = await _changes.GetByOwnerAsync(timelineKey, cancellationToken).ConfigureAwait(false);
		await _changes.ExecuteBatchAsync(changes.Select(DocumentDatabaseBatchCommand.Delete).ToArray(), cancellationToken).ConfigureAwait(false);
		await _activityReportDatabase.EntityReportDatabase.DeleteReportAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);

		ApplicationLog.WriteInfo($"Timeline {timelineKey} deleted: {reason}");
	}

	void IDocumentDatabase.Configure()
	{
		// Timelines are owned by the owner id as text and keyed by timeline key. On each save, the
		// store derives the new timestamp text by parsing the current text and taking its Next.
		var timelineConfiguration = DocumentConfiguration.Create<Timeline>()
			.SetDocumentType("Timeline")
			.SetId(t => t.Id, isAutoIncrement: true)
			.SetComputedOwner(t => t.OwnerId.ToString())
			.SetComputedKey(t => t.TimelineKey)
			.SetComputedTimestamp(t => t.TimestampText, t => RandomSequence.Parse(t)!.Next().Format())
			.SetUpdatedUtcTime(t => t.UpdatedUtcTime);

		_timelines = _documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create(timelineConfiguration,
			d => d, Convert.ToInt32, t => t, Convert.ToString, t => t.Id, t => t.Timestamp, t => t.UpdatedUtcTime, TimeSpan.FromMinutes(5)));

		// The changes collection is owned by the timeline key, which both GetChangesAsync and
		// DeleteTimelineAsync query by. Its key is "{timelineKey}/{first change sequence}".
		var changesConfiguration = DocumentConfiguration.Create<TimelineChanges>()
			.SetDocumentType("TimelineChanges")
			.SetId(c => c.Id, isAutoIncrement: true)
			.SetComputedOwner(c => c.TimelineKey)
			.SetComputedKey(c => $"{c.TimelineKey}/{c.Changes[0].ChangeId.Sequence}");

		// Unlike timelines, change documents have no timestamp (null) and use DateTime.MinValue as
		// their update time.
		_changes = _documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create(changesConfiguration,
			d => d, Convert.ToInt32, c => c, Convert.ToString, c => c.Id, _ => null, _ => DateTime.MinValue, TimeSpan.FromMinutes(5)));
	}

	/// <summary>The changes of one append to a timeline's change log.</summary>
	public sealed record TimelineChanges
	{
		public int Id { get; init; }

		public string TimelineKey { get; init; } = "";

		public Change[] Changes { get; init; } = [];
	}
}
