/*
 * Starts an in-process server set up with an administrator account and checks which credentials
 * the notifications endpoint accepts. GetNotificationsAsync sends one GET with an optional
 * Authorization header and returns only the status code, so each assertion is one sign-in attempt.
 * AdministratorSettings and Basic are public because the activity tests also use them to start
 * servers and sign in.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Users;

namespace OblatixManicTimeServer.Tests;

public class UsersTests
{
	/// <summary>
	/// The mixed-case username lets the first test show that a sign-in with different casing and a
	/// leading space still matches this account.
	/// </summary>
	public static JObject AdministratorSettings() => new() { ["AdministratorUsername"] = "Admin@Example.com", ["AdministratorPassword"] = "secret" };

	/// <summary>
	/// The header value is Base64 of the UTF-8 bytes of "username:password", so a colon inside the
	/// username would change where the password starts.
	/// </summary>
	public static AuthenticationHeaderValue Basic(string username, string password) =>
		new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(username + ":" + password)));

	private static async Task<HttpStatusCode> GetNotificationsAsync(ServerHost server, AuthenticationHeaderValue? authorization)
	{
		using var request = new HttpRequestMessage(HttpMethod.Get, "ui-api/notifications") { Headers = { Authorization = authorization } };
		using var response = await server.Client.SendAsync(request);
		return response.StatusCode;
	}

	[Fact]
	public async Task TheFirstAdministratorSignsInWithPasswordOrTokenAndOthersAreRefused()
	{
		using var server = new ServerHost(AdministratorSettings());
		var userDatabase = server.Services.GetRequiredService<IUserDatabase>();
		// Single fails the test unless the settings created exactly one user, the administrator,
		// whose Token is used for the Bearer sign-in below.
		var administrator = (await userDatabase.GetAllUsersAsync(default)).Single();
		// Stored as the trial stores an invitation: archived.
		var locked = await userDatabase.SaveAsync(ServerUser.CreateNew(ManicTimeUser.Type, "locked@example.com", "locked@example.com", "Locked",
			new PasswordHasher().HashPassword("secret"), null, null, "lock", 1).Archive(), default);

		// The test expects the leading space and the upper-case domain to be ignored when the name
		// is matched.
		Assert.Equal(HttpStatusCode.OK, await GetNotificationsAsync(server, Basic(" admin@example.COM", "secret")));
		Assert.Equal(HttpStatusCode.OK, await GetNotificationsAsync(server, new AuthenticationHeaderValue("Bearer", administrator.Token)));
		Assert.Equal(HttpStatusCode.Unauthorized, await GetNotificationsAsync(server, Basic("admin@example.com", "wrong")));
		// The password is correct but the account is archived, and the test expects archived users
		// to be refused.
		Assert.Equal(HttpStatusCode.Unauthorized, await GetNotificationsAsync(server, Basic(locked.Username!, "secret")));
		Assert.Equal(HttpStatusCode.Unauthorized, await GetNotificationsAsync(server, new AuthenticationHeaderValue("Bearer", "unknown")));
		Assert.Equal(HttpStatusCode.Unauthorized, await GetNotificationsAsync(server, null));

		var administratorToken = await server.Services.GetRequiredService<ServerRoleDatabase>().GetAuthorizationTokenAsync(administrator.UserId, default);
		// The administrator's role token must not grant ModifyNotAllowed.
		Assert.False(administratorToken.IsAuthorized(Operation.ModifyNotAllowed));
	}

	[Fact]
	public async Task UnderWindowsAuthenticationNegotiateIsAskedForAndBasicStillSignsIn()
	{
		var settings = AdministratorSettings();
		// With Windows authentication, 401 responses must offer a Negotiate challenge, and Basic
		// sign-in must keep working.
		settings["AuthenticationType"] = "Windows";
		using var server = new ServerHost(settings);

		using var anonymous = await server.Client.GetAsync("ui-api/notifications");
		Assert.Equal(HttpStatusCode.Unauthorized, anonymous.StatusCode);
		Assert.Contains("Negotiate", anonymous.Headers.WwwAuthenticate.Select(h => h.Scheme));
		Assert.Equal(HttpStatusCode.OK, await GetNotificationsAsync(server, Basic("admin@example.com", "secret")));
	}
}
