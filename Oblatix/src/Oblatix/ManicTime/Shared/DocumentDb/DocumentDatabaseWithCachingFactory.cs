using System.Collections.Concurrent;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Databases;

namespace Oblatix.ManicTime.Shared.DocumentDb;

/// <summary>
/// Creates the cached document databases over the documents table of the Core or the Reports
/// database, on the provider and connection string that the settings name.
/// </summary>
public class DocumentDatabaseWithCachingFactory
{
	private readonly GlobalAppSettings _appSettings;
	private readonly ConcurrentDictionary<DatabaseTypes, DocumentStore> _stores = new();

	public DocumentDatabaseWithCachingFactory(GlobalAppSettings appSettings)
	{
		_appSettings = appSettings;
	}

	public DocumentDatabaseWithCaching<TEntity, TId, TDocument> Create<TEntity, TId, TDocument>(
		DocumentDatabaseWithCachingConfiguration<TEntity, TId, TDocument> configuration)
		where TEntity : class
		where TDocument : class
	{
		return new DocumentDatabaseWithCaching<TEntity, TId, TDocument>(GetStore(configuration.DatabaseType), configuration);
	}

	/// <summary>
	/// Creates the documents table of each database where it is missing.
	/// </summary>
	public async Task CreateTablesAsync(CancellationToken cancellationToken)
	{
		foreach (var databaseType in Enum.GetValues<DatabaseTypes>())
			await GetStore(databaseType).CreateTableAsync(cancellationToken).ConfigureAwait(false);
	}

	private DocumentStore GetStore(DatabaseTypes databaseType)
	{
		return _stores.GetOrAdd(databaseType, t =>
		{
			var snapshot = _appSettings.GetSnapshot();
			return new DocumentStore(snapshot.GetConnectionInfo(t), t, snapshot.DataDir());
		});
	}
}
