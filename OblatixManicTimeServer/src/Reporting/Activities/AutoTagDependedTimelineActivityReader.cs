/*
 * Streams a timeline's activities as auto-tag source activities, whether the timeline is stored
 * locally or comes from an external source. Local timelines go through the cached local reader and
 * external ones through the cached external reader, with the cache id passed on to either. Each
 * activity is paired with an IAutoTagActivityReader that knows how to pull name, times, group and
 * color from that activity type. Errors from an external source end the sequence empty instead of
 * reaching the caller.
 */
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Shared.AutoTags.AutoTagFactory;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;

namespace Oblatix.ManicTime.Server.Reporting.Activities;

public class AutoTagDependedTimelineActivityReader
{
	private readonly LocalActivityReaderWithCaching _localActivityReader;
	private readonly ExternalSourceActivityReaderWithCaching _externalSourceActivityReader;
	private readonly ILogger<AutoTagDependedTimelineActivityReader> _logger;

	public AutoTagDependedTimelineActivityReader(LocalActivityReaderWithCaching localActivityReader, ExternalSourceActivityReaderWithCaching externalSourceActivityReader, ILogger<AutoTagDependedTimelineActivityReader> logger)
	{
		_localActivityReader = localActivityReader;
		_externalSourceActivityReader = externalSourceActivityReader;
		_logger = logger;
	}

	public async IAsyncEnumerable<IAutoTagSourceActivity> GetActivitiesAsync(Timeline timeline, DateTimeSeconds fromTime, DateTimeSeconds toTime, string? cacheId,
		[EnumeratorCancellation] CancellationToken cancellationToken = default)
	{
		// A null Source marks a locally stored timeline; its activities share the single
		// AutoTagActivityReportActivityReader instance.
		if (timeline.Source == null)
		{
			ActivityReportActivity[] activities = await _localActivityReader.GetActivitiesAsync(timeline, fromTime, toTime, cacheId, cancellationToken).ConfigureAwait(false);
			foreach (ActivityReportActivity localActivity in activities)
			{
				yield return AutoTagSourceActivity.Create(localActivity, AutoTagActivityReportActivityReader.Instance);
			}
		}
		else
		{
			ExternalSourceActivityReaderResult timelineResult;
			try
			{
				// The result is assigned inside try and yielded afterwards because C# forbids
				// yield return inside a try block that has a catch clause.
				timelineResult = await _externalSourceActivityReader.GetActivitiesAsync(timeline, fromTime, toTime, cacheId, cancellationToken).ConfigureAwait(false);
			}
			catch (Exception e)
			{
				_logger.LogError(e, "Error reading activities from external timeline source " + timeline.Source.Name);
				// Ends the enumeration with no items, so a failing source gives an empty sequence
				// rather than an exception.
				yield break;
			}
			// A reader is built per result, because external activities carry only a GroupId and
			// need this result's group dictionary to resolve it.
			AutoTagExternalSourceActivityReader autoTagExternalSourceActivityReader = new(timeline.TimelineKey, timelineResult.Groups);
			foreach (ExternalSourceActivity externalSourceActivity in timelineResult.Activities.Values)
			{
				yield return AutoTagSourceActivity.Create(externalSourceActivity, autoTagExternalSourceActivityReader);
			}
		}
	}
}
