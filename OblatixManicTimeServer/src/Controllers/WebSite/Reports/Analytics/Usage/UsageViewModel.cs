/*
 * Builds the usage analytics payload from a grouped day work summary result. Grid and chart data
 * use the full result, while the three averages use only group-date entries that have some active
 * time. The details grid is built only when includeDetails is set and is null otherwise.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.DailyUsage;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Productivity;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage;

public class UsageViewModel
{
	public int? AverageActiveTime { get; set; }
	public int? AverageAwayTime { get; set; }
	public double? AvgInterruptions { get; set; }
	public UsageGridData UsageGridData { get; set; }
	public UsageChartData UsageChartData { get; set; }
	public UsageDetailsGridData UsageDetailsGridData { get; set; }

	public static UsageViewModel CreateFromResult(
		DateOnly fromDate,
		DateOnly toDate,
		bool includeDetails,
		DayStartShift shiftDayStart,
		RangeService rangeService,
		DayOfWeek[]? daysOfWeek,
		Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
	{
		var usageGridData = UsageGridData.CreateFromResult(groupedDayWorkSummaries);

		// Flattens all groups into group-date pairs and drops pairs whose summaries have no active
		// time above zero, so idle days count toward neither the sums nor the divisor of the
		// averages.
		var groupedDayWorkSummariesFlat =
			groupedDayWorkSummaries
				.SelectMany(s => s.Value.Where(x => x.Value.Any(v => v.ActiveTime > TimeSpanSeconds.Zero)))
				.ToArray();

		return new UsageViewModel
		{
			AvgInterruptions = groupedDayWorkSummariesFlat.Any()
				? groupedDayWorkSummariesFlat.Sum(x =>
					x.Value.Sum(v => v.ActiveTimes.GetNumberOfInterruptions())) / (double) groupedDayWorkSummariesFlat.Length
				: null,
			AverageAwayTime = groupedDayWorkSummariesFlat.Any()
				? (int) groupedDayWorkSummariesFlat.Sum(x => x.Value.Sum(v => (TimeSpanSeconds?) v.AwayTime))!
				  / groupedDayWorkSummariesFlat.Length
				: null,
			AverageActiveTime = groupedDayWorkSummariesFlat.Any()
				? (int) groupedDayWorkSummariesFlat.Sum(x => x.Value.Sum(v => (TimeSpanSeconds?) v.ActiveTime))!
				  / groupedDayWorkSummariesFlat.Length
				: null,
			UsageGridData = usageGridData,
			UsageChartData = UsageChartData.CreateFromResult(shiftDayStart, groupedDayWorkSummaries: groupedDayWorkSummaries),
			UsageDetailsGridData = includeDetails
				? UsageDetailsGridData.CreateFromResult(fromDate, toDate, rangeService, daysOfWeek, groupedDayWorkSummaries)
				: null
		};
	}
}
