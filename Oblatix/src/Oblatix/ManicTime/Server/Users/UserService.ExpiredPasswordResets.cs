/*
 * Clears stale password-reset requests by loading all users, keeping those with a reset secret
 * whose reset date is missing or over a day old, and saving each back after RemoveResetPassword,
 * one awaited save at a time.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Principal;
using Oblatix.ManicTime.Server.Configuration;
using Oblatix.ManicTime.Server.Controllers;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Tasks;
using Oblatix.ManicTime.Server.Users.Commands.RequestPasswordReset;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Extensions;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Teams;
using Oblatix.ManicTime.Shared.Users;
using Oblatix.ManicTime.Shared.Users.AccountPage;
using MimeKit;
#nullable enable

namespace Oblatix.ManicTime.Server.Users
{
    public partial class UserService : IUserService
    {
        public async Task RemoveAllExpiredPasswordResetsAsync(CancellationToken cancellationToken = default)
        {
            using var p = Profiler.Task("UserService.RemoveAllExpiredPasswordResetsAsync", null);
            // Age is measured against local DateTime.Now. A reset from 30 hours ago gives 1.25
            // days and is cleared, while exactly 24 hours gives 1.0 and stays. A secret with no
            // date is cleared regardless.
            foreach (var user in (await _userDatabase.GetAsync((UserDatabaseQuery.All), cancellationToken).ConfigureAwait(false))
                                .Where(a => a.PasswordResetSecret != null && (!a.PasswordResetDate.HasValue || DateTime.Now.Subtract(a.PasswordResetDate.Value).TotalDays > 1)))
                await _userDatabase.SaveAsync(user.RemoveResetPassword(), cancellationToken).ConfigureAwait(false);
        }
    }
}
