/*
 * Stores report state per publish key as one Report document plus one ReportEntity document per
 * entity, in two cached document collections. Configure must run before any other member, since
 * both collections are null until it does. Reads go straight to those collections.
 * ApplyChangesAsync and DeleteReportAsync share one async lock, so writes to any report run one at
 * a time, and the entity ids handed out under it do not collide.
 */
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Databases;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

namespace Oblatix.ManicTime.Shared.Reporting.ActivityReport;

/// <summary>The reports and their entities, by publish key.</summary>
public interface IEntityReportDatabase
{
	/// <summary>
	/// Null when no report exists for the publish key.
	/// </summary>
	Task<Report?> GetReportAsync(string publishKey, CancellationToken cancellationToken);

	/// <summary>The report's entities, deleted ones included; empty for a missing report.</summary>
	Task<ReportEntitySet> GetEntitiesAsync(string publishKey, CancellationToken cancellationToken);

	/// <summary>Applies the changes after the report's position (creating the report) and returns it.</summary>
	Task<Report> ApplyChangesAsync(string publishKey, IEnumerable<Change> changes, CancellationToken cancellationToken);

	/// <summary>
	/// Removes the report and every entity owned by its publish key.
	/// </summary>
	Task DeleteReportAsync(string publishKey, CancellationToken cancellationToken);
}

public interface IActivityReportDatabase
{
	/// <summary>
	/// The entity-level view of the same store; ActivityReportDatabase returns itself.
	/// </summary>
	IEntityReportDatabase EntityReportDatabase { get; }

	/// <summary>The same as EntityReportDatabase.GetReportAsync.</summary>
	Task<Report?> GetReportAsync(string publishKey, CancellationToken cancellationToken);

	/// <summary>The summaries of those reports that have activities.</summary>
	IAsyncEnumerable<TimelineActivitySummary> GetTimelineActivitySummaries(string[] publishKeys, CancellationToken cancellationToken);
}

/// <summary>
/// Keeps in the Reports database one Report document per publish key and one ReportEntity
/// document per entity, owned by the publish key; applies one append at a time.
/// </summary>
public class ActivityReportDatabase : IActivityReportDatabase, IEntityReportDatabase, IDocumentDatabase
{
	private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
	/// <summary>
	/// One lock for all publish keys, not one per key.
	/// </summary>
	private readonly AsyncLock _applyLock = new();
	/// <summary>
	/// Set by Configure.
	/// </summary>
	private DocumentDatabaseWithCaching<Report, int, Report> _reports = null!;
	private DocumentDatabaseWithCaching<ReportEntity, int, ReportEntity> _entities = null!;

