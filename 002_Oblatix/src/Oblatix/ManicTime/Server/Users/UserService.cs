namespace Oblatix.ManicTime.Server.Users;

using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Runtime.Versioning;
using Shared.AppSettings;
using Database.ConnectionStrings;
using DataStructures.Graphs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Shared.AsyncHelpers;
using Shared.Database.Services;
using Shared.DirectoryServices;
using Oblatix.ManicTime.Shared.DateTimes;
using Diagnostics.Performance;
using Exceptions;
using Scheduling;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Security;
using Security.ServerRoles;
using Shared.Timelines;
using Shared.Users;
using System.Runtime.InteropServices;
using Synchronization.Services;
using LeaveOfAbsence.Administration.Models;
using ManicTime.Structures.Extensions;
using Plugins.TagCombinationsStore;
using Screenshots;
using Shared.Billing;
using Shared.Demo;
using Shared.Enterprise;
using Shared.Extensions;
using Shared.Multitenancy;
using Shared.Teams;


public partial class UserService : IUserService
{
    private readonly IUserDatabase _userDatabase;
    private readonly Security.ServerRoles.ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    private readonly LicenseReader _licenseReader;

    /// <summary>
    /// Returns true if we can edit user details - logins and passwords.
    /// </summary>
    public bool CanEditUsers => true;

    /// <summary>
    /// One lock per key, so calls for different user names run in parallel and calls for the same
    /// name wait for each other.
    /// </summary>
    private readonly AsyncLockWithKey _getOrCreateUserLock = new AsyncLockWithKey(true);


    public UserService(IUserDatabase userDatabase,
        ServerRoleDatabase serverRoleDatabase,
        TeamDatabase teamDatabase,
        LeaveService leaveService,
        LeaveTypeDatabase leaveTypeDatabase,
        IWindowsUserFinder windowsUserFinder,
        ITimelineService timelineService,
        PasswordHasher passwordHasher,
        ScreenshotsDiagnosticsService screenshotsDiagnosticsService,
        GlobalAppSettings globalAppSettings,
        ILogger<UserService> logger,
        TokenGenerator tokenGenerator,
        IUserContextScopeFactory userContextScopeFactory,
        IMultitenancySettings multitenancySettings,
        NotificationService notificationService,
        IServiceProvider serviceProvider,
        TagCombinationListDatabase tagCombinationListDatabase,
        AnnualLeaveDatabase annualLeaveDatabase)
    {
        _userDatabase = userDatabase;
        _tokenGenerator = tokenGenerator;
        // LicenseReader is taken from the service provider rather than the constructor.
        _licenseReader = serviceProvider.GetRequiredService<LicenseReader>();
        _screenshotsDiagnosticsService = screenshotsDiagnosticsService;
        _serverRoleDatabase = serverRoleDatabase;
        _windowsUserFinder = windowsUserFinder;
        _logger = logger;
        _multitenancySettings = multitenancySettings;
        _userContextScopeFactory = userContextScopeFactory;
        _leaveService = leaveService;
        _leaveTypeDatabase = leaveTypeDatabase;
        _timelineService = timelineService;
        _globalAppSettings = globalAppSettings;
        _teamDatabase = teamDatabase;
        _notificationService = notificationService;
        _tagCombinationListDatabase = tagCombinationListDatabase;
        _annualLeaveDatabase = annualLeaveDatabase;
        _passwordHasher = passwordHasher;
    }

