namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries;

/// <summary>
/// How a group report groups users: all in one group, one group per user or per team.
/// </summary>
public enum GroupByUnit
{
	None = 0,
	User = 1,
	Team = 2,
}
