/*
 * Two document stores keyed by Id, one for users' leaves and one for leave types, each adding a
 * bulk delete built on the base class's predicate-based DeleteAllAsync.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence.Leaves;
using Oblatix.ManicTime.Shared.Database.Services;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

/// <summary>
/// The users' leaves, kept as documents.
/// </summary>
public class LeaveService : DocumentDatabase<Leave>
{
	public LeaveService(DocumentDatabaseWithCachingFactory documentDatabaseFactory) : base(documentDatabaseFactory, l => l.Id)
	{
	}

	/// <summary>
	/// Removes every leave whose UserId equals userId; other users' leaves stay.
	/// </summary>
	public Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken) => DeleteAllAsync(l => l.UserId == userId, cancellationToken);
}

/// <summary>
/// The organisation's leave types, kept as documents.
/// </summary>
public class LeaveTypeDatabase : DocumentDatabase<LeaveType>
{
	public LeaveTypeDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory) : base(documentDatabaseFactory, l => l.Id)
	{
	}

	/// <summary>
	/// The predicate accepts every document, so all leave types this database can see are removed.
	/// </summary>
	public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) => DeleteAllAsync(_ => true, cancellationToken);
}
