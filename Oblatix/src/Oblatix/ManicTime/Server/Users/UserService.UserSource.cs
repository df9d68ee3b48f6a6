/*
 * Creates a user source by passing the given username, optional display name, password, token and
 * secrets straight into a new ManicTimeUser.
 */
using Oblatix.ManicTime.Shared.Users;
using System.Collections.Concurrent;
using System.Security.AccessControl;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    /// <summary>
    /// Only the username is required; every other argument defaults to null and is forwarded as is.
    /// </summary>
    public IUserSource CreateUserSource(
        string username,
        string displayName = null,
        string password = null,
        string token = null,
        string cookieSecret = null,
        string lockSecret = null,
        string passwordResetSecret = null)
    {
        // Arguments are positional and all strings, so this order must match the constructor's
        // parameters; a swap would still compile.
        return new ManicTimeUser(username,
                              displayName,
                              password,
                              token,
                              cookieSecret,
                              lockSecret,
                              passwordResetSecret);
    }
}
