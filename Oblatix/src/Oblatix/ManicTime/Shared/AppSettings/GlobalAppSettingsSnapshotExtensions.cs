using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Typed reads and writes of setting keys; a missing key gives the type's default.
/// </summary>
public static class GlobalAppSettingsSnapshotExtensions
{
	/// <summary>
	/// A missing key gives default(T), which is 0 or false for non-nullable value types.
	/// </summary>
	public static T? Get<T>(this IGlobalAppSettingsSnapshot snapshot, string key)
	{
		var value = snapshot.GetValue(key);
		return value == null ? default : value.ToObject<T>();
	}

	public static void Set<T>(this IGlobalAppSettingsUpdater updater, string key, T? value)
	{
		// A null value is passed to SetValue as null, not as a JSON null token.
		updater.SetValue(key, value == null ? null : JToken.FromObject(value));
	}

	public static string DataDir(this IGlobalAppSettingsSnapshot snapshot)
	{
		// A relative path resolves against the application base directory, not the working
		// directory, while an absolute path is kept as it is.
		return Path.GetFullPath(snapshot.Get<string>("DataDir") ?? "Data", AppContext.BaseDirectory);
	}

	public static string LogsDir(this IGlobalAppSettingsSnapshot snapshot)
	{
		return Path.GetFullPath(snapshot.Get<string>("LogsDir") ?? "Logs", AppContext.BaseDirectory);
	}

	public static DateTime? MinActivityDate(this IGlobalAppSettingsSnapshot snapshot)
	{
		return snapshot.Get<DateTime?>("MinActivityDate");
	}
}
