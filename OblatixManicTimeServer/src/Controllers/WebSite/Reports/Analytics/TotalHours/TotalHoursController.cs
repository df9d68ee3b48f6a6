/*
 * Serves the total-hours analytics endpoints. Both actions build a timeline filter for the
 * requested team or users, then wrap it with the date range, grouping unit and optional weekday
 * set into a group day work summary query. They run that query through the shared report. Get
 * shapes the grouped result with a fresh range service. Details turns it into one row per selected
 * date and marks work-free days taken from a global settings snapshot.
 */
using Autofac.Features.AttributeFilters;
using Oblatix.ManicTime.Server.Authorization;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TotalHours;

[Route("ui-api/analytics/totalHours")]
public class TotalHoursController : Controller
{
	private readonly RangeServiceProvider _rangeServiceProvider;
	private readonly ControllerTimelineFilterFactory _controllerTimelineFilterFactory;
	private readonly GroupDayWorkSummaryReport _groupDayWorkSummaryReport;
	private readonly GlobalAppSettings _globalAppSettings;

	public TotalHoursController(
		RangeServiceProvider rangeServiceProvider,
		ControllerTimelineFilterFactory controllerTimelineFilterFactory,
		GroupDayWorkSummaryReport groupDayWorkSummaryReport,
		GlobalAppSettings globalAppSettings
		)
	{
		_rangeServiceProvider = rangeServiceProvider;
		_controllerTimelineFilterFactory = controllerTimelineFilterFactory;
		_groupDayWorkSummaryReport = groupDayWorkSummaryReport;
		_globalAppSettings = globalAppSettings;
	}

	/// <summary>
	/// Both actions require an authenticated caller. The filter factory is awaited first and is
	/// handed Operation.ViewTimelines along with the team and user selection.
	/// </summary>
	[Authorize]
	[HttpGet]
	[Route("")]
	public async Task<object> Get(
		DateOnly from,
		DateOnly to,
		int? teamId,
		string[]? userIds,
		string? daysOfWeek,
		int groupBy,
		CancellationToken cancellationToken)
	{
		var timelineFilter = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(
			Operation.ViewTimelines,
			teamId,
			userIds,
			cancellationToken);

		// groupBy is cast straight to GroupByUnit. A null daysOfWeek stays null through the
		// conditional call, so no weekday set reaches the query.
		var query = new GroupDayWorkSummaryQuery(
			from, to,
			timelineFilter,
			(GroupByUnit)groupBy,
			AnalyticsService.ParseDaysOfWeek(daysOfWeek)?.ToHashSet());

		var rangeService = _rangeServiceProvider.Create();

		var groupedDayWorkSummaries = await _groupDayWorkSummaryReport.GetAsync(query, cancellationToken);

		return TotalHoursViewModel.CreateFromResult(rangeService, groupedDayWorkSummaries);
	}

	[Authorize]
	[HttpGet]
	[Route("details")]
	public async Task<object> Details(
		DateOnly from,
		DateOnly to,
		int? teamId,
		string[]? userIds,
		string? daysOfWeek,
		int groupBy,
		CancellationToken cancellationToken)
	{
		var timelineFilter = await _controllerTimelineFilterFactory.CreateTimelineFilterAsync(
			Operation.ViewTimelines,
			teamId,
			userIds,
			cancellationToken);

		// The dates go to the query as given, as in Get.
		var query = new GroupDayWorkSummaryQuery(
			from, to,
			timelineFilter,
			(GroupByUnit)groupBy,
			AnalyticsService.ParseDaysOfWeek(daysOfWeek)?.ToHashSet());

		var groupedDayWorkSummaries = await _groupDayWorkSummaryReport.GetAsync(query, cancellationToken);

		// The weekdays are parsed a second time as an array for the view model, which keeps every
		// date when this is null.
		var dayOfWeeks = AnalyticsService.ParseDaysOfWeek(daysOfWeek);

		// Work-free days come from the settings snapshot, not from the report result, so Details
		// marks them even on dates with no recorded work.
		var snapshot = _globalAppSettings.GetSnapshot<ManicTimeServerWorkFreeDaysSettingKeys,
			ManicTimeServerSettingKeys>();
		var workFreeDays = snapshot.GetWorkFreeDays();

		return TotalHoursDetailsViewModel.CreateFromResult(from, to, dayOfWeeks, workFreeDays, groupedDayWorkSummaries);
	}
}
