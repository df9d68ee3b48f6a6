using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Shared.StartupServices;

/// <summary>
/// Prepares the storage before the web host starts: creates the documents table of each database
/// and configures every registered document database, the stored settings scopes first.
/// </summary>
public class StorageConfigurationStartupService : IStartupService
{
	public static string DefaultProviderName { get; set; } = "SQLite";

	private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
	private readonly IEnumerable<IDocumentDatabase> _documentDatabases;

	public StorageConfigurationStartupService(DocumentDatabaseWithCachingFactory documentDatabaseFactory, IEnumerable<IDocumentDatabase> documentDatabases)
	{
		_documentDatabaseFactory = documentDatabaseFactory;
		_documentDatabases = documentDatabases;
	}

	public async Task StartAsync(CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("StorageConfigurationStartupService.Start");
		await _documentDatabaseFactory.CreateTablesAsync(cancellationToken).ConfigureAwait(false);
		foreach (var documentDatabase in _documentDatabases.OrderBy(d => d is SettingsScopeDatabase ? 0 : 1))
			documentDatabase.Configure();
	}

	public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
