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
	public static JObject AdministratorSettings() => new() { ["AdministratorUsername"] = "Admin@Example.com", ["AdministratorPassword"] = "secret" };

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
		var administrator = (await userDatabase.GetAllUsersAsync(default)).Single();
		var locked = await userDatabase.SaveAsync(ServerUser.CreateNew(ManicTimeUser.Type, "locked@example.com", "locked@example.com", "Locked",
			new PasswordHasher().HashPassword("secret"), null, null, "lock", 1), default);

		Assert.Equal(HttpStatusCode.OK, await GetNotificationsAsync(server, Basic(" admin@example.COM", "secret")));
		Assert.Equal(HttpStatusCode.OK, await GetNotificationsAsync(server, new AuthenticationHeaderValue("Bearer", administrator.Token)));
		Assert.Equal(HttpStatusCode.Unauthorized, await GetNotificationsAsync(server, Basic("admin@example.com", "wrong")));
		Assert.Equal(HttpStatusCode.Unauthorized, await GetNotificationsAsync(server, Basic(locked.Username!, "secret")));
		Assert.Equal(HttpStatusCode.Unauthorized, await GetNotificationsAsync(server, new AuthenticationHeaderValue("Bearer", "unknown")));
		Assert.Equal(HttpStatusCode.Unauthorized, await GetNotificationsAsync(server, null));

		// A user of the Users role lacks EditSettings: the licence POST's AssertAuthorized refuses it.
		await userDatabase.SaveAsync(locked.Unlock(new PasswordHasher().HashPassword("secret"), "t", "c"), default);
		using var post = new HttpRequestMessage(HttpMethod.Post, "ui-api/license")
		{
			Headers = { Authorization = Basic(locked.Username!, "secret") },
			Content = new StringContent("{\"licenseType\":\"trial\"}", Encoding.UTF8, "application/json")
		};
		Assert.Equal(HttpStatusCode.Forbidden, (await server.Client.SendAsync(post)).StatusCode);
		var administratorToken = await server.Services.GetRequiredService<ServerRoleDatabase>().GetAuthorizationTokenAsync(administrator.UserId, default);
		Assert.False(administratorToken.IsAuthorized(Operation.ModifyNotAllowed));
	}
}
