/*
 * Decides which timelines a request may use and loads them. The key overload looks the timeline up
 * and hands it to the timeline overload, which runs these steps in order: a kind check, loading
 * the environment, an access assertion and, for published timelines, reading the report to work
 * out IsUpdating. Each check throws before the next step does any database work.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Timelines;

/// <summary>Which kinds of timeline a request accepts.</summary>
public enum IncludeTimelineSourceType
{
	/// <summary>
	/// All is matched by the switch's default arm, as is any value that has no arm of its own.
	/// </summary>
	All,
	WithPublicChangeLog,
	WithPublicChangeLogAndExternal
}

public static class IncludeTimelineSourceTypeExtensions
{
	/// <summary>
	/// For a timeline with a Source but no PublicChangeLog, WithPublicChangeLog gives false and
	/// WithPublicChangeLogAndExternal gives true.
	/// </summary>
	public static bool Includes(this IncludeTimelineSourceType includeType, Timeline timeline)
	{
		return includeType switch
		{
			IncludeTimelineSourceType.WithPublicChangeLog => timeline.PublicChangeLog != null,
			IncludeTimelineSourceType.WithPublicChangeLogAndExternal => timeline.PublicChangeLog != null || timeline.Source != null,
			_ => true
		};
	}
}

/// <summary>
/// A timeline read for a request, with its environment. IsUpdating: its report has not yet
/// applied the last change of its change log.
/// </summary>
public record TimelineHandlerResult(Timeline Timeline, TimelineEnvironment? TimelineEnvironment, bool IsUpdating)
{
	/// <summary>
	/// This lets callers write var (timeline, environment) = result and ignore IsUpdating; the
	/// record's own three-part Deconstruct is still available.
	/// </summary>
	public void Deconstruct(out Timeline timeline, out TimelineEnvironment? timelineEnvironment)
	{
		timeline = Timeline;
		timelineEnvironment = TimelineEnvironment;
	}
}

/// <summary>
/// Loads a timeline for a request: 404 when it is missing, 400 when it is not of the accepted
/// kind, 403 without the access asked for.
/// </summary>
public class TimelineHandlerHelper
{
	private readonly ITimelineService _timelineService;
	private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
	private readonly TimelineServiceHelper _timelineServiceHelper;
	private readonly IActivityReportDatabase _activityReportDatabase;

	public TimelineHandlerHelper(ITimelineService timelineService, TimelineEnvironmentDatabase timelineEnvironmentDatabase, TimelineServiceHelper timelineServiceHelper, IActivityReportDatabase activityReportDatabase)
	{
		_timelineService = timelineService;
		_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		_timelineServiceHelper = timelineServiceHelper;
		_activityReportDatabase = activityReportDatabase;
	}

	public async Task<TimelineHandlerResult> GetTimelineAsync(string timelineKey, TimelineAccessType accessType, IncludeTimelineSourceType includeType, CancellationToken cancellationToken)
	{
		// When the service returns null, NotFoundException is thrown.
		var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)
			?? throw new NotFoundException($"Timeline {timelineKey} not found.");

		return await GetTimelineAsync(timeline, accessType, includeType, cancellationToken).ConfigureAwait(false);
	}

	public async Task<TimelineHandlerResult> GetTimelineAsync(Timeline timeline, TimelineAccessType accessType, IncludeTimelineSourceType includeType, CancellationToken cancellationToken)
	{
		// This check needs no reads, so a timeline of the wrong kind fails before the environment
		// is loaded.
		if (!includeType.Includes(timeline))
		{
			throw new OperationValidationException($"Timeline {timeline.TimelineKey} is not of the kind {includeType}.");
		}

		var timelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken).ConfigureAwait(false);
		// Access is checked before the report is read, so callers without access learn nothing
		// about its state.
		await _timelineServiceHelper.AssertAccessToTimelineAsync(timeline, timelineEnvironment, accessType, cancellationToken).ConfigureAwait(false);

		// Timelines without a PublicChangeLog skip the report lookup and leave report null.
		var report = timeline.PublicChangeLog == null ? null : await _activityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken).ConfigureAwait(false);
		// A missing sequence on either side counts as 0. A report at 5 with a last change at 7
		// gives true; no report with a last change at 3 gives true; no last change gives false.
		var isUpdating = (report?.SubscriptionPosition.Sequence ?? 0) < (timeline.GetLastChangeId()?.Sequence ?? 0);

		return new TimelineHandlerResult(timeline, timelineEnvironment, isUpdating);
	}
}
