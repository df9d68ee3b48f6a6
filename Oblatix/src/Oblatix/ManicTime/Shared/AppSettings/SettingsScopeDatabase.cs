using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Keeps the stored settings scopes (Global, User/{id}) as documents of the Core database: when
/// configured, loads them all into the settings and becomes their store.
/// </summary>
public class SettingsScopeDatabase : IDocumentDatabase, ISettingsScopeStore
{
	private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
	private readonly GlobalAppSettings _appSettings;
	private DocumentDatabaseWithCaching<SettingsScopeDocument, string, SettingsScopeDocument>? _documentDatabase;

	public SettingsScopeDatabase(DocumentDatabaseWithCachingFactory documentDatabaseFactory, GlobalAppSettings appSettings)
	{
		_documentDatabaseFactory = documentDatabaseFactory;
		_appSettings = appSettings;
	}

	/// <summary>
	/// GlobalAppSettings holds the write lock of the scopes while it saves, so no timestamp is kept.
	/// </summary>
	public async Task SaveAsync(string scope, JObject values, CancellationToken cancellationToken)
	{
		var document = new SettingsScopeDocument { Scope = scope, Values = values };
		var exists = await _documentDatabase!.GetSingleAsync(scope, cancellationToken).ConfigureAwait(false) != null;
		await _documentDatabase.ExecuteBatchAsync(
				new[] { exists ? DocumentDatabaseBatchCommand.Update(document) : DocumentDatabaseBatchCommand.Create(document) },
				cancellationToken)
			.ConfigureAwait(false);
	}

	void IDocumentDatabase.Configure()
	{
		var configuration = DocumentConfiguration.Create<SettingsScopeDocument>()
			.SetDocumentType("SettingsScope")
			.SetId(s => s.Scope, isAutoIncrement: false);
		_documentDatabase = _documentDatabaseFactory.Create(DocumentDatabaseWithCachingConfiguration.Create(configuration,
			d => d, s => s, d => d, s => s, d => d.Scope, _ => null, _ => DateTime.MinValue, TimeSpan.FromMinutes(5)));

		var scopes = _documentDatabase.GetAllAsync(CancellationToken.None).GetAwaiter().GetResult();
		_appSettings.LoadScopes(scopes.ToDictionary(s => s.Scope, s => s.Values));
		_appSettings.Store = this;
	}

	public class SettingsScopeDocument
	{
		public string Scope { get; set; } = "";

		public JObject Values { get; set; } = new();
	}
}