    /// <summary>
    /// Data is read first and changes follow in a fixed order: annual leaves, server roles, teams,
    /// managed-by links, leaves, leave types, and then the approver check. A throw part way leaves
    /// the earlier steps done.
    /// </summary>
    public async Task DeleteAsync(int userId, CancellationToken cancellationToken)
    {
        var autoApprovedLeaves = await _leaveService.GetAutoApprovedLeavesAsync(userId, cancellationToken);

        var autoApprovedUnknownTypeLeaves =
            await _leaveService.GetAutoApprovedTypeLeavesAsync(userId, cancellationToken);

        var leaveTypes = await _leaveTypeDatabase.SelectAsync(x => x.OwnerUserId == userId, null, cancellationToken);

        var serverRoles = await _serverRoleDatabase.SelectAsync(
            x => x.ServerRoleUsers.Any(y => y.UserId == userId), null, cancellationToken);

        var annualLeaves = await _leaveService.GetSuggestedLeavesAsync(userId, cancellationToken);

        var teams = (await _teamDatabase.SelectAsync(
            x => x.TeamUsers.Any(a => a.UserId == userId), null, cancellationToken)).ToList();

        var managedByUsers =
            (await _userDatabase.SelectAsync(x => x.ManagedByUserId == userId, null, cancellationToken)).ToList();

        var entireLeaveApprovers =
            (await _leaveService.GetEntireLeaveApproversAsync(userId, cancellationToken)).ToList();

        await _annualLeaveDatabase.DeleteByUserIdAsync(userId, cancellationToken);
        _logger.LogInformation($"Deleted annual leaves of user {userId} ");

        await _serverRoleDatabase.DeleteUserUsageAsync(userId, cancellationToken);

        // ServerRoleUsersWithDeleted still lists the deleted user. One entry means this user was
        // the only member of the role, so the deletion is refused.
        foreach (var serverRole in serverRoles)
        {
            var userIdsIncludingDeletedUser = serverRole.ServerRoleUsersWithDeleted.Select(x => x.UserId).ToArray();
            if (userIdsIncludingDeletedUser.Length == 1)
            {
                // It is last admin, we can not remove his admin rights
                throw new InvalidOperationException("Last Administrator can not be deleted");
            }
        }

        _logger.LogInformation($"Deleted server roles of user {userId} ");


        foreach (var teamId in teams.Select(x => x.Id))
        {
            await _teamDatabase.DeleteAsync(teamId, cancellationToken);
            _logger.LogInformation($"Deleted team {teamId} of user {userId} ");
        }

        // Users managed by the deleted user are chained under the one with the highest Id. For
        // managed users 4, 7 and 9, user 9 gets no manager and 4 and 7 get manager 9. With none,
        // lastUser is null but the loop never runs.
        var lastUser = managedByUsers.MaxBy(x => x.Id);
        foreach (var user in managedByUsers)
        {
            if (user.Id == lastUser!.Id)
            {
                user.ManagedByUserId = null;
                await _userDatabase.UpdateAsync(user, cancellationToken);
                continue;
            }

            await _userDatabase.UpdateManagedByUserIdAsync(user.Id, lastUser.Id, cancellationToken);
        }

        _logger.LogInformation($"Deleted  user references of user {userId} in manged by table ");

        foreach (var autoApprovedLeave in autoApprovedLeaves)
        {
            autoApprovedLeave.DeletedAt = DateTime.UtcNow;
            await _leaveService.UpdateLeaveAsync(autoApprovedLeave, cancellationToken);
            _logger.LogInformation($"Deleted auto approved leave {autoApprovedLeave.Id} of user {userId} ");
        }

        foreach (var autoApprovedUnknownTypeLeave in autoApprovedUnknownTypeLeaves)
        {
            autoApprovedUnknownTypeLeave.DeletedAt = DateTime.UtcNow;
            autoApprovedUnknownTypeLeave.RequestedById = userId;
            await _leaveTypeDatabase.UpdateAsync(autoApprovedUnknownTypeLeave, cancellationToken);
            _logger.LogInformation(
                $"Deleted auto approved unknown type leave {autoApprovedUnknownTypeLeave.Id} " +
                $"of user {userId} ");
        }

        foreach (var leaveType in leaveTypes)
        {
            leaveType.OwnerUserId = userId;
            leaveType.DeletedAt = DateTime.UtcNow;
            await _leaveTypeDatabase.UpdateAsync(leaveType, cancellationToken);
            _logger.LogInformation($"Deleted leave type {leaveType.Id} with owner {userId} ");
        }

        // Deletion is refused while the user approves any pending request. The error reports how
        // many are pending.
        foreach (var approver in entireLeaveApprovers)
        {
            var requests = await _leaveService.GetRequestsByApproverAsync(
                approver, null, LeaveRequestStatus.Pending, null, cancellationToken);

            if (requests.TotalCount > 0)
            {
                throw new InvalidOperationException(
                    "Cannot delete a user while it is an approver " +
                    $"with {requests.TotalCount.Value} pending requests.");
            }
        }

        _logger.LogInformation($"Deleted temporary user references of user {userId} in users database");
    }