	public ActivityReportDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory)
	{
		_documentDatabaseFactory = documentDatabaseFactory;
	}

	public IEntityReportDatabase EntityReportDatabase => this;

	/// <summary>
	/// The publish key is the report's computed key, so this is a key lookup.
	/// </summary>
	public Task<Report?> GetReportAsync(string publishKey, CancellationToken cancellationToken)
	{
		return _reports.GetByKeyAsync(publishKey, cancellationToken);
	}

	public async Task<ReportEntitySet> GetEntitiesAsync(string publishKey, CancellationToken cancellationToken)
	{
		// Every entity owned by the publish key, deleted ones included.
		return new ReportEntitySet(await _entities.GetByOwnerAsync(publishKey, cancellationToken).ConfigureAwait(false));
	}

	public async Task<Report> ApplyChangesAsync(string publishKey, IEnumerable<Change> changes, CancellationToken cancellationToken)
	{
		// The timing starts before the lock, so it includes the wait for it.
		using var _ = Profiler.Task("ActivityReportDatabase.ApplyChanges");
		using (await _applyLock.LockAsync(cancellationToken).ConfigureAwait(false))
		{
			// A report not yet stored keeps Id 0, which later selects create over update.
			var report = await GetReportAsync(publishKey, cancellationToken).ConfigureAwait(false) ?? new Report { PublishKey = publishKey };
			// Apply gives the report after the changes and the entities that changed; new entities
			// have Id 0.
			var (reportAfter, changed) = (await GetEntitiesAsync(publishKey, cancellationToken).ConfigureAwait(false)).Apply(report, changes);
			// Ids are handed out here, under the lock, rather than by the store one create at a time.
			var lastId = (await _entities.GetAllAsync(cancellationToken).ConfigureAwait(false)).Select(e => e.Id).DefaultIfEmpty().Max();
			// Entities are written before the report.
			await _entities.ExecuteBatchAsync(changed
				.Select(e => e.Id == 0 ? DocumentDatabaseBatchCommand.Create(e with { Id = ++lastId }) : DocumentDatabaseBatchCommand.Update(e))
				.ToArray(), cancellationToken).ConfigureAwait(false);

			// The saved copy is returned, so a newly created report carries the id the store
			// assigned.
			var saved = await _reports.ExecuteBatchAsync(new[]
			{
				report.Id == 0 ? DocumentDatabaseBatchCommand.Create(reportAfter) : DocumentDatabaseBatchCommand.Update(reportAfter)
			}, cancellationToken).ConfigureAwait(false);

			// A batch of one command gives exactly one saved report.
			return saved.Single();
		}
	}

	/// <summary>
	/// Entities are deleted even when no report document exists, and all of it runs under the apply
	/// lock so no apply interleaves.
	/// </summary>
	public async Task DeleteReportAsync(string publishKey, CancellationToken cancellationToken)
	{
		using (await _applyLock.LockAsync(cancellationToken).ConfigureAwait(false))
		{
			var entities = await _entities.GetByOwnerAsync(publishKey, cancellationToken).ConfigureAwait(false);
			await _entities.ExecuteBatchAsync(entities.Select(DocumentDatabaseBatchCommand.Delete).ToArray(), cancellationToken).ConfigureAwait(false);

			var report = await GetReportAsync(publishKey, cancellationToken).ConfigureAwait(false);
			if (report != null)
			{
				await _reports.ExecuteBatchAsync(new[] { DocumentDatabaseBatchCommand.Delete(report) }, cancellationToken).ConfigureAwait(false);
			}
		}
	}

	/// <summary>
	/// Goes in the order of the given keys, skipping missing reports and those without both
	/// activity times.
	/// </summary>
	public async IAsyncEnumerable<TimelineActivitySummary> GetTimelineActivitySummaries(string[] publishKeys, [EnumeratorCancellation] CancellationToken cancellationToken)
	{
		foreach (var publishKey in publishKeys)
		{
			var report = await GetReportAsync(publishKey, cancellationToken).ConfigureAwait(false);
			if (report?.FirstActivityStartTime != null && report.LastActivityEndTime != null)
			{
				yield return new TimelineActivitySummary(publishKey, report.FirstActivityStartTime.Value, report.LastActivityEndTime.Value);
			}
		}
	}

	void IDocumentDatabase.Configure()
	{
		// Report ids auto-increment, and the publish key is the lookup key.
		var reportConfiguration = DocumentConfiguration.Create<Report>()
			.SetDocumentType("Report")
			.SetId(r => r.Id, isAutoIncrement: true)
			.SetComputedKey(r => r.PublishKey);

		_reports = _documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create(reportConfiguration,
			d => d, Convert.ToInt32, r => r, Convert.ToString, r => r.Id, _ => null, _ => DateTime.MinValue, TimeSpan.FromMinutes(5), DatabaseTypes.Reports));

		// Entity ids are not auto-incremented because ApplyChangesAsync assigns them. The owner is
		// the publish key, and the key joins publish key, type and entity id, so the same entity
		// id may exist under different publish keys.
		var entityConfiguration = DocumentConfiguration.Create<ReportEntity>()
			.SetDocumentType("ReportEntity")
			.SetId(e => e.Id, isAutoIncrement: false)
			.SetComputedOwner(e => e.PublishKey)
			.SetComputedKey(e => $"{e.PublishKey}/{e.EntityType}/{e.EntityId}");

		_entities = _documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create(entityConfiguration,
			d => d, Convert.ToInt32, e => e, Convert.ToString, e => e.Id, _ => null, _ => DateTime.MinValue, TimeSpan.FromMinutes(5), DatabaseTypes.Reports));
	}
}
