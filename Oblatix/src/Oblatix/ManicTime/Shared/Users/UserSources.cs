using System.Net.Mail;

namespace Oblatix.ManicTime.Shared.Users;

/// <summary>
/// Where a user comes from: a ManicTime account, or a directory account that is created on first
/// sign-in.
/// </summary>
public interface IUserSource
{
	string UserType { get; }
	string UserKey { get; }
	string? Username { get; }
	Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken);
}

public record UserDetails(string? Name);

/// <summary>
/// A ManicTime account, keyed by its lower-cased username (an e-mail address); the secrets are
/// plain text as the client sent them.
/// </summary>
public class ManicTimeUser : IUserSource
{
	public const string Type = "ManicTime";

	public ManicTimeUser(string username, string? displayName, string? password, string? token, string? cookieSecret, string? lockSecret, string? passwordResetSecret)
	{
		Username = username.Trim();
		DisplayName = displayName ?? Username;
		Password = password;
		Token = token;
		CookieSecret = cookieSecret;
		LockSecret = lockSecret;
		PasswordResetSecret = passwordResetSecret;
	}

	public string UserType => Type;
	public string UserKey => Username.ToLowerInvariant();
	public string Username { get; }
	public string DisplayName { get; }
	public string? Password { get; }
	public string? Token { get; }
	public string? CookieSecret { get; }
	public string? LockSecret { get; }
	public string? PasswordResetSecret { get; }
	public DateTime? PasswordResetDate { get; init; }

	public bool ValidateEmail() => MailAddress.TryCreate(Username, out var address) && address.Address == Username;

	public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult(new UserDetails(DisplayName));
}

public class UserNotFoundException : Exception
{
}

public class GetOrCreateUserResult
{
	public GetOrCreateUserResult(ServerUser user, bool existed)
	{
		User = user;
		Existed = existed;
	}

	public ServerUser? User { get; }

	public bool Existed { get; }
}

public static class UserTypeAndKey
{
	public static string Format(string userType, string userKey) => userType + "/" + userKey;
}
