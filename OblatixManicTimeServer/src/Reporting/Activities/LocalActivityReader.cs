/*
 * Reads every activity of one locally stored timeline that overlaps a time range through
 * IActivityReader and collects them into an array.
 */
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.Reporting.Activities;

public class LocalActivityReader
{
	private readonly IActivityReader _activityReader;

	public LocalActivityReader(IActivityReader activityReader)
	{
		_activityReader = activityReader;
	}

	public async Task<ActivityReportActivity[]> GetActivitiesAsync(Timeline timeline, DateTimeSeconds fromTime, DateTimeSeconds toTime,
		CancellationToken cancellationToken = default)
	{
		// Auto-tag timelines, matched by schema type name, and timelines with an external Source
		// are refused with ArgumentException.
		if (timeline.Schema.Type.Name == ChangeLogSchemas.AutoTag.Type.Name)
		{
			throw new ArgumentException("Timeleline is AutoTag timeline");
		}

		if (timeline.Source != null)
		{
			throw new ArgumentException("Timeline is external source timeline");
		}

		// One timeline key and no group keys, so activities of every group in the range are
		// returned; ToArrayAsync buffers the whole stream before returning.
		return await _activityReader.GetAsync(
				new GetActivitiesQuery.General(new[] { timeline.TimelineKey }, fromTime, toTime),
				cancellationToken)
			.ToArrayAsync(cancellationToken)
			.ConfigureAwait(false);
	}
}
