/*
 * Stores ServerUser records as documents in the cached document database that
 * IDocumentDatabase.Configure creates, so Configure must run before any other member is used. Each
 * read and each write loads all documents and filters them in memory. Writes are serialized by one
 * async lock, so the next id and the stored timestamp each save uses come from a single consistent
 * read.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Users as documents, keyed by user type and key; a new user gets the next free id.
/// </summary>
public class UserDatabase : IUserDatabase, IDocumentDatabase
{
	private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
	/// <summary>
	/// The lock guards SaveAsync and DeleteAsync only. Without it, two concurrent creates could
	/// compute the same next id.
	/// </summary>
	private readonly AsyncLock _updateLock = new();
	/// <summary>
	/// This is null until Configure runs.
	/// </summary>
	private DocumentDatabaseWithCaching<UserDocument, int, UserDocument> _documentDatabase = null!;

	public UserDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory)
	{
		_documentDatabaseFactory = documentDatabaseFactory;
	}

	public async Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserDatabase.Get");
		var documents = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		// The results are ordered by ascending UserId, whatever order the store returns them in.
		return documents.Select(d => d.User).Where(query.Matches).OrderBy(u => u.UserId).ToArray();
	}

	public Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds)
	{
		return GetAsync(UserDatabaseQuery.All.WithUserIds(userIds), cancellationToken);
	}

	public Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken)
	{
		return GetAsync(UserDatabaseQuery.All, cancellationToken);
	}

	public async Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("UserDatabase.Save");
		using (await _updateLock.LockAsync(cancellationToken).ConfigureAwait(false))
		{
			var documents = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
			// SingleOrDefault throws if two documents share this id.
			var stored = documents.SingleOrDefault(d => d.User.UserId == user.UserId);
			// A new id is the highest stored id plus 1: ids 1, 2 and 5 give 6, and an empty store
			// gives 0 + 1 = 1. A non-zero id that is not stored is also created, under the new id
			// rather than the one given.
			var command = user.UserId == 0 || stored == null
				? DocumentDatabaseBatchCommand.Create(new UserDocument { User = user with { UserId = documents.Select(d => d.User.UserId).DefaultIfEmpty().Max() + 1 } })
				: DocumentDatabaseBatchCommand.Update(new UserDocument { User = user, Timestamp = stored.Timestamp });
			// The user is taken from the batch result, so the caller gets the assigned id and the
			// stored metadata.
			return (await _documentDatabase.ExecuteBatchAsync(new[] { command }, cancellationToken).ConfigureAwait(false)).Single().User;
		}
	}

	public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
	{
		using (await _updateLock.LockAsync(cancellationToken).ConfigureAwait(false))
		{
			var documents = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
			// An id that is not stored gives an empty batch.
			var commands = documents.Where(d => d.User.UserId == userId).Select(DocumentDatabaseBatchCommand.Delete<UserDocument>).ToArray();
			await _documentDatabase.ExecuteBatchAsync(commands, cancellationToken).ConfigureAwait(false);
		}
	}

	void IDocumentDatabase.Configure()
	{
		// The ids are not auto-incremented, because SaveAsync assigns them. The key lowercases
		// UserKey, so keys that differ only in case map to one key. Timestamp and Id are left out
		// of the body and restored through the metadata.
		var configuration = DocumentConfiguration.Create<UserDocument>()
			.SetDocumentType("User")
			.SetId(d => d.Id, isAutoIncrement: false)
			.SetComputedOwner(d => d.User.UserId.ToString())
			.SetComputedKey(d => UserTypeAndKey.Format(d.User.UserType, d.User.UserKey.ToLowerInvariant()))
			.SetComputedTimestamp(d => d.Timestamp, t => RandomSequence.Parse(t).Next().Format())
			.SetUpdatedUtcTime(d => d.UpdatedUtcTime)
			.DoNotSerialize(d => d.Timestamp)
			.DoNotSerialize(d => d.Id)
			.SetUpdateDocumentMetadata((d, m) =>
			{
				// Copying the metadata back means a later Update sends the current timestamp.
				d.Timestamp = m.Timestamp;
				d.UpdatedUtcTime = m.UpdatedUtcTime;
				return d;
			});
		_documentDatabase = _documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create(configuration,
			d => d, Convert.ToInt32, d => d, Convert.ToString, d => d.User.UserId, d => RandomSequence.Parse(d.Timestamp), d => d.UpdatedUtcTime,
			TimeSpan.FromMinutes(5)));
	}

	public class UserDocument
	{
		public ServerUser User { get; set; } = null!;
		/// <summary>
		/// The getter and setter both go through User, so User must be set before Id. Setting Id
		/// replaces User with a copy that carries the new UserId.
		/// </summary>
		public int Id { get => User.UserId; set => User = User with { UserId = value }; }
		public string? Timestamp { get; set; }
		public DateTime UpdatedUtcTime { get; set; }
	}
}
