/*
 * Drives the license, setup and settings endpoints as the administrator. The first test checks
 * that the license endpoint answers 204 with no license stored, that a keyed license is refused
 * both before and after a trial, and that the trial reads back with a quantity of one. The second
 * checks the downloaded client setup file and its saved copy, the user check for each account
 * state, and the older XML setup format. It also checks the masked mail password and that both
 * user checks need the setup operation.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Xml.Linq;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete;
using Oblatix.ManicTime.Server.Security.ServerRoles;
using Oblatix.ManicTime.Shared.Users;

namespace OblatixManicTimeServer.Tests;

public class LicenseSetupTests
{
	private static readonly AuthenticationHeaderValue Administrator = UsersTests.Basic("admin@example.com", "secret");

	/// <summary>
	/// The body type follows the argument: key-value pairs go as a form, null sends no body, and
	/// any other object is serialised to JSON.
	/// </summary>
	private static async Task<(HttpStatusCode Status, string Body)> SendAsync(ServerHost server, HttpMethod method, string url,
		object? content = null)
	{
		using var request = new HttpRequestMessage(method, url) { Headers = { Authorization = Administrator } };
		request.Content = content switch
		{
			IEnumerable<KeyValuePair<string, string>> fields => new FormUrlEncodedContent(fields),
			null => null,
			_ => new StringContent(JObject.FromObject(content).ToString(), System.Text.Encoding.UTF8, "application/json")
		};
		using var response = await server.Client.SendAsync(request);
		return (response.StatusCode, await response.Content.ReadAsStringAsync());
	}

	[Fact]
	public async Task TrialIsSavedAndReadBackWhileEveryKeyIsRefused()
	{
		using var server = new ServerHost(UsersTests.AdministratorSettings());
		var keyed = new { licenseType = "license", licenseName = "Acme", licenseKey = "K-1" };

		Assert.Equal(HttpStatusCode.NoContent, (await SendAsync(server, HttpMethod.Get, "ui-api/license")).Status);
		var check = await SendAsync(server, HttpMethod.Get, "ui-api/license/check?licenseName= Acme &licenseKey=K-1");
		Assert.Equal("Invalid", (string?)JObject.Parse(check.Body)["errorMessage"]);
		// Refusal is asserted only as "not 200", so any error status passes; the 204 that follows
		// shows nothing was stored.
		Assert.False((await SendAsync(server, HttpMethod.Post, "ui-api/license", keyed)).Status == HttpStatusCode.OK);
		Assert.Equal(HttpStatusCode.NoContent, (await SendAsync(server, HttpMethod.Get, "ui-api/license")).Status);

		Assert.Equal(HttpStatusCode.OK, (await SendAsync(server, HttpMethod.Post, "ui-api/license", new { licenseType = "trial" })).Status);
		Assert.False((await SendAsync(server, HttpMethod.Post, "ui-api/license", keyed)).Status == HttpStatusCode.OK);
		var license = JObject.Parse((await SendAsync(server, HttpMethod.Get, "ui-api/license")).Body);
		Assert.Equal("trial", (string?)license["licenseType"]);
		Assert.Equal(1, (int?)license["quantity"]);
	}

	[Fact]
	public async Task SetupFilesHoldTheFormAndTheUsersTokenAndTheMailSettingsHideThePassword()
	{
		var settings = UsersTests.AdministratorSettings();
		settings["EmailHostName"] = "smtp.example.com";
		settings["EmailUsername"] = "mailer";
		settings["EmailPassword"] = "mail-secret";
		using var server = new ServerHost(settings);
		var users = server.Services.GetRequiredService<IUserDatabase>();
		var administrator = (await users.GetAllUsersAsync(default)).Single();
		// The invited user is saved archived, and the user check below reports it as Locked.
		await users.SaveAsync(ServerUser.CreateNew(ManicTimeUser.Type, "invited@example.com", "invited@example.com", "Invited", null, null, null, "lock", 1).Archive(), default);

		// The server URL and the client username are trimmed, the username keeps its case, and the
		// file carries the administrator's access token.
		var download = await SendAsync(server, HttpMethod.Post, "ui-api/setup", new Dictionary<string, string>
		{
			["ServerUrl"] = " http://srv:8080 ", ["DataFolderOption"] = "custom", ["DataFolder"] = @"D:\Data", ["ClientUsername"] = " Admin@Example.com "
		});
		var file = JObject.Parse(download.Body);
		Assert.Equal("http://srv:8080", (string?)file["server"]!["url"]);
		Assert.Equal("Admin@Example.com", (string?)file["server"]!["username"]);
		Assert.Equal(administrator.Token, (string?)file["server"]!["accessToken"]);
		Assert.Equal(@"D:\Data", (string?)file["paths"]!["dataDir"]);
		var saved = JObject.Parse((await SendAsync(server, HttpMethod.Get, "ui-api/setup")).Body);
		Assert.Equal(file["server"]!["accessToken"], saved["server"]!["accessToken"]);
		Assert.Equal("forbid", (string?)saved["_override"]);

		// Each check sends an empty password and gets back the numeric ClientValidStatus; an
		// unknown or empty name gives Invalid.
		foreach (var (name, status) in new[] { ("admin@example.com", ClientValidStatus.Success), ("invited@example.com", ClientValidStatus.Locked),
			("nobody", ClientValidStatus.Invalid), ("", ClientValidStatus.Invalid) })
			Assert.Equal(((int)status).ToString(), (await SendAsync(server, HttpMethod.Get, $"ui-api/setup/checkUser?clientUsername={name}&clientPassword=")).Body);

		// Repeated weekday fields become one DayOfWeek element each, and 8:00 comes back as 08:00.
		// The application list is split on CRLF and LF, trimmed, and loses its trailing empty
		// line. "only" maps to a process whitelist and "except" to a website blacklist, and the
		// license name and key are joined by a newline.
		var xml = await SendAsync(server, HttpMethod.Post, "ui-api/setup-obsolete", new[]
		{
			("licenseType", "license"), ("licenseName", "Acme"), ("licenseKey", "K-1"), ("serverUrl", "http://srv"), ("publishTagTimeline", "true"),
			("publishDocumentsTimeline", "true"), ("loadTagsFromServerOption", "skip"), ("trackingScheduleEnabled", "true"),
			("trackingScheduleWeekdays", "1"), ("trackingScheduleWeekdays", "5"), ("trackingScheduleFrom", "8:00"), ("trackingScheduleTo", "17:30"),
			("applicationTracking", "only"), ("applicationsList", "a.exe\r\n b.exe\n"), ("webSiteTracking", "except"), ("webSitesList", "x.com")
		}.Select(f => KeyValuePair.Create(f.Item1, f.Item2)));
		var root = XDocument.Parse(xml.Body).Root!;
		Assert.Equal(new[] { "1", "5" }, root.Descendants("DayOfWeek").Select(e => e.Value));
		Assert.Equal(new[] { "08:00", "17:30" }, new[] { root.Descendants("From").First().Value, root.Descendants("To").First().Value });
		Assert.Equal(new[] { "a.exe", "b.exe" }, root.Element("Tracking")!.Element("TrackingLists")!.Element("ProcessWhitelist")!.Elements().Select(e => e.Value));
		Assert.Equal("x.com", root.Descendants("WebsiteBlacklist").Single().Value);
		Assert.Equal("Acme\nK-1", root.Element("Licensing")!.Element("License")!.Value);
		Assert.Equal(new[] { "CyveTor/Tags", "CyveTor/Documents" }, root.Descendants("SchemaName").Select(e => e.Value));
		Assert.Equal("server", root.Descendants("Home").Single().Value);

		// Setting a host name, username and password enables both mailing and authentication, and
		// the password comes back as a fixed mask instead of the stored value.
		var mail = JObject.Parse((await SendAsync(server, HttpMethod.Get, "ui-api/settings/email")).Body);
		Assert.True((bool)mail["mailingEnabled"]! && (bool)mail["authEnabled"]!);
		Assert.Equal("xxxxxxxxx", (string?)mail["password"]);

		// Without the setup operation neither user check answers.
		await server.Services.GetRequiredService<ServerRoleDatabase>().RemoveUserFromAllServerRolesAsync(administrator.UserId, default);
		// %5C is a URL-encoded backslash, so the older check asks about a domain-style account
		// name.
		foreach (var check in new[] { "setup/checkUser?clientUsername=admin@example.com", "setup-obsolete/checkUser?clientUsername=DOM%5Cbob&updateClientPassword=true" })
			Assert.Equal(HttpStatusCode.Forbidden, (await SendAsync(server, HttpMethod.Get, "ui-api/" + check)).Status);
	}
}
