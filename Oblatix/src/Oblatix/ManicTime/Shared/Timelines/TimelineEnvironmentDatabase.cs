using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// The devices timelines come from, as "TimelineEnvironment" documents keyed by environment id in
/// the Core database; the server's environment is built in.
/// </summary>
public class TimelineEnvironmentDatabase : IDocumentDatabase
{
	private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
	private DocumentDatabaseWithCaching<TimelineEnvironment, int, TimelineEnvironment> _environments = null!;

	public TimelineEnvironmentDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory)
	{
		_documentDatabaseFactory = documentDatabaseFactory;
	}

	/// <summary>Null for a null or unknown id.</summary>
	public async Task<TimelineEnvironment?> GetAsync(string? environmentId, CancellationToken cancellationToken)
	{
		return environmentId == TimelineEnvironment.Server.EnvironmentId ? TimelineEnvironment.Server
			: environmentId == null ? null : await _environments.GetByKeyAsync(environmentId, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>Stores the environment, replacing the one with the same id.</summary>
	public async Task SaveAsync(TimelineEnvironment environment, CancellationToken cancellationToken)
	{
		var stored = await _environments.GetByKeyAsync(environment.EnvironmentId, cancellationToken).ConfigureAwait(false);
		if (stored?.DeviceName != environment.DeviceName)
		{
			await _environments.ExecuteBatchAsync(new[]
			{
				stored == null ? DocumentDatabaseBatchCommand.Create(environment with { Id = 0 }) : DocumentDatabaseBatchCommand.Update(environment with { Id = stored.Id })
			}, cancellationToken).ConfigureAwait(false);
		}
	}

	void IDocumentDatabase.Configure()
	{
		var configuration = DocumentConfiguration.Create<TimelineEnvironment>()
			.SetDocumentType("TimelineEnvironment")
			.SetId(e => e.Id, isAutoIncrement: true)
			.SetComputedKey(e => e.EnvironmentId);

		_environments = _documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create(configuration,
			d => d, Convert.ToInt32, e => e, Convert.ToString, e => e.Id, _ => null, _ => DateTime.MinValue, TimeSpan.FromMinutes(5)));
	}
}
