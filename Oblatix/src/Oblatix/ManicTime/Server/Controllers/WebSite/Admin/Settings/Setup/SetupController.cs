using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Oblatix.ManicTime.Server.ClientSettings.Dto;
using Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Http;
using Oblatix.ManicTime.Shared.Users;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using ClientValidStatus = Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.SetupObsolete.ClientValidStatus;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.Setup
{
    [Route("ui-api/setup")]
    public class SetupController : Controller
    {
        readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
        readonly GlobalAppSettings _globalAppSettings;
        readonly IUserDatabase _userDatabase;
        readonly ILogger<SetupController> _logger;

        public SetupController(
            IAuthorizationTokenAccessor authorizationTokenAccessor,
            GlobalAppSettings globalAppSettings,
            IUserDatabase userDatabase,
            ILogger<SetupController> logger)
        {
            _authorizationTokenAccessor = authorizationTokenAccessor;
            _globalAppSettings = globalAppSettings;
            _userDatabase = userDatabase;
            _logger = logger;
        }

        [Authorize]
        [HttpGet]
        [Route("")]
        public DeploymentFileDto Get()
        {
            // The CreateSetup check comes before the stored settings are read.
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
            
            var file = _globalAppSettings.GetSnapshot().GetDeploymentContent();
            file.SucceedIfNonNull(exceptUnauthorizedForModifyFile: true);
            return file;
        }

        [Authorize]
        [HttpGet]
        [Route("checkUser")]
        public async Task<object> CheckUser(
            string clientUsername,
            string clientPassword,
            bool updateClientPassword,
            CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);

            // With ModifyNotAllowed the credentials are not looked at; Post also skips saving for
            // such a token.
            if (_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
                return ClientValidStatus.Success;
            
            try
            {
                if (string.IsNullOrEmpty(clientUsername))
                    return ClientValidStatus.Invalid;

                var settingsSnapshot = _globalAppSettings.GetSnapshot();
                if (settingsSnapshot.AuthenticationType() == "ManicTime")
                {
                    var manicTimeUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All
                        .WithUserTypeAndKey("ManicTime", clientUsername.ToLower()), cancellationToken);

                    if (!manicTimeUsers.Any())
                        return ClientValidStatus.Invalid;

                    // Several matches can share one key. SingleOrDefault keeps the one unlocked
                    // user, so one locked and one unlocked gives Success, and all locked gives
                    // Locked. Two unlocked users make SingleOrDefault throw, which the catch below
                    // turns into Invalid.
                    var existingUser = manicTimeUsers.SingleOrDefault(a => a.LockSecret == null);
                    return existingUser != null
                        ? ClientValidStatus.Success
                        : ClientValidStatus.Locked;
                }

                // "CORP\alice" splits into ["CORP", "alice"] and goes on. "alice" (length 1) and
                // "a\b\c" (length 3) return Invalid.
                var data = clientUsername.Split('\\');
                if (data.Length != 2)
                    return ClientValidStatus.Invalid;

                // When the form keeps the existing password, the one in the stored file's Server
                // section is used. A missing file or section leaves it null.
                if (!updateClientPassword)
                {
                    var deploymentFile = settingsSnapshot.GetDeploymentContent();
                    deploymentFile.SucceedIfNonNull(exceptUnauthorizedForModifyFile: false);
                    clientPassword = deploymentFile?.Server?.Password;
                }

                return CheckWindowsUser(data[0], data[1], clientPassword)
                    ? ClientValidStatus.Success
                    : ClientValidStatus.Invalid;
            }
            catch (Exception e)
            {
                // Every failure in the lookups is logged and reported as Invalid rather than
                // passed to the caller.
                _logger.LogError(e, "Error checking user {user}", clientUsername);
                return ClientValidStatus.Invalid;
            }
        }

        /// <summary>
        /// The attribute marks the method as Windows-only for the platform analyzer, since
        /// PrincipalContext is a Windows API.
        /// </summary>
        [System.Runtime.Versioning.SupportedOSPlatform("windows")]
        bool CheckWindowsUser(string domain, string username, string password)
        {
            // A domain equal to this computer's name means a local account, so the local machine
            // store is used; any other name is treated as a domain.
            var contextType = domain.EqualsIgnoringCase(Environment.MachineName)
                ? System.DirectoryServices.AccountManagement.ContextType.Machine
                : System.DirectoryServices.AccountManagement.ContextType.Domain;

            try
            {
                // The using declaration disposes the context when the try block ends, on success
                // or on throw.
                using var context = new System.DirectoryServices.AccountManagement.PrincipalContext(contextType, domain);
                return context.ValidateCredentials(username, password);
            }
            catch (Exception e)
            {
                // Errors such as an unreachable domain become false, which CheckUser maps to
                // Invalid.
                _logger.LogError(e, "Error checking Windows user {user}", username);
                return false;
            }
        }

        [Authorize]
        [HttpPost]
        [Route("")]
        public async Task<object> Post(
            [FromForm] SetupPostViewModel model,
            CancellationToken cancellationToken)
        {
            _authorizationTokenAccessor.Token.AssertAuthorized(Operation.CreateSetup);
            // Starts empty, so sections the form does not fill stay null and are left out of the
            // JSON at the end.
            var deploymentFile = new DeploymentFileDto();

            // A data folder is written only when the "custom" option is chosen and a folder is
            // given; otherwise Paths stays unset.
            if (model.DataFolderOption == "custom")
            {
                if (!string.IsNullOrEmpty(model.DataFolder))
                {
                    deploymentFile.Paths = new ClientSettingsPathsDto
                    {
                        DataDir = model.DataFolder
                    };
                }
            }

            // A whitespace-only URL counts as empty, so no Server section is produced.
            if (!string.IsNullOrEmpty(model.ServerUrl?.Trim()))
            {
                var server = new ClientSettingsServerDto();
                server.Url = model.ServerUrl.Trim();
                // ManicTime authentication stores the username with the access token of the
                // matching unlocked user, and no password. Other types store username and
                // password.
                if (_globalAppSettings.GetSnapshot().AuthenticationType() == "ManicTime")
                {
                    if (!string.IsNullOrEmpty(model.ClientUsername?.Trim()))
                    {
                        server.Username = model.ClientUsername.Trim();
                        // This lookup and the later save use CancellationToken.None, so they
                        // continue even if the request is cancelled.
                        var existingUsers = await _userDatabase.GetAsync(UserDatabaseQuery.All
                            .WithUserTypeAndKey("ManicTime", server.Username.ToLower()), CancellationToken.None);
                        var existingUser = existingUsers.SingleOrDefault(a => a.LockSecret == null);
                        // Null when no unlocked user matches, so the file then carries a username
                        // without a token.
                        server.AccessToken = existingUser?.Token;
                    }
                }
                else
                {
                    if (!string.IsNullOrEmpty(model.ClientUsername?.Trim()))
                    {
                        server.Username = model.ClientUsername.Trim();
                        
                        if (!string.IsNullOrEmpty(server.Username))
                        {
                            // As in CheckUser, the submitted password is used only when the form
                            // asks to update it; otherwise the stored one is carried over.
                            if (model.UpdateClientPassword)
                            {
                                server.Password = model.ClientPassword;
                            }
                            else
                            {
                                var existingDeploymentFile = _globalAppSettings.GetSnapshot().GetDeploymentContent();
                                existingDeploymentFile.SucceedIfNonNull(exceptUnauthorizedForModifyFile: false);
                                server.Password = existingDeploymentFile?.Server?.Password;
                            }
                        }
                        else
                        {
                            server.Password = null;
                        }
                    }
                }
                
                deploymentFile.Server = server;
            }
            
            deploymentFile.SucceedIfNonNull();
            // Set after all sections are filled and before saving, so the stored copy and the
            // download both carry it.
            deploymentFile._override = "forbid";
            
            // The file is returned to the caller either way; only storing depends on
            // ModifyNotAllowed.
            if (!_authorizationTokenAccessor.Token.IsAuthorized(Operation.ModifyNotAllowed))
            {
                // SetDeploymentContent is followed by CommitAsync inside the updater's lifetime;
                // the updater is disposed when the block ends.
                using var globalAppSettingsUpdater = await _globalAppSettings.GetUpdaterForGlobalScopeAsync(CancellationToken.None);
                globalAppSettingsUpdater.SetDeploymentContent(deploymentFile);
                await globalAppSettingsUpdater.CommitAsync(CancellationToken.None);
            }

            Response.ContentType = MediaTypes.ApplicationJson;
            // The attachment header makes browsers save the response as
            // ManicTimeTrackerSettings.json instead of showing it.
            Response.Headers.Add("Content-Disposition", "attachment; filename=ManicTimeTrackerSettings.json");

            // camelCase names, indentation, and omitted nulls. A request with only a server URL
            // therefore yields a server object holding just its url, and no paths section.
            return Json(
                deploymentFile,
                new JsonSerializerSettings
                {
                    ContractResolver = new CamelCasePropertyNamesContractResolver(),
                    Formatting = Formatting.Indented,
                    NullValueHandling = NullValueHandling.Ignore
                });
        }
    }
}
