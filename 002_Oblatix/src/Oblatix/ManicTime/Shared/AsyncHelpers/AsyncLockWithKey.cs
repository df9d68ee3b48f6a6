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
		SemaphoreSlim semaphore;
		lock (_locks)
		{
			var entry = _locks.TryGetValue(key, out var held) ? held : (Semaphore: new SemaphoreSlim(1, 1), Users: 0);
			_locks[key] = (entry.Semaphore, entry.Users + 1);
			semaphore = entry.Semaphore;
		}

		try
		{
			await semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
		}
		catch
		{
			Leave(key);
			throw;
		}

		return new Releaser(() =>
		{
			semaphore.Release();
			Leave(key);
		});
	}

	private void Leave(string key)
	{
		lock (_locks)
		{
			var entry = _locks[key];
			if (entry.Users == 1 && _removeUnusedKeys)
			{
				_locks.Remove(key);
			}
			else
			{
				_locks[key] = (entry.Semaphore, entry.Users - 1);
			}
		}
	}

	private sealed class Releaser : IDisposable
	{
		private Action? _release;

		public Releaser(Action release)
		{
			_release = release;
		}

		public void Dispose()
		{
			Interlocked.Exchange(ref _release, null)?.Invoke();
		}
	}
}
