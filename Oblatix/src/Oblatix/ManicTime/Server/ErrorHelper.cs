/*
 * Builds an error message for a failed timeline operation and adds the timeline's owner, device
 * and schema type when it can find them. CreateTimelineErrorMessageAsync asks
 * GetTimelineDetailsAsync for those details. That method loads the timeline through the timeline
 * service and its owner through the user database. If the lookup fails, the error is logged and
 * the result is null, so the message falls back to just the key and the exception.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Logging;
using JetBrains.Annotations;

namespace Oblatix.ManicTime.Server
{
    public class ErrorHelper
    {
        private readonly ITimelineService _timelineService;
        private readonly IUserDatabase _userDatabase;

        public ErrorHelper(ITimelineService timelineService, IUserDatabase userDatabase)
        {
            _timelineService = timelineService;
            _userDatabase = userDatabase;
        }

        [ItemCanBeNull]
        public async Task<string> CreateTimelineErrorMessageAsync(Exception ex, string timelineKey,
            CancellationToken cancellationToken)
        {
            var timelineDetails = await GetTimelineDetailsAsync(timelineKey, cancellationToken).ConfigureAwait(false);

            // Both variants end with the exception's ToString, which includes its message and
            // stack trace.
            return timelineDetails == null
                ? $"Error on timeline {timelineKey}. {ex}"
                : $"Error on timeline {timelineDetails.Item1}, {timelineDetails.Item2}, {timelineDetails.Item3}, {timelineDetails.Item4}. {ex}";
        }


        [ItemCanBeNull]
        private async Task<Tuple<string, string, string, string>?> GetTimelineDetailsAsync(string timelineKey,
            CancellationToken cancellationToken)
        {
            try
            {
                var timeline = await _timelineService.GetTimelineAsync(timelineKey, cancellationToken).ConfigureAwait(false);

                if (timeline == null)
                {
                    return null;
                }

                // SingleOrDefault throws when more than one user matches; the catch below logs
                // that and yields null.
                var user =
                    (await _userDatabase.GetUsersAsync(cancellationToken, timeline.OwnerId).ConfigureAwait(false))
                    .SingleOrDefault();

                // A missing user gives an empty name rather than failing the whole lookup.
                return Tuple.Create(timelineKey, user?.DisplayName ?? "", timeline.GetDeviceDisplayName(), timeline.Schema.Type.Name);
            }
            catch (Exception ex)
            {
                ApplicationLog.WriteError(ex);
            }

            return null;
        }
    }
}
