/*
 * Turns a grouped day work summary result into one detail row per date in the requested range,
 * keeping only the chosen weekdays. Each row is filled with its work-free day, its weekend flag
 * and its summed work time.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Productivity;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TotalHours;

public class TotalHoursDetailsViewModel
{
	public DateTime Date { get; set; }

	public int? TotalWorkTime { get; set; }

	public WorkFreeDayModel WorkFreeDay { get; set; }

	public bool IsWeekend { get; set; }

	public static TotalHoursDetailsViewModel[] CreateFromResult(DateOnly fromDate, DateOnly toDate, DayOfWeek[]? daysOfWeek, WorkFreeDay[] workFreeDays, Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>> groupedDayWorkSummaries)
	{
		// Single throws unless the result holds exactly one group. Only dates where some summary
		// has active time above zero are kept.
		var activeDaySummary = groupedDayWorkSummaries.Single().Value.Where(v => v.Value.Any(d => d.ActiveTime > TimeSpanSeconds.Zero)).ToArray();

		// A null daysOfWeek keeps every date. For example, a Monday-to-Sunday range with Saturday
		// and Sunday selected yields two rows.
		var dates = fromDate.Through(toDate).Where(d => daysOfWeek == null || daysOfWeek.Any(dof => dof == d.DayOfWeek)).ToArray();

		return dates
			.Select(d => new TotalHoursDetailsViewModel()
			{
				Date = d.ToDateTime(),
				WorkFreeDay = WorkFreeDayModel.Create(workFreeDays.FirstOrDefault(x => x.Date == d)),
				IsWeekend = d.IsWeekend(),
				TotalWorkTime = !activeDaySummary.Any(x => x.Key == d)
					? null
					: (int)activeDaySummary.Where(x => x.Key == d).Sum(ad => ad.Value.Sum(v => (TimeSpanSeconds?)v.WorkTime))!
			})
			.ToArray();
	}
}
