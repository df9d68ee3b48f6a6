/*
 * Tests storage through the running host: notification rows and a global setting are written, then
 * read back by new hosts started on the same folder. It checks optimistic concurrency on
 * notification saves, including rollback of a whole batch. It also checks that
 * LongRunningTaskRunner turns a background task's outcome into that user's notification.
 */
using Microsoft.Extensions.DependencyInjection;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;

namespace OblatixManicTimeServer.Tests;

public class StorageTests
{
	private static NotificationDatabase Database(ServerHost server) => server.Services.GetRequiredService<NotificationDatabase>();

	/// <summary>
	/// Builds an in-progress, new notification for user 7 with a single translation value; only the
	/// id and the key vary between calls.
	/// </summary>
	private static Notification New(int id, string key) => new(id, 7, key, NotificationType.InProgress, "import.inProgress", null, null, true,
		new Dictionary<string, string> { ["name"] = "Tags" }, DateTime.UtcNow, DateTime.UtcNow, null);

	[Fact]
	public async Task NotificationsAndSettingsSavedUpdatedAndDeletedSurviveRestartsOnSqlite()
	{
		string folder;
		// With the default settings, the data folder gets both Core.db and Reports.db when the
		// host starts.
		using (var server = new ServerHost())
		{
			folder = server.Folder;
			Assert.True(File.Exists(Path.Combine(folder, "Data", "Core.db")));
			Assert.True(File.Exists(Path.Combine(folder, "Data", "Reports.db")));
			var saved = await Database(server).SaveAsync(new[] { New(1, "import"), New(2, "other") }, default);
			// Saving stamps each notification with a Timestamp, which later saves compare against.
			Assert.All(saved, n => Assert.NotNull(n.Timestamp));
			using var updater = await server.Services.GetRequiredService<GlobalAppSettings>().GetUpdaterForGlobalScopeAsync(default);
			updater.Set("StorageTest", 5);
			await updater.CommitAsync(default);
		}

		// The second host reuses the folder, so it finds the settings file and databases that the
		// first host left behind.
		using (var server = new ServerHost(folder: folder))
		{
			Assert.Equal(5, server.Services.GetRequiredService<GlobalAppSettings>().GetSnapshot().Get<int>("StorageTest"));
			var database = Database(server);
			var stored = (await database.GetAllAsync(default)).OrderBy(n => n.Id).ToArray();
			Assert.Equal(new[] { "import", "other" }, stored.Select(n => n.Key));
			Assert.Equal((7, "Tags"), (stored[0].UserId, stored[0].TranslationValues!["name"]));
			var updated = Assert.Single(await database.SaveAsync(new[] { stored[0] with { Type = NotificationType.Success, IsNew = false } }, default));
			// Saving an existing row advances its Timestamp sequence by exactly one.
			Assert.Equal(stored[0].Timestamp!.Sequence + 1, updated.Timestamp!.Sequence);
			// Deletes by id. The third host should then see only id 1, carrying the Success type
			// and IsNew false from the update.
			await database.DeleteAsync(new[] { 2 }, default);
		}

		using (var server = new ServerHost(folder: folder))
		{
			var stored = Assert.Single(await Database(server).GetAllAsync(default));
			Assert.Equal((1, NotificationType.Success, false), (stored.Id, stored.Type, stored.IsNew));
		}
	}

	[Fact]
	public async Task StaleTimestampAndUsedKeyAreRefusedAndARefusedBatchWritesNothing()
	{
		string folder;
		using (var server = new ServerHost())
		{
			folder = server.Folder;
			var database = Database(server);
			var first = Assert.Single(await database.SaveAsync(new[] { New(1, "import") }, default));
			await database.SaveAsync(new[] { first with { IsNew = false } }, default);

			// first still holds the Timestamp from before the IsNew update, so saving it again is
			// stale and throws ConcurrencyException.
			await Assert.ThrowsAsync<ConcurrencyException>(() => database.SaveAsync(new[] { first with { Type = NotificationType.Error } }, default));
			// The key is compared ignoring case; the valid first command is rolled back with the batch.
			await Assert.ThrowsAsync<ConcurrencyException>(() => database.SaveAsync(new[] { New(3, "other"), New(2, "IMPORT") }, default));
			// Only id 1 remains, which shows that the new id 3 row from the failed batch was not
			// kept.
			Assert.Equal(new[] { 1 }, (await database.GetAllAsync(default)).Select(n => n.Id));
		}

		// The accepted IsNew update outlives a restart.
		using (var server = new ServerHost(folder: folder))
			Assert.False(Assert.Single(await Database(server).GetAllAsync(default)).IsNew);
	}

	[Fact]
	public async Task LongRunningTaskReplacesItsInProgressNotificationWithTheOutcome()
	{
		using var server = new ServerHost();
		var runner = server.Services.GetRequiredService<LongRunningTaskRunner>();
		var values = new Dictionary<string, string>();
		// Both tasks belong to user 7 and share one values dictionary. The merge task completes
		// after 50 ms, while the import delegate throws as soon as it runs.
		runner.StartAndForget(7, "merge", "merging", "merged", "mergeFailed", values, () => Task.Delay(50));
		runner.StartAndForget(7, "import", "importing", "imported", "importFailed", values, () => throw new InvalidOperationException("No such timeline"));

		var service = server.Services.GetRequiredService<NotificationService>();
		Notification[] notifications;
		var waited = 0;
		// Polls every 50 ms until both notifications have left InProgress, or until about 10
		// seconds have passed. Because of the short-circuit &&, waited grows only while a task is
		// still pending.
		do
		{
			await Task.Delay(50);
			notifications = (await service.GetAllAsync(7, default)).OrderBy(n => n.Key).ToArray();
		} while (notifications.Count(n => n.Type != NotificationType.InProgress) < 2 && (waited += 50) < 10000);

		// Sorted by key, so import comes first. The thrown exception yields Error and the
		// completed delay yields Success, each stored under the key that was passed to
		// StartAndForget.
		Assert.Equal(new[] { ("import", NotificationType.Error), ("merge", NotificationType.Success) }, notifications.Select(n => (n.Key, n.Type)));
		// Notifications are scoped to their user, so user 8 sees none of user 7's.
		Assert.Empty(await service.GetAllAsync(8, default));
		await service.DeleteAllForUser(7, default);
		Assert.Empty(await service.GetAllAsync(7, default));
	}
}
