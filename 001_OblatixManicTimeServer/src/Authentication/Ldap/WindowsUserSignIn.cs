using Oblatix.ManicTime.Server.Users;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Authentication.Ldap;

/// <summary>
/// Signs in users of the Windows authentication type: the account is looked up in the directory by
/// its security id, its user found or created (archived without a free seat), and its names taken
/// over from the directory.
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
}
