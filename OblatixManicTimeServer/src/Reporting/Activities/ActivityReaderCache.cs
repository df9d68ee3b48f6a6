/*
 * Memoizes asynchronous loads by string key, so that the same data is not loaded again within a
 * short window. GetAsync takes a per-key async lock before checking the LRU cache, so a concurrent
 * caller with the same key waits and then reads what the first caller stored instead of running
 * the loader again. Results and captured failures share one object-typed cache. After each lookup
 * a background collector is started if it is not already running; it purges expired entries and
 * stops once the cache is empty.
 */
using System.Runtime.ExceptionServices;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Server.Reporting.Activities;

/// <summary>
/// Holds each result for 10 seconds, up to 1000 entries. A failed load is cached as well and is
/// rethrown to every caller using that key until the entry expires; a cancelled load is not cached.
/// </summary>
public class ActivityReaderCache<T>
{
    private readonly LruCache<string, object>           _cache;
    private readonly ActivityReaderCacheGarbageCollector _garbageCollector;
    private readonly AsyncLockWithKey                   _cacheKeyLock = new(true);

    public ActivityReaderCache()
    {
        var cacheDuration = TimeSpan.FromSeconds(10);

        _cache = new LruCache<string, object>(maxSize: 1000, itemMaxAge: cacheDuration);

        _garbageCollector = new ActivityReaderCacheGarbageCollector(() =>
        {
            _cache.CollectGarbage();
            // Returning true once nothing is left tells the collector to stop rescheduling itself.
            return _cache.Count == 0;
        }, cacheDuration);
    }

    public async Task<T> GetAsync(string cacheKey, Func<Task<T>> getAsync, CancellationToken cancellationToken = default)
    {
        using var _ = await _cacheKeyLock.LockAsync(cacheKey, cancellationToken).ConfigureAwait(false);

        if (!_cache.TryGetValue(cacheKey, out var result))
        {
            try
            {
                result = await getAsync().ConfigureAwait(false);

                // A null result is turned into an exception here so the catch below caches it as a
                // failure like any other.
                if (result == null)
                {
                    throw new InvalidOperationException("Cannot store null value");
                }
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Capturing keeps the original stack trace, so each later caller that hits this
                // entry gets the loader's exception as first thrown.
                result = ExceptionDispatchInfo.Capture(e);
            }

            _cache.Add(cacheKey, result);
        }

        // This runs on hits as well as misses and does nothing if a collection loop is already
        // pending.
        _garbageCollector.EnsureStarted();

        if (result is ExceptionDispatchInfo edi)
        {
            edi.Throw();
        }

        return (T) result;
    }
}

public class ActivityReaderCacheGarbageCollector
{
    private readonly Func<bool>   _collectGarbage;
    private readonly TimeSpan    _delay;
    private          Task?       _garbageCollectorTask;
    private readonly object       _syncRoot = new();

    public ActivityReaderCacheGarbageCollector(Func<bool> collectGarbage, TimeSpan delay)
    {
        _collectGarbage = collectGarbage;
        _delay          = delay;
    }

    public void EnsureStarted()
    {
        lock (_syncRoot)
        {
            if (_garbageCollectorTask == null)
            {
                _garbageCollectorTask = StartWithDelay();
            }
        }
    }

    /// <summary>
    /// Waits one delay, then runs the callback under the same lock that EnsureStarted uses.
    /// EnsureStarted therefore sees either the pending loop or null and never starts a second loop.
    /// </summary>
    private async Task StartWithDelay()
    {
        await Task.Delay(_delay).ConfigureAwait(false);

        lock (_syncRoot)
        {
            var taskDone = _collectGarbage();

            // When the callback reports an empty cache the field is cleared, so the next
            // EnsureStarted begins a new loop. Otherwise another delayed round is chained.
            _garbageCollectorTask = taskDone ? null
                                             : StartWithDelay();
        }
    }
}
