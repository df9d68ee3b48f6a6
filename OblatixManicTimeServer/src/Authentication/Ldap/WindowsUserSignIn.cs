using System.Security.Claims;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.Ldap;

/// <summary>
/// Signs in users of the Windows authentication type: the account is looked up in the directory by
/// its security id, its user found or created (archived without a free seat), and its names taken
/// over from the directory. Under the Windows authentication type, Negotiate hands it the accounts
/// it signs in.
/// </summary>
public class WindowsUserSignIn
{
	private readonly IWindowsUserFinder _windowsUserFinder;
	private readonly IUserService _userService;

	public WindowsUserSignIn(IWindowsUserFinder windowsUserFinder, IUserService userService)
	{
		_windowsUserFinder = windowsUserFinder;
		_userService = userService;
	}

	public async Task<ServerUser?> SignInAsync(string securityId, CancellationToken cancellationToken)
	{
		var windowsUser = _windowsUserFinder.FindBySecurityId(securityId);
		if (windowsUser == null)
			return null;
		var user = (await _userService.GetOrCreateUserAsync(windowsUser, cancellationToken).ConfigureAwait(false)).User!;
		await _userService.UpdateNameFromActiveDirectoryAsync(user, cancellationToken).ConfigureAwait(false);
		return await _userService.GetAsync(windowsUser, cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// A request that Negotiate signed in: its Windows account, by its security id, signs in as its
	/// user, kept in the request as a ManicTime user is.
	/// </summary>
	public static async Task OnNegotiateAuthenticatedAsync(AuthenticatedContext context)
	{
		var securityId = context.Principal?.FindFirst(ClaimTypes.PrimarySid)?.Value;
		var user = securityId == null ? null : await context.HttpContext.RequestServices.GetRequiredService<WindowsUserSignIn>()
			.SignInAsync(securityId, context.HttpContext.RequestAborted).ConfigureAwait(false);
		var principal = await ManicTimeAuthenticationHandler.SignInAsync(context.HttpContext, user, context.Scheme.Name).ConfigureAwait(false);
		if (principal == null)
			context.Fail("Invalid Windows account.");
		else
			context.Principal = principal;
	}
}
