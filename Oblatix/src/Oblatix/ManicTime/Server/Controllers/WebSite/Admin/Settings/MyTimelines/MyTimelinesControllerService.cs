/*
 * Merges one timeline into its owner's server tag timeline and then deletes the source. After an
 * EditTimelines authorization check, it looks up the source and then the server tag timeline of
 * the source's owner. It rejects a missing source, a missing target, or a source that is itself
 * the target. Tags are imported in overwrite mode while both timelines are locked, always locking
 * the source first and the target second. The source is deleted while it is still under its own
 * lock.
 */
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.Locking;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines
{
   public class MyTimelinesControllerService
   {
      private readonly ITimelineService _timelineService;
      private readonly ServerTagTimelineService _serverTagTimelineService;
      private readonly TagImportService _tagImportService;
      private readonly TimelineLockService _timelineLockService;
      private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

      public MyTimelinesControllerService(
         ITimelineService timelineService,
         ServerTagTimelineService serverTagTimelineService,
         TagImportService tagImportService,
         TimelineLockService timelineLockService,
         IAuthorizationTokenAccessor authorizationTokenAccessor)
      {
         _timelineService = timelineService;
         _serverTagTimelineService = serverTagTimelineService;
         _tagImportService = tagImportService;
         _timelineLockService = timelineLockService;
         _authorizationTokenAccessor = authorizationTokenAccessor;
      }

      /// <summary>
      /// Failures surface as exceptions: NotFoundException for an unknown source key, and
      /// OperationValidationException when the target is missing or is the same timeline.
      /// </summary>
      public async Task MergeTimelineIntoServerTagTimelineAsync(string sourceTimelineKey, CancellationToken cancellationToken)
      {
         _authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditTimelines);

         var sourceTimeline = await _timelineService.GetTimelineAsync(sourceTimelineKey).ConfigureAwait(false);

         if (sourceTimeline == null)
         {
            throw new NotFoundException($"Timeline {sourceTimelineKey} not found!");
         }

         // The target is chosen by the source timeline's owner, so a merge stays within one user's
         // timelines.
         var serverTagTimeline = await _serverTagTimelineService.GetServerTagTimelineAsync(sourceTimeline.OwnerId!, cancellationToken).ConfigureAwait(false);

         if (serverTagTimeline == null)
         {
            throw new OperationValidationException($"Server tag timeline for user {sourceTimeline.OwnerId} not found!");
         }

         // Comparing keys stops the same timeline from being locked twice, and stops the merge
         // from deleting the timeline it just imported into.
         if (serverTagTimeline.TimelineKey == sourceTimeline.TimelineKey)
         {
            throw new OperationValidationException($"Cannot merge same timeline!");
         }

         // Each lock waits at most 10 seconds. The source stays locked from before the import
         // until it is deleted, so no update reaches it in between; the server tag timeline is
         // locked only for the import.
         using (await _timelineLockService.LockTimelineForUpdateAsync(sourceTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken: cancellationToken).ConfigureAwait(false))
         {
            using (await _timelineLockService.LockTimelineForUpdateAsync(serverTagTimeline.TimelineKey, TimeSpan.FromSeconds(10), cancellationToken: cancellationToken).ConfigureAwait(false))
            {
               await _tagImportService.ImportFromTimelineAsync(serverTagTimeline, sourceTimeline, TagMode.Overwrite, cancellationToken).ConfigureAwait(false);
            }

            // Deletion runs only if the import finished without throwing, because an exception
            // leaves the using blocks before this line. The reason text is passed along with the
            // delete.
            await _timelineService.DeleteTimelineAsync(sourceTimeline.TimelineKey, "Merged into server tag timeline", cancellationToken: cancellationToken).ConfigureAwait(false);
         }
      }
   }
}
