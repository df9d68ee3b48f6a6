using Oblatix.ManicTime.Shared.Database.Services;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Teams;

public record TeamMember(int UserId);

/// <summary>
/// A named group of users. Immutable: each change returns a new team.
/// </summary>
public record Team
{
	public int Id { get; init; }
	public string Name { get; init; } = "";
	public TeamMember[] Members { get; init; } = Array.Empty<TeamMember>();

	public Team RemoveMember(int userId) => this with { Members = Members.Where(m => m.UserId != userId).ToArray() };
}

public class TeamDatabase : DocumentDatabase<Team>
{
	public TeamDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory) : base(documentDatabaseFactory, t => t.Id)
	{
	}
}
