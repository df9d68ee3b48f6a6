using Oblatix.ManicTime.Shared;
using System;
using System.Collections.Generic;

namespace Oblatix.ManicTime.Server.Notifications
{
    /// <summary>
    /// A message to one user, one per user and key. A null Timestamp marks one not stored yet.
    /// </summary>
    public record Notification(
        int Id,
        int UserId,
        string Key,
        NotificationType Type,
        string? ContentTranslationKey,
        string? ErrorContentTranslationKey,
        string? Url,
        bool IsNew,
        IReadOnlyDictionary<string, string>? TranslationValues,
        DateTime CreatedUtcTime,
        DateTime UpdatedUtcTime,
        RandomSequence? Timestamp);
}
