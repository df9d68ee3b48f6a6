using Oblatix.ManicTime.Shared.AsyncHelpers;

namespace Oblatix.ManicTime.Shared.Timelines.Locking;

/// <summary>
/// One lock per timeline key for everything that changes a timeline (appends, property updates,
/// deletes). Not reentrant. A wait longer than the timeout throws TimeoutException.
/// </summary>
public class TimelineLockService
{
	private readonly ITimelineService _timelineService;
	private readonly AsyncLockWithKey _locks = new(true);

	public TimelineLockService(ITimelineService timelineService)
	{
		_timelineService = timelineService;
	}

	public async Task<IDisposable> LockTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken = default)
	{
		using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
		timeoutSource.CancelAfter(timeout);
		try
		{
			return await _locks.LockAsync(timelineKey, timeoutSource.Token).ConfigureAwait(false);
		}
		catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
		{
			throw new TimeoutException($"Timeline {timelineKey} stayed locked for {timeout}.");
		}
	}

	/// <summary>Takes the lock, then reads the timeline; throws TimelineNotFoundException when it is missing.</summary>
	public async Task<SingleTimelineLock> LockAndGetTimelineForUpdateAsync(string timelineKey, TimeSpan timeout, CancellationToken cancellationToken)
	{
		var timelineLock = await LockTimelineForUpdateAsync(timelineKey, timeout, cancellationToken).ConfigureAwait(false);
		try
		{
			var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)
				?? throw new TimelineNotFoundException($"Timeline {timelineKey} not found.");
			return new SingleTimelineLock(timeline, timelineLock);
		}
		catch
		{
			timelineLock.Dispose();
			throw;
		}
	}
}

/// <summary>A held timeline lock with the timeline read under it; Dispose releases the lock.</summary>
public sealed class SingleTimelineLock : IDisposable
{
	private readonly IDisposable _lock;

	public SingleTimelineLock(Timeline timeline, IDisposable @lock)
	{
		Timeline = timeline;
		_lock = @lock;
	}

	public Timeline Timeline { get; }

	public void Dispose() => _lock.Dispose();
}

public class TimelineNotFoundException : Exception
{
	public TimelineNotFoundException(string message) : base(message) { }
}
