using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Shared.AutoTags.AutoTagFactory;

/// <summary>
/// Reads the values auto tag rules match on from one kind of activity.
/// </summary>
public interface IAutoTagActivityReader<in T>
{
	string DisplayName(T activity);

	DateTimeOffset StartTime(T activity);

	DateTimeOffset EndTime(T activity);

	string GroupKey(T activity);

	string GroupDisplayName(T activity);

	string TimelineKey(T activity);
}

/// <summary>
/// An activity of any kind, as auto tag rules see it.
/// </summary>
public interface IAutoTagSourceActivity
{
	string TimelineKey { get; }

	string GroupKey { get; }

	string GroupDisplayName { get; }

	string DisplayName { get; }

	DateTimeOffset StartTime { get; }

	DateTimeOffset EndTime { get; }
}

public static class AutoTagSourceActivity
{
	public static IAutoTagSourceActivity Create<T>(T activity, IAutoTagActivityReader<T> reader) =>
		new SourceActivity(reader.TimelineKey(activity), reader.GroupKey(activity), reader.GroupDisplayName(activity),
			reader.DisplayName(activity), reader.StartTime(activity), reader.EndTime(activity));

	private sealed record SourceActivity(string TimelineKey, string GroupKey, string GroupDisplayName, string DisplayName,
		DateTimeOffset StartTime, DateTimeOffset EndTime) : IAutoTagSourceActivity;
}

/// <summary>
/// Reads report activities: the title is the activity's name, the group key and display name are its group's.
/// </summary>
public sealed class AutoTagActivityReportActivityReader : IAutoTagActivityReader<ActivityReportActivity>
{
	public static AutoTagActivityReportActivityReader Instance { get; } = new();

	public string DisplayName(ActivityReportActivity activity) => activity.Name ?? "";

	public DateTimeOffset StartTime(ActivityReportActivity activity) => activity.StartTime;

	public DateTimeOffset EndTime(ActivityReportActivity activity) => activity.EndTime;

	public string GroupKey(ActivityReportActivity activity) => activity.Group?.Key ?? "";

	public string GroupDisplayName(ActivityReportActivity activity) => activity.Group?.Name ?? "";

	public string TimelineKey(ActivityReportActivity activity) => activity.TimelineKey;
}
