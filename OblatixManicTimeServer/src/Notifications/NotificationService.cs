using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Notifications
{
    /// <summary>
    /// Creates, reads and deletes the notifications of a given user. It acts for the server, so the
    /// database sees all users' notifications; the caller decides whose they are.
    /// </summary>
    public class NotificationService
    {
        /// <summary>
        /// Static because the service is per scope: new ids and the replace by key must not interleave.
        /// </summary>
        private static readonly AsyncLock CreateLock = new AsyncLock();

        private readonly NotificationDatabase _notificationDatabase;

        public NotificationService(NotificationDatabase notificationDatabase)
        {
            _notificationDatabase = notificationDatabase;
        }

        /// <summary>
        /// There is one notification per user and key (compared ignoring case): an existing one is
        /// replaced, keeping its id and creation time, and shown as new again. A system notification
        /// (without a user) is not supported yet: it needs the list of administrators.
        /// </summary>
        public async Task CreateAsync(CreateNotification createNotification, CancellationToken cancellationToken = default)
        {
            var userId = createNotification.UserId ?? throw new NotSupportedException("System notifications are not supported.");
            using var _ = TenantAccessor.Set(new Tenant(null));
            using (await CreateLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                var notifications = await _notificationDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                var existing = notifications.FirstOrDefault(n =>
                    n.UserId == userId && string.Equals(n.Key, createNotification.Key, StringComparison.OrdinalIgnoreCase));
                var now = DateTime.UtcNow;
                var notification = new Notification(
                    existing?.Id ?? notifications.Select(n => n.Id).DefaultIfEmpty().Max() + 1,
                    userId,
                    createNotification.Key,
                    createNotification.Type,
                    createNotification.ContentTranslationKey,
                    createNotification.ErrorContentTranslationKey,
                    createNotification.Url,
                    true,
                    createNotification.TranslationValues,
                    existing?.CreatedUtcTime ?? now,
                    now,
                    existing?.Timestamp);
                await _notificationDatabase.SaveAsync(new[] { notification }, cancellationToken).ConfigureAwait(false);
            }
        }

        public async Task<Notification[]> GetAllAsync(int userId, CancellationToken cancellationToken)
        {
            using var _ = TenantAccessor.Set(new Tenant(userId));
            return await _notificationDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Ids of other users' notifications are skipped.
        /// </summary>
        public async Task DeleteAsync(int userId, int[] ids, CancellationToken cancellationToken)
        {
            using var _ = TenantAccessor.Set(new Tenant(userId));
            await _notificationDatabase.DeleteAsync(ids, cancellationToken).ConfigureAwait(false);
        }

        public async Task DeleteAllForUser(int userId, CancellationToken cancellationToken)
        {
            var notifications = await GetAllAsync(userId, cancellationToken).ConfigureAwait(false);
            await DeleteAsync(userId, notifications.Select(n => n.Id).ToArray(), cancellationToken).ConfigureAwait(false);
        }
    }
}
