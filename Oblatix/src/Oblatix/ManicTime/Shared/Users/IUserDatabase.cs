namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Which users to read. By default archived users are included and users marked as deleted are not.
/// </summary>
public sealed record UserDatabaseQuery
{
	public static UserDatabaseQuery All { get; } = new();

	public int[]? UserIds { get; init; }
	public string? UserType { get; init; }
	public string? UserKey { get; init; }
	public bool IncludeArchived { get; init; } = true;
	public bool IncludeMarkedAsDeleted { get; init; }

	public UserDatabaseQuery WithUserIds(params int[] userIds) => this with { UserIds = userIds };

	public UserDatabaseQuery WithUserTypeAndKey(string userType, string userKey) => this with { UserType = userType, UserKey = userKey };

	public bool Matches(ServerUser user) =>
		(UserIds == null || UserIds.Contains(user.UserId))
		&& (UserType == null || user.UserType == UserType)
		&& (UserKey == null || string.Equals(user.UserKey, UserKey, StringComparison.OrdinalIgnoreCase))
		&& (IncludeArchived || user.ActiveStatus == UserActiveStatus.Active)
		&& (IncludeMarkedAsDeleted || !user.Deleted);
}

public interface IUserDatabase
{
	Task<ServerUser[]> GetAsync(UserDatabaseQuery query, CancellationToken cancellationToken);

	/// <summary>
	/// Saves a new user (UserId 0, which gets the next id) or replaces a stored one.
	/// </summary>
	Task<ServerUser> SaveAsync(ServerUser user, CancellationToken cancellationToken);

	Task<ServerUser[]> GetUsersAsync(CancellationToken cancellationToken, params int[] userIds);

	Task<ServerUser[]> GetAllUsersAsync(CancellationToken cancellationToken);

	Task DeleteAsync(int userId, CancellationToken cancellationToken);
}
