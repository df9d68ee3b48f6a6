/*
 * Resolves stored server users from user sources, creating missing ones, and reports which
 * operations each user may perform. GetOrCreateUserAsync holds a lock per user type and key while
 * it looks up the user. It then either creates the user, archiving it when the license check
 * fails, or refreshes its stored username. GetOrCreateUsersAsync runs it for each source in turn.
 */
using Autofac;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public partial class UserService : IUserService
{
    public async Task<Dictionary<int, IReadOnlySet<ServerUserOperation>>> GetAllowedOperationsAsync(IEnumerable<ServerUser> users, int currentUserId, CancellationToken cancellationToken)
    {
        string userType = _globalAppSettings.GetSnapshot().AuthenticationType();
        // The license check runs once per call, and its result is shared by the builder for every
        // user.
        bool isAbleToContinue = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
        var usersOperatinBuilder = new UsersAllowedOperationsBuilder(new UserAllowedOperationsBuilder(userType, currentUserId, isAbleToContinue));
        // ToDictionary throws if two users share a UserId.
        return users.ToDictionary(a => a.UserId, a => usersOperatinBuilder.GetAllowedOperations(a));
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(GetAsync)}");
        
        var userQuery = UserDatabaseQuery.All
            .WithUserTypeAndKey(userSource.UserType, userSource.UserKey);

        // SingleOrDefault throws when more than one stored user matches the type and key.
        return (await _userDatabase.GetAsync(userQuery, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
    }
        
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(GetOrCreateUserAsync)}");
        
        // Keying the lock on type and key stops two concurrent calls for the same source from both
        // creating a user, while other keys proceed in parallel.
        using var __ = await _getOrCreateUserLock.LockAsync(
            UserTypeAndKey.Format(userSource.UserType, userSource.UserKey),
            cancellationToken)
            .ConfigureAwait(false);

        var userQuery = UserDatabaseQuery.All
            .WithUserTypeAndKey(userSource.UserType, userSource.UserKey);
        ServerUser? user = (await _userDatabase.GetAsync(userQuery, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        if (user == null)
        {
            // The exact type comparison means a subclass of ManicTimeUser falls through and is
            // created.
            if (userSource.GetType() == typeof(ManicTimeUser)) throw new UserNotFoundException();

            using var profilerHandler = Profiler.Task("CreateUser");
            
            UserDetails userDetails = await userSource.GetUserDetailsAsync(TimeSpan.FromSeconds(10), cancellationToken);
            user = ServerUser.CreateNew(userSource.UserType, userSource.UserKey, userSource.Username ?? "", userDetails.Name ?? "", null, null, null, null, 0);
            bool isAbleToContinue = await IsUserCountBelowLicenseLimitAsync(cancellationToken).ConfigureAwait(false);
            // A user over the license limit is still saved, but archived.
            if (!isAbleToContinue) user = user.Archive();
            user = await _userDatabase.SaveAsync(user, cancellationToken).ConfigureAwait(false);
            // The false flag marks a newly created user, and the true flag below marks an existing
            // one.
            return new GetOrCreateUserResult(user, false);
        }

        // A null username counts as "", so null against a stored "" causes no save.
        if (user.Username != (userSource.Username ?? ""))
        {
            user = await _userDatabase.SaveAsync(user.Update(userSource.Username ?? "", user.Name, user.UserKey), cancellationToken).ConfigureAwait(false);
        }

        return new GetOrCreateUserResult(user, true);
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        using var _ = Profiler.Task($"{nameof(UserService)}.{nameof(GetOrCreateUsersAsync)}");

        var users = new List<ServerUser>();
        foreach (IUserSource userSource in userSources)
        {
            // Sources run one after another, and the output keeps their order.
            ServerUser user = (await GetOrCreateUserAsync(userSource, cancellationToken).ConfigureAwait(false)).User;
            users.Add(user);
        }

        return users.ToArray();
    }
}
