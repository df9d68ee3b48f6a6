/*
 * Serves the activity list of one timeline over HTTP and lets a caller create, change or delete
 * tag activities on server tag timelines. Get chooses one of three reads: the most recently
 * created activities, every activity in a time range, or only the changes since a position the
 * client holds. Each read loads the timeline, its owner and access flags and wraps the entities in
 * one timeline resource. Writes first go through LockTimelineForEditContentAsync, which takes the
 * timeline lock and checks the timeline kind, edit access and an optional expected change id. The
 * locked timeline and report then go to the tag service, and the lock is held by a using block
 * until the response is built.
 */
using System.ComponentModel.DataAnnotations;
using System.Runtime.CompilerServices;
using Oblatix.ManicTime.Server.Links;
using Oblatix.ManicTime.Server.Resources.V3;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Timelines;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Extensions;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport.ActivityReader;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Timelines.Diagnostics;
using Oblatix.ManicTime.Shared.Timelines.ExternalSources;
using Oblatix.ManicTime.Shared.Timelines.Locking;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;

namespace Oblatix.ManicTime.Server.Controllers.Api.V3;

/// <summary>
/// The timeline key from the route selects the timeline that each action reads or edits, and every
/// action requires an authenticated user.
/// </summary>
[Route("api/timelines/{timelineKey}/activities")]
[Authorize]
public class V3ActivitiesController : Controller
{
    private readonly ErrorHelper _errorHelper;
    private readonly IUserDatabase _userDatabase;
    private readonly IActivityReportDatabase _activityReportDatabase;
    private readonly IUris _uris;
    private readonly IActivityReader _activityReader;
    private readonly IUserAccessor _userAccessor;
    private readonly TimelineHandlerHelper _timelineHandlerHelper;
    private readonly TagService _tagService;
    private readonly TimelineLockService _timelineLockService;
    private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
    private readonly TimelineServiceHelper _timelineServiceHelper;
    private readonly ServerTagTimelineService _serverTagTimelineService;
    private readonly TimelineSourceRegistry _timelineSourceRegistry;
    /// <summary>
    /// Upper bound shared by two reads: the largest gap between the client's position and the
    /// timeline's last change that an incremental read accepts, and the most activities a
    /// last-created read returns.
    /// </summary>
    private const int MaxChanges = 1000;

    public V3ActivitiesController(ErrorHelper errorHelper, IUserDatabase userDatabase, IActivityReportDatabase activityReportDatabase, IUris uris, IActivityReader activityReader, IUserAccessor userAccessor, TimelineHandlerHelper timelineHandlerHelper, TagService tagService, TimelineLockService timelineLockService, TimelineEnvironmentDatabase timelineEnvironmentDatabase, TimelineServiceHelper timelineServiceHelper, ServerTagTimelineService serverTagTimelineService, TimelineSourceRegistry timelineSourceRegistry)
    {
        _errorHelper = errorHelper;
        _userDatabase = userDatabase;
        _activityReportDatabase = activityReportDatabase;
        _uris = uris;
        _activityReader = activityReader;
        _userAccessor = userAccessor;
        _timelineHandlerHelper = timelineHandlerHelper;
        _tagService = tagService;
        _timelineLockService = timelineLockService;
        _timelineEnvironmentDatabase = timelineEnvironmentDatabase;
        _timelineServiceHelper = timelineServiceHelper;
        _serverTagTimelineService = serverTagTimelineService;
        _timelineSourceRegistry = timelineSourceRegistry;
    }

