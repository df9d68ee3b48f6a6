/*
 * Puts an ActivityReaderCache in front of an activity-loading delegate, but only when the caller
 * passes a cache id, which becomes part of the key together with the timeline and range.
 */
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Reporting.Activities;

public class ActivityReaderWithCaching<T>
{
    public delegate Task<T> GetActivitiesAsyncDelegate(Timeline timeline, DateTimeSeconds fromTime, DateTimeSeconds toTime, CancellationToken cancellationToken);

    private readonly GetActivitiesAsyncDelegate _getActivitiesAsync;
    private readonly ActivityReaderCache<T> _cache = new();

    public ActivityReaderWithCaching(GetActivitiesAsyncDelegate getActivitiesAsync)
    {
        _getActivitiesAsync = getActivitiesAsync;
    }

    public async Task<T> GetActivitiesAsync(Timeline timeline, DateTimeSeconds fromTime, DateTimeSeconds toTime, string? cacheId = null, CancellationToken cancellationToken = default)
    {
        // Without a cache id every call goes straight to the delegate and nothing is stored.
        if (cacheId == null)
        {
            return await _getActivitiesAsync(timeline, fromTime, toTime, cancellationToken).ConfigureAwait(false);
        }

        var cacheKey = ActivityReaderCacheKey.Format(timeline.TimelineKey, fromTime, toTime, cacheId);

        // The loader closes over this caller's token. Because the cache serializes loads per key,
        // only the caller that misses runs it. The cache belongs to this instance, so separate
        // wrappers never share entries.
        return await _cache.GetAsync(cacheKey, () => _getActivitiesAsync(timeline, fromTime, toTime, cancellationToken), cancellationToken).ConfigureAwait(false);
    }
}
