/*
 * Maps notifications to the stored document shape and back. NotificationDatabase stores this
 * class, keeps UserId as the document owner and Timestamp as metadata, and both are restored after
 * each read or write. Create returns null for a null notification. CreateNotification parses the
 * Timestamp string back into a RandomSequence.
 */
#nullable disable
using Oblatix.ManicTime.Shared;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Oblatix.ManicTime.Server.Notifications
{
    public class NotificationDto
    {
        public int Id { get; set; }

        public int UserId { get; set; }

        public string Key { get; set; }

        public NotificationType Type { get; set; }

        public string ContentTranslationKey { get; set; }

        public string ErrorContentTranslationKey { get; set; }

        public string Url { get; set; }

        public bool IsNew { get; set; }

        public IReadOnlyDictionary<string, string> TranslationValues { get; set; }

        public DateTime CreatedUtcTime { get; set; }

        public DateTime UpdatedUtcTime { get; set; }

        /// <summary>
        /// The formatted RandomSequence, or null for a notification that has not been saved yet.
        /// SaveAsync uses the null to treat a notification as new.
        /// </summary>
        public string Timestamp { get; set; }

        public Notification CreateNotification()
        {
            return new Notification(
                Id,
                UserId,
                Key,
                Type,
                ContentTranslationKey,
                ErrorContentTranslationKey,
                Url, IsNew,
                TranslationValues,
                CreatedUtcTime,
                UpdatedUtcTime,
                RandomSequence.Parse(Timestamp));
        }

        [return: NotNullIfNotNull(nameof(notification))]
        public static NotificationDto Create(Notification notification)
        {
            if (notification == null)
            {
                return null;
            }

            return new NotificationDto
            {
                Id = notification.Id,
                UserId = notification.UserId,
                Key = notification.Key,
                Type = notification.Type,
                ContentTranslationKey = notification.ContentTranslationKey,
                ErrorContentTranslationKey = notification.ErrorContentTranslationKey,
                Url = notification.Url,
                IsNew = notification.IsNew,
                TranslationValues = notification.TranslationValues,
                CreatedUtcTime = notification.CreatedUtcTime,
                UpdatedUtcTime = notification.UpdatedUtcTime,
                Timestamp = notification.Timestamp?.Format()
            };
        }
    }
}
