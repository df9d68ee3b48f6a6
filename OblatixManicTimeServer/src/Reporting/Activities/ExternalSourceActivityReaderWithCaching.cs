/*
 * Routes external source reads through the generic ActivityReaderWithCaching, built around
 * ExternalSourceActivityReader.GetActivitiesAsync.
 */
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;

namespace Oblatix.ManicTime.Server.Reporting.Activities;

public class ExternalSourceActivityReaderWithCaching
{
	private readonly ActivityReaderWithCaching<ExternalSourceActivityReaderResult> _reader;

	public ExternalSourceActivityReaderWithCaching(ExternalSourceActivityReader externalSourceActivityReader)
	{
		// The method group becomes the wrapper's loader delegate; it takes no cache id, which
		// stays with the wrapper.
		_reader = new ActivityReaderWithCaching<ExternalSourceActivityReaderResult>(externalSourceActivityReader.GetActivitiesAsync);
	}

	public async Task<ExternalSourceActivityReaderResult> GetActivitiesAsync(Timeline timeline, DateTimeSeconds fromTime, DateTimeSeconds toTime, string cacheId,
		CancellationToken cancellationToken = default)
	{
		// Timeline, range, cache id and token are handed unchanged to the wrapper.
		return await _reader.GetActivitiesAsync(timeline, fromTime, toTime, cacheId, cancellationToken);
	}
}
