using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// The layered settings store: a stored scope (Global, User/{id}) falls back to the Global scope,
/// then to the settings file in the program folder. Stored scopes are kept in memory and written
/// through the store that the Core database registers.
/// </summary>
public class GlobalAppSettings
{
	public const string GlobalScope = "Global";

	private readonly object _syncRoot = new();
	private readonly SemaphoreSlim _writeLock = new(1, 1);
	private Dictionary<string, JObject> _scopes = new();
	private JObject _file;

	public GlobalAppSettings(string settingsFilePath)
	{
		SettingsFilePath = Path.GetFullPath(settingsFilePath);
		_file = ReadSettingsFile();
	}

	public string SettingsFilePath { get; }

	public ISettingsScopeStore? Store { get; set; }

	public JObject ReadSettingsFile()
	{
		return File.Exists(SettingsFilePath) ? JObject.Parse(File.ReadAllText(SettingsFilePath)) : new JObject();
	}

	public void WriteSettingsFile(JObject settings)
	{
		lock (_syncRoot)
		{
			File.WriteAllText(SettingsFilePath, settings.ToString());
			_file = settings;
		}
	}

	/// <summary>
	/// Replaces the stored scopes with what the store read, before anything asks for a snapshot.
	/// </summary>
	public void LoadScopes(IDictionary<string, JObject> scopes)
	{
		lock (_syncRoot)
			_scopes = new Dictionary<string, JObject>(scopes);
	}

	public IGlobalAppSettingsSnapshot GetSnapshot(params SettingsScope[] scopes)
	{
		lock (_syncRoot)
		{
			var layers = scopes.Select(s => _scopes.GetValueOrDefault(s.Key)).OfType<JObject>()
				.Append(_scopes.GetValueOrDefault(GlobalScope)).OfType<JObject>()
				.Append(_file).Select(l => (JObject)l.DeepClone()).ToArray();
			return new Snapshot(layers);
		}
	}

	public Task<IGlobalAppSettingsUpdater> GetUpdaterForGlobalScopeAsync(CancellationToken cancellationToken)
	{
		return GetUpdaterAsync(new[] { SettingsScope.Global }, null, cancellationToken);
	}

	/// <summary>
	/// The updater of the organisation administrator's scope; this server has one organisation,
	/// whose settings are the Global scope.
	/// </summary>
	public Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(CancellationToken cancellationToken)
	{
		return GetUpdaterForGlobalScopeAsync(cancellationToken);
	}

	/// <summary>
	/// Writes go to the first scope; the others and the parent snapshot only serve reads.
	/// </summary>
	public async Task<IGlobalAppSettingsUpdater> GetUpdaterAsync(SettingsScope[] scopes, IGlobalAppSettingsSnapshot? parent, CancellationToken cancellationToken)
	{
		await _writeLock.WaitAsync(cancellationToken).ConfigureAwait(false);
		var reads = GetSnapshot(scopes);
		JObject values;
		lock (_syncRoot)
			values = (JObject?)_scopes.GetValueOrDefault(scopes[0].Key)?.DeepClone() ?? new JObject();
		return new Updater(this, scopes[0].Key, values, parent ?? reads);
	}

	private async Task CommitAsync(string scope, JObject values, CancellationToken cancellationToken)
	{
		if (Store == null)
			throw new InvalidOperationException("The settings database is not configured.");
		await Store.SaveAsync(scope, values, cancellationToken).ConfigureAwait(false);
		lock (_syncRoot)
			_scopes[scope] = (JObject)values.DeepClone();
	}

	private class Snapshot : IGlobalAppSettingsSnapshot
	{
		private readonly JObject[] _layers;

		public Snapshot(JObject[] layers) => _layers = layers;

		public JToken? GetValue(string key)
		{
			return _layers.Select(l => l[key]).FirstOrDefault(v => v != null && v.Type != JTokenType.Null);
		}
	}

	private class Updater : IGlobalAppSettingsUpdater
	{
		private readonly GlobalAppSettings _owner;
		private readonly string _scope;
		private readonly JObject _values;
		private readonly IGlobalAppSettingsSnapshot _reads;
		private bool _disposed;

		public Updater(GlobalAppSettings owner, string scope, JObject values, IGlobalAppSettingsSnapshot reads)
		{
			_owner = owner;
			_scope = scope;
			_values = values;
			_reads = reads;
		}

		public JToken? GetValue(string key)
		{
			var value = _values[key];
			return value != null && value.Type != JTokenType.Null ? value : _values.ContainsKey(key) ? null : _reads.GetValue(key);
		}

		public void SetValue(string key, JToken? value) => _values[key] = value ?? JValue.CreateNull();

		public void Delete(string key) => _values.Remove(key);

		public IEnumerable<string> GetAllRootKeys() => _values.Properties().Select(p => p.Name).ToArray();

		public Task CommitAsync(CancellationToken cancellationToken) => _owner.CommitAsync(_scope, _values, cancellationToken);

		public void Dispose()
		{
			if (_disposed)
				return;
			_disposed = true;
			_owner._writeLock.Release();
		}
	}
}

public interface IGlobalAppSettingsSnapshot
{
	JToken? GetValue(string key);

	/// <summary>
	/// "ManicTime" (the default), "Windows" or "OpenIdConnect". An interface member, so that code
	/// without a using of this namespace sees it too.
	/// </summary>
	string AuthenticationType() => GetValue("AuthenticationType")?.ToObject<string>() ?? "ManicTime";
}

/// <summary>
/// Holds the write lock of one scope until disposed; nothing is saved before CommitAsync.
/// </summary>
public interface IGlobalAppSettingsUpdater : IGlobalAppSettingsSnapshot, IDisposable
{
	void SetValue(string key, JToken? value);
	void Delete(string key);
	IEnumerable<string> GetAllRootKeys();
	Task CommitAsync(CancellationToken cancellationToken);
}

public interface ISettingsScopeStore
{
	Task SaveAsync(string scope, JObject values, CancellationToken cancellationToken);
}
