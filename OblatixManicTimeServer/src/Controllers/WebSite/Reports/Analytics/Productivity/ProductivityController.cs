/*
 * Serves the productivity analytics view for a single day. It reads the activities of one or more
 * timelines named inside a productivity key, maps their category groups onto the default
 * productivity categories, and returns one merged band of activity per category. GetActivities
 * drives the flow: it parses the key, has GetTimelinesForProductivityAsync check read access for
 * each timeline, groups activities by schema type and group hash, then asks the category database
 * which groups belong to each default category. Overlapping intervals within a category are joined
 * and clipped to the day window, and AssignProductivityRows moves productive activities that
 * overlap unproductive ones to a second row.
 */
namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Productivity;

using Oblatix.ManicTime.Server.Categories;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Server.Reporting.Activities;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using ManicTime.Server.Controllers.WebSite.Timelines.Status;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;
using Oblatix.ManicTime.Shared.Categories;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Microsoft.Extensions.Logging;
using System.Security;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Server.Controllers.WebSite.Shared;


[Route("ui-api/analytics/productivity")]
public class ProductivityController: Controller
{
    private readonly ICategoryDatabase _categoryDatabase;
    private readonly ITimelineService _timelineService;
    /// <summary>
    /// Reads a timeline's activities for a time range; GetActivities passes the caller's cacheId
    /// straight through to it.
    /// </summary>
    private readonly LocalActivityReaderWithCaching _localActivityReader;
    private readonly TimelineServiceHelper _timelineServiceHelper;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly TimelinesViewHelper _timelinesViewHelper;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<ProductivityController> _logger;

    public ProductivityController(
        ICategoryDatabase categoryDatabase,
        ITimelineService timelineService,
        LocalActivityReaderWithCaching localActivityReader,
        TimelineServiceHelper timelineServiceHelper,
        TimelineEnvironmentDatabase timelineEnvironmentDatabase,
        TimelinesViewHelper timelinesViewHelper,
        GlobalAppSettings globalAppSettings,
        ILogger<ProductivityController> logger)
    {
        _categoryDatabase = categoryDatabase;
        _timelineService = timelineService;
        _localActivityReader = localActivityReader;
        _timelineServiceHelper = timelineServiceHelper;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _timelinesViewHelper = timelinesViewHelper;
        _globalAppSettings = globalAppSettings;
        _logger = logger;
    }

    /// <summary>
    /// Lets the client check whether productivity is set up; GetActivities repeats the same check
    /// and returns null when it fails.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("isDefined")]
    public async Task<bool> IsDefined(CancellationToken cancellationToken)
    {
        return await _timelinesViewHelper.IsProductivityDefinedAsync(cancellationToken);
    }

    /// <summary>
    /// Returns null when productivity is not defined, the key is not a productivity key, or it
    /// names no timelines; otherwise a TimelineDetailsViewModel; any exception, including a failed
    /// access check, becomes a GetActivitiesError.
    /// </summary>
    [Authorize]
    [HttpGet]
    [Route("getActivities")]
    public async Task<object?> GetActivities(string timelineKey, string date, string cacheId, CancellationToken cancellationToken)
    {
        try
        {
            if(!await _timelinesViewHelper.IsProductivityDefinedAsync(cancellationToken))
            {
                return null;
            }
            
            if (!this.TryGetTimelineKeysFromProductivityTimelineKey(timelineKey, out var timelineKeys))
            {
                return null;
            }

            // The day is shifted by the configured day start, so a four hour shift makes the
            // window run from 04:00 on the requested date to 04:00 on the next day.
            var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

            var fromTime = date.ToDate().StartDateTime().Add((TimeSpan)dayStartShift);
            var toTime = fromTime.AddDays(1);
            
            // Throws SecurityException if any one timeline is not readable, so the whole request
            // fails rather than returning partial data.
            var timelines = await this.GetTimelinesForProductivityAsync(timelineKeys, cancellationToken);
            
            // A key such as "productivity" with no second part yields no timeline keys and ends
            // here with null.
            if(!timelines.Any())
            {
                return null;
            }

            // Gets the activities
            var activities = new List<KeyValuePair<CategoryGroupKey, ActivityReportActivity[]>>();
            foreach (var timeline in timelines)
            {
                var timelineActivities = await _localActivityReader.GetActivitiesAsync(
                    timeline, (DateTimeSeconds)fromTime, (DateTimeSeconds)toTime, cacheId, cancellationToken).ConfigureAwait(false);

                // Activities without a group cannot be matched to a category and are dropped; the
                // key pairs the schema type name with the group hash so equal hashes from
                // different timeline types stay apart.
                timelineActivities
                    .Where(a => a.Group != null)
                    .GroupBy(a => a.Group!.KeyHash)
                    .Select(g => new KeyValuePair<CategoryGroupKey, ActivityReportActivity[]>(new CategoryGroupKey(timeline.Schema.Type.Name, g.Key), g.ToArray()))
                    .Each(activities.Add);
            }

            // Group data
            var activitiesByCategoryGroupKey = activities
                .GroupBy(a => a.Key)
                .ToDictionary(
                    g => g.Key,
                    g => g.SelectMany(a => a.Value).ToArray());

            // Construct the results
            var productivityGroups = new List<TimelineDetailsGroupViewModel>();
            var allProductivityActivities = new List<TimelineDetailsActivityViewModel>();
            // Each default category produces exactly one group in the result, even when it has no
            // activities.
            var defaultCategories = DefaultCategories.Get();
            
            foreach (var productivityCategory in defaultCategories)
            {
                // Returns the category groups assigned to this default category; only groups that
                // actually occurred in the day's activities contribute.
                var assignedCategories = await _categoryDatabase.GetCategoryGroupsAsync(productivityCategory.Name, cancellationToken).ConfigureAwait(false);
                
                // Intervals from all matching groups and timelines are merged by JoinIntervals, so
                // 9:00-9:30 and 9:20-10:00 become one 9:00-10:00 activity. The wrapped
                // ActivityReportActivity keeps the merged bounds, while the view model's start and
                // end are clipped to the day window by comparing local clock times.
                var productivityActivities = assignedCategories
                    .Where(cg => activitiesByCategoryGroupKey.ContainsKey(cg.CategoryGroupKey))
                    .SelectMany(cg => activitiesByCategoryGroupKey[cg.CategoryGroupKey])
                    .Select(r => new Interval<DateTimeOffset>(r.StartTime, r.EndTime))
                    .JoinIntervals()
                    .Select(i => new TimelineDetailsActivityViewModel(
                        new ActivityReportActivity() { GroupId = (int)productivityCategory.Type, Name = productivityCategory.Name, StartTime = i.Start, EndTime = i.End },
                        i.Start.DateTime < fromTime ? new DateTimeOffset(fromTime, i.Start.Offset) : i.Start,
                        i.End.DateTime > toTime ? new DateTimeOffset(toTime, i.End.Offset) : i.End,
                        false, 
                        null,
                        null))
                    .OrderBy(a => a.StartTime)   
                    .ToArray();

                allProductivityActivities.AddRange(productivityActivities);
                
                // The group id is the numeric category type as text, which is how
                // AssignProductivityRows recognises productive and unproductive activities.
                productivityGroups.Add(new TimelineDetailsGroupViewModel
                {
                    GroupId = ((int)productivityCategory.Type).ToString(),
                    Color = productivityCategory.Color,
                    DisplayName = productivityCategory.Name,
                });
            }
            
            
            // Activities from every category go into one flat array; their GroupId ties each one
            // to its group.
            var result = new TimelineDetailsViewModel(timelineKey, null, null, false, null, productivityGroups.ToArray(), allProductivityActivities.ToArray());

            if (result.Activities != null && result.Activities.Any())
            {
                // AssignProductivityRows receives these activities sorted by group and then start
                // time.
                AssignProductivityRows(result.Activities.ToArray().OrderBy(x => x.GroupId).ThenBy(x => x.StartTime).ToArray());
            }
            
            return result;
        }
        catch (Exception ex)
        {
            // The message text is also returned to the caller inside the error object.
            _logger.LogError(ex, $"Error getting activities for productivity timeline with key {timelineKey}");
            
            return new GetActivitiesError(ex.Message, Urls.Message(ex.Message, UrlMessageType.Error));
        }
    }

