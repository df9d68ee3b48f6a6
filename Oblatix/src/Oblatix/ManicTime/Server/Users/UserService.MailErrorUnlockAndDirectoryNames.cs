/*
 * Validates user records from the user database and saves changed copies: recording a mail error,
 * unlocking a locked ManicTime account with new credentials, and refreshing names from the Windows
 * directory. Each method loads the user, builds a new value through SetMailError, Unlock or
 * Update, and saves that returned value. The batch method refreshes users one at a time.
 */
using Oblatix.ManicTime.Server.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task SetMailErrorAsync(int userId, string? mailError, CancellationToken cancellationToken)
    {
        using var p = Profiler.Task("UserService.SetMailErrorAsync");
        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserIds(new[] { userId }), cancellationToken)
            .ConfigureAwait(false);
        // SingleOrDefault throws if the query returns more than one user. No match yields null,
        // which becomes an ArgumentException.
        var user = users.SingleOrDefault();
        if (user == null) throw new ArgumentException($"User with id {userId} could not be found.");
        if (user.UserType != "ManicTime") throw new InvalidOperationException("Invalid user type");
        // Only users with a non-empty lock secret accept a mail error.
        if (string.IsNullOrEmpty(user.LockSecret)) throw new InvalidOperationException("Invalid user active status.");
        // The result of SetMailError is reassigned, because the returned user is the one that is
        // saved.
        user = user.SetMailError(mailError);
        await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
    }

    public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        using var p = Profiler.Task("UserService.UnlockUserAsync");
        // The cast throws InvalidCastException when the source is not a ManicTimeUser.
        var manicTimeUser = (ManicTimeUser)user;
        if (string.IsNullOrEmpty(manicTimeUser.LockSecret) || string.IsNullOrEmpty(manicTimeUser.Password) ||
            string.IsNullOrEmpty(manicTimeUser.Token) || string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            throw new ArgumentException("UnlockUser arguments are missing.");
        var users = await _userDatabase.GetAsync(
                UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken)
            .ConfigureAwait(false);
        var authenticatedUser = users.SingleOrDefault();
        // A missing user, a missing stored secret or a mismatch returns null rather than throwing.
        // The stored secret is decrypted before it is compared with the supplied one.
        if (authenticatedUser?.LockSecret == null ||
            TripleDesCipher.Decrypt(authenticatedUser.LockSecret) != manicTimeUser.LockSecret) return null;

        // The password is stored as a hash, while the token and cookie secret are stored
        // encrypted.
        var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
        var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);

        var result = authenticatedUser.Unlock(passwordHash, token, cookieSecret);
        return await _userDatabase.SaveAsync(result, cancellationToken).ConfigureAwait(false);
    }

    public async Task UpdateNameFromActiveDirectoryAsync(ServerUser user, CancellationToken cancellationToken)
    {
        using var p = Profiler.Task("UserService.UpdateNameFromActiveDirectory");
        // The lookup treats UserKey as a security id and runs only under Windows authentication.
        // Otherwise the method returns without changes.
        var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"
            ? _windowsUserFinder.FindBySecurityId(user.UserKey)
            : null;
        if (windowsUser == null) return;
        var details = await windowsUser.GetUserDetailsAsync(TimeSpan.FromSeconds(30), cancellationToken);
        var name = details?.Name;
        // Saving is skipped when nothing would change. If the directory gives no name but the
        // username differs, the user is saved with its existing DisplayName.
        if ((name == null || user.DisplayName == name) &&
            user.Username == windowsUser.Username) return;
        await _userDatabase
            .SaveAsync(user.Update(windowsUser.Username, name ?? user.DisplayName, user.UserKey), cancellationToken)
            .ConfigureAwait(false);
    }

    public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users,
        CancellationToken cancellationToken)
    {
        using var p = Profiler.Task("UserService.UpdateNamesFromActiveDirectory");
        // Users are awaited in sequence, so an exception stops the remaining users.
        foreach (var user in users)
            await UpdateNameFromActiveDirectoryAsync(user, cancellationToken)
                .ConfigureAwait(false);
    }
}
