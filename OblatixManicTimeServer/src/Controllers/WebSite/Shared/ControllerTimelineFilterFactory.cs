/*
 * Turns a report request into the set of user ids it may cover. The token decides the starting
 * set, then the parsed user ids and the team's members each narrow it. A chosen id only survives
 * if it is already in the starting set.
 */
using System.ComponentModel.DataAnnotations;
using Oblatix.ManicTime.Server.Authorization;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Shared;

/// <summary>
/// Builds the timeline filter of a report request: every user when the caller is granted the
/// operation, otherwise the caller alone; then only the members of the given team and the given users, when
/// any are given.
/// </summary>
public class ControllerTimelineFilterFactory
{
	private readonly IUserAccessor _userAccessor;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly IUserDatabase _userDatabase;
	private readonly TeamDatabase _teamDatabase;

	public ControllerTimelineFilterFactory(IUserAccessor userAccessor, IAuthorizationTokenAccessor authorizationTokenAccessor, IUserDatabase userDatabase, TeamDatabase teamDatabase)
	{
		_teamDatabase = teamDatabase;
		_userAccessor = userAccessor;
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_userDatabase = userDatabase;
	}

	public async Task<TimelineFilter> CreateTimelineFilterAsync(Operation operation, int? teamId, string[]? userIds, CancellationToken cancellationToken)
	{
		// With the operation granted, the starting set is every user in the database; otherwise it
		// is the signed-in user alone.
		var allowed = _authorizationTokenAccessor.Token.IsAuthorized(operation)
			? (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).Select(u => u.UserId)
			: new[] { _userAccessor.User.UserId };

		// Each entry may hold several comma-separated ids, so ["3,5", "7"] gives [3, 5, 7]; a
		// non-numeric entry throws ValidationException.
		var chosen = userIds?.SelectMany(u => u.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
			.Select(u => int.TryParse(u, out var id) ? id : throw new ValidationException($"Invalid user id: {u}"))
			.ToArray();
		// The throw applies only to a given team id that matches no team.
		var team = teamId == null ? null : (await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(t => t.Id == teamId)
			?? throw new NotFoundException($"Team {teamId} not found.");

		// Null or empty chosen skips that narrowing. For example, allowed {1,2,3}, chosen [2,9]
		// and team members {2,3} give {2}.
		return new TimelineFilter(allowed
			.Where(u => (chosen is not { Length: > 0 } || chosen.Contains(u)) && (team == null || team.Members.Any(m => m.UserId == u)))
			.ToHashSet());
	}
}
