/*
 * Finds, among the requested user ids, the users archived by username conflict who had no activity
 * in a date range. It takes their timelines that pass the active-time source filter from the
 * work-time settings and fetches activity summaries for them. For each owner it reduces those
 * summaries to a first start date and a last end date, both shifted by the day-start setting.
 * Owners whose span overlaps the range count as active; the remaining archived users are returned.
 */
#nullable enable
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.ArchivedUsers;

public class ArchivedUserReader
{
    private readonly GlobalAppSettings         _appSettings;
    private readonly IUserDatabase             _userDatabase;
    private readonly IActivityReportDatabase   _activityReportDatabase;
    private readonly ITimelineService          _timelineService;

    public ArchivedUserReader(GlobalAppSettings appSettings, IUserDatabase userDatabase, IActivityReportDatabase activityReportDatabase, ITimelineService timelineService)
    {
        _appSettings              = appSettings;
        _userDatabase             = userDatabase;
        _activityReportDatabase   = activityReportDatabase;
        _timelineService          = timelineService;
    }

    public async Task<ServerUser[]> GetInactiveArchivedUsersAsync(GetInactiveArchivedUsersQuery query, CancellationToken cancellationToken = default)
    {
        var users = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);

        var archivedUserById = users
            .Where(u => u.ActiveStatus is UserActiveStatus.ArchivedByUsernameConflict && query.UserIds.Contains(u.UserId))
            .ToDictionary(u => u.UserId);

        // Returning early skips the settings, timeline and summary queries when no requested user
        // qualifies.
        if (!archivedUserById.Any())
        {
            return Array.Empty<ServerUser>();
        }

        var appSettingsSnapshot = _appSettings.GetSnapshot();

        var activeTimeSettings = appSettingsSnapshot.GetWorkTimeActiveTime();
        var filterTimelineSchemaType = activeTimeSettings.Source.GetTimelineSchemaFilter();

        var timelines = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);

        // Summaries are keyed by publish key, so ToDictionary throws if two selected timelines
        // share one.
        var timelineByPublishKey = timelines
            .Where(t => archivedUserById.ContainsKey(t.OwnerId) && filterTimelineSchemaType(t.Schema.Type.Name))
            .ToDictionary(t => t.PublishKey);

        var timelineActivitySummaries = await _activityReportDatabase.GetTimelineActivitySummaries(timelineByPublishKey.Keys.ToArray(), cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

        var dayStartShift = appSettingsSnapshot.GetDayStartShift();

        // For example, an owner whose shifted first date is day 3 and last date is day 10 overlaps
        // a query from day 5 to day 20, because 10 >= 5 and 3 <= 20. That owner counts as active
        // and is left out of the result.
        var activeUsers = timelineActivitySummaries
            .GroupBy(t => timelineByPublishKey[t.TimelinePublishKey].OwnerId)
            .Select(g => (Owner: archivedUserById[g.Key],
                          FirstActivityStartDate: g.Min(t => t.FirstActivityStartTime).ShiftedStartDate(dayStartShift),
                          LastActivityEndDate   : g.Max(t => t.LastActivityEndTime).ShiftedEndDate(dayStartShift)))
            .Where(x => x.LastActivityEndDate >= query.From && x.FirstActivityStartDate <= query.To)
            .Select(x => x.Owner);

        // Users whose timelines have no summaries never appear in activeUsers, so they are
        // returned as inactive.
        return archivedUserById.Values.Except(activeUsers).ToArray();
    }
}

/// <summary>
/// From and To are both inclusive in the overlap test, and only ids in UserIds are considered.
/// </summary>
public record GetInactiveArchivedUsersQuery(DateOnly From, DateOnly To, IReadOnlySet<int> UserIds);
