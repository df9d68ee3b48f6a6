using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace OblatixManicTimeServer.Tests;

public class MyTimelinesTests
{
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
		var administrator = (await server.Services.GetRequiredService<IUserDatabase>().GetAllUsersAsync(default)).Single();
		var serverTagTimeline = await server.Services.GetRequiredService<ServerTagTimelineService>().EnsureServerTagTimelineCreatedForUserAsync(administrator, default);
		var tags = new JObject
		{
			["schemaName"] = "ManicTime/Tags",
			["groups"] = new JArray(new JObject { ["groupId"] = "g", ["displayName"] = "Work" }),
			["activities"] = new JArray(new JObject { ["activityId"] = "1", ["groupId"] = "g", ["displayName"] = "Work, Project", ["startTime"] = "2024-03-04T09:00:00+01:00", ["endTime"] = "2024-03-04T11:00:00+01:00" })
		};
		(await SendAsync(server, HttpMethod.Post, "api/timelines/tags1/activityupdates", tags)).EnsureSuccessStatusCode();

		var rows = JArray.Parse(await (await SendAsync(server, HttpMethod.Get, "ui-api/admin/timelines")).Content.ReadAsStringAsync());
		Assert.Equal((true, true), (rows.Single(r => (string?)r["timelineKey"] == "tags1").Value<bool>("canMerge"), rows.Single(r => (string?)r["timelineKey"] == "tags1").Value<bool>("canDelete")));
		Assert.Equal((false, false), (rows.Single(r => (string?)r["timelineKey"] == serverTagTimeline.TimelineKey).Value<bool>("canMerge"), rows.Single(r => (string?)r["timelineKey"] == serverTagTimeline.TimelineKey).Value<bool>("canDelete")));
		Assert.Equal(HttpStatusCode.BadRequest, (await SendAsync(server, HttpMethod.Post, $"ui-api/admin/timelines/{serverTagTimeline.TimelineKey}/merge")).StatusCode);

		Assert.Equal(HttpStatusCode.Accepted, (await SendAsync(server, HttpMethod.Post, "ui-api/admin/timelines/tags1/merge")).StatusCode);
		JToken? notification = null;
		for (var i = 0; i < 100 && notification?.Value<int>("type") != (int)NotificationType.Success; i++)
		{
			await Task.Delay(100);
			notification = JArray.Parse(await (await SendAsync(server, HttpMethod.Get, "ui-api/notifications")).Content.ReadAsStringAsync())
				.SingleOrDefault(n => (string?)n["key"] == "MergeTimeline/tags1");
		}

		Assert.Equal((int)NotificationType.Success, notification!.Value<int>("type"));
		Assert.Null(await server.Services.GetRequiredService<ITimelineService>().GetTimelineAsync("tags1"));
		var merged = await server.Services.GetRequiredService<IActivityReader>()
			.GetAsync(new GetActivitiesQuery.General(new[] { serverTagTimeline.TimelineKey }, new DateTime(2024, 3, 4), new DateTime(2024, 3, 5)), default).ToArrayAsync();
		Assert.Equal("Work, Project", merged.Single().Name);
	}
}