    /// <summary>
    /// Missing fromTime or toTime returns 400, but only on the range paths, because a last-created
    /// read does not use them.
    /// </summary>
    [HttpGet]
    [ApiVersion(3)]
    public async Task<object> Get(string timelineKey, DateTimeOffset? fromTime, DateTimeOffset? toTime, string updatedAfterTimestamp, int? lastCreated, CancellationToken cancellationToken)
    {
        try
        {
            // Loads the timeline with every source kind included; the narrower check below then
            // decides which kinds this endpoint serves.
            var (timeline, timelineEnvironment) = await _timelineHandlerHelper.GetTimelineAsync(timelineKey, TimelineAccessType.Read, IncludeTimelineSourceType.All, cancellationToken);

            if (!IncludeTimelineSourceType.WithPublicChangeLogAndExternal.Includes(timeline))
            {
                throw new OperationValidationException("Cannot get activities for timeline " + timelineKey);
            }

            // When parsing yields null the client holds no position, and a full range read is done
            // instead of an incremental one.
            var updatedAfter = RandomSequence.Parse(updatedAfterTimestamp);

            // lastCreated takes precedence: when it is given, fromTime, toTime and the timestamp
            // are all ignored.
            if (lastCreated == null)
            {
                if (fromTime == null)
                {
                    return StatusCode(400, "Missing fromTime.");
                }

                if (toTime == null)
                {
                    return StatusCode(400, "Missing toTime.");
                }

                if (updatedAfter == null)
                {
                    return await GetAllActivitiesAsync(timeline, timelineEnvironment, fromTime.Value.DateTime, toTime.Value.DateTime, cancellationToken);
                }

                // Timelines with an external source get the full range read even when a position
                // was sent, so incremental reads only cover locally sourced timelines.
                if (timeline.Source != null)
                {
                    return await GetAllActivitiesAsync(timeline, timelineEnvironment, fromTime.Value.DateTime, toTime.Value.DateTime, cancellationToken);
                }

                // Refuses incremental reads that would span more than MaxChanges changes, and a
                // timeline with no changes counts as sequence 0. Example: last change 1500 and
                // client position 400 give 1100, which exceeds 1000 and returns 403, while a gap
                // of exactly 1000 is still served.
                if ((timeline.GetLastChangeId()?.Sequence ?? 0) - updatedAfter.Sequence > MaxChanges)
                {
                    return StatusCode(403, "Too many changes on server.");
                }

                return await GetUpdatedActivitiesAsync(timeline, timelineEnvironment, fromTime.Value.DateTime, toTime.Value.DateTime, updatedAfter, cancellationToken);
            }

            return await GetLastCreatedActivitiesAsync(timeline, timelineEnvironment, lastCreated.Value, cancellationToken);
        }
        catch (Exception e) when (!e.IsCancelledBy(cancellationToken))
        {
            ApplicationLog.WriteError(await _errorHelper.CreateTimelineErrorMessageAsync(e, timelineKey, cancellationToken));

            throw;
        }
    }

    /// <summary>
    /// Creates a new tag activity: default for the nullable id is null, which SaveActivityAsync
    /// treats as create.
    /// </summary>
    [HttpPost]
    [ApiVersion(3)]
    public Task<V3TimelineResource> CreateTag([FromBody] V3TagActivitySaveResource save, string timelineKey, CancellationToken cancellationToken)
    {
        return SaveActivityAsync(timelineKey, default, save, cancellationToken);
    }

    /// <summary>
    /// Replaces an existing tag activity named by the route id, with the same validation and
    /// locking as create.
    /// </summary>
    [HttpPut]
    [ApiVersion(3)]
    [Route("{activityId}")]
    public Task<V3TimelineResource> UpdateTag([FromBody] V3TagActivitySaveResource save, string timelineKey, int activityId, CancellationToken cancellationToken)
    {
        return SaveActivityAsync(timelineKey, activityId, save, cancellationToken);
    }

