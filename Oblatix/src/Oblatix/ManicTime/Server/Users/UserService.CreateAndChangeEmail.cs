/*
 * Handles a user's email change, operation permission checks, creation and deactivation against
 * the user database. Email changes and creation accept only users of type "ManicTime". Lookups go
 * through _userDatabase queries, and each change is persisted with SaveAsync. Both the permission
 * check and creation ask IsUserCountBelowLicenseLimitAsync first.
 */
#nullable disable

using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Server.Authentication.Ldap;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task ChangeUserEmailAsync(int userId, string email, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.ChangeUserEmailAsync"))
        {
            var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(userId), cancellationToken).ConfigureAwait(false);
            // SingleOrDefault throws if the id query returns more than one row; zero rows yields
            // null.
            var serverUser = serverUsers.SingleOrDefault();

            if (serverUser == null)
            {
                throw new NotFoundException($"User with id {userId} could not be found.");
            }

            // Users of any other type, such as directory-backed ones, are reported as not found
            // rather than edited.
            if (serverUser.UserType != "ManicTime")
            {
                throw new UserNotFoundException();
            }

            // The new email is passed as both the first and third argument, while the display name
            // is kept.
            var updatedUser = serverUser.Update(email, serverUser.Name, email);
            // The existing password is kept, but two newly generated tokens are encrypted and set,
            // so earlier tokens no longer match.
            updatedUser = updatedUser.ResetPasswordHard(serverUser.Password, TripleDesCipher.Encrypt(_tokenGenerator.Generate()), TripleDesCipher.Encrypt(_tokenGenerator.Generate()));

            // CancellationToken.None means the caller cannot cancel the save once the user has
            // been loaded and changed.
            await _userDatabase.SaveAsync(updatedUser, CancellationToken.None);

            _logger.LogInformation(
                $"User updated: {serverUser.UserId},{serverUser.UserKey},{serverUser.Username}"); // In order to filter for all logs for that user.
        }
    }

    public async Task<bool> IsUserOperationAllowedAsync(int currentUserId, ServerUser user, ServerUserOperation serverUserOperation, CancellationToken cancellationToken)
    {
        bool licenseWarningActive;
        UsersAllowedOperationsBuilder usersAllowedOperationsBuilder;

        var authenticationType = _globalAppSettings.GetSnapshot().AuthenticationType();

        // The below-limit result is handed to the builder as its license flag.
        licenseWarningActive = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        usersAllowedOperationsBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(authenticationType, currentUserId, licenseWarningActive));

        // The builder computes the full set of allowed operations for the user; the requested one
        // must be among them.
        return usersAllowedOperationsBuilder.GetAllowedOperations(user).Contains(serverUserOperation);
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using (Profiler.Task("UserService.CreateUserAsync"))
        {
            var manicTimeUser = (ManicTimeUser)user;

            // Creation needs a non-empty lock secret and username and a valid email, otherwise
            // ArgumentException.
            if (string.IsNullOrEmpty(manicTimeUser.LockSecret) || (string.IsNullOrEmpty(manicTimeUser.Username)) || manicTimeUser.ValidateEmail() == false)
            {
                throw new ArgumentException("CreateUser arguments are invalid or missing.");
            }

            var password = TripleDesCipher.Encrypt(manicTimeUser.LockSecret);
            // The encrypted lock secret becomes the stored password; the other optional fields
            // start null.
            var serverUser = ServerUser.CreateNew("ManicTime", manicTimeUser.UserKey, manicTimeUser.Username, manicTimeUser.DisplayName, null, null, null, password, 1, null);

            var userBelowLicenseLimitAsync = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);

            // When the license limit is reached, the user is still saved, but archived.
            if (userBelowLicenseLimitAsync == false)
            {
                serverUser = serverUser.Archive();
            }

            return await _userDatabase.SaveAsync(serverUser, cancellationToken).ConfigureAwait(false);
        }
    }

    private async Task<ServerUser> DeactivateUser(ServerUser serverUser, CancellationToken cancellationToken)
    {
        var serverUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(serverUser.UserType, serverUser.UserKey), cancellationToken).ConfigureAwait(false);
        var existingUser = serverUsers.SingleOrDefault();

        if (existingUser == null)
        {
            // No matching type and key means nothing to deactivate, so null is returned instead of
            // throwing.
            return null;
        }

        var deactivatedUser = existingUser.Deactivate();
        return await _userDatabase.SaveAsync(deactivatedUser, cancellationToken).ConfigureAwait(false);
    }
}
