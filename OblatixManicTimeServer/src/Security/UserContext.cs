using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Multitenancy;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Security;

/// <summary>
/// A user on whose behalf code runs, with the operations granted and the settings scopes read.
/// </summary>
public record UserContext(ServerUser User, AuthorizationToken AuthorizationToken, SettingsScope[] SettingsScopes);

public interface IUserContextScopeFactory
{
	/// <summary>
	/// Runs the current async flow as the context's user, its tenant, until the scope is disposed.
	/// </summary>
	IDisposable Create(UserContext userContext);
}

public class UserContextScopeFactory : IUserContextScopeFactory
{
	public IDisposable Create(UserContext userContext) => TenantAccessor.Set(new Tenant(userContext.User.UserId));
}
