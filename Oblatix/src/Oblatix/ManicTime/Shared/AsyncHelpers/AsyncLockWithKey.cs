namespace Oblatix.ManicTime.Shared.AsyncHelpers;

/// <summary>
/// One async lock per key; not reentrant. With removeUnusedKeys, a key's semaphore is dropped when
/// nobody holds or waits for it.
/// </summary>
public class AsyncLockWithKey
{
	private readonly bool _removeUnusedKeys;
	private readonly Dictionary<string, (SemaphoreSlim Semaphore, int Users)> _locks = new();

	public AsyncLockWithKey(bool removeUnusedKeys)
	{
		_removeUnusedKeys = removeUnusedKeys;
	}

	public async Task<IDisposable> LockAsync(string key, CancellationToken cancellationToken = default)
	{
		var semaphore = CountUser(key, 1);
		try
		{
			await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
		}
		catch
		{
			CountUser(key, -1);
			throw;
		}

		return new Releaser(() =>
		{
			semaphore.Release();
			CountUser(key, -1);
		});
	}

	/// <summary>Counts a holder or waiter of the key in (+1) or out (-1); returns the key's semaphore.</summary>
	private SemaphoreSlim CountUser(string key, int change)
	{
		lock (_locks)
		{
			var entry = _locks.TryGetValue(key, out var held) ? held : (Semaphore: new SemaphoreSlim(1, 1), Users: 0);
			entry.Users += change;
			if (entry.Users == 0 && _removeUnusedKeys)
			{
				_locks.Remove(key);
			}
			else
			{
				_locks[key] = entry;
			}

			return entry.Semaphore;
		}
	}

	private sealed class Releaser(Action release) : IDisposable
	{
		private Action? _release = release;

		public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
	}
}
