/*
 * Keeps server roles as cached documents and turns a user's memberships into an
 * AuthorizationToken. When no roles exist, reading them seeds the Administrators role with Id 1.
 * The seeding happens under the same lock that serialises membership updates. Updates change
 * copies of the matching roles and write them in one batch. Configure must run before any other
 * call, because it creates the store the other methods use.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Security.ServerRoles;

/// <summary>
/// A server role grants its operations to its members.
/// </summary>
public class ServerRole
{
	public int Id { get; set; }
	public string Name { get; set; } = "";
	public Operation[] Operations { get; set; } = Array.Empty<Operation>();
	public int[] UserIds { get; set; } = Array.Empty<int>();
	public string? Timestamp { get; set; }
	public DateTime UpdatedUtcTime { get; set; }

	/// <summary>
	/// This is a shallow copy, so the arrays are shared; updates therefore assign a new UserIds
	/// array instead of changing the old one in place.
	/// </summary>
	public ServerRole Copy() => (ServerRole)MemberwiseClone();
}

/// <summary>
/// Server roles as documents. The Administrators role grants every operation but
/// ModifyNotAllowed. Every user has their own timelines without an operation; the operations are
/// about other users' data and the server.
/// </summary>
public class ServerRoleDatabase : IDocumentDatabase
{
	public const string Administrators = "Administrators";

	private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
	private readonly AsyncLock _updateLock = new();
	private DocumentDatabaseWithCaching<ServerRole, int, ServerRole> _documentDatabase = null!;

	public ServerRoleDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory)
	{
		_documentDatabaseFactory = documentDatabaseFactory;
	}

	public async Task<AuthorizationToken> GetAuthorizationTokenAsync(int userId, CancellationToken cancellationToken)
	{
		var roles = await GetRolesAsync(cancellationToken).ConfigureAwait(false);
		// A user in several roles gets the union of their operations, and the HashSet in
		// AuthorizationToken drops duplicates. A user in no role gets an empty token.
		return new AuthorizationToken(roles.Where(r => r.UserIds.Contains(userId)).SelectMany(r => r.Operations));
	}

	public Task AddUserToRoleAsync(string roleName, int userId, CancellationToken cancellationToken)
	{
		// Only the role with exactly this name is matched, and only if the user is not yet a
		// member. An unknown name or an existing member matches nothing, so an empty batch is
		// written.
		return UpdateRolesAsync(r => r.Name == roleName && !r.UserIds.Contains(userId), r => r.UserIds = r.UserIds.Append(userId).ToArray(), cancellationToken);
	}

	public Task RemoveUserFromAllServerRolesAsync(int userId, CancellationToken cancellationToken)
	{
		return UpdateRolesAsync(r => r.UserIds.Contains(userId), r => r.UserIds = r.UserIds.Where(id => id != userId).ToArray(), cancellationToken);
	}

	private async Task<ServerRole[]> GetRolesAsync(CancellationToken cancellationToken)
	{
		var roles = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
		// This check runs without the lock. It is repeated inside the lock so that two first
		// callers seed only one role.
		if (roles.Length > 0)
			return roles;
		using (await _updateLock.LockAsync(cancellationToken).ConfigureAwait(false))
		{
			roles = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
			if (roles.Length > 0)
				return roles;
			// Every Operation value except ModifyNotAllowed is granted, so any value in the enum
			// is covered without listing it here.
			var administrators = new ServerRole { Id = 1, Name = Administrators, Operations = Enum.GetValues<Operation>().Where(o => o != Operation.ModifyNotAllowed).ToArray() };
			return await _documentDatabase.ExecuteBatchAsync(new[] { DocumentDatabaseBatchCommand.Create(administrators) }, cancellationToken).ConfigureAwait(false);
		}
	}

	private async Task UpdateRolesAsync(Func<ServerRole, bool> where, Action<ServerRole> update, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("ServerRoleDatabase.Update");
		// Roles are read before the lock is taken, because GetRolesAsync takes the same lock when
		// it seeds; this keeps the two acquisitions apart.
		var roles = await GetRolesAsync(cancellationToken).ConfigureAwait(false);
		using (await _updateLock.LockAsync(cancellationToken).ConfigureAwait(false))
		{
			var commands = roles.Where(where).Select(r =>
			{
				// Cached roles stay untouched; the change travels only in the copy sent to the
				// batch.
				var copy = r.Copy();
				update(copy);
				return DocumentDatabaseBatchCommand.Update(copy);
			}).ToArray();
			await _documentDatabase.ExecuteBatchAsync(commands, cancellationToken).ConfigureAwait(false);
		}
	}

	void IDocumentDatabase.Configure()
	{
		var configuration = DocumentConfiguration.Create<ServerRole>()
			.SetDocumentType("ServerRole")
			.SetId(r => r.Id, isAutoIncrement: false)
			.SetComputedOwner(_ => "")
			.SetComputedKey(r => r.Name)
			.SetComputedTimestamp(r => r.Timestamp, t => RandomSequence.Parse(t).Next().Format())
			.SetUpdatedUtcTime(r => r.UpdatedUtcTime)
			.DoNotSerialize(r => r.Timestamp)
			.SetUpdateDocumentMetadata((r, m) =>
			{
				r.Id = Convert.ToInt32(m.Id);
				r.Timestamp = m.Timestamp;
				r.UpdatedUtcTime = m.UpdatedUtcTime;
				return r;
			});
		_documentDatabase = _documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create(configuration,
			d => d, Convert.ToInt32, r => r, Convert.ToString, r => r.Id, r => RandomSequence.Parse(r.Timestamp), r => r.UpdatedUtcTime,
			TimeSpan.FromMinutes(5)));
	}
}
