/*
 * Publishes a tag timeline over HTTP, then merges it into the administrator's server tag timeline
 * through the admin API and checks the result. The merge runs in the background, so the test polls
 * the notifications endpoint until the merge reports success. It then reads the merged activities
 * back through IActivityReader. Every request goes through SendAsync, which signs in as the
 * administrator that UsersTests.AdministratorSettings configures.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace OblatixManicTimeServer.Tests;

public class MyTimelinesTests
{
	/// <summary>
	/// Each request carries the administrator's Basic credentials. A JSON body is attached only
	/// when one is given, so the GET calls and the merge POST are sent without content.
	/// </summary>
	private static async Task<HttpResponseMessage> SendAsync(ServerHost server, HttpMethod method, string url, JObject? body = null)
	{
		var request = new HttpRequestMessage(method, url) { Headers = { Authorization = UsersTests.Basic("admin@example.com", "secret") } };
		if (body != null)
			request.Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json");
		return await server.Client.SendAsync(request);
	}

	[Fact]
	public async Task APublishedTagTimelineIsMergedIntoTheServerTagTimelineWithNotifications()
	{
		using var server = new ServerHost(UsersTests.AdministratorSettings());
		// Single throws unless the host starts with exactly one user, so the test depends on the
		// administrator settings seeding only that account.
		var administrator = (await server.Services.GetRequiredService<IUserDatabase>().GetAllUsersAsync(default)).Single();
		var serverTagTimeline = await server.Services.GetRequiredService<ServerTagTimelineService>().EnsureServerTagTimelineCreatedForUserAsync(administrator, default);
		var start = new DateTimeOffset(2024, 3, 4, 9, 0, 0, TimeSpan.FromHours(1));
		// Seeds one "Existing" tag from 09:00 to 19:00 (start plus 10 hours) in Merge mode, so the
		// published tags have to cut holes into it when merged.
		await server.Services.GetRequiredService<TagService>().SaveAsync(serverTagTimeline,
			new[] { new TagActivityToSave(null, "Existing", null, ActivityTimeInterval.CreateValidOrNull(start, start.AddHours(10))) }, TagMode.Merge, null, default);
		// 30 tags of 5 minutes, every 20 minutes from 09:10, within the existing 09:00-19:00.
		var tags = new JObject
		{
			["schemaName"] = "ManicTime/Tags",
			["groups"] = new JArray(new JObject { ["groupId"] = "g", ["displayName"] = "Work" }),
			["activities"] = new JArray(Enumerable.Range(0, 30).Select(i => new JObject { ["activityId"] = i.ToString(), ["groupId"] = "g", ["displayName"] = "Work, Project",
				["startTime"] = start.AddMinutes(10 + 20 * i), ["endTime"] = start.AddMinutes(15 + 20 * i) }))
		};
		(await SendAsync(server, HttpMethod.Post, "api/timelines/tags1/activityupdates", tags)).EnsureSuccessStatusCode();

		// The admin timeline list reports per-timeline flags. The published timeline may be merged
		// and deleted, while the server tag timeline itself may be neither, and a merge request
		// for it is refused with 400.
		var rows = JArray.Parse(await (await SendAsync(server, HttpMethod.Get, "ui-api/admin/timelines")).Content.ReadAsStringAsync());
		Assert.Equal((true, true), (rows.Single(r => (string?)r["timelineKey"] == "tags1").Value<bool>("canMerge"), rows.Single(r => (string?)r["timelineKey"] == "tags1").Value<bool>("canDelete")));
		Assert.Equal((false, false), (rows.Single(r => (string?)r["timelineKey"] == serverTagTimeline.TimelineKey).Value<bool>("canMerge"), rows.Single(r => (string?)r["timelineKey"] == serverTagTimeline.TimelineKey).Value<bool>("canDelete")));
		Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(server, HttpMethod.Post, $"ui-api/admin/timelines/{serverTagTimeline.TimelineKey}/merge")).StatusCode);

		// Accepted means the merge only started; its outcome appears later as a notification keyed
		// "MergeTimeline/tags1".
		Assert.Equal(HttpStatusCode.Accepted, (await SendAsync(server, HttpMethod.Post, "ui-api/admin/timelines/tags1/merge")).StatusCode);
		JToken? notification = null;
		// Polls at most 100 times, 100 ms apart, so about 10 seconds. While no notification
		// exists, the null-conditional read is null, which never equals Success, so the loop keeps
		// going.
		for (var i = 0; i < 100 && notification?.Value<int>("type") != (int)NotificationType.Success; i++)
		{
			await Task.Delay(100);
			notification = JArray.Parse(await (await SendAsync(server, HttpMethod.Get, "ui-api/notifications")).Content.ReadAsStringAsync())
				.SingleOrDefault(n => (string?)n["key"] == "MergeTimeline/tags1");
		}

		Assert.Equal((int)NotificationType.Success, notification!.Value<int>("type"));
		// A successful merge removes the source timeline.
		Assert.Null(await server.Services.GetRequiredService<ITimelineService>().GetTimelineAsync("tags1"));
		var merged = await server.Services.GetRequiredService<IActivityReader>()
			.GetAsync(new GetActivitiesQuery.General(new[] { serverTagTimeline.TimelineKey }, new DateTime(2024, 3, 4), new DateTime(2024, 3, 5)), default).ToArrayAsync();
		Assert.Equal(30, merged.Count(a => a.Name == "Work, Project"));
		var existing = merged.Where(a => a.Name == "Existing").ToArray();
		// Worked numbers: the 30 tags of 5 minutes each (09:10-09:15 up to 18:50-18:55) remove 150
		// of the existing 600 minutes, which leaves 450. Thirty holes split the one interval into
		// 31 pieces, from 09:00-09:10 up to 18:55-19:00.
		Assert.Equal((31, 450.0), (existing.Length, existing.Sum(a => (a.EndTime - a.StartTime).TotalMinutes)));
	}
}
