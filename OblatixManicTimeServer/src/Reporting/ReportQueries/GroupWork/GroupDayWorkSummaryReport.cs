/*
 * Builds the group work report from one settings snapshot. It selects the filter's users, drops
 * archived users without activity in the range, and reads their work timelines' activities and
 * all-time first and last times. DayWorkSummary.CreateGrouped then turns these into summaries
 * keyed by user. Those summaries are spread over groups (everyone, each user, or each of a user's
 * teams), filtered by weekday and bucketed by date.
 */
using Oblatix.ManicTime.Server.Authorization;
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.ArchivedUsers;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.GroupWork;

/// <summary>
/// The shifted dates From..To of the filter's users, grouped as GroupBy says; a null DaysOfWeek
/// keeps every weekday.
/// </summary>
public record GroupDayWorkSummaryQuery(DateOnly From, DateOnly To, TimelineFilter TimelineFilter, GroupByUnit GroupBy, IReadOnlySet<DayOfWeek>? DaysOfWeek);

/// <summary>
/// Work summaries per group and date, one per user, from the users' work timelines (computer
/// usage and tags). Archived users without activity in the range are left out.
/// </summary>
public class GroupDayWorkSummaryReport
{
	private readonly GlobalAppSettings _appSettings;
	private readonly IUserDatabase _userDatabase;
	private readonly ITimelineService _timelineService;
	private readonly IActivityReader _activityReader;
	private readonly IActivityReportDatabase _activityReportDatabase;
	private readonly ArchivedUserReader _archivedUserReader;
	private readonly TeamDatabase _teamDatabase;

	public GroupDayWorkSummaryReport(GlobalAppSettings appSettings, IUserDatabase userDatabase, ITimelineService timelineService,
		IActivityReader activityReader, IActivityReportDatabase activityReportDatabase, ArchivedUserReader archivedUserReader, TeamDatabase teamDatabase)
	{
		_teamDatabase = teamDatabase;
		_appSettings = appSettings;
		_userDatabase = userDatabase;
		_timelineService = timelineService;
		_activityReader = activityReader;
		_activityReportDatabase = activityReportDatabase;
		_archivedUserReader = archivedUserReader;
	}

