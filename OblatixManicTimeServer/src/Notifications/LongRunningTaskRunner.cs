/*
 * Runs a piece of background work between notifications. An in-progress notification is created
 * first, then the work runs, then a success notification or an error notification built from the
 * exception is created. All failures are logged and none are rethrown, so callers never see them.
 */
#nullable disable
using Oblatix.ManicTime.Shared;
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Notifications
{
    public class LongRunningTaskRunner
    {
        private readonly NotificationService _notificationService;
        private readonly ILogger<LongRunningTaskRunner> _logger;

        public LongRunningTaskRunner(NotificationService notificationService, ILogger<LongRunningTaskRunner> logger)
        {
            _notificationService = notificationService;
            _logger = logger;
        }

        /// <summary>
        /// Returns as soon as RunAsync is started; the task is handed to Forget and not awaited, so
        /// the caller does not wait for the work or its notifications.
        /// </summary>
        public void StartAndForget(
            CreateNotification inProgressNotification,
            CreateNotification successNotification,
            Func<Exception, CreateNotification> createErrorNotification,
            Func<Task> executeAsync)
        {
            RunAsync(inProgressNotification, successNotification, createErrorNotification, executeAsync).Forget();
        }

        private async Task RunAsync(
            CreateNotification inProgressNotification,
            CreateNotification successNotification,
            Func<Exception, CreateNotification> createErrorNotification,
            Func<Task> executeAsync)
        {
            // Set only after the work finishes, so the outer log can tell whether a failing
            // notification call came before or after the work completed.
            var taskCompleted = false;
            try
            {
                // If this call throws, the outer catch logs it and executeAsync never runs.
                await _notificationService.CreateAsync(inProgressNotification);

                try
                {
                    await executeAsync.Invoke().ConfigureAwait(false);

                    taskCompleted = true;

                    // A failure here is caught by the inner catch below. An error notification is
                    // then created even though taskCompleted is already true.
                    await _notificationService.CreateAsync(successNotification);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error executing long-running task '{notification}'", inProgressNotification.Key);

                    // The error notification is built from the exception only when a failure
                    // occurs. If creating it throws, the outer catch logs that failure.
                    await _notificationService.CreateAsync(createErrorNotification(ex));
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error creating notification for long-running task '{notification}'. Task completed: {taskCompleted}", inProgressNotification.Key, taskCompleted);
            }
        }
    }
}
