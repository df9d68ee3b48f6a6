/*
 * A user's annual leave record with its document database, which stores records by Id through the
 * caching database factory.
 */
using Oblatix.ManicTime.Shared.Database.Services;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;

/// <summary>
/// A user's annual leave entitlement.
/// </summary>
public record AnnualLeave
{
	public int Id { get; init; }
	public int UserId { get; init; }
}

public class AnnualLeaveDatabase : DocumentDatabase<AnnualLeave>
{
	/// <summary>
	/// The key selector makes Id the document key.
	/// </summary>
	public AnnualLeaveDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory) : base(documentDatabaseFactory, a => a.Id)
	{
	}
}
