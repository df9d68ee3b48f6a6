/*
 * The fixture starts one server, stores an archived second user in a team, and publishes a week of
 * computer usage for both users plus applications for the administrator. xUnit shares this fixture
 * across every test of the class. The tests query the analytics endpoints over HTTP through Send
 * and compare totals per day, usage averages, the personal dashboard and productivity periods with
 * seconds worked out by hand. Because the server is shared, a test that changes the day start
 * shift sets it back to midnight.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;

namespace OblatixManicTimeServer.Tests;

/// <summary>
/// Two users publish a week (Mon 2024-03-04 to Sun 03-10) of computer usage; the first also
/// publishes applications. The trial's one seat is the administrator's, so the second is stored
/// archived and its week goes through the program's publisher. Figures in seconds, worked out by
/// hand from the activities below.
/// </summary>
public sealed class AnalyticsReportFixture : IDisposable
{
	public AnalyticsReportFixture()
	{
		Server = new ServerHost(UsersTests.AdministratorSettings());
		// The theories filter on userIds=2 and teamId=1 to get B's figures, so they rely on the
		// ids assigned to this user and its team.
		Second = Server.Services.GetRequiredService<IUserDatabase>().SaveAsync(ServerUser.CreateNew(ManicTimeUser.Type, "b@example.com", "b@example.com", "B",
			null, null, null, null, 1).Archive(), default).Result.UserId;
		Server.Services.GetRequiredService<TeamDatabase>().SaveAsync(new Team { Name = "B team", Members = new[] { new TeamMember(Second) } }, default).Wait();
		// A: Mon 08-12, away 12-13, 13-17; Tue 09-11 and 01-02 in the night to Wed; Sat 10-11.
		Publish(Admin, "cu-a", Usage(("03-04T08:00", "03-04T12:00"), ("03-04T13:00", "03-04T17:00"), ("03-05T09:00", "03-05T11:00"),
			("03-06T01:00", "03-06T02:00"), ("03-09T10:00", "03-09T11:00")));
		// B: Mon 10-16; Wed 09-10 and 11-12.
		Server.Services.GetRequiredService<LegacyTimelinePublisher>().PublishAsync(Second, "cu-b", Usage(("03-04T10:00", "03-04T16:00"), ("03-06T09:00", "03-06T10:00"),
			("03-06T11:00", "03-06T12:00")).ToObject<ActivityUpdatesResource>()!, default).Wait();
		// A's application activities use group keys c and g: on Monday c runs 09:00-10:00 and
		// 11:00-11:30 and g runs 09:30-10:30; activity 4 falls on Tuesday, and activity 5 crosses
		// into Wednesday.
		Publish(Admin, "apps-a", new JObject
		{
			["schemaName"] = "ManicTime/Applications",
			["groups"] = new JArray(Group("c", "chrome"), Group("g", "games")),
			["activities"] = new JArray(Activity("1", "c", "03-04T09:00", "03-04T10:00"), Activity("2", "g", "03-04T09:30", "03-04T10:30"),
				Activity("3", "c", "03-04T11:00", "03-04T11:30"), Activity("4", "c", "03-05T09:00", "03-05T09:10"),
				// 23:30 to 00:45 at +01:00, across Tuesday's end.
				Activity("5", "c", "03-05T23:30:00+01", "03-06T00:45:00+01"))
		});
	}

	public static AuthenticationHeaderValue Admin => UsersTests.Basic("admin@example.com", "secret");
	public ServerHost Server { get; }
	public int Second { get; }

	private static JObject Group(string id, string key) => new() { ["groupId"] = id, ["displayName"] = key, ["displayKey"] = key };

	/// <summary>
	/// The year and seconds are added, so "03-04T08:00" becomes 2024-03-04T08:00:00, while
	/// "03-05T23:30:00+01" becomes 2024-03-05T23:30:00+01:00, because the added ":00" completes the
	/// offset.
	/// </summary>
	private static JObject Activity(string id, string groupId, string start, string end) =>
		new() { ["activityId"] = id, ["groupId"] = groupId, ["startTime"] = $"2024-{start}:00", ["endTime"] = $"2024-{end}:00" };

	/// <summary>
	/// Each active span becomes an activity in group a with ids 0, 1 and so on. Each gap between
	/// consecutive spans becomes an away activity w0, w1 and so on, running from one span's end to
	/// the next span's start. This includes gaps across nights, such as A's Monday 17:00 to Tuesday
	/// 09:00.
	/// </summary>
	private static JObject Usage(params (string Start, string End)[] active) => new()
	{
		["schemaName"] = "ManicTime/ComputerUsage",
		["groups"] = new JArray(Group("a", "ManicTime/Active"), Group("w", "ManicTime/Away")),
		["activities"] = new JArray(active.Select((a, i) => Activity(i.ToString(), "a", a.Start, a.End))
			.Concat(active.Skip(1).Select((a, i) => Activity("w" + i, "w", active[i].End, a.Start))))
	};

	private void Publish(AuthenticationHeaderValue user, string timelineKey, JObject body) =>
		Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Post, $"api/timelines/{timelineKey}/activityupdates", body, user).Result.Status);

	/// <summary>
	/// Every request is authenticated, as the administrator unless another header is given. An
	/// empty response gives a null body; otherwise dates are parsed as DateTimeOffset, so the
	/// productivity test can read their offsets.
	/// </summary>
	public async Task<(HttpStatusCode Status, JToken? Body)> Send(HttpMethod method, string url, JObject? body = null, AuthenticationHeaderValue? user = null)
	{
		using var request = new HttpRequestMessage(method, url) { Headers = { Authorization = user ?? Admin } };
		if (body != null)
			request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
		using var response = await Server.Client.SendAsync(request);
		var text = await response.Content.ReadAsStringAsync();
		return (response.StatusCode, text.Length == 0 ? null : JsonConvert.DeserializeObject<JToken>(text, new JsonSerializerSettings { DateParseHandling = DateParseHandling.DateTimeOffset }));
	}

	/// <summary>
	/// Commits the shift to the global settings scope, which later requests on the shared server
	/// then use.
	/// </summary>
	public async Task SetDayStartShiftAsync(string shift)
	{
		using var updater = await Server.Services.GetRequiredService<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(default);
		updater.SetValue("DayStartShift", shift);
		await updater.CommitAsync(default);
	}

	public void Dispose() => Server.Dispose();
}

public class AnalyticsReportTests : IClassFixture<AnalyticsReportFixture>
{
	private readonly AnalyticsReportFixture _f;

	public AnalyticsReportTests(AnalyticsReportFixture fixture) => _f = fixture;

	private async Task<JToken> GetAsync(string url) => (await _f.Send(HttpMethod.Get, url)).Body!;

	/// <summary>
	/// Monday's 50400 is A's 8 h (28800) plus B's 6 h (21600). Tuesday's 7200 is A's 09-11,
	/// Wednesday's 10800 is A's 01-02 plus B's two hours, and Saturday's 3600 is A's. In "Monday,3"
	/// the 3 is Wednesday. Detail rows show null where the per-day figure is 0.
	/// </summary>
	[Theory]
	[InlineData("", "00:00:00", "50400,7200,10800,0,0,3600,0", "50400,7200,10800,null,null,3600,null")]
	[InlineData("&daysOfWeek=Monday,3", "00:00:00", "50400,10800", "50400,10800")]
	[InlineData("&teamId=1", "00:00:00", "21600,0,7200,0,0,0,0", "21600,null,7200,null,null,null,null")]
	[InlineData("&userIds=2", "00:00:00", "21600,0,7200,0,0,0,0", "21600,null,7200,null,null,null,null")]
	// With the day starting at 04:00, A's 01-02 in the night to Wednesday counts on Tuesday.
	[InlineData("", "04:00:00", "50400,10800,7200,0,0,3600,0", "50400,10800,7200,null,null,3600,null")]
	public async Task TotalHoursPerDayAndDetails(string filter, string shift, string days, string details)
	{
		// The shift is reset right after the two queries and before the asserts, so a failing
		// assert cannot leave the shared server shifted.
		await _f.SetDayStartShiftAsync(shift);
		var range = "from=2024-03-04&to=2024-03-10" + filter;
		var total = Assert.Single(await GetAsync("ui-api/analytics/totalHours?" + range));
		var detailRows = await GetAsync("ui-api/analytics/totalHours/details?" + range);
		await _f.SetDayStartShiftAsync("00:00:00");

		Assert.Equal(days, string.Join(",", total["days"]!.Select(d => (long)d["workTime"]!)));
		// The total is the sum of the days, for example 50400 + 7200 + 10800 + 3600 = 72000.
		Assert.Equal(days.Split(',').Sum(long.Parse), (long)total["totalWorkTime"]!);
		Assert.Equal(details, string.Join(",", detailRows.Select(d => d["totalWorkTime"]!.Type == JTokenType.Null ? "null" : d["totalWorkTime"]!.ToString())));
	}

	[Theory]
	// Active days Mon, Tue, Wed, Sat: 72000 active, 7200 away, 2 interruptions over 4 days.
	[InlineData("", 18000, 1800, 0.5)]
	[InlineData("&userIds=1", 10800, 900, 0.25)]
	[InlineData("&userIds=2&groupBy=1", 14400, 1800, 0.5)]
	[InlineData("&groupBy=2", 14400, 1800, 0.5)]
	[InlineData("&daysOfWeek=1", 50400, 3600, 1)]
	public async Task UsageAveragesAndInterruptions(string filter, int active, int away, double interruptions)
	{
		// For A alone, 43200 active over 4 days gives 10800, and 3600 away gives 900. For B, 28800
		// over 2 days gives 14400 and 3600 away gives 1800. Monday alone gives 50400 active and
		// 3600 away with one interruption.
		var usage = await GetAsync("ui-api/analytics/usage?from=2024-03-04&to=2024-03-10&includeDetails=true" + filter);

		Assert.Equal((active, away, interruptions), ((int)usage["averageActiveTime"]!, (int)usage["averageAwayTime"]!, (double)usage["avgInterruptions"]!));
		// The average interruptions times the number of days with active time must equal the sum
		// over the detail rows; with no filter that is 0.5 × 4 days = 2.
		Assert.Equal(interruptions * usage["usageGridData"]!["groups"]![0]!["days"]!.Count(d => (long)d["activeTime"]! > 0),
			usage["usageDetailsGridData"]!["rows"]!.Sum(r => (int)r["interruptions"]!));
	}

	[Fact]
	public async Task TheDashboardGivesTheSignedInUsersDay()
	{
		// A's Monday: work 28800 (08-12 and 13-17), away 3600 (12-13), active from 28800 s (08:00)
		// to 61200 s (17:00), expected 28800.
		var (status, body) = await _f.Send(HttpMethod.Post, "ui-api/requests/GetPersonalDashboardRequest", new JObject { ["date"] = "2024-03-04" });
		var day = body!["dayWorkSummary"]!;

		Assert.Equal(HttpStatusCode.OK, status);
		Assert.Equal((28800L, 3600L, 28800, 61200, 28800L), ((long)day["workTime"]!["seconds"]!, (long)day["awayTime"]!["seconds"]!,
			(int)day["activeStart"]!["seconds"]!, (int)day["activeEnd"]!["seconds"]!, (long)day["expectedWorkTime"]!["seconds"]!));
		// A bearer token the server does not know is refused with 401 rather than falling back to
		// anonymous data.
		Assert.Equal(HttpStatusCode.Unauthorized, (await _f.Send(HttpMethod.Post, "ui-api/requests/GetPersonalDashboardRequest",
			new JObject { ["date"] = "2024-03-04" }, new AuthenticationHeaderValue("Bearer", "unknown"))).Status);
	}

	[Fact]
	public async Task ProductivityGivesTheDaysPeriodsOnceGroupsAreAssigned()
	{
		// Each call passes a different cacheId value.
		const string url = "ui-api/analytics/productivity/getActivities?timelineKey=productivity;apps-a&date=2024-03-04&cacheId=";
		// Until the application groups have categories, isDefined is false and getActivities
		// answers with an empty body.
		Assert.False((bool)(await GetAsync("ui-api/analytics/productivity/isDefined")));
		Assert.Null((await _f.Send(HttpMethod.Get, url + "1")).Body);

		JObject Assign(string key, string category) => new() { ["schemaTypeName"] = "ManicTime/Applications", ["groupKey"] = key, ["category"] = category };
		Assert.Equal(HttpStatusCode.OK, (await _f.Send(HttpMethod.Post, "ui-api/admin/categories/groups", Assign("chrome", "Productive"))).Status);
		Assert.Equal(HttpStatusCode.OK, (await _f.Send(HttpMethod.Post, "ui-api/admin/categories/groups", Assign("games", "Unproductive"))).Status);

		var result = await GetAsync(url + "2");
		Assert.True((bool)(await GetAsync("ui-api/analytics/productivity/isDefined")));
		Assert.Equal(new[] { "1", "2" }, result["groups"]!.Select(g => (string)g["groupId"]!));
		// Productive 09:00-10:00 overlaps the unproductive 09:30-10:30, so it goes on row 1.
		Assert.Equal(new[] { "1 09:00 10:00 1", "1 11:00 11:30 0", "2 09:30 10:30 0" },
			result["activities"]!.Select(a => $"{a["groupId"]} {(DateTime)a["startTime"]!:HH:mm} {(DateTime)a["endTime"]!:HH:mm} {a["row"]}"));

		// A period across the day's end is clipped to each day on its own wall clock.
		async Task<string> LastPeriodAsync(string date, string cacheId) => (await GetAsync(url.Replace("2024-03-04", date) + cacheId))["activities"]!
			.Select(a => $"{(DateTimeOffset)a["startTime"]!:dd HH:mm zzz} - {(DateTimeOffset)a["endTime"]!:dd HH:mm zzz}").Last();
		Assert.Equal("05 23:30 +01:00 - 06 00:00 +01:00", await LastPeriodAsync("2024-03-05", "3"));
		Assert.Equal("06 00:00 +01:00 - 06 00:45 +01:00", await LastPeriodAsync("2024-03-06", "4"));
	}
}
