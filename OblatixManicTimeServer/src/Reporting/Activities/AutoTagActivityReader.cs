/*
 * Computes auto-tag activities for a timeline of the auto-tag schema over a time range. It
 * resolves the timeline's settings, with defaults for missing ones, and gathers the other
 * timelines of the same owner. It asks the settings which of them the rules depend on and reads
 * their source activities through the injected reader, passing the cache id along. Everything then
 * goes to AutoTagService, and the resulting activities are numbered from 1.
 */
using Oblatix.ManicTime.Shared.AutoTags;
using Oblatix.ManicTime.Shared.AutoTags.AutoTagFactory;
using Oblatix.ManicTime.Shared.AutoTags.AutoTagFactory.Helpers;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.Reporting.Activities;

public class AutoTagActivityReader
{
    private readonly ITimelineService _timelineService;
    private readonly IQueryEvaluationService _queryEvaluationService;
    private readonly AutoTagDependedTimelineActivityReader _activityReader;

    public AutoTagActivityReader(ITimelineService timelineService, IQueryEvaluationService queryEvaluationService, AutoTagDependedTimelineActivityReader activityReader)
    {
        _timelineService = timelineService;
        _queryEvaluationService = queryEvaluationService;
        _activityReader = activityReader;
    }

    public async Task<ActivityReportActivity[]> GetActivitiesAsync(Timeline timeline, DateTimeSeconds fromTime, DateTimeSeconds toTime, string? cacheId, CancellationToken cancellationToken = default)
    {
        // Schema type names are compared exactly here, unlike the case-insensitive match used for
        // rule timelines below.
        if (timeline.Schema.Type.Name != ChangeLogSchemas.AutoTag.Type.Name)
        {
            throw new ArgumentException($"Timeline {timeline.TimelineKey} is not of type {ChangeLogSchemas.AutoTag.Type.Name}");
        }

        var autoTagSettings = timeline.GetAutoTagSettings() ?? AutoTagSettings.Default;
        var autoTagPrivateSettings = timeline.GetAutoTagPrivateSettings() ?? AutoTagPrivateSettings.Default;

        var clientAutoTagSettings = new ClientAutoTagSettings(autoTagSettings, autoTagPrivateSettings, new AutoTagServiceOptions());

        var timelinesFromSameOwner = await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false);

        // The auto-tag timeline itself is excluded. ToDictionary throws if two timelines of the
        // owner share a timeline key.
        var otherTimelineFromSameOwnerByTimelineKey = timelinesFromSameOwner
            .Where(t => t.TimelineKey != timeline.TimelineKey && t.OwnerId == timeline.OwnerId)
            .ToDictionary(t => t.TimelineKey);

        // This is the first tags timeline found for the owner, or null if there is none.
        var tagTimelineKey = otherTimelineFromSameOwnerByTimelineKey.Values
            .FirstOrDefault(t => t.Schema.Type.Name == "ManicTime/Tags")
            ?.TimelineKey;

        Dictionary<AutoTagRuleTimeline, string[]> timelineKeysByRuleTimeline = new();

        // Results are memoized per rule timeline for the lifetime of this call, and the schema
        // name is matched ignoring case. The same function is handed to AutoTagService, so its
        // lookups reuse these results.
        string[] GetAutoTagRuleTimelineKeys(AutoTagRuleTimeline ruleTimeline)
        {
            if (!timelineKeysByRuleTimeline.TryGetValue(ruleTimeline, out var result))
            {
                result = otherTimelineFromSameOwnerByTimelineKey.Values
                    .Where(t => t.Schema.Type.Name.EqualsIgnoringCase(ruleTimeline.SchemaName))
                    .Select(t => t.TimelineKey)
                    .ToArray();

                timelineKeysByRuleTimeline.Add(ruleTimeline, result);
            }

            return result;
        }

        // Dependent keys are mapped back to timelines, and those with a null Source are ordered
        // first. OrderBy is stable, so the order within each group is kept.
        var dependentTimelines = clientAutoTagSettings
            .GetDependentTimelineKeys(otherTimelineFromSameOwnerByTimelineKey.Keys.ToHashSet(), tagTimelineKey, GetAutoTagRuleTimelineKeys)
            .Select(tk => otherTimelineFromSameOwnerByTimelineKey[tk])
            .OrderBy(dt => dt.Source == null ? 0 : 1)
            .ToArray();

        var sourceActivitiesByTimelineKey = new Dictionary<string, IAutoTagSourceActivity[]>();

        // Timelines are read one after another, and each result is fully materialized before the
        // next read starts.
        foreach (var dependentTimeline in dependentTimelines)
        {
            var sourceActivities = await _activityReader
                .GetActivitiesAsync(dependentTimeline, fromTime, toTime, cacheId, cancellationToken).ToArrayAsync(cancellationToken).ConfigureAwait(false);

            sourceActivitiesByTimelineKey.Add(dependentTimeline.TimelineKey, sourceActivities);
        }

        var autoTagService = new AutoTagService(clientAutoTagSettings, _queryEvaluationService, GetAutoTagRuleTimelineKeys);

        var activities = autoTagService.GetActivities(sourceActivitiesByTimelineKey, tagTimelineKey);

        var activityId = 0;

        // Ids follow the returned order, so three activities get ids 1, 2 and 3.
        activities.Each(a => a.ActivityId = ++activityId);

        return activities;
    }
}
