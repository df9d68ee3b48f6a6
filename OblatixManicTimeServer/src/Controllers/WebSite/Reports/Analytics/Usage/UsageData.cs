using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.DailyUsage;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage;

/// <summary>
/// Active and away time of each group per date, in seconds summed over the group's users.
/// </summary>
public record UsageGridData(UsageGridGroup[] Groups)
{
	public static UsageGridData CreateFromResult(Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
		=> new(groupedDayWorkSummaries
			.Select(g => new UsageGridGroup(
				g.Key.Name,
				g.Key.Id,
				g.Value.OrderBy(d => d.Key)
					.Select(d => new UsageGridDay(d.Key, (long)d.Value.Sum(s => s.ActiveTime), (long)d.Value.Sum(s => s.AwayTime)))
					.ToArray()))
			.ToArray());
}

public record UsageGridGroup(string Name, int? Id, UsageGridDay[] Days);

public record UsageGridDay(DateOnly Date, long ActiveTime, long AwayTime);

/// <summary>
/// Active seconds in each hour of the shifted day, averaged over the group-days with activity.
/// Hour i starts i hours after the day start; Start is its clock time in seconds.
/// </summary>
public record UsageChartData(UsageChartHour[] Hours)
{
	public static UsageChartData CreateFromResult(
		DayStartShift shiftDayStart,
		Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
	{
		var activeDays = groupedDayWorkSummaries
			.SelectMany(g => g.Value.Values)
			.Where(d => d.Any(s => s.ActiveTime > TimeSpanSeconds.Zero))
			.ToArray();
		var shift = new TimeOnlySeconds(shiftDayStart.Seconds);
		var seconds = new long[24];

		foreach (var interval in activeDays.SelectMany(d => d).SelectMany(s => s.ActiveTimes))
		{
			var start = (interval.Start - shift).Seconds;
			var end = start + (interval.End == interval.Start ? TimeOnlySeconds.SecondsPerDay : (interval.End - interval.Start).Seconds);
			for (var hour = 0; hour < 24; hour++)
				seconds[hour] += Math.Max(0, Math.Min(end, (hour + 1) * 3600L) - Math.Max(start, hour * 3600L));
		}

		return new UsageChartData(seconds
			.Select((s, hour) => new UsageChartHour((shiftDayStart.Seconds + hour * 3600) % TimeOnlySeconds.SecondsPerDay, activeDays.Length == 0 ? 0 : s / activeDays.Length))
			.ToArray());
	}
}

public record UsageChartHour(int Start, long ActiveTime);

/// <summary>
/// One row per group and date of the range (weekday-filtered): active and away time,
/// interruptions, summed over the group's users.
/// </summary>
public record UsageDetailsGridData(UsageDetailsRow[] Rows)
{
	public static UsageDetailsGridData CreateFromResult(
		DateOnly fromDate,
		DateOnly toDate,
		RangeService rangeService,
		DayOfWeek[]? daysOfWeek,
		Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
		=> new(groupedDayWorkSummaries
			.SelectMany(g => fromDate.Through(toDate)
				.Where(d => daysOfWeek == null || daysOfWeek.Contains(d.DayOfWeek))
				.Select(d =>
				{
					var summaries = g.Value.GetValueOrDefault(d) ?? Array.Empty<GroupDayWorkSummary>();
					return new UsageDetailsRow(
						g.Key.Name,
						g.Key.Id,
						d,
						rangeService.GetWeekStart(d),
						(long)summaries.Sum(s => s.ActiveTime),
						(long)summaries.Sum(s => s.AwayTime),
						summaries.Sum(s => s.ActiveTimes.GetNumberOfInterruptions()));
				}))
			.ToArray());
}

public record UsageDetailsRow(string Name, int? Id, DateOnly Date, DateOnly WeekStart, long ActiveTime, long AwayTime, int Interruptions);
