/*
 * Answers a user's dashboard request by running the group day work summary report for the
 * requested date only, filtered to the signed-in user and grouped by user. Handle builds the
 * query, awaits the report, then flattens its nested result into at most one summary.
 */
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Ui;
using System;
using Oblatix.ManicTime.Server.Authorization;
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.Dashboard;

/// <summary>
/// Requests the dashboard for one calendar date; open to ordinary users.
/// </summary>
[UiRequest(UiRequestAccess.User)]
public record GetPersonalDashboardRequest(DateOnly Date) : IRequest<GetPersonalDashboardResponse>;

/// <summary>
/// The signed-in user's work summary of the date; null when the user has no work timelines.
/// </summary>
public record GetPersonalDashboardResponse(DayWorkSummary? DayWorkSummary);

public class GetPersonalDashboardRequestHandler : IRequestHandler<GetPersonalDashboardRequest, GetPersonalDashboardResponse>
{
	private readonly IUserAccessor _userAccessor;
	private readonly GroupDayWorkSummaryReport _groupDayWorkSummaryReport;

	public GetPersonalDashboardRequestHandler(IUserAccessor userAccessor, GroupDayWorkSummaryReport groupDayWorkSummaryReport)
	{
		_userAccessor = userAccessor;
		_groupDayWorkSummaryReport = groupDayWorkSummaryReport;
	}

	public async Task<GetPersonalDashboardResponse> Handle(GetPersonalDashboardRequest request, CancellationToken cancellationToken)
	{
		// Start and end are both the requested date, so the report covers one day; the filter set
		// holds only the current user's id.
		var query = new GroupDayWorkSummaryQuery(request.Date, request.Date, new TimelineFilter(new HashSet<int> { _userAccessor.User.UserId }), GroupByUnit.User, null);
		var result = await _groupDayWorkSummaryReport.GetAsync(query, cancellationToken).ConfigureAwait(false);

		// Flattens the nested collections into summaries; SingleOrDefault gives null when none is
		// found and throws if more than one comes back.
		return new GetPersonalDashboardResponse(result.Values.SelectMany(d => d.Values).SelectMany(s => s).SingleOrDefault());
	}
}
