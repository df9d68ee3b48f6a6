/*
 * Publishes timeline JSON to the activityupdates endpoint and reads it back through
 * IActivityReader to check groups, folders, updates by activity id, and a refused publish. It also
 * appends change sets straight through ITimelineService, then checks the report position,
 * incremental updates, the last created activity and the activity summary. A theory checks how
 * LegacyEntityValueFactory handles activities whose time interval is not valid.
 */
using System.Net;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace OblatixManicTimeServer.Tests;

public class TimelinesTests
{
	/// <summary>
	/// A null name produces a null displayName token, as the computer usage activities use.
	/// </summary>
	private static JObject Activity(string id, string groupId, string start, string end, string? name = null) =>
		new() { ["activityId"] = id, ["groupId"] = groupId, ["displayName"] = name, ["startTime"] = start, ["endTime"] = end };

	/// <summary>
	/// With signedIn false, no Authorization header is sent. Only the status code is returned, and
	/// both the request and the response are disposed here.
	/// </summary>
	private static async Task<HttpStatusCode> PublishAsync(ServerHost server, string timelineKey, JObject body, bool signedIn = true)
	{
		using var request = new HttpRequestMessage(HttpMethod.Post, $"api/timelines/{timelineKey}/activityupdates")
		{
			Content = new StringContent(body.ToString(), Encoding.UTF8, "application/json"),
			Headers = { Authorization = signedIn ? UsersTests.Basic("admin@example.com", "secret") : null }
		};
		using var response = await server.Client.SendAsync(request);
		return response.StatusCode;
	}

	/// <summary>
	/// The query spans 2024-03-04 to 2024-03-06, which covers both days of the published data.
	/// </summary>
	private static Task<ActivityReportActivity[]> ReadAsync(ServerHost server, string timelineKey) =>
		server.Services.GetRequiredService<IActivityReader>()
			.GetAsync(new GetActivitiesQuery.General(new[] { timelineKey }, new DateTime(2024, 3, 4), new DateTime(2024, 3, 6)), default)
			.ToArrayAsync().AsTask();

