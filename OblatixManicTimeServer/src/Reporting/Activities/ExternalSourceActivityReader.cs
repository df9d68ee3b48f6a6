/*
 * Finds the external source reader registered under a timeline's Source name and asks it for the
 * activities and groups in a time range.
 */
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;

namespace Oblatix.ManicTime.Server.Reporting.Activities;

public class ExternalSourceActivityReader
{
	private readonly TimelineSourceRegistry _timelineSourceRegistry;
	private readonly ILogger<ExternalSourceActivityReader> _logger;

	public ExternalSourceActivityReader(TimelineSourceRegistry timelineSourceRegistry, ILogger<ExternalSourceActivityReader> logger)
	{
		_timelineSourceRegistry = timelineSourceRegistry;
		_logger = logger;
	}

	public Task<ExternalSourceActivityReaderResult> GetActivitiesAsync(Timeline timeline, DateTimeSeconds fromTime, DateTimeSeconds toTime,
		CancellationToken cancellationToken = default)
	{
		// Only timelines with a Source are accepted; locally stored ones are read by
		// LocalActivityReader.
		if (timeline.Source == null)
		{
			throw new ArgumentException("Timeline is not external source timeline");
		}

		IExternalSourceActivityReader? externalSource = _timelineSourceRegistry.GetExternalSourceActivityReader(timeline.Source.Name);

		if (externalSource == null)
		{
			// An unregistered source name is logged and answered with an empty result, no
			// activities and no groups, instead of an exception.
			_logger.LogError("External timeline source " + timeline.Source.Name + " not found");
			return Task.FromResult(new ExternalSourceActivityReaderResult(new Dictionary<string, ExternalSourceActivity>(), new Dictionary<string, ExternalSourceGroup>()));
		}

		// The source's task is returned directly, so its exceptions reach the awaiting caller.
		return externalSource.GetActivitiesAsync(timeline, fromTime, toTime, cancellationToken);
	}
}
