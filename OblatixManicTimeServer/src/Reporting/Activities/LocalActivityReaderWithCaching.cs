/*
 * Routes local timeline reads through the generic ActivityReaderWithCaching, built around
 * LocalActivityReader.GetActivitiesAsync.
 */
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Reporting.Activities;

public class LocalActivityReaderWithCaching
{
	private readonly ActivityReaderWithCaching<ActivityReportActivity[]> _reader;

	public LocalActivityReaderWithCaching(LocalActivityReader localActivityReader)
	{
		// The loader delegate has no cache id parameter; the cache id passed to GetActivitiesAsync
		// goes to the wrapper only.
		_reader = new ActivityReaderWithCaching<ActivityReportActivity[]>(localActivityReader.GetActivitiesAsync);
	}

	public async Task<ActivityReportActivity[]> GetActivitiesAsync(Timeline timeline, DateTimeSeconds fromTime, DateTimeSeconds toTime, string cacheId,
		CancellationToken cancellationToken = default)
	{
		return await _reader.GetActivitiesAsync(timeline, fromTime, toTime, cacheId, cancellationToken);
	}
}
