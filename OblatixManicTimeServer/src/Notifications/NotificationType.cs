/*
 * Kinds of notification: work in progress, success, error or information.
 */
namespace Oblatix.ManicTime.Server.Notifications
{
    public enum NotificationType
    {
        InProgress,
        Success,
        Error,
        Info
    }
}
