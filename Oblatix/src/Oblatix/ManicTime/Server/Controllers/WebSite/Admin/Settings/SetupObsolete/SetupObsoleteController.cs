using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.DeploymentFile;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Logging;
using Oblatix.ManicTime.Shared.UserSettings.Dto;
using Oblatix.ManicTime.Shared.UserSettings.Dto.Common;
using Oblatix.ManicTime.Shared.Xml;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete
{
    /// <summary>
    /// Each of the three public actions first asserts Operation.CreateSetup on the caller's token
    /// and throws before doing any work if it is missing.
    /// </summary>
    [Route("ui-api/setup-obsolete")]
    public class SetupObsoleteController : Controller
    {
        /// <summary>
        /// Supplies the current request's token, used both to gate the actions and to check
        /// ModifyNotAllowed.
        /// </summary>
        private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        /// <summary>
        /// Source of the stored deployment file (via GetSnapshot) and of the updater that persists
        /// a new one.
        /// </summary>
        private readonly GlobalAppSettings _globalAppSettings;

        public SetupObsoleteController(IAuthorizationTokenAccessor authorizationTokenAccessor,
            GlobalAppSettings globalAppSettings)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _globalAppSettings = globalAppSettings;
        }

        [Authorize]
        [HttpGet]
        [Route("")]
        public object Get(CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            var deploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentFile();
            // No stored file yet is not an error: the action answers with null and skips
            // validation and conversion.
            if (deploymentFile == null)
                return null;
            DeploymentFileValidation.AssertNotNull(deploymentFile, true);

            return JsonDeploymentFile.CreateCyveTorSettingsFromJson(deploymentFile);
        }

        [Authorize]
        [HttpGet]
        [Route("checkUser")]
        public bool CheckUser(string clientUsername, string clientPassword, bool updateClientPassword)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            // A token authorized for ModifyNotAllowed gets true at once, without any domain
            // lookup.
            var isAuthorized = _authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed);
            if (isAuthorized)
                return true;

            try
            {
                if (string.IsNullOrEmpty(clientUsername))
                    return false;

                // The username must have exactly one backslash, as in "CORP\jdoe", which gives the
                // domain "CORP" and the account "jdoe". A name without a backslash, or with two,
                // falls through to false.
                var parts = clientUsername.Split('\\');

                if (parts.Length == 2)
                {
                    // When the client password is not being replaced, the posted password is
                    // ignored and the one already stored in the server settings is tested instead.
                    // That value is null if no file or no server section exists.
                    if (!updateClientPassword)
                    {
                        var deploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentFile();
                        if (deploymentFile != null)
                            DeploymentFileValidation.AssertNotNull(deploymentFile, false);
                        SettingsServer? settings = deploymentFile?.Server;
                        clientPassword = settings?.Password;
                    }

                    // The domain part names the directory that the credentials are checked
                    // against.
                    var context = new System.DirectoryServices.AccountManagement.PrincipalContext(
                        System.DirectoryServices.AccountManagement.ContextType.Domain, parts[0]);
                    try
                    {
                        return
                            context.ValidateCredentials(parts[1], clientPassword);
                    }
                    finally
                    {
                        // Disposed in finally so the directory connection is released even when
                        // validation throws.
                        context?.Dispose();
                    }
                }

                return false;
            }
            catch (Exception e)
            {
                // Lookup failures are logged and reported as a plain false, so the caller cannot
                // tell a bad password from an unreachable domain.
                ApplicationLog.WriteError(e);
                return false;
            }
        }

        [Authorize]
        [HttpPost]
        [Route("")]
        public async Task<object?> Post(string licenseType,
            string licenseName, string licenseKey,
            string serverUrl,
            bool publishTagTimeline, bool publishTagTimelineLegacy, bool publishComputerUsageTimeline,
            bool publishApplicationsTimeline, bool publishDocumentsTimeline, bool publishScreenshots,
            string loadTagsFromServerOption, string publishInterval, bool hideIcon,
            string password, bool allowUserSettingsEdit, bool allowUserOffTheRecord,
            string dataFolderOption, string dataFolder, bool checkForNewVersion,
            int awayWhenInactiveFor, bool showAwayView,
            bool enableScreenshots, bool trackPrivateBrowsing, bool trackingScheduleEnabled,
            string[]? trackingScheduleWeekdays, string? trackingScheduleFrom, string? trackingScheduleTo,
            string applicationTracking, string applicationsList, string webSiteTracking, string webSitesList,
            string logOnAs, string? clientUsername, string? clientPassword,
            bool updateClientPassword, bool updatePassword)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            var cyveTorSettings = new CyveTorSettings();
            var deploymentFile = new JsonDeploymentFile();

            // A custom folder is written only with a non-empty path; otherwise Paths keeps its
            // default.
            if (dataFolderOption == "custom" && !string.IsNullOrEmpty(dataFolder))
                deploymentFile.Paths = new PathsSettings
                {
                    DataDir = dataFolder,
                };

            if (hideIcon)
                deploymentFile.PrivacyAndNotifications.ShowTrayIcon = false;

            // The password is trimmed, so a whitespace-only value counts as none and Database is
            // left unset.
            if (!string.IsNullOrEmpty(password?.Trim()))
                deploymentFile.Database = new DatabaseSettings
                {
                    Password = password.Trim(),
                };

            deploymentFile.General.AllowEdit = allowUserSettingsEdit;

            deploymentFile.Tracking.AllowOffTheRecord = allowUserOffTheRecord;
            deploymentFile.Tracking.TrackPrivateBrowsing = trackPrivateBrowsing;
            deploymentFile.Tracking.AwayWhenInactiveFor = awayWhenInactiveFor;

            ParseJsonTrackingSchedule(deploymentFile, trackingScheduleEnabled, trackingScheduleWeekdays,
                trackingScheduleFrom, trackingScheduleTo);
            ParseJsonTrackingLists(deploymentFile, applicationTracking, applicationsList, webSiteTracking,
                webSitesList);

            deploymentFile.Screenshots.EnableScreenshots = enableScreenshots;
            // The away notification depends on the tray icon: with hideIcon true it is false
            // whatever showAwayView says.
            deploymentFile.PrivacyAndNotifications.ComingFromAwayNotification = !hideIcon && showAwayView;

            if (licenseType == "license")
            {
                // A full license needs both a non-blank name and key, stored trimmed as
                // "name\nkey". Any licenseType other than "license" or "trial" leaves License
                // unset.
                if (!string.IsNullOrEmpty(licenseKey?.Trim()) && !string.IsNullOrEmpty(licenseName?.Trim()))
                    deploymentFile.Licensing.License = $"{licenseName.Trim()}\n{licenseKey.Trim()}";
            }
            else
            {
                if (licenseType == "trial")
                    deploymentFile.Licensing.License = "trial";
            }

            cyveTorSettings.Upgrade = new CyveTorSettingsUpgrade
            {
                Check = checkForNewVersion,
            };
            deploymentFile.AutomaticVersionCheck.Enabled = checkForNewVersion;

            // Server settings, timelines included, are written only when a server URL is given; a
            // blank URL drops every publish option.
            if (!string.IsNullOrEmpty(serverUrl?.Trim()))
            {
                var settingsServer = new SettingsServer
                {
                    Url = serverUrl.Trim(),
                };
                var published = new List<SettingsServerTimelineDto>();
                if (publishTagTimeline)
                    published.Add(new SettingsServerTimelineDto
                    {
                        Home = publishTagTimelineLegacy ? null : "server",
                        SchemaName = "CyveTor/Tags",
                    });
                if (publishComputerUsageTimeline)
                    published.Add(new SettingsServerTimelineDto
                    {
                        Home = null,
                        SchemaName = "CyveTor/ComputerUsage",
                    });
                if (publishApplicationsTimeline)
                    published.Add(new SettingsServerTimelineDto
                    {
                        Home = null,
                        SchemaName = "CyveTor/Applications",
                    });
                if (publishDocumentsTimeline)
                    published.Add(new SettingsServerTimelineDto
                    {
                        Home = null,
                        SchemaName = "CyveTor/Documents",
                    });
                settingsServer.Timelines = published.ToArray();
                settingsServer.PublishScreenshots = publishScreenshots;
                // A non-numeric interval leaves SyncInterval at its default instead of failing the
                // request.
                if (int.TryParse(publishInterval, out var publishIntervalValue))
                    settingsServer.SyncInterval = publishIntervalValue;
                if (loadTagsFromServerOption != "skip")
                    settingsServer.ApproveTagsType = SettingsServer.ApprovedTagTypeMapper(loadTagsFromServerOption);
                // Only the username is trimmed; the password is stored exactly as posted.
                if (logOnAs == "custom" && !string.IsNullOrEmpty(clientUsername?.Trim()))
                {
                    settingsServer.Username = clientUsername.Trim();
                    settingsServer.Password = clientPassword;
                }

                deploymentFile.Server = settingsServer;
            }

            // CancellationToken.None is passed, so the save is not cancelled by the request token.
            var newDeploymentFile =
                await SaveSetupSettingsJsonAsync(deploymentFile, updatePassword, updateClientPassword,
                    CancellationToken.None);

            var serializer = new MemoryXmlSerializer<CyveTorSettings>();
            // The XML is built from the file returned by the save, so it includes the passwords
            // carried over from the stored settings.
            var xml = serializer.Serialize(JsonDeploymentFile.CreateCyveTorSettingsFromJson(newDeploymentFile),
                false, true, true);
            var memoryStream = new MemoryStream(new UTF8Encoding(true).GetBytes(xml));

            // Marks the response as an attachment, so a browser downloads it as
            // CyveTorSettings.xml.
            Response.Headers.Add("Content-Disposition", "attachment; filename=CyveTorSettings.xml");

            Response.ContentType = MediaTypes.ApplicationXml;

            return memoryStream;
        }

        private async Task<JsonDeploymentFile> SaveSetupSettingsJsonAsync(JsonDeploymentFile newDeploymentFile,
            bool updatePassword, bool updateClientPassword, CancellationToken cancellationToken)
        {
            // The stored file is read first so that its passwords can replace the posted ones
            // below.
            var deploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentFile();
            if (deploymentFile != null)
                DeploymentFileValidation.AssertNotNull(deploymentFile, false);

            // Unless the client password is being updated, the posted one is discarded. It becomes
            // null when there is no username, and otherwise the previously stored server password.
            if (!updateClientPassword)
                if (newDeploymentFile.Server != null)
                    newDeploymentFile.Server.Password = string.IsNullOrEmpty(newDeploymentFile.Server.Username)
                        ? null
                        : deploymentFile?.Server?.Password;

            // Without updatePassword, a non-empty posted database password stands for "keep the
            // old one" and is swapped for the stored value, which may be null. A blank field
            // leaves Database null, so no stored password is kept.
            if (!updatePassword)
                if (!string.IsNullOrEmpty(newDeploymentFile.Database?.Password))
                    newDeploymentFile.Database.Password = deploymentFile?.Database?.Password;

            DeploymentFileValidation.AssertNotNull(newDeploymentFile);

            // Persisting is skipped for tokens authorized for ModifyNotAllowed, but the new file
            // is still returned and downloaded. The updater scope is disposed only after
            // CommitAsync has finished.
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
                using (var global = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(cancellationToken).ConfigureAwait(false))
                {
                    global.SetDeploymentFile(newDeploymentFile);
                    await global.CommitAsync(cancellationToken).ConfigureAwait(false);
                }

            return newDeploymentFile;
        }

        /// <summary>
        /// A null list stays null. Empty lines are dropped by the split before Trim, so a line
        /// holding only spaces survives as an empty string.
        /// </summary>
        private string[]? SplitTrackingList(string list) =>
            list == null
                ? null
                : list.SplitIntoLines(StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();

        private void ParseJsonTrackingSchedule(JsonDeploymentFile deploymentFile, bool enabled,
            string[]? trackingScheduleWeekdays, string? trackingScheduleFrom,
            string? trackingScheduleTo)
        {
            // A disabled schedule, or a null weekday array, leaves Tracking.Schedule unset.
            if (!enabled || trackingScheduleWeekdays == null)
                return;

            // TimeSpan.Parse throws on a null or malformed time, so an enabled schedule needs both
            // bounds. For example, "8:30" parses and is written back as "08:30".
            var from = TimeSpan.Parse(trackingScheduleFrom);
            var to = TimeSpan.Parse(trackingScheduleTo);

            deploymentFile.Tracking.Schedule = new TrackingScheduleDto();
            // Each weekday string is parsed as an int and gets the same single window. For
            // example, ["1","2"] with 08:00–17:00 gives two Day entries, each holding one
            // "08:00"–"17:00" window.
            deploymentFile.Tracking.Schedule.Days = trackingScheduleWeekdays.Select(p => new Day(int.Parse(p),
                new[] { new TrackingEnabledDto($"{from:hh\\:mm}", $"{to:hh\\:mm}") })).ToArray();
        }

        private void ParseJsonTrackingLists(JsonDeploymentFile deploymentFile, string applicationTracking,
            string applicationsList, string webSiteTracking, string webSitesList)
        {
            // With both set to "all" no TrackingListsDto is created at all.
            if (applicationTracking == "all" && webSiteTracking == "all")
                return;

            deploymentFile.Tracking.TrackingLists = new TrackingListsDto
            {
                IncludeChildProcesses = false,
            };

            // "only" fills a whitelist and "except" a blacklist; any other value leaves that side
            // null. For example, applications "all" with websites "except" sets only
            // WebsiteBlacklist.
            if (applicationTracking == "only")
                deploymentFile.Tracking.TrackingLists.ProcessWhitelist = SplitTrackingList(applicationsList);
            else if (applicationTracking == "except")
                deploymentFile.Tracking.TrackingLists.ProcessBlacklist = SplitTrackingList(applicationsList);

            if (webSiteTracking == "only")
                deploymentFile.Tracking.TrackingLists.WebsiteWhitelist = SplitTrackingList(webSitesList);
            else if (webSiteTracking == "except")
                deploymentFile.Tracking.TrackingLists.WebsiteBlacklist = SplitTrackingList(webSitesList);
        }
    }
}