	[Fact]
	public async Task PublishedComputerUsageAndApplicationsTimelinesAreReadBackWithTheirGroups()
	{
		using var server = new ServerHost(UsersTests.AdministratorSettings());
		// The "bad" activity starts and ends at 18:00, so it has no length. Only three activities
		// should read back.
		var computerUsage = new JObject
		{
			["schemaName"] = "ManicTime/ComputerUsage", ["environmentId"] = "pc-1", ["deviceName"] = "Desk PC",
			["groups"] = new JArray(new JObject { ["groupId"] = "a", ["displayName"] = "Active", ["displayKey"] = "ManicTime/Active" },
				new JObject { ["groupId"] = "w", ["displayName"] = "Away", ["displayKey"] = "ManicTime/Away" }),
			["activities"] = new JArray(Activity("1", "a", "2024-03-04T08:00:00+01:00", "2024-03-04T12:00:00+01:00"),
				Activity("2", "w", "2024-03-04T12:00:00+01:00", "2024-03-04T13:00:00+01:00"),
				Activity("3", "a", "2024-03-05T09:00:00+01:00", "2024-03-05T17:00:00+01:00"),
				Activity("bad", "a", "2024-03-05T18:00:00+01:00", "2024-03-05T18:00:00+01:00"))
		};
		var applications = new JObject
		{
			["schemaName"] = "ManicTime/Applications",
			["folders"] = new JArray(new JObject { ["folderId"] = "f", ["displayName"] = "Browsers" }),
			["groups"] = new JArray(new JObject { ["groupId"] = "c", ["displayName"] = "Chrome", ["folderId"] = "f",
				["textData"] = "<ApplicationGroupTextData><ProcessName>chrome</ProcessName></ApplicationGroupTextData>" }),
			["activities"] = new JArray(Activity("x", "c", "2024-03-04T09:00:00+01:00", "2024-03-04T09:30:00+01:00", "Mail"),
				Activity("y", "c", "2024-03-05T10:00:00+01:00", "2024-03-05T10:05:00+01:00", "News"))
		};

		Assert.Equal(HttpStatusCode.Unauthorized, await PublishAsync(server, "cu", computerUsage, signedIn: false));
		Assert.Equal(HttpStatusCode.OK, await PublishAsync(server, "cu", computerUsage));
		Assert.Equal(HttpStatusCode.OK, await PublishAsync(server, "apps", applications));

		var usage = await ReadAsync(server, "cu");
		// The zero-length activity is missing, and each activity carries the group named by its
		// groupId.
		Assert.Equal(new[] { "Active", "Away", "Active" }, usage.Select(a => a.Group!.Name));
		// DateTimeOffset equality compares instants, so this checks that the 17:00 +01:00 end
		// survived storage.
		Assert.Equal(new DateTimeOffset(2024, 3, 5, 17, 0, 0, TimeSpan.FromHours(1)), usage[2].EndTime);
		var apps = await ReadAsync(server, "apps");
		Assert.Equal(new[] { "Mail", "News" }, apps.Select(a => a.Name));
		// The group's folder is resolved by folderId, and processName is taken from the
		// ProcessName element inside the group's textData.
		Assert.All(apps, a => Assert.Equal(("Chrome", "Browsers", "chrome"), (a.Group!.Name, a.Group.Folder!.Name, a.Group.Values!.Get<string>("processName"))));
		var timeline = await server.Services.GetRequiredService<ITimelineService>().GetTimelineAsync("cu");
		// The schema type comes from schemaName, and the device display name is looked up through
		// the environment stored under environmentId "pc-1".
		Assert.Equal(("ManicTime/ComputerUsage", "Desk PC"), (timeline!.Schema.Type.Name, timeline.GetDeviceDisplayName(await server.Services.GetRequiredService<TimelineEnvironmentDatabase>().GetAsync(timeline.EnvironmentId, default))));

		// Published again under the same id, the activity is updated, not added.
		applications["folders"] = applications["groups"] = new JArray();
		applications["activities"] = new JArray(Activity("y", "c", "2024-03-05T10:00:00+01:00", "2024-03-05T11:00:00+01:00", "News 2"));
		Assert.Equal(HttpStatusCode.OK, await PublishAsync(server, "apps", applications));
		apps = await ReadAsync(server, "apps");
		Assert.Equal(new[] { "Mail", "News 2" }, apps.Select(a => a.Name));
		// The updated activity now runs from 10:00 to 11:00, one hour.
		Assert.Equal(TimeSpan.FromHours(1), apps[1].EndTime - apps[1].StartTime);

		// A refused publish leaves the device as it was.
		applications["activities"] = new JArray(Activity("z", "unknown", "2024-03-05T10:00:00+01:00", "2024-03-05T11:00:00+01:00"));
		(applications["environmentId"], applications["deviceName"]) = ("pc-1", "Renamed");
		// The unknown groupId is what makes this publish fail with 400.
		Assert.Equal(HttpStatusCode.BadRequest, await PublishAsync(server, "apps", applications));
		Assert.Equal("Desk PC", (await server.Services.GetRequiredService<TimelineEnvironmentDatabase>().GetAsync("pc-1", default))!.DeviceName);
	}

