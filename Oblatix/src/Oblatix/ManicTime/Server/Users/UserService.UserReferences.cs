/*
 * Removes every stored reference to one server user, then deletes the user record itself. The
 * first group of deletions runs inside a user context built for that user: timelines, server
 * roles, leaves, notifications and annual leave entitlements, plus tenant-wide leave types and tag
 * combination lists when multitenancy is enabled. After that context is disposed, the user is
 * taken out of teams, and their custom work time settings, screenshots and user-scoped app
 * settings are cleared. The user record is deleted last.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.LeaveOfAbsence.Leaves;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Screenshots;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Tags.CombinationList;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllUserReferencesAsync(
            ServerUser user,
            CancellationToken cancellationToken)
        {
            using (Profiler.Task(nameof(UserService) + ".RemoveAllUserReferences"))
            {
                // The context carries the removed user, no authorization token and settings scopes
                // for that user's id, and it stays active only for the deletions in this block.
                using (_userContextScopeFactory.Create(new UserContext(user,
                           AuthorizationToken.NotSet,
                           SettingsScopesFactory.Create(user.UserId))))
                {
                    await DeleteUserTimelinesAsync(user.UserId, cancellationToken)
                        .ConfigureAwait(false);

                    await _serverRoleDatabase.RemoveUserFromAllServerRolesAsync(user.UserId, cancellationToken);

                    await _leaveService.DeleteAllForUserAsync(user.UserId, cancellationToken);

                    await _notificationService.DeleteAllForUser(user.UserId, cancellationToken);

                    var allEntitlements = await _annualLeaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                    // Every entitlement is loaded, and only those belonging to this user are kept;
                    // ToArray fixes the list before any delete runs.
                    var userEntitlements = allEntitlements.Where(x => x.UserId == user.UserId).ToArray();

                    foreach (var userEntitlement in userEntitlements)
                    {
                        // These deletes pass CancellationToken.None, so cancelling the caller's
                        // token does not stop them.
                        await _annualLeaveDatabase.DeleteAsync(
                            userEntitlement.Id,
                            CancellationToken.None).ConfigureAwait(false);
                    }

                    if (_multitenancySettings.Enabled)
                    {
                        await _leaveTypeDatabase.DeleteAllForTenantAsync(cancellationToken);
                        await _tagCombinationListDatabase.DeleteAllForTenantAsync(cancellationToken);
                    }
                }

                var allTeams = await _teamDatabase
                    .GetAllAsync(cancellationToken)
                    .ConfigureAwait(false);

                foreach (var team in allTeams)
                {
                    // Teams without this user are skipped, so only teams that change are saved.
                    if (team.Members.Any(x => x.UserId == user.UserId) != true)
                    {
                        continue;
                    }

                    await _teamDatabase.SaveAsync(
                        team.RemoveMember(user.UserId),
                        cancellationToken).ConfigureAwait(false);
                }

                await DeleteCustomWorkTimeSettingsAsync(user.UserId, cancellationToken).ConfigureAwait(false);
                await _screenshotsDiagnosticsService.DeleteScreenshotsForUserAsync(user.UserId.ToString(),
                    cancellationToken).ConfigureAwait(false);

                // The updater covers only the "User" scope keyed by this user's id.
                using (var updater = await _globalAppSettings.GetUpdaterAsync(new[] { new SettingsScope("User", user.UserId.ToString()) }, null, cancellationToken).ConfigureAwait(false))
                {
                    foreach (var key in updater.GetAllRootKeys())
                    {
                        updater.Delete(key);
                    }

                    // The root-key deletions are committed together here.
                    await updater.CommitAsync(cancellationToken).ConfigureAwait(false);
                }

                // This runs after every other step, so an exception in an earlier step leaves the
                // user record in place.
                await _userDatabase.DeleteAsync(user.UserId, cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
