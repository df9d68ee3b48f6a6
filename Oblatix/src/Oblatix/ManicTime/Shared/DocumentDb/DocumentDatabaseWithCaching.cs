/*
 * Keeps all documents of one type in memory as entities, keyed by their id string, and writes
 * changes through the document store. Reads go through GetEntriesAsync, which reloads under the
 * lock only when the copy is missing or older than the refresh period. ExecuteBatchAsync applies
 * commands to a copy of the entries inside one transaction and swaps the copy in only after
 * commit, so a batch that throws leaves both the table and the memory copy as they were. Each
 * stored document passes through deserialization and CreateEntity before callers see it.
 */
using System.Globalization;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// The documents of one type, held in memory: read from the documents table on first use and again
/// once the refresh period has passed. Changes go through batches, each written in one transaction
/// in the order given, after which the memory copy takes them over.
/// </summary>
public class DocumentDatabaseWithCaching<TEntity, TId, TDocument>
	where TEntity : class
	where TDocument : class
{
	/// <summary>
	/// The sequence start that a create feeds to NextTimestamp, computed once per closed type.
	/// </summary>
	private static readonly string InitialTimestamp = new RandomSequence(0, 0).Format();

	private readonly DocumentStore _store;
	private readonly DocumentDatabaseWithCachingConfiguration<TEntity, TId, TDocument> _configuration;
	/// <summary>
	/// Serializes batches and reloads; reads of a fresh copy do not take it.
	/// </summary>
	private readonly AsyncLock _lock = new();
	private Dictionary<string, Entry>? _entries;
	private DateTime _loadedUtcTime;

	internal DocumentDatabaseWithCaching(DocumentStore store, DocumentDatabaseWithCachingConfiguration<TEntity, TId, TDocument> configuration)
	{
		_store = store;
		_configuration = configuration;
	}

	private DocumentConfiguration<TDocument> Document => _configuration.DocumentConfiguration;

	public async Task<TEntity[]> GetAllAsync(CancellationToken cancellationToken)
	{
		return (await GetEntriesAsync(cancellationToken).ConfigureAwait(false)).Values.Select(e => e.Entity).ToArray();
	}

	public async Task<TEntity?> GetSingleAsync(TId id, CancellationToken cancellationToken)
	{
		return (await GetEntriesAsync(cancellationToken).ConfigureAwait(false)).GetValueOrDefault(_configuration.FormatId(id))?.Entity;
	}

	public async Task<TEntity[]> GetByOwnerAsync(string owner, CancellationToken cancellationToken)
	{
		return (await GetEntriesAsync(cancellationToken).ConfigureAwait(false)).Values.Where(e => e.Metadata.Owner == owner).Select(e => e.Entity).ToArray();
	}

	public async Task<TEntity?> GetByKeyAsync(string key, CancellationToken cancellationToken)
	{
		return (await GetEntriesAsync(cancellationToken).ConfigureAwait(false)).Values.FirstOrDefault(e => e.Metadata.Key == key)?.Entity;
	}

	/// <summary>
	/// Writes all commands or none. A create of a stored id or a used key, and an update of a
	/// missing document or with another timestamp than the stored one, throw ConcurrencyException.
	/// Returns the created and updated entities as stored; deletes of missing documents are skipped.
	/// </summary>
	public async Task<TEntity[]> ExecuteBatchAsync(DocumentDatabaseBatchCommand<TDocument>[] commands, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("DocumentDatabaseWithCaching.ExecuteBatch");
		using (await _lock.LockAsync(cancellationToken).ConfigureAwait(false))
		{
			var entries = new Dictionary<string, Entry>(await LoadIfStaleAsync(cancellationToken).ConfigureAwait(false));
			// Maps each stored key to the id that holds it, for the unique-key check below, and is
			// kept in step as each command is applied.
			var keys = entries.Values.ToDictionary(e => e.Metadata.Key, e => e.Metadata.Id);
			var result = new List<TEntity>();
			await using var connection = await _store.OpenAsync(cancellationToken).ConfigureAwait(false);
			await using var transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
			foreach (var (type, document) in commands)
			{
				var id = Document.GetId(document);
				// The next id is the highest numeric id plus one, and non-numeric ids count as 0:
				// stored ids "3" and "7" give "8", and a type with no documents gives "1". Because
				// entries is updated after each command, two creates with id 0 in one batch get 8
				// and then 9.
				if (type == DocumentDatabaseBatchCommandType.Create && Document.IsAutoIncrement && id == "0")
					id = (entries.Keys.Select(k => long.TryParse(k, out var n) ? n : 0).DefaultIfEmpty().Max() + 1).ToString(CultureInfo.InvariantCulture);
				var before = entries.GetValueOrDefault(id);
				var name = $"{Document.DocumentType} {id}";
				if (type == DocumentDatabaseBatchCommandType.Delete)
				{
					if (before == null)
						continue;
					await _store.DeleteAsync(transaction, Document.DocumentType, id, cancellationToken).ConfigureAwait(false);
					entries.Remove(id);
					keys.Remove(before.Metadata.Key);
					continue;
				}

				var create = type == DocumentDatabaseBatchCommandType.Create;
				var timestamp = Document.GetTimestamp?.Invoke(document);
				if (create && before != null)
					throw new ConcurrencyException($"{name} already exists.");
				// Without a timestamp configuration only existence is checked; with one, the
				// caller's timestamp must equal the stored one.
				if (!create && (before == null || (Document.GetTimestamp != null && before.Metadata.Timestamp != timestamp)))
					throw new ConcurrencyException($"{name} was changed or deleted meanwhile.");
				var key = Document.GetKey?.Invoke(document) ?? id;
				// A key held by the same id passes, so an update may keep its own key.
				if (keys.TryGetValue(key, out var holder) && holder != id)
					throw new ConcurrencyException($"The key of {name} is already used by {Document.DocumentType} {holder}.");

				var metadata = new DocumentMetadata(id, Document.GetOwner?.Invoke(document), key,
					Document.NextTimestamp?.Invoke(create ? InitialTimestamp : timestamp!), DateTime.UtcNow);
				var body = Document.Serialize(document);
				// The store repeats the timestamp check in the update's WHERE clause, so a row
				// changed by another process since the load makes this fail too.
				if (!await _store.WriteAsync(transaction, Document.DocumentType, metadata, body, create, Document.GetTimestamp != null, timestamp, cancellationToken).ConfigureAwait(false))
					throw new ConcurrencyException($"{name} was changed or deleted meanwhile.");

				// The entity is rebuilt from the serialized body, so callers get what was stored
				// rather than the document they passed.
				var entry = CreateEntry(metadata, body);
				if (before != null)
					keys.Remove(before.Metadata.Key);
				entries[id] = entry;
				keys[key] = id;
				result.Add(entry.Entity);
			}
			await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
			_entries = entries;
			return result.ToArray();
		}
	}

	private async Task<Dictionary<string, Entry>> GetEntriesAsync(CancellationToken cancellationToken)
	{
		var entries = _entries;
		// Fast path without the lock; the check is repeated under the lock.
		if (entries != null && DateTime.UtcNow - _loadedUtcTime < _configuration.RefreshPeriod)
			return entries;
		using (await _lock.LockAsync(cancellationToken).ConfigureAwait(false))
			return await LoadIfStaleAsync(cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Runs under the lock.
	/// </summary>
	private async Task<Dictionary<string, Entry>> LoadIfStaleAsync(CancellationToken cancellationToken)
	{
		// Checked again because another caller may have reloaded while this one waited for the
		// lock.
		if (_entries != null && DateTime.UtcNow - _loadedUtcTime < _configuration.RefreshPeriod)
			return _entries;
		using var _ = Profiler.Task("DocumentDatabaseWithCaching.Load");
		var documents = await _store.ReadAllAsync(Document.DocumentType, cancellationToken).ConfigureAwait(false);
		_loadedUtcTime = DateTime.UtcNow;
		return _entries = documents.ToDictionary(d => d.Metadata.Id, d => CreateEntry(d.Metadata, d.Body));
	}

	private Entry CreateEntry(DocumentMetadata metadata, string body)
	{
		return new Entry(metadata, _configuration.CreateEntity(Document.Deserialize(body, metadata)));
	}

	private record Entry(DocumentMetadata Metadata, TEntity Entity);
}