	/// <summary>
	/// Maps each group to its dates and to its users' summaries on each date; under Team grouping,
	/// a user in two teams appears under both, and a user in no team appears nowhere.
	/// </summary>
	public async Task<Dictionary<DayWorkSummaryGroup, Dictionary<DateOnly, GroupDayWorkSummary[]>>> GetAsync(GroupDayWorkSummaryQuery query, CancellationToken cancellationToken)
	{
		using var _ = Profiler.Task("GroupDayWorkSummaryReport.Get");
		var snapshot = _appSettings.GetSnapshot();
		var dayStartShift = snapshot.GetDayStartShift();
		var activeTimeSettings = snapshot.GetWorkTimeActiveTime();
		var isWorkTimeline = activeTimeSettings.Source.GetTimelineSchemaFilter();

		// Filter ids without a user record are dropped; keying by UserId serves the ownership
		// checks and display names below.
		var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false))
			.Where(u => query.TimelineFilter.UserIds.Contains(u.UserId))
			.ToDictionary(u => u.UserId);
		// Their timelines are skipped below, so no activity is read for them.
		var inactiveArchivedUserIds = (await _archivedUserReader.GetInactiveArchivedUsersAsync(
				new GetInactiveArchivedUsersQuery(query.From, query.To, users.Keys.ToHashSet()), cancellationToken).ConfigureAwait(false))
			.Select(u => u.UserId)
			.ToHashSet();
		var timelines = (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
			.Where(t => users.ContainsKey(t.OwnerId) && !inactiveArchivedUserIds.Contains(t.OwnerId) && t.Source == null && isWorkTimeline(t.Schema.Type.Name))
			.ToArray();

		// Each timeline's all-time first and last activity, by publish key; a timeline without a
		// summary gets null bounds.
		var summaries = await _activityReportDatabase.GetTimelineActivitySummaries(timelines.Select(t => t.PublishKey).ToArray(), cancellationToken)
			.ToDictionaryAsync(s => s.TimelinePublishKey, cancellationToken: cancellationToken).ConfigureAwait(false);
		// Reads from the real start of From's shifted day to the real end of To's shifted day,
		// then indexes by timeline key; a timeline with no activity gets an empty sequence from
		// the lookup.
		var activities = (await _activityReader.GetAsync(new GetActivitiesQuery.General(timelines.Select(t => t.TimelineKey).ToArray(),
					query.From.RealDayStartTime(dayStartShift), query.To.RealDayEndTime(dayStartShift)), cancellationToken)
				.ToArrayAsync(cancellationToken).ConfigureAwait(false))
			.ToLookup(a => a.TimelineKey, a => new ActivityTime(a.StartTime.DateTime, a.EndTime.DateTime, a.Group?.Key));

		// Group and user are the same owner id. No leaves are passed, so
		// WorkSettings.CreateByUserId gives every user an empty leave map.
		var summariesByUserId = DayWorkSummary.CreateGrouped(new DayWorkSummaryCreateGroupedParameters<int>(
			new WorkSettingsByUserIdParameters(users.Keys, dayStartShift, snapshot.GetExpectedWorkDayWorkTime(), activeTimeSettings.Source, snapshot.GetWorkFreeDays()),
			timelines.Select(t => new ActivityTimeTimeline(t.OwnerId, t.Schema.Type.Name, activities[t.TimelineKey].ToArray(),
				summaries.GetValueOrDefault(t.PublishKey)?.FirstActivityStartTime, summaries.GetValueOrDefault(t.PublishKey)?.LastActivityEndTime)),
			activeTimeSettings,
			new WorkTimelineGrouping<int>(t => t.OwnerId, userId => userId),
			query.From,
			query.To,
			users.Values.Where(u => u.ActiveStatus is UserActiveStatus.Archived or UserActiveStatus.ArchivedByUsernameConflict).Select(u => u.UserId).ToHashSet(),
			null));

		// Teams are read only when grouping by team; no other branch of GetGroups uses them.
		var teams = query.GroupBy == GroupByUnit.Team ? await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false) : Array.Empty<Team>();
		var all = new DayWorkSummaryGroup(GroupByUnit.None, null, "");
		// A user is counted in each of their teams.
		DayWorkSummaryGroup[] GetGroups(int userId) => query.GroupBy switch
		{
			GroupByUnit.User => new[] { new DayWorkSummaryGroup(GroupByUnit.User, userId, users[userId].DisplayName) },
			GroupByUnit.Team => teams.Where(t => t.Members.Any(m => m.UserId == userId)).Select(t => new DayWorkSummaryGroup(GroupByUnit.Team, t.Id, t.Name)).ToArray(),
			_ => new[] { all },
		};

		// Pairs each user's summaries with each of their groups, merges them per group, keeps
		// allowed weekdays and buckets by date. With DaysOfWeek Monday to Friday, a Saturday
		// summary is dropped, and a group whose summaries are all filtered out keeps an empty date
		// map.
		var result = summariesByUserId
			.SelectMany(u => GetGroups(u.Key).Select(g => (Group: g, Summaries: u.Value.Select(s => new GroupDayWorkSummary(u.Key, s)))))
			.GroupBy(x => x.Group, x => x.Summaries)
			.ToDictionary(g => g.Key, g => g
				.SelectMany(s => s)
				.Where(s => query.DaysOfWeek == null || query.DaysOfWeek.Contains(s.Date.DayOfWeek))
				.GroupBy(s => s.Date)
				.ToDictionary(d => d.Key, d => d.ToArray()));

		// Everyone makes one group even without data, so a single-group view always finds it.
		if (query.GroupBy == GroupByUnit.None)
			result.TryAdd(all, new Dictionary<DateOnly, GroupDayWorkSummary[]>());

		return result;
	}
}
