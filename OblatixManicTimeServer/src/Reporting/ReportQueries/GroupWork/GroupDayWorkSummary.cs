using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;

/// <summary>
/// One user's work summary of one date in a group report.
/// </summary>
public record GroupDayWorkSummary : DayWorkSummary
{
	public GroupDayWorkSummary(int userId, DayWorkSummary dayWorkSummary)
		: base(dayWorkSummary)
	{
		UserId = userId;
	}

	public int UserId { get; }
}

/// <summary>
/// A group of a group report: everyone (Id null), one user or one team.
/// </summary>
public record DayWorkSummaryGroup(GroupByUnit Unit, int? Id, string Name);
