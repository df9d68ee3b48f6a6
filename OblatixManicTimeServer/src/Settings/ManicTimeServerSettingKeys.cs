using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Shared.Dtos.Work;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Settings;

/// <summary>
/// Keys of the server's work-time settings.
/// </summary>
public class ManicTimeServerSettingKeys
{
	/// <summary>The global day start as a time span, "06:00:00".</summary>
	public const string DayStartShift = "DayStartShift";

	/// <summary>A WorkTimeActiveTimeSettings object.</summary>
	public const string WorkTimeActiveTime = "WorkTimeActiveTime";

	/// <summary>The work time expected of a work day as a time span, "08:00:00".</summary>
	public const string ExpectedWorkDayWorkTime = "ExpectedWorkDayWorkTime";
}

/// <summary>
/// Keys of the organisation's work-free days.
/// </summary>
public class ManicTimeServerWorkFreeDaysSettingKeys
{
	/// <summary>An array of {"Date": "2024-12-25", "Name": "..."}.</summary>
	public const string WorkFreeDays = "WorkFreeDays";
}

/// <summary>
/// Typed reads of the work-time settings.
/// </summary>
public static class WorkTimeSettingsExtensions
{
	/// <summary>
	/// A snapshot for reading the keys of the given key classes.
	/// </summary>
	public static IGlobalAppSettingsSnapshot GetSnapshot<TKeys1, TKeys2>(this GlobalAppSettings globalAppSettings)
		=> globalAppSettings.GetSnapshot();

	public static WorkFreeDay[] GetWorkFreeDays(this IGlobalAppSettingsSnapshot snapshot)
		=> snapshot.Get<WorkFreeDay[]>(ManicTimeServerWorkFreeDaysSettingKeys.WorkFreeDays) ?? Array.Empty<WorkFreeDay>();

	/// <summary>
	/// Computer usage when unset.
	/// </summary>
	public static WorkTimeActiveTimeSettings GetWorkTimeActiveTime(this IGlobalAppSettingsSnapshot snapshot)
		=> snapshot.Get<WorkTimeActiveTimeSettings>(ManicTimeServerSettingKeys.WorkTimeActiveTime)
			?? new WorkTimeActiveTimeSettings(WorkActiveTimeSource.ComputerUsage);

	/// <summary>
	/// Eight hours when unset.
	/// </summary>
	public static TimeSpanSeconds GetExpectedWorkDayWorkTime(this IGlobalAppSettingsSnapshot snapshot)
		=> new((long)(snapshot.Get<TimeSpan?>(ManicTimeServerSettingKeys.ExpectedWorkDayWorkTime) ?? TimeSpan.FromHours(8)).TotalSeconds);

	/// <summary>
	/// Whether a timeline schema feeds work reports: computer usage gives the active time and tags
	/// the tagged time, whatever the source.
	/// </summary>
	public static Func<string, bool> GetTimelineSchemaFilter(this WorkActiveTimeSource source)
		=> schemaTypeName => schemaTypeName is WorkTimeline.ComputerUsageSchema or WorkTimeline.TagsSchema;
}
