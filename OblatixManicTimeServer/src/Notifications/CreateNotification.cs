/*
 * Holds the data needed to create one notification for either a single user or the whole system.
 * The static helpers fill the positional record: User and UserInProgress set IsSystem to false and
 * keep the given user id, and System sets a null user id with IsSystem true.
 */
#nullable disable
using System.Collections.Generic;

namespace Oblatix.ManicTime.Server.Notifications
{
    public record CreateNotification(
        int? UserId,
        bool IsSystem,
        string Key,
        NotificationType Type,
        string Url,
        string? ContentTranslationKey,
        string? ErrorContentTranslationKey,
        IReadOnlyDictionary<string, string>? TranslationValues)
    {
        public static CreateNotification User(
            int userId,
            string key,
            NotificationType type,
            string url,
            string? contentTranslationKey,
            IReadOnlyDictionary<string, string>? translationValues) =>
            new(userId, false, key, type, url, contentTranslationKey, null, translationValues);

        /// <summary>
        /// The type is always InProgress here. This is the only helper that keeps an error content
        /// translation key; User and System pass null for it.
        /// </summary>
        public static CreateNotification UserInProgress(
            int userId,
            string key,
            string url,
            string? contentTranslationKey,
            string? errorContentTranslationKey,
            IReadOnlyDictionary<string, string>? translationValues) =>
            new(userId, false, key, NotificationType.InProgress, url, contentTranslationKey, errorContentTranslationKey, translationValues);

        public static CreateNotification System(
            string key,
            NotificationType type,
            string url,
            string? contentTranslationKey,
            IReadOnlyDictionary<string, string>? translationValues) =>
            new(null, true, key, type, url, contentTranslationKey, null, translationValues);
    }
}