	[Fact]
	public async Task AppendedChangesReachTheReportAndIncrementalReads()
	{
		using var server = new ServerHost(UsersTests.AdministratorSettings());
		var timelines = server.Services.GetRequiredService<ITimelineService>();
		var reader = server.Services.GetRequiredService<IActivityReader>();
		// A fresh timeline on the server environment has no change id until the first append.
		var timeline = await timelines.CreateTimelineAsync(new Timeline { OwnerId = 1, Schema = ChangeLogSchemas.Tag, EnvironmentId = TimelineEnvironment.Server.EnvironmentId }, default);
		Assert.Null(timeline.GetLastChangeId());

		// Builds activity values with a name, the group's entity id, and a one-hour UTC interval
		// that starts at the given hour.
		EntityValues Values(Change group, string name, int hour) => EntityValues.CreateNonNullValues(new("name", name), new("groupId", group.EntityId),
			ActivityTimeInterval.CreateValidOrNull(new DateTimeOffset(2024, 3, 4, hour, 0, 0, TimeSpan.Zero), new DateTimeOffset(2024, 3, 4, hour + 1, 0, 0, TimeSpan.Zero))!.CreateFieldValue());

		var changes = new ChangeSet(timeline);
		var group = changes.Create(ChangeEntityTypes.Group, EntityValues.CreateNonNullValues(new("name", "work"), new("key", "work")));
		var first = changes.Create(ChangeEntityTypes.Activity, Values(group, "a", 9));
		var second = changes.Create(ChangeEntityTypes.Activity, Values(group, "b", 11));
		// Three creates (the group plus two activities) put the last change at sequence 3. The
		// report's subscription position already equals it when the append returns.
		var before = await timelines.AppendChangesAsync(changes, default);
		var position = before.GetLastChangeId()!;
		Assert.Equal(3, position.Sequence);
		Assert.Equal(position, (await server.Services.GetRequiredService<IActivityReportDatabase>().GetReportAsync(timeline.PublishKey, default))!.SubscriptionPosition);

		// Basing the next change set on before makes the append expect that exact position.
		changes = new ChangeSet(before);
		changes.Update(ChangeEntityTypes.Activity, first.EntityId, Values(group, "a2", 9));
		changes.Delete(ChangeEntityTypes.Activity, second.EntityId);
		var third = changes.Create(ChangeEntityTypes.Activity, Values(group, "c", 13));
		var after = await timelines.AppendChangesAsync(changes, default);
		// stale is based on before again, but after has since moved the timeline on, so appending
		// it throws ConcurrencyException.
		var stale = new ChangeSet(before);
		stale.Delete(ChangeEntityTypes.Group, group.EntityId);
		await Assert.ThrowsAsync<ConcurrencyException>(() => timelines.AppendChangesAsync(stale, default));

		// Updates between position and after's last change on 2024-03-04: a2 was updated, c was
		// created and b was deleted, while the group was not touched, so no groups appear.
		var updates = await reader.GetUpdatesAsync(new GetUpdatesQuery(timeline.TimelineKey, position, after.GetLastChangeId()!, new DateTime(2024, 3, 4), new DateTime(2024, 3, 5), false), GetUpdatesOptions.Default, default);
		Assert.Equal(new[] { "a2", "c" }, updates.CreatedOrUpdatedActivities.Values.Select(a => a.Name).Order());
		Assert.Equal(new[] { second.EntityId }, updates.DeletedActivityIds);
		Assert.Empty(updates.CreatedOrUpdatedGroups);

		// LastCreated with a count of 1 returns only c, the most recent create, along with its
		// group.
		var last = await reader.GetBatchAsync(new GetActivitiesQuery.LastCreated(timeline.TimelineKey, 1), CreateActivityBatchOptions.Default, default);
		Assert.Equal(third.EntityId, last.Activities.Single().Key);
		Assert.Equal("work", last.Groups[group.EntityId].Name);
		var summary = await server.Services.GetRequiredService<IActivityReportDatabase>().GetTimelineActivitySummaries(new[] { timeline.PublishKey }, default).SingleAsync();
		// Worked span: the summary runs from a2's 09:00 start to c's end at 14:00 (13:00 plus one
		// hour). These are UTC offsets read through DateTime.
		Assert.Equal((new DateTime(2024, 3, 4, 9, 0, 0), new DateTime(2024, 3, 4, 14, 0, 0)), (summary.FirstActivityStartTime.DateTime, summary.LastActivityEndTime.DateTime));
	}

	/// <summary>
	/// The expectations fit times cut to whole seconds. With 700 and 2200 ms, the start becomes the
	/// whole second and the end 2 s later, so the duration is 2. With 0 and 900 ms, both ends cut
	/// to 0, and that empty interval, like a zero-length or reversed one, gives null.
	/// </summary>
	[Theory]
	[InlineData(0, 0, null)]
	[InlineData(0, -1000, null)]
	[InlineData(0, 900, null)]
	[InlineData(700, 2200, 2)]
	[InlineData(0, 3600000, 3600)]
	public void AnActivityWithoutAValidTimeIntervalIsSkipped(int startMilliseconds, int endMilliseconds, int? duration)
	{
		var start = new DateTimeOffset(2024, 3, 4, 9, 0, 0, TimeSpan.FromHours(2));
		// TextData starts with a byte-order mark and holds an extra empty element;
		// RelatedActivityId must still be read as "5".
		var activity = new ActivityResource
		{
			ActivityId = "1", DisplayName = "Mail", StartTime = start.AddMilliseconds(startMilliseconds), EndTime = start.AddMilliseconds(endMilliseconds),
			TextData = "\uFEFF<ApplicationActivityTextData><RelatedActivityId>5</RelatedActivityId><Empty/></ApplicationActivityTextData>"
		};

		// CreateActivity returns null for an invalid interval, so the assertions use
		// null-conditional access.
		var values = LegacyEntityValueFactory.CreateActivity(activity, true, new(), new());

		Assert.Equal(duration, ActivityTimeInterval.FromValues(values)?.DurationSeconds);
		Assert.Equal(duration == null ? null : start, ActivityTimeInterval.FromValues(values)?.Start);
		Assert.Equal(duration == null ? null : "5", values?.Get<string>("relatedActivityId"));
		// A default start also fails validation and yields null.
		Assert.Null(ActivityTimeInterval.CreateValidOrNull(default, start));
	}
}