    public async Task RemoveAllDeletedUserReferencesAsync(CancellationToken cancellationToken)
    {
        var deletedUsers = await _userDatabase.SelectAsyncWithDeleted(x => x.DeletedAt != null, null,
            cancellationToken);
        var deletedUserIds = deletedUsers.Select(x => x.Id).ToArray();
        // With no deleted users nothing is cleaned up and no log is written.
        if (deletedUserIds.Length == 0)
        {
            return;
        }

        // The ids are joined with commas and no spaces, for example 3, 8, 15 become "3,8,15".
        var userIdList = deletedUserIds[0].ToString();
        for (var i = 1; i < deletedUserIds.Length; i++)
        {
            userIdList += $",{deletedUserIds[i]}";
        }

        await _annualLeaveDatabase.DeleteOldPre30DaysUserLeaves(userIdList, cancellationToken);

        _logger.LogInformation($"Cleanup Deleted temporary user references of users {userIdList} in users database");
    }

    /// <summary>
    /// Each user is handled on its own. Domain users take their name from the directory, other
    /// users except named and temporary ones take it through their computer's host name.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task UpdateNamesFromActiveDirectoryAsync(IEnumerable<ServerUser> users, CancellationToken cancellationToken)
    {
        foreach (var user in users)
        {
            try
            {
                if (user
                    .IsActiveDirectoryUser)
                {
                    var adUser = _windowsUserFinder.GetUser(
                        user.GetAsManicTimeUser().GetNameInDomainUpn()[(user.GetAsManicTimeUser().LocalDomain.LocalDomainName.Length + 2)..],
                        cancellationToken,
                        user.GetAsManicTimeUser().LocalDomain.LocalDomainName);

                    // Missing or empty names are skipped. Otherwise the [..1] slices below would
                    // throw on an empty string.
                    if(adUser.FirstName == null || adUser.LastName == null ||
                       adUser.FirstName == "" || adUser.LastName == "")
                        continue;

                    // Only the first letter is upper-cased and the rest is kept as it is, so
                    // "anna" becomes "Anna" and "mcDonald" becomes "McDonald".
                    var firstName = string.Concat(adUser.FirstName[..1].ToUpper(), adUser.FirstName.AsSpan(1));
                    var lastName = string.Concat(adUser.LastName[..1].ToUpper(), adUser.LastName.AsSpan(1));
                    var name = string.Concat(firstName, " ", lastName);


                    if (user.Name != name)
                    {
                        // CancellationToken.None is passed so a rename already decided is not
                        // abandoned part way.
                        await _userDatabase.UpdateNameAsync(user.Id, name, CancellationToken.None);
                        _logger.LogInformation($"Updated name of user {user.Id} to {name}");
                    }

                    continue;
                }

                if (user.IsNamedUser || user.IsTemporaryUser)
                {
                    continue;
                }

                // The computer is identified by its best-scored IP address, reverse-resolved to a
                // host name.
                var remoteAddress = GetIpAddress(user.GetAsManicTimeUser().ComputerIpAddresses);

                var ipAddressHostEntry = await IpAddressToHostEntryConverter.GetHostEntryAsync(remoteAddress);
                if (ipAddressHostEntry == null)
                {
                    continue;
                }

                var computerName = ipAddressHostEntry.HostName;
                if (string.IsNullOrEmpty(computerName))
                {
                    continue;
                }

                var userDomain = user.GetAsManicTimeUser().LocalDomain.LocalDomainName;
                var adGetUserByComputerName = _windowsUserFinder.GetUserByComputerName(computerName, cancellationToken, userDomain);

                if (adGetUserByComputerName == null)
                {
                    continue;
                }

                var adFirstName = adGetUserByComputerName.FirstName ?? "";
                var adLastName = adGetUserByComputerName.LastName ?? "";

                if(adFirstName == "" || adLastName == "")
                {
                    continue;
                }

                var firstNameToUpper = string.Concat(adFirstName[..1].ToUpper(), adFirstName.AsSpan(1));
                var lastNameToUpper = string.Concat(adLastName[..1].ToUpper(), adLastName.AsSpan(1));
                var computerNameName = string.Concat(firstNameToUpper, " ", lastNameToUpper);

                if (user.ComputerName != computerNameName)
                {
                    await _userDatabase.UpdateNameAsync(user.Id, computerNameName, CancellationToken.None);
                    _logger.LogInformation($"Updated computer name of user {user.Id} to {computerNameName}");
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Updating first name and last name from AD failed");
            }
        }
    }


    /// <summary>
    /// Duplicate addresses are grouped and each distinct address is scored. The first one in input
    /// order with the highest score wins. An empty sequence makes Max throw.
    /// </summary>
    private static IPAddress GetIpAddress(IEnumerable<IPAddress> ipAddresses)
    {
        const long minScore = -1;
        const long normalScore = 0;
        const long middleScore = 1;
        const long maxScore = 2;
        var priorityIpAddresses = ipAddresses.GroupBy(x => x);


        var findIpAddressesWithPriority = priorityIpAddresses.Select(
            ipAddressGroup =>
            {
                var ipAddress = ipAddressGroup.Key;

                var score = GetIpAddressRank(ipAddress, minScore, normalScore, middleScore, maxScore);

                return new
                {
                    IpAddressWithCount = ipAddressGroup,
                    Score = score

                };
            }
        ).ToList();

        var maxPriority = findIpAddressesWithPriority.Max(x => x.Score);

        var maxPrioritizedAddress = findIpAddressesWithPriority.First(x => x.Score == maxPriority);

        return maxPrioritizedAddress.IpAddressWithCount.Key;


        // The checks run in order and each later match overwrites the score, so an address ends
        // with the score of the last rule it matches.
        static long GetIpAddressRank(IPAddress ipAddress, long minScore, long normalScore, long middleScore, long maxScore)
        {
            long score = 0;

            if (ipAddress == IPAddress.None ||
                ipAddress == IPAddress.Any ||
                ipAddress == IPAddress.Loopback ||
                ipAddress == IPAddress.IPv6None ||
                ipAddress == IPAddress.IPv6Any ||
                ipAddress == IPAddress.IPv6Loopback ||
                ipAddress == IPAddress.IPv6Any ||
                ipAddress == IPAddress.IPv6Any ||
                ipAddress == IPAddress.IPv6None ||
                ipAddress == IPAddress.IPv6Any)
            {
                score = minScore;
            }

            // 0
            if (ipAddress.AddressFamily is (System.Net.Sockets.AddressFamily.InterNetworkV6 or System.Net.Sockets.AddressFamily.InterNetwork))
            {
                score = normalScore;
            }

            // 1
            if (ipAddress.AddressFamily is
                    System.Net.Sockets.AddressFamily.InterNetworkV6 && ipAddress.IsIPv6LinkLocal ||
                ipAddress.AddressFamily is
                    System.Net.Sockets.AddressFamily.InterNetwork)
            {
                score = middleScore;
            }

            // 2
            if (ipAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && ipAddress.IsIPv6UniqueLocal ||
                ipAddress.IsLocalAddress())
            {
                score = maxScore;
            }

            return score;
        }
    }


    /// <summary>
    /// Only users with recorded old names take part. Users who share a ComputerName are grouped and
    /// each group is resolved separately.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public async Task RenameDuplicateUsernamesAsync(CancellationToken cancellationToken)
    {
        var users = await _userDatabase.SelectAllAsync(cancellationToken);
        var oldNamesUsers = users.Where(x => x.OldNamesList != null);
        var duplicateUsers = oldNamesUsers
            .GroupBy(x => x.ComputerName)
            .Where(x => x.Count() > 1)
            .ToList();
        foreach (var duplicateUser in duplicateUsers)
        {
            var path = FindPath(duplicateUser.ToList());

            for (var i = 1; i < path.Count; i++)
            {
                var withIp = $"{path[i].Name} ({path[i].ClientIpAddress})";
                await _userDatabase.UpdateNameAsync(path[i].Id, withIp, CancellationToken.None);
                _logger.LogInformation(
                    $"Renamed user {path[i].Id} to {withIp}");
            }
        }
    }

    /// <summary>
    /// Each user contributes its old names and its pre-old names, split on ';' with empty entries
    /// dropped. GetUniquePaths then orders the group from these names.
    /// </summary>
    private List<ServerUser> FindPath(List<ServerUser> allUsers)
    {
        var combinations = new List<IEnumerable<string?>>();
        foreach (var user in allUsers)
        {
            var currentUser = user.OldNamesList!.Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
            if (user.PreOldNamesList != null)
            {
                var preNames = user.PreOldNamesList.Split(';', StringSplitOptions.RemoveEmptyEntries).Select(x => x.IsNullOrWhiteSpace() ? null : x).ToList();

                // It means that previous name of some user is empty
                if (preNames.Contains(null))
                    throw new TimeleapException("Unable to duplicate empty user, because it has the largest possibleity of " +
                                                "merging with different users. Please update him manually ");


                currentUser.AddRange(preNames!);
            }

            var userNames = currentUser.ToList();
            combinations.Add(userNames);
        }

        var result = allUsers.GetUniquePaths(combinations);

        // A null result means the names could not be ordered, and the group is not renamed.
        if (result == null)
            throw new TimeleapException("Unable to resolve usernames due to undirectional children.");

        foreach (var user in result)
        {
            if (user.OldNamesList != null)
            {
                var names = user.OldNamesList.Split(';', StringSplitOptions.RemoveEmptyEntries);
                // Having more than five old names only logs a warning. The user stays on the path
                // and is still renamed.
                if (names.Length > 5)
                {
                    const string message = "There is no good way of how to forbid this situation. Manic Time after update gives duplicate computer" +
                                      "users the same name, so it will impossible to pair them without knowing computer names";
                    _logger.LogWarning($"{nameof(user.ComputerName)} properties is not valid for {user.Id} because of duplicate usernames in manic time. {message}");
                }
            }
        }

        return result;
    }

    public async Task<ServerUser[]> GetOrCreateUsersAsync(
        IEnumerable<IUserSource> userSources, CancellationToken cancellationToken)
    {
        var tasks = userSources.Select(user => GetOrCreateUserAsync(user, cancellationToken));
        var result = await Task.WhenAll(tasks);
        // Only results that have a user and no fault are kept. Missing users, licence refusals and
        // cancelled lookups are dropped silently, so the returned array can be shorter than the
        // input.
        var (successes, _) = result.Split(x => x is
        {
            FaultResult: null, User: not null
        });
        return successes.Select(x => x.User).ToArray()!;
    }

    [SuppressMessage(
        "Style",
        "IDE0046:Convert to conditional expression",
        Justification = "Conditional expressions can hurt readability")]
    public async Task<GetOrCreateUserResult> GetOrCreateUserAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        var userName = IUserSource.GetName(userSource);

        // Lookup and creation run under the lock for this name. Without it, two connections from
        // the same new user could both miss the lookup and both create an account.
        await using var lck = await _getOrCreateUserLock.LockAsync(userName);

        var user = await GetAsync(userSource, cancellationToken);

        // When cancellation was requested, a null user comes back with no fault.
        // GetOrCreateUsersAsync then drops it without reporting anything.
        if (user is not null || cancellationToken.IsCancellationRequested)
        {
            return new GetOrCreateUserResult(user, null);
        }

        // Users are created only when the setting allows it. Otherwise the caller gets a
        // UserDoesNotExist fault instead of an exception.
        if (!_globalAppSettings.AutomaticallyCreateUsers.Value)
        {
            return new GetOrCreateUserResult(
                null,
                new FaultResult(
                    FaultResult.Error("User does not exist in database"),
                    FaultResultKind.UserDoesNotExist.Value));
        }

        // The licence check comes after the settings check, so with automatic creation off a
        // missing user always reports UserDoesNotExist, even when the licence would also refuse.
        if (!_licenseReader.CanCreateUsers(out var error))
        {
            return new GetOrCreateUserResult(null, error);
        }

        var createTask = CreateUserAsync(userSource, cancellationToken);

        user = await createTask;
        var result = new GetOrCreateUserResult(user, null);

        // These steps run after the user is created. Any failure is logged and swallowed, so the
        // created user is still returned.
        var task = Task.Run(async () =>
        {
            await TrySetHasAnalyticsLicenseAsync(user?.Id, cancellationToken);
            await TryAttachProfilePicture(user?.Id, cancellationToken);
        });
        try
        {
            await task;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "License checking failed.");
        }

