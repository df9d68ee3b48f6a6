using System.Xml;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.LegacyTimelines;

/// <summary>
/// Publishes a legacy upload into a user's timeline: creates the timeline on the first publish,
/// converts folders, groups, group lists and activities with LegacyEntityValueFactory and appends
/// them to its change log. An entity published again under the same client id is updated; an
/// activity without a valid time interval is skipped.
/// </summary>
public class LegacyTimelinePublisher
{
	private readonly ITimelineService _timelineService;
	private readonly TimelineLockService _timelineLockService;
	private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;

	public LegacyTimelinePublisher(ITimelineService timelineService, TimelineLockService timelineLockService, TimelineEnvironmentDatabase timelineEnvironmentDatabase)
	{
		_timelineService = timelineService;
		_timelineLockService = timelineLockService;
		_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
	}

	/// <summary>
	/// The schema name is checked before the lock is taken, so a request without one never waits
	/// for the timeline.
	/// </summary>
	public async Task<Timeline> PublishAsync(int userId, string timelineKey, ActivityUpdatesResource updates, CancellationToken cancellationToken)
	{
		if (string.IsNullOrWhiteSpace(updates?.SchemaName))
		{
			throw new OperationValidationException("Missing schema name.");
		}

		// The lock covers the get-or-create, the reading of earlier changes and the append, so two
		// publishes to one key cannot interleave; it waits at most ten seconds.
		using var _ = await _timelineLockService.LockTimelineForUpdateAsync(timelineKey, TimeSpan.FromSeconds(10), cancellationToken).ConfigureAwait(false);

		var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false)
			?? await _timelineService.CreateTimelineAsync(new Timeline
			{
				TimelineKey = timelineKey,
				OwnerId = userId,
				EnvironmentId = updates.EnvironmentId,
				Schema = ChangeLogSchemas.Create(updates.SchemaName)
			}, cancellationToken).ConfigureAwait(false);

		// A timeline created just above always has this owner, so only an existing timeline can
		// fail here, and it fails before any change is built.
		if (timeline.OwnerId != userId)
		{
			throw new UnauthorizedAccessException($"Timeline {timelineKey} belongs to another user.");
		}

		var changes = new ChangeSet(timeline);
		// Only changes that carry a client id can be matched to an entity published again.
		var published = (await _timelineService.GetChangesAsync(timeline, cancellationToken).ConfigureAwait(false))
			.Where(c => c.ClientId != null)
			.ToLookup(c => c.EntityType);

		// The last change under each client id gives the entity id to update.
		Dictionary<string, Change> PublishedBefore(string entityType) => published[entityType].GroupBy(c => c.ClientId!).ToDictionary(g => g.Key, g => g.Last());

		var folders = PublishedBefore(ChangeEntityTypes.Folder);
		var groups = PublishedBefore(ChangeEntityTypes.Group);
		var groupLists = PublishedBefore(ChangeEntityTypes.GroupList);
		var activities = PublishedBefore(ChangeEntityTypes.Activity);

		void Save(Dictionary<string, Change> byClientId, string entityType, string clientId, EntityValues? values)
		{
			// Null values mean the factory rejected the entity; it is skipped and any earlier
			// mapping for its client id stays.
			if (values != null)
			{
				byClientId[clientId] = byClientId.TryGetValue(clientId, out var before)
					? changes.Update(entityType, before.EntityId, values, clientId: clientId)
					: changes.Create(entityType, values, clientId: clientId);
			}
		}

		try
		{
			// The order matters: groups look up folders, group lists look up groups, and
			// activities look up both. Save writes each result back, so references to entities
			// from this same upload resolve.
			updates.Folders.ToList().ForEach(f => Save(folders, ChangeEntityTypes.Folder, f.FolderId, LegacyEntityValueFactory.CreateFolder(f)));
			updates.Groups.ToList().ForEach(g => Save(groups, ChangeEntityTypes.Group, g.GroupId, LegacyEntityValueFactory.CreateGroup(g, folders)));
			updates.GroupLists.ToList().ForEach(l => Save(groupLists, ChangeEntityTypes.GroupList, l.GroupListId, LegacyEntityValueFactory.CreateGroupList(l, groups)));
			updates.Activities.ToList().ForEach(a => Save(activities, ChangeEntityTypes.Activity, a.ActivityId, LegacyEntityValueFactory.CreateActivity(a, true, groups, groupLists)));
		}
		catch (Exception e) when (e is KeyNotFoundException or XmlException)
		{
			throw new OperationValidationException($"Invalid publish of timeline {timelineKey}: {e.Message}");
		}

		if (updates.EnvironmentId != null)
		{
			// The device name falls back to the environment id.
			await _timelineEnvironmentDatabase.SaveAsync(new TimelineEnvironment(updates.EnvironmentId, updates.DeviceName ?? updates.EnvironmentId), cancellationToken).ConfigureAwait(false);
		}

		return await _timelineService.AppendChangesAsync(changes, cancellationToken).ConfigureAwait(false);
	}
}
