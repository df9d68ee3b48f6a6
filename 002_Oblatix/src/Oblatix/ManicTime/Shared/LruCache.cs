namespace Oblatix.ManicTime.Shared;

/// <summary>
/// A thread-safe cache of at most maxSize entries that drops the least recently used entry when
/// full; an entry older than itemMaxAge is not returned and is removed by CollectGarbage.
/// </summary>
public class LruCache<TKey, TValue> where TKey : notnull
{
	private readonly int _maxSize;
	private readonly TimeSpan _itemMaxAge;
	private readonly Dictionary<TKey, LinkedListNode<(TKey Key, TValue Value, DateTime AddedUtc)>> _nodes = new();
	private readonly LinkedList<(TKey Key, TValue Value, DateTime AddedUtc)> _recentFirst = new();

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
			lock (_nodes)
			{
				return _nodes.Count;
			}
		}
	}

	public bool TryGetValue(TKey key, out TValue value)
	{
		lock (_nodes)
		{
			if (_nodes.TryGetValue(key, out var node) && !IsExpired(node.Value.AddedUtc))
			{
				_recentFirst.Remove(node);
				_recentFirst.AddFirst(node);
				value = node.Value.Value;
				return true;
			}

			value = default!;
			return false;
		}
	}

	/// <summary>Adds the entry, replacing an entry with the same key.</summary>
	public void Add(TKey key, TValue value)
	{
		lock (_nodes)
		{
			Remove(key);
			_nodes[key] = _recentFirst.AddFirst((key, value, DateTime.UtcNow));
			if (_nodes.Count > _maxSize)
			{
				Remove(_recentFirst.Last!.Value.Key);
			}
		}
	}

	/// <summary>Removes the expired entries.</summary>
	public void CollectGarbage()
	{
		lock (_nodes)
		{
			foreach (var entry in _recentFirst.Where(e => IsExpired(e.AddedUtc)).ToArray())
			{
				Remove(entry.Key);
			}
		}
	}

	private void Remove(TKey key)
	{
		if (_nodes.Remove(key, out var node))
		{
			_recentFirst.Remove(node);
		}
	}

	private bool IsExpired(DateTime addedUtc) => DateTime.UtcNow - addedUtc > _itemMaxAge;
}
