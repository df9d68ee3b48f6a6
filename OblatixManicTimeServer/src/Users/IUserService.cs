/*
 * Declares the user operations that handlers and scheduled tasks call. A caller builds an
 * IUserSource with CreateUserSource and passes it to the create, get, lock and unlock calls. The
 * three cleanup methods are the ones UserTasksModule runs on a timer.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

/// <summary>
/// Creates, finds, locks, unlocks and deletes the server's users and answers what may be done with them.
/// </summary>
public interface IUserService
{
	/// <summary>
	/// Only the username is required; every other part of the source is optional and defaults to
	/// null.
	/// </summary>
	IUserSource CreateUserSource(string username, string? displayName = null, string? password = null, string? token = null,
		string? cookieSecret = null, string? lockSecret = null, string? passwordResetSecret = null);

	Task<ServerUser> CreateUserAsync(IUserSource user, CancellationToken cancellationToken);

	Task<bool> CanUserBeCreatedAsync(CancellationToken cancellationToken);

	Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken);

	/// <summary>
	/// This differs from GetAsync, which returns null when no user matches.
	/// </summary>
	Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken);

	Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken);

	Task<bool> IsUserOperationAllowedAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken);

	Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken);

	Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken);

	Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken);

	Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

	Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

	Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken);

	/// <summary>
	/// UserTasksModule calls this every hour, passing its own token, so the default token serves
	/// only callers that pass none.
	/// </summary>
	Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken = default);

	Task DeleteAsync(int userId, CancellationToken cancellationToken);

	Task DeleteCustomWorkTimeAsync(int userId, CancellationToken cancellationToken);

	/// <summary>
	/// UserTasksModule calls this, and RenameDuplicateUsernamesAsync below, once a day.
	/// </summary>
	Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken);

	Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken);

	Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken);
}
