using System.DirectoryServices.AccountManagement;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Users;

public interface IWindowsUserFinder
{
	WindowsUser? Find(string username);

	WindowsUser? FindBySecurityId(string securityId);
}

/// <summary>
/// A Windows account; its key is the security id.
/// </summary>
public record WindowsUser(string UserKey, string? Username, string? DisplayName) : IUserSource
{
	public string UserType => "Windows";

	public Task<UserDetails> GetUserDetailsAsync(TimeSpan timeout, CancellationToken cancellationToken) => Task.FromResult(new UserDetails(DisplayName));
}

/// <summary>
/// Looks accounts up in the domain, or on this machine when it is in no domain. Directory services
/// only answer on Windows; elsewhere nobody is found.
/// </summary>
public class WindowsUserFinder : IWindowsUserFinder
{
	public WindowsUser? Find(string username) => FindBy(IdentityType.SamAccountName, username);

	public WindowsUser? FindBySecurityId(string securityId) => FindBy(IdentityType.Sid, securityId);

	private static WindowsUser? FindBy(IdentityType identityType, string value)
	{
		if (!OperatingSystem.IsWindows())
			return null;
		foreach (var contextType in new[] { ContextType.Domain, ContextType.Machine })
		{
			try
			{
				using var context = new PrincipalContext(contextType);
				using var principal = UserPrincipal.FindByIdentity(context, identityType, value);
				if (principal != null)
					return new WindowsUser(principal.Sid.Value, principal.SamAccountName, principal.DisplayName);
			}
			catch (PrincipalServerDownException)
			{
			}
		}

		return null;
	}
}
