using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// The stored timelines and their change logs. Callers that change a timeline hold its lock from
/// TimelineLockService; a write from an out-of-date Timeline throws ConcurrencyException.
/// </summary>
public interface ITimelineService
{
	Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default);

	/// <summary>The timelines of every owner.</summary>
	Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken);

	/// <summary>
	/// Creates the timeline. An empty TimelineKey or PublishKey gets a new key, and a timeline
	/// without Source gets an empty change log. A used timeline key throws ConcurrencyException.
	/// </summary>
	Task<Timeline> CreateTimelineAsync(Timeline timeline, CancellationToken cancellationToken);

	Task<Timeline> SetPropertyUpdatesAsync(Timeline timeline, TimelinePropertyUpdates updates, CancellationToken cancellationToken);

	/// <summary>
	/// Appends the changes to the timeline's change log and applies them to its report, so reads
	/// that follow see them. Returns the timeline with its new last change id.
	/// </summary>
	Task<Timeline> AppendChangesAsync(ChangeSet changes, CancellationToken cancellationToken);

	/// <summary>The timeline's change log, in order.</summary>
	Task<Change[]> GetChangesAsync(Timeline timeline, CancellationToken cancellationToken);

	/// <summary>Deletes the timeline, its change log and its report; a missing timeline is skipped.</summary>
	Task DeleteTimelineAsync(string timelineKey, string reason, CancellationToken cancellationToken = default);
}
