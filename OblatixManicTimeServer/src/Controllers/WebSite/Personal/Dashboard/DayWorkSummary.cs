/*
 * Produces one summary per day for a date range: expected and actual work time, overtime, untagged
 * time, away time and the span of computer use. CreateGrouped builds work settings and timelines
 * per user, merges each owner's inactive tagged times, groups the timelines and passes each group
 * to CreateMany. CreateMany splits the interval lists into shifted days, optionally clips them to
 * an hours-of-day window, and calls Create once per date. An interval whose start equals its end
 * is counted as a full day everywhere in this file.
 */
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared.Dtos.Work;
using Oblatix.ManicTime.Shared.Extensions;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Time;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;

public record DayWorkSummary(
	DateOnly Date,
	WorkFreeDay? WorkFreeDay,
	LeaveType? LeaveType,
	bool IsAfterFirstActivityTime,
	TimeSpanSeconds WorkTime,
	bool ShouldBeAtWork,
	TimeSpanSeconds ExpectedWorkTime,
	TimeSpanSeconds UntaggedTime,
	TimeSpanSeconds ComputerUsageDayDuration,
	TimeSpanSeconds AwayTime,
	TimeOnlyInterval[] ActiveTimes)
{
	/// <summary>
	/// These are computed once at construction. The start comes from the first interval and the end
	/// from the last, so they depend on ActiveTimes being in time order.
	/// </summary>
	public TimeOnlySeconds? ActiveStart { get; } = GetActiveStart(ActiveTimes);
	public TimeOnlySeconds? ActiveEnd { get; } = GetActiveEnd(ActiveTimes);
	public TimeSpanSeconds ActiveTime { get; } = GetActiveTime(ActiveTimes);
	public bool IsWeekend => Date.IsWeekend();
	public bool IsWorkFreeDay => WorkFreeDay != null;
	/// <summary>
	/// This can be negative. For example, 7h worked against 8h expected gives -1h. On days when the
	/// user is not expected at work, the expected time is zero, so all work counts as overtime.
	/// </summary>
	public TimeSpanSeconds Overtime => WorkTime - ExpectedWorkTime;

	public static DayWorkSummary Create(
		DateOnly date,
		WorkFreeDay? workFreeDay,
		LeaveType? leaveType,
		bool isAfterFirstActivityTime,
		bool isBeforeLastActivityTime,
		bool isUserArchived,
		TimeSpanSeconds expectedWorkDayWorkTime,
		bool workTimeEqualsActiveTime,
		DayStartShift dayStartShift,
		TimeOnlyInterval[] activeTimes,
		TimeOnlyInterval[] taggedTimes,
		TimeOnlyInterval[] computerUsageActiveTimes)
	{
		// Days before the first activity are never expected. Archived users are expected only up
		// to their last activity, while other users are expected on every later workday.
		var shouldBeAtWork =
			leaveType == null &&
			workFreeDay == null &&
			!date.IsWeekend() &&
			isAfterFirstActivityTime &&
			(isBeforeLastActivityTime || !isUserArchived);

		var expectedWorkTime = shouldBeAtWork ? expectedWorkDayWorkTime : TimeSpanSeconds.Zero;

		var computerUsageDayDurationInterval = GetDurationInterval(computerUsageActiveTimes);
		var computerUsageDayDuration = GetDuration(computerUsageDayDurationInterval);

		// The usage span runs from the first start to the last end, and tagged intervals are
		// clipped to that span before subtraction. For example, usage 09:00–17:00 with tags
		// 08:00–10:00 and 12:00–13:00 gives 8h − (1h + 1h) = 6h untagged.
		var untaggedTime = computerUsageDayDurationInterval == null
			? TimeSpanSeconds.Zero
			: computerUsageDayDuration - taggedTimes
				.Select(tt => tt.Intersect(computerUsageDayDurationInterval, dayStartShift))
				.Where(i => i != null)
				.Cast<TimeOnlyInterval>()
				.Sum(i => i.End - i.Start);

		var activeTime = GetActiveTime(activeTimes);
		// In active-time mode, work time is the sum of the intervals. Otherwise it is the span
		// from the first start to the last end, so gaps count as work.
		var workTime = workTimeEqualsActiveTime
			? activeTime
			: GetDuration(GetDurationInterval(activeTimes));

		// With intervals 09–12 and 13–17, active-time mode gives 7h of work and a 1h gap as away
		// time. Span mode gives 8h − 7h = 1h away.
		var awayTime = workTimeEqualsActiveTime
			? TimeSpanSeconds.FromSeconds(
				activeTimes
					.SelectWithPrevious((p, c) => new TimeOnlyInterval(p.End, c.Start))
					.Sum(x => (long)(x.End - x.Start)))
			: workTime - activeTime;

		return new DayWorkSummary(
			date,
			workFreeDay,
			leaveType,
			isAfterFirstActivityTime,
			workTime,
			shouldBeAtWork,
			expectedWorkTime,
			untaggedTime,
			computerUsageDayDuration,
			awayTime,
			activeTimes);
	}

	public static IEnumerable<DayWorkSummary> CreateMany(
		WorkTimelineTimes timelineTimes,
		DateOnly from,
		DateOnly to,
		bool isUserArchived,
		WorkSettings workSettings,
		TimeOnlyHoursInterval? hoursOfDay)
	{
		// Each interval list is split by day with the shift applied and keyed by date, so
		// CreateMany can look up any date directly.
		var activeTimesByDay = timelineTimes.ActiveTimes
			.GetTimeIntervalsByShiftedDay(workSettings.DayStartShift)
			.ToDictionary(kv => kv.Key, kv => kv.Value);

		var taggedTimesByDay = timelineTimes.TaggedTimes
			.GetTimeIntervalsByShiftedDay(workSettings.DayStartShift)
			.ToDictionary(kv => kv.Key, kv => kv.Value);

		var computerUsageActiveTimesByDay = timelineTimes.ComputerUsageActiveTimes
			.GetTimeIntervalsByShiftedDay(workSettings.DayStartShift)
			.ToDictionary(kv => kv.Key, kv => kv.Value);

		// SingleOrDefault throws if two work-free days share the same date.
		var times = from.Through(to)
			.Select(date => new
			{
				Date = date,
				WorkFreeDate = workSettings.WorkFreeDays.SingleOrDefault(x => x.Date == date),
				LeaveType = workSettings.Leaves.GetValueOrDefault(date),
				ActiveTimes = TrimByHoursOfDay(activeTimesByDay.GetValueOrDefault(date), hoursOfDay, workSettings.DayStartShift),
				TaggedTimes = TrimByHoursOfDay(taggedTimesByDay.GetValueOrDefault(date), hoursOfDay, workSettings.DayStartShift),
				ComputerUsageActiveTimes = TrimByHoursOfDay(computerUsageActiveTimesByDay.GetValueOrDefault(date), hoursOfDay, workSettings.DayStartShift),
				IsAfterFirstActivityTime = date >= timelineTimes.FirstActivityStartDate,
				IsBeforeLastActivityTime = date <= timelineTimes.LastActivityEndDate,
			});

		// Only the ScreenTime source switches Create to span mode.
		return times.Select(x => Create(
			x.Date,
			x.WorkFreeDate,
			x.LeaveType,
			x.IsAfterFirstActivityTime,
			x.IsBeforeLastActivityTime,
			isUserArchived,
			workSettings.ExpectedWorkDayWorkTime,
			workSettings.ActiveTimeSource != WorkActiveTimeSource.ScreenTime,
			workSettings.DayStartShift,
			x.ActiveTimes,
			x.TaggedTimes,
			x.ComputerUsageActiveTimes));
	}

	public static Dictionary<TGroup, DayWorkSummary[]> CreateGrouped<TGroup>(DayWorkSummaryCreateGroupedParameters<TGroup> parameters)
	{
		// Settings are indexed by user id. A timeline owner or group user without settings makes
		// the indexer throw.
		var workSettingsByUserId = WorkSettings.CreateByUserId(parameters.WorkSettingsByUserIdParameters);

		var timelines = parameters.ActivityTimeTimelines
			.Select(t =>
				WorkTimeline.Create(
					t,
					workSettingsByUserId[t.OwnerId].DayStartShift,
					parameters.ActiveTimeSettings))
			.ToArray();

		// The inactive tagged times of all of an owner's timelines are merged, so each user
		// contributes one joined list.
		var inactiveTaggedTimesByUser = timelines
			.GroupBy(w => w.OwnerId)
			.ToDictionary(
				g => g.Key,
				g => g
					.SelectMany(w => w.Times.InactiveTaggedTimes)
					.JoinIntervals()
					.ToArray());

		// Each group's times are joined with the merged inactive tagged times of the user its key
		// maps to. GetValueOrDefault yields null when that user has none.
		return timelines
			.GroupBy(parameters.Grouping.GetGroup)
			.ToDictionary(
				g => g.Key,
				g => CreateMany(
						g
							.Select(t => t.Times)
							.ToArray()
							.JoinTimes(inactiveTaggedTimesByUser.GetValueOrDefault(parameters.Grouping.GetUserId(g.Key!))),
						parameters.From,
						parameters.To,
						parameters.ArchivedUserIds.Contains(parameters.Grouping.GetUserId(g.Key!)),
						workSettingsByUserId[parameters.Grouping.GetUserId(g.Key!)],
						parameters.HoursOfDay)
					.ToArray());
	}

	private static TimeOnlyInterval[] TrimByHoursOfDay(
		TimeOnlyInterval[]? intervals,
		TimeOnlyHoursInterval? hoursOfDay,
		DayStartShift dayStartShift)
	{
		// A date with no intervals becomes an empty array, so Create never sees null.
		if (intervals == null)
			return Array.Empty<TimeOnlyInterval>();

		if (hoursOfDay == null)
			return intervals;

		return TrimTimeByHoursOfDay(intervals, hoursOfDay, dayStartShift).ToArray();
	}

	private static IEnumerable<TimeOnlyInterval> TrimTimeByHoursOfDay(
		TimeOnlyInterval[] activeTimes,
		TimeOnlyHoursInterval hoursOfDay,
		DayStartShift dayStartShift)
		=> activeTimes
			.Select(activeTime => activeTime.Intersect(hoursOfDay, dayStartShift))
			.Where(trimmedTime => trimmedTime != null)
			.Cast<TimeOnlyInterval>();

	private static TimeOnlySeconds? GetActiveStart(TimeOnlyInterval[] activeTimes)
		=> activeTimes.FirstOrDefault()?.Start;

	private static TimeOnlySeconds? GetActiveEnd(TimeOnlyInterval[] activeTimes)
		=> activeTimes.LastOrDefault()?.End;

	/// <summary>
	/// A zero-length interval counts as SecondsPerDay, matching GetDuration.
	/// </summary>
	private static TimeSpanSeconds GetActiveTime(TimeOnlyInterval[] activeTimes)
		=> (TimeSpanSeconds)activeTimes.Sum(i => i.End == i.Start ? TimeOnlySeconds.SecondsPerDay : (long)(i.End - i.Start));

	/// <summary>
	/// This returns null when there are no intervals, which gives zero duration and zero untagged
	/// time.
	/// </summary>
	private static TimeOnlyInterval? GetDurationInterval(TimeOnlyInterval[] times)
	{
		var start = GetActiveStart(times);
		var end = GetActiveEnd(times);

		return start.HasValue && end.HasValue
			? new TimeOnlyInterval(start.Value, end.Value)
			: null;
	}

	private static TimeSpanSeconds GetDuration(TimeOnlyInterval? interval)
	{
		if (interval == null)
			return TimeSpanSeconds.Zero;

		// Equal ends denote a whole day rather than zero.
		if (interval.End == interval.Start)
			return new TimeSpanSeconds(TimeOnlySeconds.SecondsPerDay);

		return interval.End - interval.Start;
	}
}
