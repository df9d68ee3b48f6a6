/*
 * Tests auto tags end to end through the request endpoint. The administrator publishes application
 * activity and saves auto tag rules, after checking that unauthenticated and unknown requests are
 * refused. The tags are then transferred into a tag timeline and read back with the activity
 * reader. SendAsync posts one named request as JSON, signed in by default, and returns only the
 * status code.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AutoTags;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Timelines;

namespace OblatixManicTimeServer.Tests;

public class AutoTagsTests
{
	private static async Task<HttpStatusCode> SendAsync(ServerHost server, string name, object body, bool signedIn = true)
	{
		using var request = new HttpRequestMessage(HttpMethod.Post, "ui-api/requests/" + name)
		{
			Content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, "application/json"),
			Headers = { Authorization = signedIn ? UsersTests.Basic("admin@example.com", "secret") : null }
		};
		using var response = await server.Client.SendAsync(request);
		return response.StatusCode;
	}

	/// <summary>
	/// Every activity is in group c on 2024-03-04 in UTC, so "12:00" becomes 2024-03-04T12:00:00Z.
	/// </summary>
	private static JObject Activity(string id, string name, string start, string end) =>
		new() { ["activityId"] = id, ["groupId"] = "c", ["displayName"] = name, ["startTime"] = "2024-03-04T" + start + ":00Z", ["endTime"] = "2024-03-04T" + end + ":00Z" };

	private static object NewAutoTag(string name, string title) =>
		new { timelineKey = "apps", autoTagName = name, isBillable = false, group = "Chrome", title, isGroupKey = false };

	[Fact]
	public async Task SavedAutoTagsAreTransferredToTheServerTagTimeline()
	{
		using var server = new ServerHost(UsersTests.AdministratorSettings());
		var timelines = server.Services.GetRequiredService<ITimelineService>();
		var applications = new JObject
		{
			["schemaName"] = "ManicTime/Applications",
			["groups"] = new JArray(new JObject { ["groupId"] = "c", ["displayName"] = "Chrome" }),
			["activities"] = new JArray(Activity("1", "Mail", "12:00", "12:30"), Activity("2", "mail", "12:30", "13:00"),
				Activity("3", "News", "14:00", "14:05"), Activity("4", "Other", "15:00", "16:00"))
		};
		using (var publish = await server.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, "api/timelines/apps/activityupdates")
		       {
			       Content = new StringContent(applications.ToString(), Encoding.UTF8, "application/json"),
			       Headers = { Authorization = UsersTests.Basic("admin@example.com", "secret") }
		       }))
			Assert.Equal(HttpStatusCode.OK, publish.StatusCode);

		Assert.Equal(HttpStatusCode.Unauthorized, await SendAsync(server, "SaveNewAutoTagRequest", NewAutoTag("Email", "Mail"), signedIn: false));
		Assert.Equal(HttpStatusCode.NotFound, await SendAsync(server, "NoSuchRequest", new { }));
		// Saving the same rule twice, and then " EMAIL" with title News, leaves one tag named
		// Email with the rules Mail and News, as the asserts below show. Names therefore match
		// after trimming and ignoring case, and a duplicate rule is not added twice.
		Assert.Equal(HttpStatusCode.OK, await SendAsync(server, "SaveNewAutoTagRequest", NewAutoTag("Email", "Mail")));
		Assert.Equal(HttpStatusCode.OK, await SendAsync(server, "SaveNewAutoTagRequest", NewAutoTag("Email", "Mail")));
		Assert.Equal(HttpStatusCode.OK, await SendAsync(server, "SaveNewAutoTagRequest", NewAutoTag(" EMAIL", "News")));

		var autoTagTimeline = (await timelines.GetTimelinesAsync(default)).Single(t => t.Schema.Type.Name == "ManicTime/AutoTags");
		var autoTag = Assert.Single(autoTagTimeline.GetAutoTagSettings()!.AutoTags);
		Assert.Equal("Email", autoTag.Name);
		Assert.Equal(new[] { "Mail", "News" }, autoTag.Rules.Select(r => r.Title));
		Assert.All(autoTag.Rules, r => Assert.Equal("ManicTime/Applications", r.Timeline!.SchemaName));

		// An unknown tag mode is refused with 400 and must not create a timeline, which the
		// unchanged count checks. The accepted mode "oVERWRITE" shows that mode names are matched
		// ignoring case.
		var count = (await timelines.GetTimelinesAsync(default)).Length;
		Assert.Equal(HttpStatusCode.BadRequest, await SendAsync(server, "TransferAutoTagsToTagsRequest",
			new { date = "2024-03-04", tagMode = "Replace", timelineKey = autoTagTimeline.TimelineKey }));
		Assert.Equal(count, (await timelines.GetTimelinesAsync(default)).Length);
		Assert.Equal(HttpStatusCode.OK, await SendAsync(server, "TransferAutoTagsToTagsRequest",
			new { date = "2024-03-04", tagMode = "oVERWRITE", timelineKey = autoTagTimeline.TimelineKey }));

		var tagTimeline = (await timelines.GetTimelinesAsync(default)).Single(t => t.Schema.Type.Name == "ManicTime/Tags");
		var tags = await server.Services.GetRequiredService<IActivityReader>()
			.GetAsync(new GetActivitiesQuery.General(new[] { tagTimeline.TimelineKey }, new DateTime(2024, 3, 3), new DateTime(2024, 3, 6)), default)
			.ToArrayAsync();
		// Title Mail matches both "Mail" and "mail", and the two back-to-back activities come out
		// as one 12:00-13:00 tag. News gives 14:00-14:05, and "Other" matches no rule.
		Assert.Equal(new[] { ("Email", "12:00", "13:00"), ("Email", "14:00", "14:05") },
			tags.Select(a => (a.Name, a.StartTime.UtcDateTime.ToString("HH:mm"), a.EndTime.UtcDateTime.ToString("HH:mm"))));
	}
}
