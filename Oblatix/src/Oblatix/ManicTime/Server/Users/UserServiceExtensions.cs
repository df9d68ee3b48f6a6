/*
 * Fetches the allowed operations for one user by passing a one-element array to the batch lookup
 * and unwrapping its single entry.
 */
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public static class UserServiceExtensions
{
    public static async Task<IReadOnlySet<ServerUserOperation>> GetAllowedOperationsAsync(
        this IUserService userService, ServerUser user, int currentUserId, CancellationToken cancellationToken = default)
    {
        var result = await userService.GetAllowedOperationsAsync(new[] { user }, currentUserId, cancellationToken).ConfigureAwait(false);
        // Single throws unless the result holds exactly one entry.
        return result.Single().Value;
    }
}
