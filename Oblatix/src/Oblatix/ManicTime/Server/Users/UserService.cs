/*
 * Holds the dependencies that every part of the partial UserService class works with: the
 * constructor stores each injected service in a readonly field, and the other parts use those
 * fields for user lookups, saves, licence checks and reference removal. The licence reader is
 * resolved from the service provider, so the constructor takes no LicenseReader parameter. Fields
 * are set once and never replaced, so every call on one instance shares the same databases,
 * settings store and per-key user lock.
 */
namespace Oblatix.ManicTime.Server.Users;

using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Runtime.Versioning;
using Shared.AppSettings;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Shared.AsyncHelpers;
using Shared.Database.Services;
using Scheduling;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.LeaveOfAbsence.AllowedLeaves;
using Oblatix.ManicTime.Server.Notifications;
using Security;
using Security.ServerRoles;
using Shared.Timelines;
using Shared.Users;
using System.Runtime.InteropServices;
using Plugins.TagCombinationsStore;
using Screenshots;
using Shared.Extensions;
using Shared.Multitenancy;
using Shared.Teams;


public partial class UserService : IUserService
{
    /// <summary>
    /// The user store behind every query and save. GetOrCreateUserAsync, CanUserBeCreatedAsync and
    /// RemoveAllUserReferencesAsync all read it, and the user record is deleted from it last.
    /// </summary>
    private readonly IUserDatabase _userDatabase;
    private readonly Security.ServerRoles.ServerRoleDatabase _serverRoleDatabase;
    private readonly TeamDatabase _teamDatabase;
    private readonly LeaveService _leaveService;
    private readonly LeaveTypeDatabase _leaveTypeDatabase;
    private readonly IWindowsUserFinder _windowsUserFinder;
    private readonly ITimelineService _timelineService;
    private readonly PasswordHasher _passwordHasher;
    private readonly ScreenshotsDiagnosticsService _screenshotsDiagnosticsService;
    /// <summary>
    /// Read for the authentication type when allowed operations are built. It is also updated in
    /// the user's own scope when that user's references are removed.
    /// </summary>
    private readonly GlobalAppSettings _globalAppSettings;
    private readonly ILogger<UserService> _logger;
    private readonly TokenGenerator _tokenGenerator;
    private readonly IUserContextScopeFactory _userContextScopeFactory;
    private readonly IMultitenancySettings _multitenancySettings;
    private readonly NotificationService _notificationService;
    private readonly TagCombinationListDatabase _tagCombinationListDatabase;
    private readonly AnnualLeaveDatabase _annualLeaveDatabase;
    /// <summary>
    /// Supplies the stored licence whose AccountCount caps active users in CanUserBeCreatedAsync;
    /// when no licence is stored, the cap is one.
    /// </summary>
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


    /// <summary>
    /// The other parts of the class use these parameters, except IServiceProvider, which serves
    /// only to resolve the licence reader here.
    /// </summary>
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
        // Assignment order has no effect, since no field is read inside the constructor.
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
}
