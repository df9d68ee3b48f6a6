using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// A user's own work time; the entry's other values are kept as they are.
/// </summary>
public class CustomWorkTime
{
	public int UserId { get; set; }

	[JsonExtensionData]
	public IDictionary<string, JToken> Values { get; set; } = new Dictionary<string, JToken>();
}

/// <summary>
/// The users' custom work times, a list under the key WorkTimeCustomWorkTime.
/// </summary>
public static class CustomWorkTimeSettingsExtensions
{
	public const string WorkTimeCustomWorkTime = "WorkTimeCustomWorkTime";

	public static List<CustomWorkTime> GetWorkTimeCustomWorkTime(this IGlobalAppSettingsSnapshot snapshot)
		=> snapshot.Get<List<CustomWorkTime>>(WorkTimeCustomWorkTime) ?? new List<CustomWorkTime>();

	public static void SetWorkTimeCustomWorkTime(this IGlobalAppSettingsUpdater updater, List<CustomWorkTime> customWorkTimes)
		=> updater.Set(WorkTimeCustomWorkTime, customWorkTimes);

	public static void RemoveRange<T>(this List<T> list, IEnumerable<T> items)
	{
		foreach (var item in items)
			list.Remove(item);
	}
}
