namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// One entry of a timeline's append-only change log: the new values of one entity, or its deletion
/// when Values is null. ClientId is the id a publishing client gave the entity, if any.
/// </summary>
public record Change(RandomSequence ChangeId, string EntityType, int EntityId, EntityValues? Values, string? CreatedBy = null, string? ClientId = null);

/// <summary>The entity types of a change log, as named on the wire.</summary>
public static class ChangeEntityTypes
{
	public const string Activity = "activity";
	public const string Group = "group";
	public const string GroupList = "groupList";
	public const string Folder = "folder";
}

/// <summary>A change log's last change id (null while empty) and the last entity id it handed out.</summary>
public record ChangeLog(RandomSequence? LastChangeId, int LastEntityId);

/// <summary>
/// The changes of one append (ITimelineService.AppendChangesAsync): change ids follow the
/// timeline's last change id, new entities take the ids after its last entity id.
/// </summary>
public class ChangeSet
{
	private readonly List<Change> _changes = new();

	public ChangeSet(Timeline timeline)
	{
		var changeLog = timeline.PublicChangeLog ?? throw new InvalidOperationException($"Timeline {timeline.TimelineKey} has no change log.");
		Timeline = timeline;
		LastChangeId = changeLog.LastChangeId;
		LastEntityId = changeLog.LastEntityId;
	}

	public Timeline Timeline { get; }

	public RandomSequence? LastChangeId { get; private set; }

	public int LastEntityId { get; private set; }

	public IReadOnlyList<Change> Changes => _changes;

	/// <summary>Creates a new entity with the next entity id.</summary>
	public Change Create(string entityType, EntityValues values, string? createdBy = null, string? clientId = null)
	{
		return Add(entityType, ++LastEntityId, values, createdBy, clientId);
	}

	/// <summary>Replaces all values of an existing entity.</summary>
	public Change Update(string entityType, int entityId, EntityValues values, string? createdBy = null, string? clientId = null)
	{
		return Add(entityType, entityId, values, createdBy, clientId);
	}

	public Change Delete(string entityType, int entityId, string? createdBy = null)
	{
		return Add(entityType, entityId, null, createdBy, null);
	}

	private Change Add(string entityType, int entityId, EntityValues? values, string? createdBy, string? clientId)
	{
		LastChangeId = LastChangeId?.Next() ?? new RandomSequence(1, Random.Shared.Next());
		var change = new Change(LastChangeId, entityType, entityId, values, createdBy, clientId);
		_changes.Add(change);
		return change;
	}
}
