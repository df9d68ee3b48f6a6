/*
 * Drives user administration through ui-api using local helpers that send optionally authenticated
 * JSON requests. The main test follows an invited user from activation and password reset through
 * blocked operations to deletion, then changes the administrator's address. The reset secret is
 * taken from the server log. A second test runs every registered ScheduledTask once and checks the
 * users that result. A theory checks which operations UsersAllowedOperationsBuilder allows for
 * each combination of authentication type, user and seat availability.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Scheduling;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.StartupServices;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace OblatixManicTimeServer.Tests;

public class UserServiceTests
{
	[Fact]
	public async Task AnInvitedUserIsActivatedResetsItsPasswordAndIsDeletedWithWhatIsTheirsAndTheAdministratorChangesItsAddress()
	{
		using var server = new ServerHost(UsersTests.AdministratorSettings());
		var admin = UsersTests.Basic("admin@example.com", "secret");
		var users = server.Services.GetRequiredService<IUserDatabase>();
		var settings = server.Services.GetRequiredService<GlobalAppSettings>();
		// Every request is built here. Authorization is sent only when given, and a non-null body
		// is serialized with JsonContent.
		Task<HttpResponseMessage> Send(HttpMethod method, string url, object? body, AuthenticationHeaderValue? authorization) => server.Client.SendAsync(
			new HttpRequestMessage(method, url) { Headers = { Authorization = authorization }, Content = body == null ? null : JsonContent.Create(body) });
		async Task<string> Read(HttpMethod method, string url, object? body = null) => await (await Send(method, url, body, admin)).Content.ReadAsStringAsync();
		async Task<HttpStatusCode> Status(HttpMethod method, string url, object? body = null, AuthenticationHeaderValue? authorization = null) =>
			(await Send(method, url, body, authorization)).StatusCode;
		// Account actions are posted without credentials.
		Task<HttpStatusCode> Account(string action, object body) => Status(HttpMethod.Post, "ui-api/account/" + action, body);
		// A notifications GET serves only as a probe: its status code shows whether the Basic
		// credentials are accepted.
		Task<HttpStatusCode> SignIn(string username, string password) => Status(HttpMethod.Get, "ui-api/notifications", null, UsersTests.Basic(username, password));

		Assert.Equal("false", await Read(HttpMethod.Get, "ui-api/users/can-create"));
		var invited = JObject.Parse(await Read(HttpMethod.Post, "ui-api/users", new { Username = "ann@x.io", LockSecret = "lock" }));
		// A trial's one seat is the administrator's: the invitation is archived, and an archived user does not sign in.
		Assert.Equal((int)UserActiveStatus.Archived, (int)invited["activeStatus"]!);
		var id = (int)invited["userId"]!;
		Assert.Equal(HttpStatusCode.BadRequest, await Status(HttpMethod.Post, "ui-api/users", new { Username = "not an address", LockSecret = "lock" }, admin));

		Assert.Equal(HttpStatusCode.BadRequest, await Account("activate", new { Username = "ann@x.io", LockSecret = "wrong", Password = "one" }));
		Assert.Equal(HttpStatusCode.OK, await Account("activate", new { Username = "ann@x.io", LockSecret = "lock", Password = "one" }));
		// Activation succeeds, yet the archived user is still refused at sign-in with 401.
		Assert.Equal(HttpStatusCode.Unauthorized, await SignIn("ann@x.io", "one"));

		Assert.Equal(HttpStatusCode.OK, await Account("forgot-password", new { Username = "ann@x.io" }));
		// The reset secret is captured from the log line "user {id}, reset secret ...", so this
		// test depends on that log format.
		var secret = Regex.Match(File.ReadAllText(Path.Combine(server.Folder, "Logs", "ServerLog.txt")), $"user {id}, reset secret (\\w+)").Groups[1].Value;
		Assert.Equal(HttpStatusCode.BadRequest, await Account("reset-password", new { Username = "ann@x.io", PasswordResetSecret = "wrong", Password = "two" }));
		Assert.Equal(HttpStatusCode.OK, await Account("reset-password", new { Username = "ann@x.io", PasswordResetSecret = secret, Password = "two" }));
		Assert.True(new PasswordHasher().VerifyPassword((await users.GetUsersAsync(default, id)).Single().Password, "two"));

		using (var updater = await settings.GetUpdaterForGlobalScopeAsync(default))
		{
			// Stores custom work times for the invited user and for user 1. Deleting the invited
			// user's entry must leave only user 1's.
			updater.SetWorkTimeCustomWorkTime(new() { new CustomWorkTime { UserId = id }, new CustomWorkTime { UserId = 1 } });
			await updater.CommitAsync(default);
		}
		Assert.Equal(HttpStatusCode.OK, await Status(HttpMethod.Delete, $"ui-api/users/{id}/custom-work-time", null, admin));
		Assert.Equal(new[] { 1 }, settings.GetSnapshot().GetWorkTimeCustomWorkTime().Select(c => c.UserId));

		// An archived user's allowed operations hold no lock, e-mail or password change.
		Assert.Equal(HttpStatusCode.Forbidden, await Status(HttpMethod.Post, $"ui-api/users/{id}/lock", new { LockSecret = "again" }, admin));
		Assert.Equal(HttpStatusCode.Forbidden, await Status(HttpMethod.Put, $"ui-api/users/{id}/email", new { Email = "ann2@x.io" }, admin));
		// Deleting user 1, the signed-in administrator, is forbidden as well.
		Assert.Equal(HttpStatusCode.Forbidden, await Status(HttpMethod.Delete, "ui-api/users/1", null, admin));

		using (var updater = await settings.GetUpdaterAsync(SettingsScopesFactory.Create(id), null, default))
		{
			updater.Set("Theme", "dark");
			await updater.CommitAsync(default);
		}
		var teams = server.Services.GetRequiredService<TeamDatabase>();
		var team = await teams.SaveAsync(new Team { Members = new[] { new TeamMember(1), new TeamMember(id) } }, default);
		var notifications = server.Services.GetRequiredService<NotificationService>();
		await notifications.CreateAsync(CreateNotification.User(id, "key", NotificationType.Info, "url", null, null));

		var list = JArray.Parse(await Read(HttpMethod.Get, "ui-api/users"));
		// The list is ordered by user id, with the administrator first.
		Assert.Equal(new[] { 1, id }, list.Select(u => (int)u["userId"]!));
		Assert.Equal(HttpStatusCode.OK, await Status(HttpMethod.Delete, $"ui-api/users/{id}", null, admin));
		// Even with IncludeMarkedAsDeleted, the user is not found, so deletion removes the row
		// rather than only marking it.
		Assert.Empty(await users.GetAsync(UserDatabaseQuery.All.WithUserIds(id) with { IncludeMarkedAsDeleted = true }, default));
		// The team survives with the administrator as its only member.
		Assert.Equal(new[] { 1 }, (await teams.GetAllAsync(default)).Single(t => t.Id == team.Id).Members.Select(m => m.UserId));
		Assert.Empty(await notifications.GetAllAsync(id, default));
		Assert.Null(settings.GetSnapshot(SettingsScopesFactory.Create(id)).GetValue("Theme"));

		// The administrator's own address is stored as sign-in looks it up; an empty one is refused.
		Assert.Equal(HttpStatusCode.OK, await Status(HttpMethod.Put, "ui-api/users/1/email", new { Email = " Boss2@Example.org " }, admin));
		Assert.Equal(HttpStatusCode.Unauthorized, await SignIn("admin@example.com", "secret"));
		admin = UsersTests.Basic("boss2@example.org", "secret");
		Assert.Equal(HttpStatusCode.BadRequest, await Status(HttpMethod.Put, "ui-api/users/1/email", new { Email = "" }, admin));
		Assert.Equal(HttpStatusCode.OK, await Status(HttpMethod.Put, "ui-api/users/1/password", new { Password = "three" }, admin));
		Assert.Equal(HttpStatusCode.OK, await SignIn("boss2@example.org", "three"));
	}

	[Fact]
	public async Task TheScheduledTasksClearOldResetsFinishDeletesAndRenameDuplicateUsernames()
	{
		using var server = new ServerHost(UsersTests.AdministratorSettings());
		var users = server.Services.GetRequiredService<IUserDatabase>();
		// Creates each user archived under the given key and username, then applies the change
		// before saving.
		Task<ServerUser> SaveAsync(string key, string username, Func<ServerUser, ServerUser> change) =>
			users.SaveAsync(change(ServerUser.CreateNew(ManicTimeUser.Type, key, username, username, null, null, null, null, 0).Archive()), default);
		// A reset that is two days old is cleared, while one made today is kept.
		var expired = await SaveAsync("a", "a", u => u.ForgetPassword("s", DateTime.Now.AddDays(-2)));
		var recent = await SaveAsync("b", "b", u => u.ForgetPassword("s", DateTime.Now));
		var deleted = await SaveAsync("c", "c", u => u.Delete());
		var first = await SaveAsync("d", "Same", u => u);
		var second = await SaveAsync("e", "SAME", u => u);

		// Runs each ScheduledTask that is registered as an IStartupService once, directly, instead
		// of waiting for its schedule.
		foreach (var task in server.Services.GetServices<IStartupService>().OfType<ScheduledTask>())
			await task.RunAsync(default);

		var all = (await users.GetAsync(UserDatabaseQuery.All with { IncludeMarkedAsDeleted = true }, default)).ToDictionary(u => u.UserId);
		Assert.Null(all[expired.UserId].PasswordResetSecret);
		Assert.NotNull(all[recent.UserId].PasswordResetSecret);
		Assert.False(all.ContainsKey(deleted.UserId));
		// "Same" and "SAME" clash when case is ignored. The user saved second is renamed by
		// appending "_old".
		Assert.Equal(new[] { "Same", "SAME_old" }, new[] { all[first.UserId].Username, all[second.UserId].Username });
	}

	/// <summary>
	/// Rows: another active ManicTime user gets every operation, even with no free seat. User 1,
	/// matching the builder's second argument, loses Lock and Delete. An archived user, or a user
	/// under Windows authentication, keeps only Delete and DeleteCustomWorkTime.
	/// </summary>
	[Theory]
	[InlineData("ManicTime", 2, UserActiveStatus.Active, false, "ChangeEmail SetPassword Lock Delete DeleteCustomWorkTime")]
	[InlineData("ManicTime", 1, UserActiveStatus.Active, true, "ChangeEmail SetPassword DeleteCustomWorkTime")]
	[InlineData("ManicTime", 2, UserActiveStatus.Archived, false, "Delete DeleteCustomWorkTime")]
	[InlineData("Windows", 2, UserActiveStatus.Active, true, "Delete DeleteCustomWorkTime")]
	public void AllowedOperationsFollowTheAuthenticationTypeTheCurrentUserAndTheFreeSeats(string authenticationType, int userId,
		UserActiveStatus status, bool isBelowLicenseLimit, string expected)
	{
		var user = ServerUser.CreateNew(ManicTimeUser.Type, "k", "k", "k", null, null, null, null, 0) with { UserId = userId, ActiveStatus = status };
		var builder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, 1, isBelowLicenseLimit));
		// Both sides are sorted, so the order of operations does not matter.
		Assert.Equal(expected.Split(' ').Order(), builder.GetAllowedOperations(user).Select(o => o.ToString()).Order());
	}
}
