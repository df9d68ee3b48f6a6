/*
 * Builds the three notifications a user-facing long-running task needs and passes them to the
 * runner. All three share the same user id, notification key and translation values. The
 * in-progress and success notifications have no URL. The error notification's URL is a message URL
 * built from the exception text.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Notifications
{
    public static class LongRunningTaskRunnerExtensions
    {
        public static void StartAndForget(
            this LongRunningTaskRunner runner,
            int userId,
            string notificationKey,
            string inProgressNotificationTranslationKey,
            string successNotificationTranslationKey,
            string errorContentTranslationKey,
            IReadOnlyDictionary<string, string> TranslationValues,
            Func<Task> executeAsync)
        {
            var inProgressNotification = CreateNotification.UserInProgress(
                userId, notificationKey, null, inProgressNotificationTranslationKey, errorContentTranslationKey, TranslationValues);

            var successNotification = CreateNotification.User(
                userId, notificationKey, NotificationType.Success, null, successNotificationTranslationKey, TranslationValues);

            // Built lazily so the exception's full ToString text, including the stack trace, goes
            // into the error URL. It reuses the in-progress error translation key as its content
            // key.
            Func<Exception, CreateNotification> createErrorNotification = ex =>
                CreateNotification.User(userId,
                    notificationKey,
                    NotificationType.Error,
                    Urls.Message(ex.ToString(), UrlMessageType.Error, null),
                    errorContentTranslationKey,
                    TranslationValues);

            runner.StartAndForget(inProgressNotification, successNotification, createErrorNotification, executeAsync);
        }
    }
}