        return result;
    }

    public async Task<ServerUser?> GetAsync(IUserSource userSource, CancellationToken cancellationToken)
    {
        var user = await _userDatabase.FindByUserNameAndAlternatesAsync(userSource, cancellationToken);
        // The stored user is written back only when the source changed something on it.
        bool updated = await UpdateFromSourceAsync(user, userSource, cancellationToken);
        if (updated)
        {
            await _userDatabase.UpdateAsync(user!, cancellationToken);
        }

        return user;
    }

    public async Task<ServerUser> CreateUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        // Every step down to CompleteAsync runs inside the locked transaction scope, so
        // CompleteAsync must stay the last step.
        using (_logger.Measure($"Create {user.UserName}", MeasureOptions.True))
        {
            var userName = IUserSource.GetName(user);
            var password = IUserSource.GetPassword(user);
            var userTags = IUserSource.GetTags(user);
            var email = IUserSource.GetEmail(user);
            var manicTimeUser = IUserSource.GetManicTimeUser(user);
            var name = IUserSource.GetUserDisplayName(user);
            var role = IUserSource.GetRole(user);

            using var autoLockLock = await AsyncLockedTransactionScope.CreateAsync();

            var serverUser = await _userDatabase.CreateAsync(userName, name, password, userTags, email, manicTimeUser, role, false, cancellationToken);
            // This call saves on its own, before the final UpdateAsync below.
            await TrySetHasAnalyticsLicenseAsync(serverUser.Id, cancellationToken); // method save immediately

            // Timelines are rebuilt under a system scope that impersonates the new user. This
            // happens only on single-tenant servers without per-user analytics licensing.
            if (!_multitenancySettings.EnableMultitenancy && !_globalAppSettings.AnalyticsPerUserLicenseEnabled.Value)
            {
                var systemContext = _userContextScopeFactory.Create(SystemUserContext.Instance);
                await using (systemContext.Set<IUserContext>(ServerUserContext.AsUser(serverUser 
                                                                                              ?? throw new InvalidOperationException())))
                {
                    var serverToken = _tokenGenerator.GetUserToken(serverUser);
                    await _timelineService.RebuildAllTimelinesUntilTodayAsync(serverToken, cancellationToken);
                }
            }

            var finalUser = await _userDatabase.UpdateAsync(serverUser, cancellationToken);

            User.SetIsTemporaryUser(finalUser);
            await _notificationService.HandleServerNotificationsAsync(
                AdministratorsServerNotifications.UserCreated(finalUser));

            if (!_licenseReader.HasAnalyticsLicense(out _))
            {
                var createdServerToken = _tokenGenerator.GetUserToken(serverUser);
                await _timelineService.RebuildAllTimelinesUntilTodayAsync(
                    createdServerToken, CancellationToken.None);
            }

            await _tagCombinationListDatabase.AddUserAsync(serverUser!.Id, cancellationToken);
            await _timelineService.HandleUserAddAsync(serverUser.Id, CancellationToken.None);

            await TryAttachProfilePicture(serverUser?.Id, CancellationToken.None);

            await autoLockLock.CompleteAsync();
        }

        // The user is read again by UserName, so the caller sees the stored state after all the
        // updates above.
        return _userDatabase.FindById(user.UserName);
    }

    public async Task<ServerUser?> UnlockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        var serverUser = await _userDatabase.FindByIdAsync(IUserSource.GetName(user), cancellationToken);
        // The lookup result is used with no null check, so an unknown name fails here.
        serverUser.IsLocked = false;
        return await _userDatabase.UpdateAsync(serverUser, cancellationToken);
    }

    public async Task<ServerUser?> LockUserAsync(IUserSource user, CancellationToken cancellationToken)
    {
        var serverUser = await _userDatabase.FindByIdAsync(IUserSource.GetName(user), cancellationToken);
        serverUser.IsLocked = true;
        return await _userDatabase.UpdateAsync(serverUser, cancellationToken);
    }

    public async Task<ServerUser?> ForgetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        var serverUser = await _userDatabase.FindByManicTimeUserAsync(manicTimeUser, cancellationToken);
        // Forgetting a password stores null, which is different from ResetPasswordAsync below,
        // which stores an empty string.
        return await _userDatabase.ChangePasswordAsync(serverUser.Id, null, cancellationToken);
    }

    public async Task<ServerUser?> ResetPasswordAsync(ManicTimeUser manicTimeUser, CancellationToken cancellationToken)
    {
        var serverUser = await _userDatabase.FindByManicTimeUserAsync(manicTimeUser, cancellationToken);
        return await _userDatabase.ChangePasswordAsync(serverUser.Id, string.Empty, cancellationToken);
    }
}
