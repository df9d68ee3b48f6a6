namespace Oblatix.ManicTime.Shared;

/// <summary>
/// A thread-safe cache of at most maxSize entries that drops the least recently used entry when
/// full; an entry older than itemMaxAge is not returned and is removed by CollectGarbage.
/// </summary>
public class LruCache<TKey, TValue> where TKey : notnull
{
	private readonly int _maxSize;
	private readonly TimeSpan _itemMaxAge;
	private readonly Dictionary<TKey, (TValue Value, DateTime AddedUtc, long LastUse)> _entries = new();
	private long _uses;

	public LruCache(int maxSize, TimeSpan itemMaxAge)
	{
		_maxSize = maxSize;
		_itemMaxAge = itemMaxAge;
	}

	/// <summary>The number of entries held.</summary>
	public int Count
	{
		get
		{
			lock (_entries)
			{
				return _entries.Count;
			}
		}
	}

	public bool TryGetValue(TKey key, out TValue value)
	{
		lock (_entries)
		{
			var found = _entries.TryGetValue(key, out var entry) && DateTime.UtcNow - entry.AddedUtc <= _itemMaxAge;
			if (found)
			{
				_entries[key] = entry with { LastUse = ++_uses };
			}

			value = found ? entry.Value : default!;
			return found;
		}
	}

	/// <summary>Adds the entry, replacing an entry with the same key.</summary>
	public void Add(TKey key, TValue value)
	{
		lock (_entries)
		{
			_entries[key] = (value, DateTime.UtcNow, ++_uses);
			if (_entries.Count > _maxSize)
			{
				_entries.Remove(_entries.MinBy(e => e.Value.LastUse).Key);
			}
		}
	}

	/// <summary>Removes the expired entries.</summary>
	public void CollectGarbage()
	{
		lock (_entries)
		{
			foreach (var key in _entries.Where(e => DateTime.UtcNow - e.Value.AddedUtc > _itemMaxAge).Select(e => e.Key).ToArray())
			{
				_entries.Remove(key);
			}
		}
	}
}
