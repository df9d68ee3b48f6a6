/*
 * Repairs and resets user accounts held in the user database. The rename routine finds usernames
 * shared by several users, ignoring case, and renames every user in such a group except one. Both
 * reset routines look up a single user by type and key, hash the new password, encrypt the token
 * and cookie secret with TripleDesCipher, then save. The soft reset also requires the stored,
 * decrypted reset secret to match the supplied one.
 */
using System.Security.Cryptography;
using System.Text;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        using var p = Profiler.Task("UserService.RenameDuplicateUsernames");
        var allUsers = await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false);
        // Null, empty or whitespace-only usernames are left out, so they never count as
        // duplicates.
        var usersWithUsername = allUsers.Where(u => u.Username?.Trim().Length > 0);
        // Case is ignored, so "Ann" and "ann" fall into one group, keyed by the first spelling
        // seen.
        var usersGroupedByUsername = usersWithUsername.GroupBy(u => u.Username, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToArray());
        var duplicateUsers = usersGroupedByUsername.Where(r => r.Value.Length > 1);

        foreach (var usernameGroup in duplicateUsers)
        {
            // The directory lookup runs only under Windows authentication.
            var windowsUser = _globalAppSettings.GetSnapshot().AuthenticationType() == "Windows"? _windowsUserFinder.Find(usernameGroup.Key): null;
            // The user whose UserKey matches the found Windows account keeps the name. Without a
            // match, the first user in the group keeps it.
            var activeUser = windowsUser != null ? usernameGroup.Value.SingleOrDefault(x => x.UserKey == windowsUser.UserKey) ?? usernameGroup.Value[0] : usernameGroup.Value[0];

            // If we found match, rename all users that are not the matched one.
            // If we did not have a match, just rename all users but the first one.
            var usersToRename = usernameGroup.Value.Where(u => u != activeUser);

            int renameIndex = 0;
            foreach (var userToRename in usersToRename)
            {
                // The suffix counter restarts for each group. For example, three extra "bob" users
                // become "bob_old", "bob_old1" and "bob_old2", each built on that user's own
                // spelling.
                var newUsername = userToRename.Username + "_old" + (renameIndex == 0 ? "" : renameIndex.ToString());
                await _userDatabase.SaveAsync(userToRename.Update(newUsername, userToRename.DisplayName, userToRename.UserKey), cancellationToken).ConfigureAwait(false);
                ApplicationLog.WriteInfo($"User with id {userToRename.UserId} renamed from {userToRename.Username} to {newUsername}.");
                renameIndex++;
            }
        }
    }

    public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var p = Profiler.Task();
        // All four values are required, and the check fails before any database access.
        if (string.IsNullOrEmpty(manicTimeUser.PasswordResetSecret) ||
            string.IsNullOrEmpty(manicTimeUser.Password) ||
            string.IsNullOrEmpty(manicTimeUser.Token) ||
            string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            throw new ArgumentException($"ResetPassword arguments are missing.");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
        // More than one match throws, and no match returns null.
        var user = users.SingleOrDefault();
        if (user == null) return null;
        // A missing or mismatching reset secret also returns null, so callers cannot tell these
        // cases from an unknown user.
        if (user.PasswordResetSecret == null) return null;
        if (!PasswordResetSecretMatches(TripleDesCipher.Decrypt(user.PasswordResetSecret), manicTimeUser.PasswordResetSecret)) return null;

        var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
        var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
        return await _userDatabase.SaveAsync(user.ResetPassword(passwordHash, token, cookieSecret), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike ResetPasswordAsync, no reset secret is checked; only the new credentials must be
    /// present.
    /// </summary>
    public async Task<ServerUser?> ResetPasswordHardAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        using var p = Profiler.Task();
        if (string.IsNullOrEmpty(manicTimeUser.Password) ||
            string.IsNullOrEmpty(manicTimeUser.Token) ||
            string.IsNullOrEmpty(manicTimeUser.CookieSecret))
            throw new ArgumentException($"ResetPasswordHard arguments are missing.");

        var users = await _userDatabase.GetAsync(UserDatabaseQuery.All.WithUserTypeAndKey(manicTimeUser.UserType, manicTimeUser.UserKey), cancellationToken).ConfigureAwait(false);
        var user = users.SingleOrDefault();
        if (user == null) return null;
        var passwordHash = _passwordHasher.HashPassword(manicTimeUser.Password);
        var token = TripleDesCipher.Encrypt(manicTimeUser.Token);
        var cookieSecret = TripleDesCipher.Encrypt(manicTimeUser.CookieSecret);
        return await _userDatabase.SaveAsync(user.ResetPasswordHard(passwordHash, token, cookieSecret), cancellationToken).ConfigureAwait(false);
    }

    private static bool PasswordResetSecretMatches(string? storedSecret, string providedSecret)
    {
        if (storedSecret == null) return false;
        // Compares UTF-8 bytes in time that does not depend on where they differ; different
        // lengths return false.
        return CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(storedSecret), Encoding.UTF8.GetBytes(providedSecret));
    }
}
