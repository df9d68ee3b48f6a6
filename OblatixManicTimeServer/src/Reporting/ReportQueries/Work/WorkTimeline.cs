using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Dtos.Work;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

/// <summary>
/// One activity of a timeline in local time, with the key of its group.
/// </summary>
public record ActivityTime(DateTimeSeconds Start, DateTimeSeconds End, string? GroupKey);

/// <summary>
/// A timeline's activities in the report range, with its all-time first start and last end.
/// </summary>
public record ActivityTimeTimeline(
	int OwnerId,
	string SchemaTypeName,
	ActivityTime[] Activities,
	DateTimeSeconds? FirstActivityStartTime,
	DateTimeSeconds? LastActivityEndTime);

/// <summary>
/// The joined local periods of one timeline or one user, and the shifted dates of the all-time
/// first and last activity.
/// </summary>
public record WorkTimelineTimes(
	Interval<DateTimeSeconds>[] ActiveTimes,
	Interval<DateTimeSeconds>[] TaggedTimes,
	Interval<DateTimeSeconds>[] ComputerUsageActiveTimes,
	Interval<DateTimeSeconds>[] InactiveTaggedTimes,
	DateOnly? FirstActivityStartDate,
	DateOnly? LastActivityEndDate);

/// <summary>
/// A timeline's times as work reports count them.
/// </summary>
public record WorkTimeline(int OwnerId, WorkTimelineTimes Times)
{
	public const string ComputerUsageSchema = "ManicTime/ComputerUsage";
	public const string TagsSchema = "ManicTime/Tags";
	public const string ActiveGroupKey = "ManicTime/Active";

	/// <summary>
	/// Computer usage gives active times from its Active group; tags give tagged times, which
	/// also count as active (InactiveTaggedTimes) when the source counts tags.
	/// </summary>
	public static WorkTimeline Create(ActivityTimeTimeline timeline, DayStartShift dayStartShift, WorkTimeActiveTimeSettings activeTimeSettings)
	{
		var active = timeline.SchemaTypeName == ComputerUsageSchema
			? Join(timeline.Activities.Where(a => a.GroupKey == ActiveGroupKey))
			: Array.Empty<Interval<DateTimeSeconds>>();
		var tagged = timeline.SchemaTypeName == TagsSchema
			? Join(timeline.Activities)
			: Array.Empty<Interval<DateTimeSeconds>>();

		return new WorkTimeline(timeline.OwnerId, new WorkTimelineTimes(
			active,
			tagged,
			active,
			activeTimeSettings.Source == WorkActiveTimeSource.ComputerUsageAndTags ? tagged : Array.Empty<Interval<DateTimeSeconds>>(),
			timeline.FirstActivityStartTime?.ShiftedStartDate(dayStartShift),
			timeline.LastActivityEndTime?.ShiftedEndDate(dayStartShift)));
	}

	private static Interval<DateTimeSeconds>[] Join(IEnumerable<ActivityTime> activities)
		=> activities.Where(a => a.Start < a.End).Select(a => Interval.Create(a.Start, a.End)).JoinIntervals().ToArray();
}

public static class WorkTimelineTimesExtensions
{
	/// <summary>
	/// Joins the times of one user's timelines. The user's counted tagged time is added to the
	/// active time, so tagged time away from the computer counts; the first and last dates are
	/// the earliest and latest.
	/// </summary>
	public static WorkTimelineTimes JoinTimes(this WorkTimelineTimes[] times, Interval<DateTimeSeconds>[]? inactiveTaggedTimes)
		=> new(
			times.SelectMany(t => t.ActiveTimes).Concat(inactiveTaggedTimes ?? Array.Empty<Interval<DateTimeSeconds>>()).JoinIntervals().ToArray(),
			times.SelectMany(t => t.TaggedTimes).JoinIntervals().ToArray(),
			times.SelectMany(t => t.ComputerUsageActiveTimes).JoinIntervals().ToArray(),
			times.SelectMany(t => t.InactiveTaggedTimes).JoinIntervals().ToArray(),
			times.Min(t => t.FirstActivityStartDate),
			times.Max(t => t.LastActivityEndDate));
}

/// <summary>
/// Input of DayWorkSummary.CreateGrouped. Each group belongs to one user.
/// </summary>
public record DayWorkSummaryCreateGroupedParameters<TGroup>(
	WorkSettingsByUserIdParameters WorkSettingsByUserIdParameters,
	IEnumerable<ActivityTimeTimeline> ActivityTimeTimelines,
	WorkTimeActiveTimeSettings ActiveTimeSettings,
	WorkTimelineGrouping<TGroup> Grouping,
	DateOnly From,
	DateOnly To,
	IReadOnlySet<int> ArchivedUserIds,
	TimeOnlyHoursInterval? HoursOfDay);

public record WorkTimelineGrouping<TGroup>(Func<WorkTimeline, TGroup> GetGroup, Func<TGroup, int> GetUserId);
