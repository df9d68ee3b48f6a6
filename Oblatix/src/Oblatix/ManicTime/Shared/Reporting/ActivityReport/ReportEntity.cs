using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>One entity of a report: the values of its last change; null once deleted, kept for incremental reads.</summary>
public sealed record ReportEntity
{
	/// <summary>The document id.</summary>
	public int Id { get; init; }

	public string PublishKey { get; init; } = "";

	public string EntityType { get; init; } = "";

	public int EntityId { get; init; }

	public EntityValues? Values { get; init; }

	/// <summary>The id of the last change of this entity.</summary>
	public RandomSequence ChangeId { get; init; } = new(0, 0);

	/// <summary>The sequence of the change that created this entity.</summary>
	public long CreatedSequence { get; init; }

	[JsonIgnore]
	public bool IsDeleted => Values == null;
}

/// <summary>The entities of one report by type and id.</summary>
public class ReportEntitySet
{
	private readonly Dictionary<(string EntityType, int EntityId), ReportEntity> _entities;

	public ReportEntitySet(IEnumerable<ReportEntity> entities)
	{
		_entities = entities.ToDictionary(e => (e.EntityType, e.EntityId));
	}

	public IEnumerable<ReportEntity> Entities => _entities.Values;

	public ReportEntity? GetLive(string entityType, int? entityId)
	{
		return entityId != null && _entities.TryGetValue((entityType, entityId.Value), out var entity) && !entity.IsDeleted ? entity : null;
	}

	public IEnumerable<ReportEntity> GetLive(string entityType)
	{
		return _entities.Values.Where(e => e.EntityType == entityType && !e.IsDeleted);
	}

	/// <summary>
	/// Applies the changes after the report's position in order: replaces each entity's values,
	/// advances the position and recomputes the activity time span. Returns the changed entities.
	/// </summary>
	public (Report Report, ReportEntity[] Changed) Apply(Report report, IEnumerable<Change> changes)
	{
		var changed = new Dictionary<(string, int), ReportEntity>();
		foreach (var change in changes.Where(c => c.ChangeId.Sequence > report.SubscriptionPosition.Sequence).OrderBy(c => c.ChangeId.Sequence))
		{
			report = report with { SubscriptionPosition = change.ChangeId };
			var key = (change.EntityType, change.EntityId);
			var before = _entities.GetValueOrDefault(key);
			if (before == null && change.Values == null)
			{
				continue;
			}

			before ??= new ReportEntity { PublishKey = report.PublishKey, EntityType = change.EntityType, EntityId = change.EntityId, CreatedSequence = change.ChangeId.Sequence };
			_entities[key] = changed[key] = before with { Values = change.Values, ChangeId = change.ChangeId };
		}

		var intervals = GetLive(ChangeEntityTypes.Activity).Select(a => ActivityTimeInterval.FromValues(a.Values)).OfType<ActivityTimeInterval>().ToArray();
		report = report with
		{
			FirstActivityStartTime = intervals.Select(i => (DateTime?)i.Start.DateTime).Min(),
			LastActivityEndTime = intervals.Select(i => (DateTime?)i.End.DateTime).Max()
		};

		return (report, changed.Values.ToArray());
	}
}