    [HttpDelete]
    [ApiVersion(3)]
    [Route("{activityId}")]
    public async Task<object> DeleteTag(string timelineKey, int activityId, CancellationToken cancellationToken)
    {
        // Rejects zero and negative ids before the body is read or any lock is taken.
        if (activityId <= 0)
        {
            throw new ValidationException("Invalid activity id.");
        }

        using var reader = new StreamReader(Request.Body); // use utf-8

        // The body is optional and only supplies an expected last change id for the concurrency
        // check; an empty body leaves content null and skips that check.
        var contentString = await reader.ReadToEndAsync(CancellationToken.None);
        // The media type is compared without its parameters and without case, so
        // "Application/JSON; charset=utf-8" reduces to "application/json" and is accepted.
        var content = contentString.Length > 0 && (Request.ContentType ?? "").Split(';')[0].Trim().IsAnyOf(StringComparer.OrdinalIgnoreCase, "application/json", "application/vnd.manictime.v3+json") ? JsonConvert.DeserializeObject<V3TagActivitySaveResource>(contentString) : null;

        // A non-empty body with any other media type is answered with 415 before the timeline is
        // locked.
        if (contentString.Length > 0 && !(Request.ContentType ?? "").Split(';')[0].Trim().IsAnyOf(StringComparer.OrdinalIgnoreCase, "application/json", "application/vnd.manictime.v3+json"))
        {
            return StatusCode(415, "Unsupported media type.");
        }

        // The lock is released only when this method returns, so both the delete and the response
        // are built while it is held.
        using var timelineLock = await LockTimelineForEditContentAsync(timelineKey, content?.ExpectedLastChangeId);

        var result = await _tagService.DeleteTagActivityAsync(timelineLock.Timeline, timelineLock.Report, activityId, timelineLock.CreatedBy, CancellationToken.None);

        // An empty change list is taken to mean the id matched no activity, and it is reported as
        // not found.
        if (!result.AddedChanges.Any())
        {
            throw new NotFoundException("Activity not found");
        }

        // Deletions return no entities, only the updated timeline and its new position.
        return await CreateEditTagResult(result.UpdatedTimeline, timelineLock.TimelineEnvironment, null, cancellationToken);
    }

    private async Task<V3TimelineResource> GetLastCreatedActivitiesAsync(Timeline timeline, TimelineEnvironment timelineEnvironment, int lastCreated, CancellationToken cancellationToken)
    {
        // Clamps the requested count into 1..MaxChanges: 0 or -3 becomes 1, 50 stays 50, and 5000
        // becomes 1000.
        var count = Math.Max(1, Math.Min(lastCreated, MaxChanges));
        var report = await _activityReportDatabase.EntityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken);
        var owner = (await _userDatabase.GetUsersAsync(CancellationToken.None, timeline.OwnerId)).Single();
        var result = new ActivityReaderResult();

        // Without a report the activity reader is not queried, and the response lists no entities.
        if (report != null)
        {
            var activityReaderQuery = new GetActivitiesQuery.LastCreated(timeline.TimelineKey, count);

            result = await _activityReader.GetBatchAsync(activityReaderQuery, CreateActivityBatchOptions.Default with { Translate = false }, cancellationToken).ConfigureAwait(false);
        }

        var resources = GetResources(result);

        // Reloaded only to learn whether the timeline is still updating, which feeds the update
        // state of the response.
        var timeLineResult = await _timelineHandlerHelper.GetTimelineAsync(timeline, TimelineAccessType.Read, IncludeTimelineSourceType.WithPublicChangeLog, CancellationToken.None);

