/*
 * Returns the global e-mail settings to a caller holding the EditSettings right, built from the
 * current settings snapshot.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Settings;

[Route("ui-api/settings/email")]
public class EmailSettingsController : Controller
{
	[Authorize]
	[HttpGet]
	public EmailSettings Get([FromServices] IAuthorizationTokenAccessor authorizationTokenAccessor, [FromServices] GlobalAppSettings globalAppSettings)
	{
		// Checked before the snapshot is read.
		authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);
		return new EmailSettings(globalAppSettings.GetSnapshot());
	}
}
