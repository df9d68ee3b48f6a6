/*
 * Stores notifications as documents through a cached document database and scopes every read and
 * write to the current tenant's user. A tenant with a null UserId sees and may change all users'
 * notifications. Configure must run before any other member, because it creates the underlying
 * database. Saves and deletes run under one async lock, then publish a NotificationsSaved event
 * with before and after states to the injected observer.
 */
#nullable disable
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.DocumentDb;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Profiling;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Notifications
{
    public class NotificationDatabase : IDocumentDatabase
    {
        private readonly DocumentDatabaseWithCachingFactory _documentDatabaseFactory;
        private readonly ITenantAccessor _tenantAccessor;
        private readonly IObserver<NotificationsSaved> _notificationsSavedObserver;
        /// <summary>
        /// Stays null until Configure runs, so calling Get, Save or Delete earlier fails.
        /// </summary>
        private DocumentDatabaseWithCaching<NotificationDto, int, NotificationDto> _documentDatabase;

        private Tenant Tenant => _tenantAccessor.Tenant;
        /// <summary>
        /// Serializes Save and Delete within this instance, so their read-then-write steps do not
        /// interleave. The module registers the class as a single instance.
        /// </summary>
        private readonly AsyncLock _updateLock = new AsyncLock();

        public NotificationDatabase(
            DocumentDatabaseWithCachingFactory documentDatabaseFactory,
            ITenantAccessor tenantAccessor,
            IObserver<NotificationsSaved> notificationsSavedObserver)
        {
            _documentDatabaseFactory = documentDatabaseFactory;
            _tenantAccessor = tenantAccessor;
            _notificationsSavedObserver = notificationsSavedObserver;
        }

        public async Task<Notification[]> GetAllAsync(CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("NotificationDocumentDatabase.GetAll");

            var tenantId = Tenant.UserId;

            var notifications = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

            // A null tenant user id returns every stored notification. For example, a tenant with
            // UserId 7 gets only documents whose UserId is 7.
            return notifications
                .Where(d =>
                    (tenantId == null) ||
                    (d.UserId == tenantId))
                .Select(i => i.CreateNotification())
                .ToArray();
        }

        public async Task<Notification> GetAsync(
            int id,
            CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("NotificationDocumentDatabase.Get");

            var notification = await _documentDatabase.GetSingleAsync(id, cancellationToken).ConfigureAwait(false);

            // A notification owned by another user is treated the same as a missing one, so the
            // caller cannot tell the two apart.
            if (notification == null || (Tenant.UserId != null && notification.UserId != Tenant.UserId))
            {
                // not found or not authorized
                return null;
            }

            return notification.CreateNotification();
        }

        public async Task<Notification[]> SaveAsync(Notification[] notifications, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("NotificationDocumentDatabase.Save");

            // Declared outside the lock because the event is published after the lock is released.
            Notification[] result;
            Dictionary<int, Notification> notificationsBefore;
            using (await _updateLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                var tenantId = Tenant.UserId;

                var batchCommands = new List<DocumentDatabaseBatchCommand<NotificationDto>>();

                // A null Timestamp marks a new notification; a non-null one marks an update.
                // ToDictionary throws if two updates share an Id.
                var notificationsToUpdate = notifications
                    .Where(n => n.Timestamp != null)
                    .ToDictionary(n => n.Id);

                // Stored state is read inside the lock so the ownership and existence checks below
                // match what the batch will overwrite.
                var storedNotifications = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

                // Notification before and after has the same id
                notificationsBefore = storedNotifications
                    .Where(n => notificationsToUpdate.ContainsKey(n.Id))
                    .ToDictionary(n => n.Id, n => n.CreateNotification());

                // Every check throws before the batch runs, so one invalid notification aborts the
                // whole save and nothing is written.
                foreach (var notification in notifications)
                {
                    // With tenant user 7, a notification carrying UserId 8 throws here, whether it
                    // is new or an update.
                    if (tenantId != null)
                    {
                        // ensure that the tenant id is set correctly
                        if (notification.UserId != tenantId)
                        {
                            throw new InvalidOperationException("Invalid user ID");
                        }
                    }

                    if (notification.Timestamp == null)
                    {
                        batchCommands.Add(DocumentDatabaseBatchCommand.Create(
                            NotificationDto.Create(notification)));
                    }
                    else
                    {
                        // A missing id, or one owned by another user, is reported as a concurrency
                        // failure, on the assumption that it was deleted meanwhile.
                        if (!notificationsBefore.TryGetValue(notification.Id, out var documentBefore) ||
                            (tenantId != null && documentBefore.UserId != tenantId))
                        {
                            throw new DBConcurrencyException($"Notification {notification.Id} not found");
                        }

                        // Blocks moving an existing notification to another user, even when no
                        // tenant restriction applies.
                        if (documentBefore.UserId != notification.UserId)
                        {
                            throw new InvalidOperationException("Cannot change notification user");
                        }

                        batchCommands.Add(DocumentDatabaseBatchCommand.Update(
                            NotificationDto.Create(notification)));
                    }
                }

                var notificationDtos = await _documentDatabase.ExecuteBatchAsync(
                        batchCommands.ToArray(), cancellationToken)
                    .ConfigureAwait(false);

                result = notificationDtos.Select(n => n.CreateNotification()).ToArray();
            }

            // New notifications have no entry in notificationsBefore and get a null before state.
            // This is allowed because the after state is always set.
            var notificationsSaved = result
                .Select(n => new NotificationSaved(notificationsBefore.GetValueOrDefault(n.Id), n))
                .ToArray();

            _notificationsSavedObserver.OnNext(new NotificationsSaved(notificationsSaved));
            return result;
        }

        public async Task DeleteAsync(int[] ids, CancellationToken cancellationToken)
        {
            using var _ = Profiler.Task("NotificationDocumentDatabase.Delete");

            NotificationDto[] notificationsBefore;
            using (await _updateLock.LockAsync(cancellationToken).ConfigureAwait(false))
            {
                var tenantId = Tenant.UserId;

                var notificationsBeforeUpdate = await _documentDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);

                var documentsBefore = notificationsBeforeUpdate.ToDictionary(n => n.Id);

                // Distinct prevents duplicate deletes. Ids that are not stored, or that belong to
                // another user, are skipped silently. For example, ids [3, 3, 9] with 9 unknown
                // produce one delete for 3.
                notificationsBefore = ids
                    .Distinct()
                    .Select(id => documentsBefore.GetValueOrDefault(id))
                    .WhereNotNull()
                    .Where(n => (tenantId == null) || (n.UserId == tenantId))
                    .ToArray();

                var batchCommands = notificationsBefore
                    .Select(DocumentDatabaseBatchCommand.Delete<NotificationDto>)
                    .ToArray();

                await _documentDatabase.ExecuteBatchAsync(batchCommands, cancellationToken).ConfigureAwait(false);
            }

            // Each deleted notification is published with a null after state. Only notifications
            // actually deleted are included.
            _notificationsSavedObserver.OnNext(new NotificationsSaved(
                notificationsBefore.Select(n => new NotificationSaved(n.CreateNotification(), null)).ToArray()));
        }

        void IDocumentDatabase.Configure()
        {
            // UserId and Timestamp are not written into the document body. UserId is kept as the
            // document owner and Timestamp as document metadata, and both are copied back by the
            // metadata callback below. Each write computes the new timestamp as the next value of
            // the parsed RandomSequence.
            var configuration = DocumentConfiguration.Create<NotificationDto>()
                .SetDocumentType("Notification")
                .SetId(u => u.Id, isAutoIncrement: false)
                .SetComputedOwner(u => u.UserId.ToString())
                .SetComputedKey(n => GetHashedNotificationKeyAsKey(n.Key, n.UserId))
                .DoNotSerialize(u => u.UserId)
                .SetComputedTimestamp(u => u.Timestamp, t => RandomSequence.Parse(t).Next().Format())
                .SetUpdatedUtcTime(t => t.UpdatedUtcTime)
                .DoNotSerialize(t => t.Timestamp)
                .SetUpdateDocumentMetadata((n, dm) =>
                {
                    // Restores the values the serializer skipped. The owner string is converted
                    // back to the int UserId.
                    n.Id = Convert.ToInt32(dm.Id);
                    n.UserId = Convert.ToInt32(dm.Owner);
                    n.Timestamp = dm.Timestamp;
                    n.UpdatedUtcTime = dm.UpdatedUtcTime;

                    return n;
                });

            _documentDatabase = _documentDatabaseFactory.Create(
                DocumentDatabaseWithCachingConfiguration.Create(configuration,
                    d => d,
                    Convert.ToInt32,
                    c => c,
                    Convert.ToString,
                    e => e.Id,
                    t => RandomSequence.Parse(t.Timestamp),
                    t => t.UpdatedUtcTime,
                    TimeSpan.FromMinutes(5)));
        }

        /// <summary>
        /// Delegates to NotificationKey.Format.
        /// </summary>
        private string GetHashedNotificationKeyAsKey(string notificationKey, int userId)
        {
            return NotificationKey.Format(userId, notificationKey);
        }
    }
}
