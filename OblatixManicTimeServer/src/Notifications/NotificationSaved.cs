/*
 * Describes one change to a notification as its before and after states. A null before state means
 * the notification was created, and a null after state means it was deleted. At least one state
 * must be set. Id takes the before state's id when present.
 */
#nullable disable
using System;

namespace Oblatix.ManicTime.Server.Notifications
{
    public class NotificationSaved
    {
        public int Id => NotificationBeforeSave?.Id ?? NotificationAfterSave.Id;
        public Notification NotificationBeforeSave { get; }
        public Notification NotificationAfterSave { get; }

        public NotificationSaved(Notification notificationBeforeSave, Notification notificationAfterSave)
        {
            if (notificationBeforeSave == null && notificationAfterSave == null)
            {
                throw new ArgumentNullException("notificationAfterSave");
            }
            NotificationBeforeSave = notificationBeforeSave;
            NotificationAfterSave = notificationAfterSave;
        }
    }
}