    /// <summary>
    /// Checks each timeline in key order; the first unreadable one stops the loop by throwing, and
    /// no timeline is returned.
    /// </summary>
    private async Task<Timeline[]> GetTimelinesForProductivityAsync(string[] timelineKeys, CancellationToken cancellationToken)
    {
        var timelines = new List<Timeline>();
        foreach (var timelineKey in timelineKeys)
        {
            var timeline = await this._timelineService.GetTimelineAsync(timelineKey, cancellationToken);
            // The environment is only loaded when the timeline has one, and is used only to build
            // the device display name for the access check.
            var environment = timeline.EnvironmentId == null ? null : await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken).ConfigureAwait(false);
            
            var hasRead = await _timelineServiceHelper.HasAccessToTimelineAsync(
                timeline.OwnerId,
                timeline.GetDeviceDisplayName(environment),
                timeline.EnvironmentId, 
                TimelineAccessType.Read,
                cancellationToken).ConfigureAwait(false);

            if (!hasRead)
            {
                throw new SecurityException($"Not allowed.");
            }
            
            timelines.Add(timeline);
        }

        return timelines.ToArray(); 
    }

    /// <summary>
    /// A productive activity gets Row 1 when it intersects any unproductive activity, for example
    /// productive 9:00-10:00 against unproductive 9:30-9:45. Activities with no overlap keep their
    /// existing Row. Each productive activity is compared with all unproductive ones.
    /// </summary>
    private void AssignProductivityRows(TimelineDetailsActivityViewModel[] activities)
    {
        var productiveId = ((int)DefaultCategoryType.Productive).ToString();
        var unproductiveId = ((int)DefaultCategoryType.Unproductive).ToString();
        
        activities
            .Where(u => u.GroupId == productiveId)
            .Each(u =>
            {
                if (activities
                        .Where(p => p.GroupId == unproductiveId)
                        .Any(p => Interval.Create(p.StartTime, p.EndTime).Intersects(Interval.Create(u.StartTime, u.EndTime))))
                {
                    u.Row = 1;
                }
            });
    }
    
    /// <summary>
    /// Returns false when the key is empty or does not contain "productivity" in any letter case;
    /// returns true with an empty array when there is no second part.
    /// </summary>
    private bool TryGetTimelineKeysFromProductivityTimelineKey(string? productivityTimelineKey, out string[] timelineKeys)
    {
        timelineKeys = new string[0];
        if (string.IsNullOrEmpty(productivityTimelineKey))
        {
            return false;
        }

        // The word may appear anywhere in the key, not only as its first part.
        if (!productivityTimelineKey.Contains("productivity", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Empty entries are dropped, so "productivity;a,,b;" yields the parts "productivity" and
        // "a,,b", and the comma split below turns the second part into "a" and "b". Parts after the second are
        // ignored.
        var productivityParts = productivityTimelineKey.Split(new [] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        if (productivityParts.Length < 2)
        {
            return true;
        }

        // For "productivity;a,b" this yields the timeline keys "a" and "b".
        timelineKeys = productivityParts[1].Split(new [] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        return true;
    }
}
