/*
 * Tests the timeline activities API over HTTP with the v3 media type, and the tag service
 * directly, starting a fresh server for each test. SendAsync signs in with Basic credentials, sets
 * the v3 Accept and content types, and parses the reply as JSON only when it starts with an object
 * or an array. TagTimelineKeyAsync finds the tag timeline's key in the timeline list, Tag builds
 * request bodies on one fixed day, and Entities reduces a response to names so tests can compare
 * plain arrays. Timestamps and lastChangeId values from one reply go into the next request, so the
 * order of calls within each test matters.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Users;

namespace OblatixManicTimeServer.Tests;

public class V3ActivitiesTests
{
	private const string V3 = "application/vnd.manictime.v3+json";

	private static async Task<(HttpStatusCode Status, JToken? Body)> SendAsync(ServerHost server, HttpMethod method, string url, object? body = null, string user = "admin@example.com")
	{
		using var request = new HttpRequestMessage(method, url) { Headers = { Authorization = UsersTests.Basic(user, "secret"), Accept = { new MediaTypeWithQualityHeaderValue(V3) } } };
		if (body != null)
			request.Content = new StringContent(JObject.FromObject(body).ToString(), Encoding.UTF8, V3);
		using var response = await server.Client.SendAsync(request);
		var text = await response.Content.ReadAsStringAsync();
		// Empty or non-JSON bodies, such as those from refused requests, come back as a null Body
		// instead of failing the parse.
		return (response.StatusCode, text.StartsWith('{') || text.StartsWith('[') ? JToken.Parse(text) : null);
	}

	/// <summary>
	/// Each activity starts on the hour given, at a +02:00 offset. expectedLastChangeId stays null
	/// unless a test checks optimistic concurrency.
	/// </summary>
	private static object Tag(string name, int hour, double duration = 3600, string? notes = null, string? expectedLastChangeId = null) => new
	{
		expectedLastChangeId,
		values = new { name, notes, timeInterval = new { start = new DateTimeOffset(2025, 3, 10, hour, 0, 0, TimeSpan.FromHours(2)), duration } }
	};

	private static async Task<string> TagTimelineKeyAsync(ServerHost server, string user = "admin@example.com")
	{
		var (_, timelines) = await SendAsync(server, HttpMethod.Get, "api/timelines", user: user);
		// Single fails the test unless exactly one timeline for that user has the tags schema.
		return (string)timelines!.Single(t => (string?)t["schemaName"] == "ManicTime/Tags")["timelineKey"]!;
	}

	private static string[] Entities(JToken? timeline, string type) =>
		timeline!["entities"]!.Where(e => (string?)e["entityType"] == type).Select(e => e["values"]!.Type == JTokenType.Null ? $"{e["entityId"]}:deleted" : (string)e["values"]!["name"]! ?? "").ToArray();

	[Fact]
	public async Task TagActivitiesAreCreatedReadChangedAndDeletedWithIncrementalReads()
	{
		using var server = new ServerHost(UsersTests.AdministratorSettings());
		var activities = "api/timelines/" + await TagTimelineKeyAsync(server) + "/activities";
		// fromTime and toTime cover the whole day, so full reads return every activity created
		// below.
		var day = activities + "?fromTime=2025-03-10T00:00:00&toTime=2025-03-11T00:00:00";

		var (status, first) = await SendAsync(server, HttpMethod.Post, activities, Tag("Project A, Billable", 9));
		Assert.Equal(HttpStatusCode.OK, status);
		var firstId = (int)first!["entities"]!.Single(e => (string?)e["entityType"] == "activity")["entityId"]!;
		await SendAsync(server, HttpMethod.Post, activities, Tag("Meeting", 11));

		var (_, full) = await SendAsync(server, HttpMethod.Get, day);
		Assert.Equal(new[] { "Project A, Billable", "Meeting" }, Entities(full, "activity"));
		// Comma-separated names are split into groups: "Project A, Billable" gives Project A and
		// Billable, and the second post adds Meeting. The two activities give two group lists.
		Assert.Equal(new[] { "Project A", "Billable", "Meeting" }, Entities(full, "group"));
		Assert.Equal(2, Entities(full, "groupList").Length);

		// The PUT passes the latest lastChangeId from the full read; a stale one would be refused,
		// as the next test shows.
		var (_, put) = await SendAsync(server, HttpMethod.Put, $"{activities}/{firstId}", Tag("Billable", 8, expectedLastChangeId: (string)full!["lastChangeId"]!));
		// A read after the full read's timestamp returns only what changed since then, so only the
		// edited activity appears.
		var (_, changes) = await SendAsync(server, HttpMethod.Get, day + "&updatedAfterTimestamp=" + full["timestamp"]);
		Assert.Equal(new[] { "Billable" }, Entities(changes, "activity"));
		Assert.Equal((string)put!["timestamp"]!, (string)changes!["timestamp"]!);
		// lastCreated=1 is expected to return Meeting, the second activity created, rather than
		// the edited first one.
		Assert.Equal("Meeting", Entities((await SendAsync(server, HttpMethod.Get, activities + "?lastCreated=1")).Body, "activity").Single());

		var meetingId = (int)full["entities"]!.Single(e => (string?)e["entityType"] == "activity" && (string?)e["values"]!["name"] == "Meeting")["entityId"]!;
		Assert.Equal(HttpStatusCode.OK, (await SendAsync(server, HttpMethod.Delete, $"{activities}/{meetingId}")).Status);
		var (_, afterDelete) = await SendAsync(server, HttpMethod.Get, day + "&updatedAfterTimestamp=" + put["timestamp"]);
		// The incremental read after the PUT reports the deletion as an entity with null values.
		Assert.Equal(new[] { $"{meetingId}:deleted" }, Entities(afterDelete, "activity"));
		Assert.Equal(new[] { "Billable" }, Entities((await SendAsync(server, HttpMethod.Get, day)).Body, "activity"));
	}

	[Fact]
	public async Task BadEditsAndStaleChangeIdsAreRefusedAndAnUnchangedTimelineReadsIncrementally()
	{
		using var server = new ServerHost(UsersTests.AdministratorSettings());
		var activities = "api/timelines/" + await TagTimelineKeyAsync(server) + "/activities";

		// A timeline without changes reads incrementally.
		Assert.Equal(HttpStatusCode.OK, (await SendAsync(server, HttpMethod.Get, activities + "?fromTime=2025-03-10&toTime=2025-03-11&updatedAfterTimestamp=0,0")).Status);

		// An empty tag between two commas, a zero duration and notes of 4001 characters are each
		// expected to get BadRequest.
		Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(server, HttpMethod.Post, activities, Tag("a,,b", 9))).Status);
		Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(server, HttpMethod.Post, activities, Tag("a", 9, duration: 0))).Status);
		Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(server, HttpMethod.Post, activities, Tag("a", 9, notes: new string('n', 4001)))).Status);

		var (_, created) = await SendAsync(server, HttpMethod.Post, activities, Tag("a", 9));
		await SendAsync(server, HttpMethod.Post, activities, Tag("b", 10, expectedLastChangeId: (string)created!["lastChangeId"]!));
		// Saving b made created's lastChangeId stale, so using it again gives Conflict.
		Assert.Equal(HttpStatusCode.Conflict, (await SendAsync(server, HttpMethod.Post, activities, Tag("c", 11, expectedLastChangeId: (string)created["lastChangeId"]!))).Status);
	}

	[Fact]
	public async Task OverwriteCutsExistingTagsWhereMergeKeepsThem()
	{
		using var server = new ServerHost(UsersTests.AdministratorSettings());
		var admin = (await server.Services.GetRequiredService<IUserDatabase>().GetAllUsersAsync(default)).Single();
		var timeline = await server.Services.GetRequiredService<ServerTagTimelineService>().EnsureServerTagTimelineCreatedForUserAsync(admin, default);
		var tags = server.Services.GetRequiredService<TagService>();
		// Builds a service-level activity named name that runs from hour from to hour to on one
		// day.
		TagActivityToSave Tag(string name, int from, int to) => new(null, name, null, ActivityTimeInterval.CreateValidOrNull(new DateTime(2025, 3, 10, from, 0, 0), new DateTime(2025, 3, 10, to, 0, 0)));
		async Task<string[]> SaveAsync(TagMode mode, params TagActivityToSave[] activities)
		{
			var result = await tags.SaveAsync(timeline, activities, mode, null, default);
			// Reduces the result to sorted "name start-end" strings plus a count of changes whose
			// Values are null, which are counted as deletions, so assertions do not depend on
			// return order.
			return result.ActivitiesAfterUpdate!.Activities.Values.Select(a => $"{a.Name} {a.StartTime.Hour}-{a.EndTime.Hour}")
				.Append($"{result.AddedChanges.Count(c => c.Values == null)} deleted").Order().ToArray();
		}

		await SaveAsync(TagMode.Merge, Tag("a", 9, 12), Tag("c", 13, 14));
		// Overwriting 10-11 with b cuts a 9-12 into 9-10 and 11-12; nothing is deleted outright.
		Assert.Equal(new[] { "0 deleted", "a 11-12", "a 9-10", "b 10-11" }, await SaveAsync(TagMode.Overwrite, Tag("b", 10, 11)));
		// d 9-14 covers both pieces of a, plus b and c, so all four are deleted.
		Assert.Equal(new[] { "4 deleted", "d 9-14" }, await SaveAsync(TagMode.Overwrite, Tag("d", 9, 14)));
		// Merge adds e and deletes nothing, even though e overlaps d.
		Assert.Equal(new[] { "0 deleted", "e 9-10" }, await SaveAsync(TagMode.Merge, Tag("e", 9, 10)));
	}
}
