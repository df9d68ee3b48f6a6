/*
 * Serves the administrator's user list and per-user changes under ui-api/users. Every action
 * starts with GetAdministratorId, which asserts the EditSettings right on the request's token and
 * returns the signed-in user's id. Each per-user change then goes through GetUserAsync, which
 * loads the target user and asks the user service whether this caller may perform that operation
 * on that user, before the service call that makes the change. Results are shaped by Describe,
 * which pairs each user with its allowed-operation set so the page can offer just those
 * operations.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Users;

/// <summary>
/// LockSecret goes to CreateUserSource as lockSecret, so the invited user is created with a secret
/// set and Describe reports it as Locked.
/// </summary>
public record InviteUserRequest(string Username, string? DisplayName, string LockSecret);

public record LockUserRequest(string LockSecret);

/// <summary>
/// Email is wrapped as a ManicTimeUser source only so its ValidateEmail check can run and its
/// UserKey can be stored.
/// </summary>
public record ChangeEmailRequest(string Email);

public record SetPasswordRequest(string Password);

/// <summary>
/// The administrator's users: the list with what may be done with each, invitations of ManicTime
/// accounts (the caller hands the lock secret on), and the changes that a user's allowed operations
/// permit.
/// </summary>
[ApiController]
[Authorize]
[Route("ui-api/users")]
public class UsersController : ControllerBase
{
	private readonly IUserService _userService;
	private readonly IUserDatabase _userDatabase;
	private readonly IUserAccessor _userAccessor;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	/// <summary>
	/// Used only by SetPasswordAsync, which draws two fresh tokens from it per call.
	/// </summary>
	private readonly TokenGenerator _tokenGenerator;

	public UsersController(IUserService userService, IUserDatabase userDatabase, IUserAccessor userAccessor,
		IAuthorizationTokenAccessor authorizationTokenAccessor, TokenGenerator tokenGenerator)
	{
		_userService = userService;
		_userDatabase = userDatabase;
		_userAccessor = userAccessor;
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_tokenGenerator = tokenGenerator;
	}

	/// <summary>
	/// Loads all users, then fetches allowed operations for the whole list in one call and looks up
	/// each user's set by UserId in that result.
	/// </summary>
	[HttpGet]
	public async Task<object[]> GetAsync(CancellationToken cancellationToken)
	{
		var currentUserId = GetAdministratorId();
		var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
		var operations = await _userService.GetAllowedOperationsAsync(users, currentUserId, cancellationToken).ConfigureAwait(false);
		return users.Select(u => Describe(u, operations[u.UserId])).ToArray();
	}

	/// <summary>
	/// GetAdministratorId runs only for its right check; the id it returns is not used.
	/// </summary>
	[HttpGet("can-create")]
	public Task<bool> CanCreateAsync(CancellationToken cancellationToken)
	{
		GetAdministratorId();
		return _userService.CanUserBeCreatedAsync(cancellationToken);
	}

	/// <summary>
	/// The new user's allowed operations are computed for the calling administrator, so the
	/// returned row matches what GetAsync would list.
	/// </summary>
	[HttpPost]
	public async Task<object> InviteAsync(InviteUserRequest request, CancellationToken cancellationToken)
	{
		var currentUserId = GetAdministratorId();
		var userSource = _userService.CreateUserSource(request.Username, request.DisplayName, lockSecret: request.LockSecret);
		var user = await _userService.CreateUserAsync(userSource, cancellationToken).ConfigureAwait(false);
		return Describe(user, await _userService.GetAllowedOperationsAsync(user, currentUserId, cancellationToken).ConfigureAwait(false));
	}

	/// <summary>
	/// GetUserAsync is awaited only for its existence and permission checks. An address that fails
	/// ValidateEmail throws ArgumentException before any change is made.
	/// </summary>
	[HttpPut("{userId}/email")]
	public async Task ChangeEmailAsync(int userId, ChangeEmailRequest request, CancellationToken cancellationToken)
	{
		await GetUserAsync(userId, ServerUserOperation.ChangeEmail, cancellationToken).ConfigureAwait(false);
		var userSource = (ManicTimeUser)_userService.CreateUserSource(request.Email);
		if (!userSource.ValidateEmail())
			throw new ArgumentException($"'{request.Email}' is not an e-mail address.");
		await _userService.ChangeUserEmailAsync(userId, userSource.UserKey, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// The new lock secret is combined with the stored UserKey into a fresh user source, which is
	/// then passed to LockUserAsync.
	/// </summary>
	[HttpPost("{userId}/lock")]
	public async Task LockAsync(int userId, LockUserRequest request, CancellationToken cancellationToken)
	{
		var user = await GetUserAsync(userId, ServerUserOperation.Lock, cancellationToken).ConfigureAwait(false);
		await _userService.LockUserAsync(_userService.CreateUserSource(user.UserKey, lockSecret: request.LockSecret), cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Builds a ManicTimeUser from the stored key, the new password and two newly generated tokens,
	/// with the remaining arguments null, and passes it to ResetPasswordHardAsync.
	/// </summary>
	[HttpPut("{userId}/password")]
	public async Task SetPasswordAsync(int userId, SetPasswordRequest request, CancellationToken cancellationToken)
	{
		var user = await GetUserAsync(userId, ServerUserOperation.SetPassword, cancellationToken).ConfigureAwait(false);
		var manicTimeUser = new ManicTimeUser(user.UserKey, null, request.Password, _tokenGenerator.Generate(), _tokenGenerator.Generate(), null, null);
		await _userService.ResetPasswordHardAsync(manicTimeUser, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// The permission check runs first, so the delete is never reached for an unknown or disallowed
	/// user.
	/// </summary>
	[HttpDelete("{userId}")]
	public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
	{
		await GetUserAsync(userId, ServerUserOperation.Delete, cancellationToken).ConfigureAwait(false);
		await _userService.DeleteAsync(userId, cancellationToken).ConfigureAwait(false);
	}

	[HttpDelete("{userId}/custom-work-time")]
	public async Task DeleteCustomWorkTimeAsync(int userId, CancellationToken cancellationToken)
	{
		await GetUserAsync(userId, ServerUserOperation.DeleteCustomWorkTime, cancellationToken).ConfigureAwait(false);
		await _userService.DeleteCustomWorkTimeAsync(userId, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Throws from AssertAuthorized when the token lacks EditSettings; otherwise returns the
	/// signed-in user's id, which the permission checks use as the acting user.
	/// </summary>
	private int GetAdministratorId()
	{
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);
		return _userAccessor.User.UserId;
	}

	/// <summary>
	/// SingleOrDefault yields null for no match, which becomes NotFoundException; a disallowed
	/// operation becomes UnauthorizedAccessException. Either way the caller's change is skipped.
	/// </summary>
	private async Task<ServerUser> GetUserAsync(int userId, ServerUserOperation operation, CancellationToken cancellationToken)
	{
		var currentUserId = GetAdministratorId();
		var user = (await _userDatabase.GetUsersAsync(cancellationToken, userId).ConfigureAwait(false)).SingleOrDefault()
			?? throw new NotFoundException($"User {userId} could not be found.");
		if (!await _userService.IsUserOperationAllowedAsync(currentUserId, user, operation, cancellationToken).ConfigureAwait(false))
			throw new UnauthorizedAccessException($"{operation} is not allowed for user {userId}.");
		return user;
	}

	/// <summary>
	/// Locked is derived: true whenever LockSecret is non-null. The secret itself is left out of
	/// the returned object.
	/// </summary>
	private static object Describe(ServerUser user, IReadOnlySet<ServerUserOperation> allowedOperations) => new
	{
		user.UserId, user.UserType, user.Username, user.DisplayName, user.ActiveStatus, Locked = user.LockSecret != null, user.MailError,
		AllowedOperations = allowedOperations
	};
}
