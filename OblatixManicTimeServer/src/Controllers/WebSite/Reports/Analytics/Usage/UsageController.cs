/*
 * Handles the usage report request: builds a timeline filter from team and users, parses the
 * weekday filter, runs the group day work summary query, and passes the grouped result to
 * UsageViewModel. That step also receives the stored day start shift and a range service built
 * from the current culture.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage;

/// <summary>
/// Active and away time, interruptions and the hourly chart over a date range, filtered by team,
/// users and weekdays.
/// </summary>
[Route("ui-api/analytics/usage")]
public class UsageController : Controller
{
	private readonly RangeServiceProvider _rangeServiceProvider;
	private readonly ControllerTimelineFilterFactory _controllerTimelineFilterFactory;
	private readonly GroupDayWorkSummaryReport _groupDayWorkSummaryReport;
	private readonly GlobalAppSettings _globalAppSettings;

	public UsageController(RangeServiceProvider rangeServiceProvider, ControllerTimelineFilterFactory controllerTimelineFilterFactory,
		GroupDayWorkSummaryReport groupDayWorkSummaryReport, GlobalAppSettings globalAppSettings)
	{
		_rangeServiceProvider = rangeServiceProvider;
		_controllerTimelineFilterFactory = controllerTimelineFilterFactory;
		_groupDayWorkSummaryReport = groupDayWorkSummaryReport;
		_globalAppSettings = globalAppSettings;
	}

	[Authorize]
	[HttpGet]
	[Route("")]
	public async Task<object> Get(DateOnly from, DateOnly to, int? teamId, string[]? userIds, string? daysOfWeek, int groupBy, bool includeDetails,
		CancellationToken cancellationToken)
	{
		// The filter is created for the ViewTimelines operation, so the team and user selection is
		// resolved under that right.
		var timelineFilter = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(Operation.ViewTimelines, teamId, userIds, cancellationToken);
		// Null or blank gives null (every weekday); an unknown name or number throws
		// ValidationException before the query runs.
		var dayOfWeeks = AnalyticsService.ParseDaysOfWeek(daysOfWeek);
		// groupBy arrives as an int and is cast directly to GroupByUnit; a weekday filter becomes
		// a set, or stays null.
		var query = new GroupDayWorkSummaryQuery(from, to, timelineFilter, (GroupByUnit)groupBy, dayOfWeeks?.ToHashSet());

		var groupedDayWorkSummaries = await _groupDayWorkSummaryReport.GetAsync(query, cancellationToken);

		return UsageViewModel.CreateFromResult(from, to, includeDetails, _globalAppSettings.GetSnapshot().GetDayStartShift(),
			_rangeServiceProvider.Create(), dayOfWeeks, groupedDayWorkSummaries);
	}
}
