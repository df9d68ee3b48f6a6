/*
 * Builds a storage key of the form "userId/hash", where the hash is a Base32 string of the
 * upper-cased key, so keys differing only in letter case collide.
 */
#nullable disable
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Notifications
{
    public static class NotificationKey
    {
        public static string Format(int? userId, string notificationKey)
        {
            var hashedKeyString = HashHelper.GetHashAsBase32String(notificationKey.ToUpperInvariant());
            return $"{userId}/{hashedKeyString}";
        }
    }
}
