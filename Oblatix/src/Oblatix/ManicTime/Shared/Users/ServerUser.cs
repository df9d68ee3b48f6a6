/*
 * Holds the server's user record and the transitions on it. Each method copies the record with a
 * with-expression and changes only the fields it names, so a change counts only once the returned
 * user is saved, for example through IUserDatabase.SaveAsync. The credential methods work in
 * pairs: Lock drops password, token and cookie secret and sets a lock secret, while Unlock clears
 * the lock secret and sets fresh credentials. ForgetPassword sets a reset secret and date, which
 * ResetPassword clears.
 */
namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// UserDatabaseQuery with IncludeArchived false keeps only Active users, so every other status here
/// counts as archived there.
/// </summary>
public enum UserActiveStatus
{
	Active,
	Archived,
	ArchivedByUsernameConflict,
	Deactivated
}

/// <summary>
/// A user as stored by the server. Immutable: each change returns a new user. Secrets are stored
/// encrypted or hashed by the caller; a null LockSecret means the account is not locked.
/// </summary>
public sealed record ServerUser
{
	/// <summary>
	/// Zero marks a user that has not been saved; IUserDatabase.SaveAsync then gives it the next
	/// id, and CreateNew leaves it at zero.
	/// </summary>
	public int UserId { get; init; }
	public string UserType { get; init; } = "";
	/// <summary>
	/// UserDatabaseQuery.Matches compares this ignoring case.
	/// </summary>
	public string UserKey { get; init; } = "";
	public string? Username { get; init; }
	public string DisplayName { get; init; } = "";
	/// <summary>
	/// Name is DisplayName under another name and has no storage of its own.
	/// </summary>
	public string Name => DisplayName;
	public string? Password { get; init; }
	public string? Token { get; init; }
	public string? CookieSecret { get; init; }
	public string? LockSecret { get; init; }
	public string? PasswordResetSecret { get; init; }
	public DateTime? PasswordResetDate { get; init; }
	public int InvitationCount { get; init; }
	public string? MailError { get; init; }
	public UserActiveStatus ActiveStatus { get; init; }
	public bool Deleted { get; init; }

	/// <summary>
	/// The new user has UserId 0, ActiveStatus Active (the enum's zero value), Deleted false and no
	/// pending password reset.
	/// </summary>
	public static ServerUser CreateNew(string userType, string userKey, string username, string displayName, string? passwordHash,
		string? token, string? cookieSecret, string? lockSecret, int invitationCount, string? mailError = null)
	{
		return new ServerUser
		{
			UserType = userType, UserKey = userKey, Username = username, DisplayName = displayName, Password = passwordHash,
			Token = token, CookieSecret = cookieSecret, LockSecret = lockSecret, InvitationCount = invitationCount, MailError = mailError
		};
	}

	public ServerUser Update(string username, string displayName, string userKey) => this with { Username = username, DisplayName = displayName, UserKey = userKey };

	/// <summary>
	/// Unlike ResetPassword, this keeps any pending reset secret and date and accepts a null hash.
	/// </summary>
	public ServerUser ResetPasswordHard(string? passwordHash, string token, string cookieSecret) => this with { Password = passwordHash, Token = token, CookieSecret = cookieSecret };

	/// <summary>
	/// The reset secret and date are cleared before the new credentials are set, so a reset secret
	/// works for one reset only.
	/// </summary>
	public ServerUser ResetPassword(string passwordHash, string token, string cookieSecret) =>
		RemoveResetPassword() with { Password = passwordHash, Token = token, CookieSecret = cookieSecret };

	/// <summary>
	/// MailError is cleared along with the lock secret.
	/// </summary>
	public ServerUser Unlock(string passwordHash, string token, string cookieSecret) =>
		this with { LockSecret = null, MailError = null, Password = passwordHash, Token = token, CookieSecret = cookieSecret };

	/// <summary>
	/// The old credentials are dropped, so a locked user holds only the lock secret until Unlock
	/// sets new ones.
	/// </summary>
	public ServerUser Lock(string lockSecret) => this with { LockSecret = lockSecret, Password = null, Token = null, CookieSecret = null };

	public ServerUser ForgetPassword(string passwordResetSecret, DateTime passwordResetDate) => this with { PasswordResetSecret = passwordResetSecret, PasswordResetDate = passwordResetDate };

	public ServerUser RemoveResetPassword() => this with { PasswordResetSecret = null, PasswordResetDate = null };

	public ServerUser Archive() => this with { ActiveStatus = UserActiveStatus.Archived };

	public ServerUser Deactivate() => this with { ActiveStatus = UserActiveStatus.Deactivated };

	/// <summary>
	/// The record stays stored with Deleted set, and queries skip it unless IncludeMarkedAsDeleted
	/// is set; its credentials are cleared as they are in Lock.
	/// </summary>
	public ServerUser Delete() => this with { Deleted = true, Password = null, Token = null, CookieSecret = null };

	public ServerUser SetMailError(string? mailError) => this with { MailError = mailError };
}