        var isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(timeline);
        var hasEditContentAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline, timelineEnvironment, TimelineAccessType.EditContent, cancellationToken);

        // Range and subscription position are passed as null, so this response carries no position
        // for a later incremental read.
        return V3TimelineResource.Create(_uris, _userAccessor.User.UserId, owner, timeline, timelineEnvironment, TimelineUpdateState.Get(timeLineResult.IsUpdating), V3TimelinePropertyResource.CreateDefault, resources, null, null, null, isServerTagTimeline, hasEditContentAccess);
    }

    /// <summary>
    /// Shared wrapper for full-range reads; Single throws unless exactly one owner record is found.
    /// </summary>
    private async Task<V3TimelineResource> GetAllActivitiesAsync(Timeline timeline, TimelineEnvironment timelineEnvironment, DateTime fromTime, DateTime toTime, CancellationToken cancellationToken)
    {
        var owner = (await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId)).Single();

        // A null Source means activities come from the timeline's own report, otherwise they come
        // from the registered external reader.
        var res = timeline.Source == null
            ? await GetAllActivitiesForLocalSourceTimelineAsync(timeline, timelineEnvironment, fromTime, toTime, cancellationToken)
            : await GetAllActivitiesForExternalSourceTimelineAsync(timeline, fromTime, toTime, cancellationToken);
        var isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(timeline);

        return V3TimelineResource.Create(_uris, _userAccessor.User.UserId, owner, timeline, timelineEnvironment, res.UpdateState, V3TimelinePropertyResource.CreateDefault, res.Entities, fromTime, toTime, res.ReportSubscriptionPosition, isServerTagTimeline, res.HasEditContentAccess);
    }

    /// <summary>
    /// Common result of the two full-range readers. UpdateState and ReportSubscriptionPosition are
    /// null for external sources; for local sources the position becomes the client's starting
    /// point for incremental reads.
    /// </summary>
    private record GetAllActivitiesResult(V3EntityResource[] Entities, string? UpdateState, RandomSequence? ReportSubscriptionPosition, bool HasEditContentAccess);

    private async Task<GetAllActivitiesResult> GetAllActivitiesForLocalSourceTimelineAsync(Timeline timeline, TimelineEnvironment timelineEnvironment, DateTime fromTime, DateTime toTime, CancellationToken cancellationToken)
    {
        // Local reads need the public change log, so a timeline without one is rejected.
        if (timeline.PublicChangeLog == null)
        {
            throw new OperationValidationException("Timeline " + timeline.TimelineKey + " is not local source timeline.");
        }

        var report = await _activityReportDatabase.EntityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken);

        var result = new ActivityReaderResult();

        // With no report the result stays empty and the returned position is null.
        if (report != null)
        {
            var activityReaderQuery = new GetActivitiesQuery.General(new[] { timeline.TimelineKey }, fromTime, toTime, null);

            // Translate is turned off here, as in every activity read of this controller.
            result = await _activityReader.GetBatchAsync(activityReaderQuery, CreateActivityBatchOptions.Default with { Translate = false }, cancellationToken).ConfigureAwait(false);
        }

        var resources = GetResources(result);

        var timeLineResult = await _timelineHandlerHelper.GetTimelineAsync(timeline, TimelineAccessType.Read, IncludeTimelineSourceType.WithPublicChangeLogAndExternal, CancellationToken.None);

        var hasEditContentAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline, timelineEnvironment, TimelineAccessType.EditContent, cancellationToken);

        // The report's subscription position is returned with the entities, so the next request
        // can ask only for later changes.
        return new GetAllActivitiesResult(resources, TimelineUpdateState.Get(timeLineResult.IsUpdating), report?.SubscriptionPosition, hasEditContentAccess);
    }

    private async Task<GetAllActivitiesResult> GetAllActivitiesForExternalSourceTimelineAsync(Timeline timeline, DateTime fromTime, DateTime toTime, CancellationToken cancellationToken)
    {
        if (timeline.Source == null)
        {
            throw new OperationValidationException("Timeline " + timeline.TimelineKey + " is not external source timeline.");
        }

        // The reader is looked up by source name, and an unknown name is a validation error rather
        // than an empty list.
        var externalSourceActivityReader = _timelineSourceRegistry.GetExternalSourceActivityReader(timeline.Source.Name);
        if (externalSourceActivityReader == null)
        {
            throw new OperationValidationException("ExternalActivitySource does not exists for timeline source " + timeline.Source.Name);
        }

        var result = await externalSourceActivityReader.GetActivitiesAsync(timeline, fromTime, toTime, cancellationToken)
            .ConfigureAwait(false);

        var resources = GetResources(result);

        // External timelines report no update state, no position and no edit access.
        return new GetAllActivitiesResult(resources, null, null, false);
    }

    private async Task<V3TimelineResource> GetUpdatedActivitiesAsync(Timeline timeline, TimelineEnvironment timelineEnvironment, DateTime fromTime, DateTime toTime, RandomSequence updatedAfterChangeId, CancellationToken cancellationToken)
    {
        // Compares the client's position with the report's subscription position and, when the
        // report is ahead, returns only what changed between the two.
        var report = await _activityReportDatabase.EntityReportDatabase.GetReportAsync(timeline.PublishKey, cancellationToken);

        var owner = (await _userDatabase.GetUsersAsync(CancellationToken.None, timeline.OwnerId)).Single();

        var timeLineResult = await _timelineHandlerHelper.GetTimelineAsync(timeline, TimelineAccessType.Read, IncludeTimelineSourceType.WithPublicChangeLog, CancellationToken.None);

        var isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(timeline);
        var hasEditContentAccess = await _timelineServiceHelper.HasAccessToTimelineAsync(timeline, timelineEnvironment, TimelineAccessType.EditContent, cancellationToken);

        // Nothing new when there is no report or the report is not ahead of the client. The
        // response then carries no entities and echoes the client's own position, so it can ask
        // again from the same point; for example, report at 120 and client at 120 lands here.
        if (report == null || report.SubscriptionPosition.Sequence <= updatedAfterChangeId.Sequence)
        {
            return V3TimelineResource.Create(_uris, _userAccessor.User.UserId, owner, timeline, timelineEnvironment, TimelineUpdateState.Get(timeLineResult.IsUpdating), V3TimelinePropertyResource.CreateDefault, null, fromTime, toTime, updatedAfterChangeId, isServerTagTimeline, hasEditContentAccess);
        }

        // Asks for changes after the client's position up to the report's position, limited to the
        // requested time range.
        var result = await _activityReader.GetUpdatesAsync(new GetUpdatesQuery(timeline.TimelineKey, updatedAfterChangeId, report.SubscriptionPosition, fromTime, toTime, false), GetUpdatesOptions.Default with { Translate = false }, cancellationToken).ConfigureAwait(false);

        // Created or updated entities are listed first, as activities, groups, group lists and
        // folders. Deletions follow, as activities, folders, group lists and groups.
        var entityResources = new List<V3EntityResource>();

        result.CreatedOrUpdatedActivities.Each(kv => { entityResources.Add(V3EntityResource.CreateReportActivityEntityResource(kv.Value)); });

        result.CreatedOrUpdatedGroups.Each(kv => { entityResources.Add(V3EntityResource.CreateReportGroupEntityResource(kv.Value)); });

        result.CreatedOrUpdatedGroupLists.Each(kv => { entityResources.Add(V3EntityResource.CreateReportGroupListEntityResource(kv.Value)); });

        result.CreatedOrUpdatedFolders.Each(kv => { entityResources.Add(V3EntityResource.CreateReportFolderEntityResource(kv.Value)); });

        result.DeletedActivityIds.Each(id => { entityResources.Add(V3EntityResource.CreateDeletedReportActivityEntityResource(id)); });

        result.DeletedFolderIds.Each(id => { entityResources.Add(V3EntityResource.CreateDeletedFolderEntityResource(id)); });

        result.DeletedGroupListIds.Each(id => { entityResources.Add(V3EntityResource.CreateDeletedReportGroupListEntityResource(id)); });

        result.DeletedGroupIds.Each(id => { entityResources.Add(V3EntityResource.CreateDeletedReportGroupEntityResource(id)); });


        // The report's position becomes the client's new position, so a next request with it
        // returns only later changes.
        return V3TimelineResource.Create(_uris, _userAccessor.User.UserId, owner, timeline, timelineEnvironment, TimelineUpdateState.Get(timeLineResult.IsUpdating), V3TimelinePropertyResource.CreateDefault, entityResources.ToArray(), fromTime, toTime, report.SubscriptionPosition, isServerTagTimeline, hasEditContentAccess);
    }

    /// <summary>
    /// Flattens a report read into resources in the order activities, group lists, groups, folders.
    /// </summary>
    private static V3EntityResource[] GetResources(ActivityReaderResult activityReaderResult)
    {
        var entityResources = new List<V3EntityResource>();

        entityResources.AddRange(activityReaderResult.Activities.Select(activity => V3EntityResource.CreateReportActivityEntityResource(activity.Value)));

        entityResources.AddRange(activityReaderResult.GroupLists.Select(groupList => V3EntityResource.CreateReportGroupListEntityResource(groupList.Value)));

        entityResources.AddRange(activityReaderResult.Groups.Select(group => V3EntityResource.CreateReportGroupEntityResource(group.Value)));

        entityResources.AddRange(activityReaderResult.Folders.Select(folder => V3EntityResource.CreateReportFolderEntityResource(folder.Value)));

        return entityResources.ToArray();
    }

    /// <summary>
    /// Gives each kept group and each activity a sequential id from one counter starting at 1.
    /// </summary>
    private static V3EntityResource[] GetResources(ExternalSourceActivityReaderResult activityReaderResult)
    {
        var entityResources = new List<V3EntityResource>();

        // One counter numbers both groups and activities, so no two entities in the response share
        // an id.
        var entityId = 0;

        // Only groups that some activity points to are kept, and unreferenced groups are left out
        // of the response.
        var activityGroupIds = activityReaderResult.Activities.Values
            .Select(a => a.GroupId)
            .ToHashSet();

        // ToDictionary runs the query at once, so every kept group is numbered before any
        // activity. Example: with groups A, B and C and activities referring to A and C, A gets 1
        // and C gets 2, and three activities then get 3, 4 and 5. Two kept groups with the same
        // GroupId make ToDictionary throw.
        var groupIdBySourceId = activityReaderResult.Groups.Values
            .Where(group => activityGroupIds.Contains(group.GroupId))
            .Select(group => new { SourceId = group.GroupId, GroupId = ++entityId })
            .ToDictionary(x => x.SourceId, x => x.GroupId);

        // Activities are numbered in start time order, with ties broken by end time, and each is
        // linked to its group through the renumbered ids.
        entityResources.AddRange(activityReaderResult.Activities.Values
            .OrderBy(a => a.StartTime)
            .ThenBy(a => a.EndTime)
            .Select(activity => V3EntityResource.CreateReportActivityEntityResource(activity, ++entityId, groupIdBySourceId)));

        // Groups are appended after the activities but keep the ids assigned above.
        entityResources.AddRange(activityReaderResult.Groups.Values
            .Where(group => groupIdBySourceId.ContainsKey(group.GroupId))
            .Select(group => V3EntityResource.CreateReportGroupEntityResource(group, groupIdBySourceId[group.GroupId])));

        return entityResources.ToArray();
    }

    private async Task<V3TimelineResource> SaveActivityAsync(string timelineKey, int? activityId, V3TagActivitySaveResource save, CancellationToken cancellationToken)
    {
        // A null id passes this pattern and means create, while a present id must be positive.
        if (activityId is <= 0)
        {
            throw new ValidationException("Invalid activity ID.");
        }

        if (save?.Values == null)
        {
            throw new ValidationException("Missing values.");
        }

        if (!TagUtil.IsValidTagCombinationStrict(save.Values.Name))
        {
            throw new ValidationException("Invalid tag.");
        }

        // Notes are optional: up to 4000 characters are accepted, and 4001 is rejected.
        if (save.Values.Notes?.Length > 4000)
        {
            throw new ValidationException("Maximum notes length is 4000 characters.");
        }

        // Requires a start and a positive duration in seconds. A missing interval, a missing start
        // or a duration of 0 fails.
        if (save.Values.TimeInterval?.Start == null || (save.Values.TimeInterval?.Duration ?? 0) <= 0)
        {
            throw new ValidationException("Invalid time interval.");
        }

        // Validation runs before the lock, so bad input never waits on or holds the timeline lock.
        using var lockedTimeline = await LockTimelineForEditContentAsync(timelineKey, save.ExpectedLastChangeId);

        var result = new ActivityReaderResult();

        // For updates the existing activity is read first. It serves both as the existence check
        // and as the prior state passed to the tag service.
        if (activityId != null)
        {
            var activityReaderQuery = new GetActivitiesQuery.ByActivityId(lockedTimeline.Timeline.TimelineKey, new[] { activityId.Value });

            result = await _activityReader.GetBatchAsync(activityReaderQuery, CreateActivityBatchOptions.Default with { Translate = false }, cancellationToken).ConfigureAwait(false);

            if (!result.Activities.Any())
            {
                throw new NotFoundException("Activity not found.");
            }
        }

        // The interval ends Duration seconds after the start, so a 09:00 start with duration 1800
        // ends at 09:30. The save runs with no cancellation token, so a client abort does not stop
        // it through the token.
        var saveTagActivityResult = await _tagService.SaveTagActivityAsync(
            lockedTimeline.Timeline,
            lockedTimeline.Report,
            result,
            activityId,
            save.Values.Name,
            save.Values.Notes,
            new[] { ActivityTimeInterval.CreateValidOrNull(save.Values.TimeInterval.Start.Value, save.Values.TimeInterval.Start.Value.AddSeconds(save.Values.TimeInterval.Duration)) },
            lockedTimeline.CreatedBy,
            CancellationToken.None
        );

        // The response lists the activities the tag service returned after the update.
        return await CreateEditTagResult(saveTagActivityResult.UpdatedTimeline, lockedTimeline.TimelineEnvironment, saveTagActivityResult.ActivitiesAfterUpdate, cancellationToken);
    }

    /// <summary>
    /// Carries what an edit needs once the timeline lock is held. Disposing it releases that lock,
    /// so callers keep it in a using block for the whole edit.
    /// </summary>
    private class EditTimelineContentLock : IDisposable
    {
        private readonly SingleTimelineLock _lock;

        public Timeline Timeline { get; }
        public TimelineEnvironment TimelineEnvironment { get; }
        public Report? Report { get; }
        /// <summary>
        /// Null when the current user owns the timeline, otherwise that user's name.
        /// </summary>
        public string? CreatedBy { get; }


        public EditTimelineContentLock(SingleTimelineLock @lock, TimelineEnvironment timelineEnvironment, Report? report, string? createdBy)
        {
            _lock = @lock;
            Timeline = @lock.Timeline;
            TimelineEnvironment = timelineEnvironment;
            Report = report;
            CreatedBy = createdBy;
        }

        public void Dispose()
        {
            _lock.Dispose();
        }
    }

    /// <summary>
    /// Takes the update lock, waiting up to 10 seconds, then checks three things in order. The
    /// timeline must be a server tag timeline, the user must have edit content access, and any
    /// expected change id must match the current last one.
    /// </summary>
    private async Task<EditTimelineContentLock> LockTimelineForEditContentAsync(string timelineKey, string? expectedLastChangeId)
    {
        SingleTimelineLock timelineLock;

        try
        {
            timelineLock = await _timelineLockService.LockAndGetTimelineForUpdateAsync(timelineKey, TimeSpan.FromSeconds(10), CancellationToken.None);
        }
        catch (TimelineNotFoundException e)
        {
            throw new NotFoundException("Timeline not found.", e);
        }

        try
        {
            if (!_serverTagTimelineService.IsServerTagTimeline(timelineLock.Timeline))
            {
                throw new OperationValidationException("Timeline is not server tag timeline.");
            }

            var timelineEnvironment = await _timelineEnvironmentDatabase.GetAsync(timelineLock.Timeline.EnvironmentId, CancellationToken.None);

            await _timelineServiceHelper.AssertAccessToTimelineAsync(timelineLock.Timeline, timelineEnvironment, TimelineAccessType.EditContent, CancellationToken.None);

            // A null expectation skips this check. A timeline with no changes formats to null, so
            // any non-null expectation against it fails.
            if (expectedLastChangeId != null && expectedLastChangeId != timelineLock.Timeline.GetLastChangeId()?.Format())
            {
                throw new ConcurrencyException("Expected changeId different than timeline last changeId.");
            }

            var report = await _activityReportDatabase.GetReportAsync(timelineLock.Timeline.PublishKey, CancellationToken.None);
            var createdBy = timelineLock.Timeline.OwnerId == _userAccessor.User.UserId ? null : _userAccessor.User.Username;

            return new EditTimelineContentLock(timelineLock, timelineEnvironment, report, createdBy);
        }
        catch
        {
            timelineLock.Dispose();

            throw;
        }
    }

    /// <summary>
    /// Builds the response after an edit. The timeline's last change id serves as the new position
    /// for later incremental reads.
    /// </summary>
    private async Task<V3TimelineResource> CreateEditTagResult(Timeline timelineAfterUpdate, TimelineEnvironment timelineEnvironment, ActivityReaderResult? activitiesAfterUpdate, CancellationToken cancellationToken)
    {
        var owner = (await _userDatabase.GetUsersAsync(cancellationToken, timelineAfterUpdate.OwnerId)).Single();

        // Update state is false, and both the server tag flag and edit access are true, because
        // LockTimelineForEditContentAsync already required both before any edit ran.
        return V3TimelineResource.Create(
            _uris,
            _userAccessor.User.UserId,
            owner,
            timelineAfterUpdate,
            timelineEnvironment,
            TimelineUpdateState.Get(false),
            V3TimelinePropertyResource.CreateDefault,
            GetResources(activitiesAfterUpdate ?? new ActivityReaderResult()),
            null,
            null,
            timelineAfterUpdate.GetLastChangeId(),
            true,
            true
        );
    }
}
