/*
 * Turns grouped day summaries into per-group work totals by date, by week and overall, using
 * RangeService to put each date into its week.
 */
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TotalHours;

/// <summary>
/// Work time of each group in seconds: per date, per week and in total.
/// </summary>
public record TotalHoursViewModel(string Name, int? Id, TotalHoursItem[] Days, TotalHoursItem[] Weeks, long TotalWorkTime)
{
	/// <summary>
	/// Example with Monday as first weekday: Tue 3600 and Wed 1800, then next Mon 600, give weeks
	/// [first Monday: 5400] and [next Monday: 600] and a total of 6000. Days are sorted first, so
	/// weeks come out in date order.
	/// </summary>
	public static TotalHoursViewModel[] CreateFromResult(RangeService rangeService, Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
		=> groupedDayWorkSummaries
			.Select(g =>
			{
				var days = g.Value
					.OrderBy(d => d.Key)
					.Select(d => new TotalHoursItem(d.Key, (long)d.Value.Sum(s => s.WorkTime)))
					.ToArray();
				return new TotalHoursViewModel(
					g.Key.Name,
					g.Key.Id,
					days,
					days.GroupBy(d => rangeService.GetWeekStart(d.Date)).Select(w => new TotalHoursItem(w.Key, w.Sum(d => d.WorkTime))).ToArray(),
					days.Sum(d => d.WorkTime));
			})
			.ToArray();
}

public record TotalHoursItem(DateOnly Date, long WorkTime);
