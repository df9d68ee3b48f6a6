using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Options;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// Signs in users of type ManicTime with HTTP Basic (username and password) or with the user's
/// token as a Bearer credential. The user and the operations of their server roles are kept in the
/// request's items for IUserAccessor and IAuthorizationTokenAccessor.
/// </summary>
public class ManicTimeAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
	public const string SchemeName = "ManicTime";

	private readonly IUserDatabase _userDatabase;
	private readonly PasswordHasher _passwordHasher;

	public ManicTimeAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder,
		IUserDatabase userDatabase, PasswordHasher passwordHasher)
		: base(options, logger, encoder)
	{
		_userDatabase = userDatabase;
		_passwordHasher = passwordHasher;
	}

	protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
	{
		if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) || header.Parameter == null)
			return AuthenticateResult.NoResult();

		var user = header.Scheme.ToLowerInvariant() switch
		{
			"basic" => await FindByPasswordAsync(header.Parameter).ConfigureAwait(false),
			"bearer" => (await _userDatabase.GetAllUsersAsync(Context.RequestAborted).ConfigureAwait(false))
				.FirstOrDefault(u => u.Token == header.Parameter),
			_ => null
		};
		var principal = await SignInAsync(Context, user, SchemeName).ConfigureAwait(false);
		return principal == null ? AuthenticateResult.Fail("Invalid credentials.") : AuthenticateResult.Success(new AuthenticationTicket(principal, SchemeName));
	}

	/// <summary>
	/// Keeps the user in the request and gives its principal; null for no user, a locked or an
	/// inactive one, who is refused.
	/// </summary>
	public static async Task<ClaimsPrincipal?> SignInAsync(HttpContext context, ServerUser? user, string scheme)
	{
		if (user == null || user.LockSecret != null || user.ActiveStatus != UserActiveStatus.Active)
			return null;

		context.Items[typeof(ServerUser)] = user;
		// A user gets the server tag timeline, where the V3 API writes their tags, at the first sign-in.
		await context.RequestServices.GetRequiredService<ServerTagTimelineService>().EnsureServerTagTimelineCreatedForUserAsync(user, context.RequestAborted).ConfigureAwait(false);
		context.Items[typeof(AuthorizationToken)] = await context.RequestServices.GetRequiredService<ServerRoleDatabase>().GetAuthorizationTokenAsync(user.UserId, context.RequestAborted).ConfigureAwait(false);
		var identity = new ClaimsIdentity(new[] { new Claim(ClaimTypes.NameIdentifier, user.UserId.ToString()), new Claim(ClaimTypes.Name, user.Username ?? "") }, scheme);
		return new ClaimsPrincipal(identity);
	}

	protected override Task HandleChallengeAsync(AuthenticationProperties properties)
	{
		Response.Headers.WWWAuthenticate = "Basic realm=\"ManicTime\"";
		return base.HandleChallengeAsync(properties);
	}

	private async Task<ServerUser?> FindByPasswordAsync(string parameter)
	{
		string credentials;
		try
		{
			credentials = Encoding.UTF8.GetString(Convert.FromBase64String(parameter));
		}
		catch (FormatException)
		{
			return null;
		}

		var separator = credentials.IndexOf(':');
		if (separator < 0)
			return null;
		var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(ManicTimeUser.Type, credentials[..separator].Trim().ToLowerInvariant()), Context.RequestAborted).ConfigureAwait(false);
		var user = users.SingleOrDefault();
		return user != null && _passwordHasher.VerifyPassword(user.Password, credentials[(separator + 1)..]) ? user : null;
	}
}
