using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs;

/// <summary>
/// The time of an activity: a start with its offset, truncated to whole seconds, and a duration of
/// at least one second. Stored in the entity values as "timeInterval": {"start", "duration"}.
/// </summary>
public sealed record ActivityTimeInterval(DateTimeOffset Start, int DurationSeconds)
{
	public const string FieldName = "timeInterval";

	public DateTimeOffset End => Start.AddSeconds(DurationSeconds);

	/// <summary>
	/// Null when, in whole seconds, the end is not after the start or the duration does not fit an
	/// int (e.g. an unset start).
	/// </summary>
	public static ActivityTimeInterval? CreateValidOrNull(DateTimeOffset start, DateTimeOffset end)
	{
		start = TruncateToSeconds(start);
		var seconds = (TruncateToSeconds(end) - start).Ticks / TimeSpan.TicksPerSecond;

		return seconds is >= 1 and <= int.MaxValue ? new ActivityTimeInterval(start, (int)seconds) : null;
	}

	public KeyValuePair<string, object?> CreateFieldValue()
	{
		return new(FieldName, new JObject { ["start"] = Start, ["duration"] = DurationSeconds });
	}

	/// <summary>The interval stored in the values, or null when there is none or it is not valid.</summary>
	public static ActivityTimeInterval? FromValues(EntityValues? values)
	{
		var field = values?.Get<JObject>(FieldName);
		var start = field?["start"]?.ToObject<DateTimeOffset?>();
		var duration = field?["duration"]?.ToObject<int?>();

		return start == null || duration is not > 0 ? null : new ActivityTimeInterval(start.Value, duration.Value);
	}

	private static DateTimeOffset TruncateToSeconds(DateTimeOffset value)
	{
		return value.AddTicks(-(value.Ticks % TimeSpan.TicksPerSecond));
	}
}
