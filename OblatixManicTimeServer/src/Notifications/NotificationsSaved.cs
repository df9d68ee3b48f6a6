/*
 * Groups every notification change from one save or delete call into a single event.
 */
namespace Oblatix.ManicTime.Server.Notifications
{
    public class NotificationsSaved
    {
        public NotificationSaved[] Notifications { get; }

        public NotificationsSaved(NotificationSaved[] notificationsSaved)
        {
            Notifications = notificationsSaved;
        }
    }
}
