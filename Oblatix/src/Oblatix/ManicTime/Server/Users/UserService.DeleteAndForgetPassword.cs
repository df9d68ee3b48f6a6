/*
 * Handles three user-account operations: deleting a user, removing a user's custom work-time
 * entries from the application settings, and recording a password-reset request. DeleteAsync loads
 * the user by id, saves the deleted form and then clears the user's references.
 * DeleteCustomWorkTimeAsync edits the settings through an updater that must be committed before it
 * is disposed. ForgetPasswordAsync stores an encrypted reset secret. DeleteUserTimelinesAsync
 * removes every timeline assigned to a given user.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        /// <summary>
        /// Nothing happens when no user matches the id or the user is already deleted, so a
        /// repeated call stops after the lookup. SingleOrDefault throws if more than one user
        /// matches.
        /// </summary>
        public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.Delete"))
            {
                var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken)
                    .ConfigureAwait(false);
                var user = users.SingleOrDefault();

                if (user != null
                    && !user.Deleted)
                {
                    // References are cleared only after the deleted user has been saved, and they
                    // are cleared using the user returned by SaveAsync rather than the earlier
                    // copy.
                    user = await _userDatabase.SaveAsync(user.Delete(), cancellationToken)
                        .ConfigureAwait(false);

                    await RemoveAllUserReferencesAsync(user, cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task DeleteCustomWorkTimeAsync(int userId, CancellationToken cancellationToken)
        {
            IGlobalAppSettingsSnapshot snapshot = _globalAppSettings.GetSnapshot();

            IGlobalAppSettingsUpdater updaterForOrgAdmin;
            // OpenID Connect with multitenancy enabled uses the plain updater; any other setup
            // uses the global-scope updater. Both are requested with CancellationToken.None, so
            // only the commit observes the caller's token.
            if (snapshot.AuthenticationType() == "OpenIdConnect"
                && snapshot.Get<bool>("multitenancy.enabled"))
            {
                updaterForOrgAdmin = await _globalAppSettings
                    .GetUpdaterAsync(CancellationToken.None);
            }
            else
            {
                updaterForOrgAdmin = await _globalAppSettings
                    .GetUpdaterForGlobalScopeAsync(CancellationToken.None);
            }

            using (updaterForOrgAdmin)
            {
                var customWorkTimeServerList = updaterForOrgAdmin.GetWorkTimeCustomWorkTime();
                var customWorkTimeForUser = customWorkTimeServerList.Where(s => s.UserId == userId).ToArray();

                // The settings are committed only when the user has entries. For example, with
                // three entries of which two belong to the user, one entry is kept and the list is
                // committed.
                if (customWorkTimeForUser.Any())
                {
                    customWorkTimeServerList.RemoveRange(customWorkTimeForUser);

                    updaterForOrgAdmin.SetWorkTimeCustomWorkTime(customWorkTimeServerList);
                    await updaterForOrgAdmin.CommitAsync(cancellationToken).ConfigureAwait(false);
                }
            }
        }

        public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
        {
            using (Profiler.Task("UserService.ForgetPasswordAsync"))
            {
                // The request must carry both the reset secret and the reset date; if either is
                // missing, an ArgumentException is thrown.
                if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret)
                    || manicTimeUser.PasswordResetDate == null)
                {
                    throw new ArgumentException("ForgetPassword arguments are missing.");
                }

                var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
                var serverUser = serverUsers.SingleOrDefault();

                // The method returns null rather than throwing when no user matches the type and
                // key, or when the stored user has a non-empty LockSecret.
                if (serverUser == null ||
                    !string.IsNullOrEmpty(serverUser.LockSecret))
                {
                    return null;
                }

                // The secret is passed through TripleDesCipher.Encrypt before it is stored; the
                // date is stored unchanged.
                ServerUser updatedServerUser = serverUser.ForgetPassword(TripleDesCipher.Encrypt(manicTimeUser.PasswordResetSecret),
                                                                         manicTimeUser.PasswordResetDate.Value);

                await _userDatabase.SaveAsync(updatedServerUser, cancellationToken).ConfigureAwait(false);

                return updatedServerUser;
            }
        }
        
        private async Task DeleteUserTimelinesAsync(int userId, CancellationToken cancellationToken)
        {
            // All timelines are loaded and then filtered in memory by the assigned user id.
            // Deletion runs one timeline at a time, and each call is tagged "DeleteUser".
            IEnumerable<Timeline> timelinesToDelete = (await _timelineService
                .GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
                .Where(t => t.AssignedAccess.UserId == userId);

            foreach (Timeline timeline in timelinesToDelete)
            {
                await _timelineService.DeleteTimelineAsync(timeline.TimelineKey, "DeleteUser", cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }
}
