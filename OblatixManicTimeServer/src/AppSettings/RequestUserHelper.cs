using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.AppSettings;

/// <summary>
/// The signed-in user of the current request and their authorization token, as the sign-in put
/// them into the request's items. Outside a request there is no user and no operation.
/// </summary>
public class RequestUserHelper : IUserAccessor, IAuthorizationTokenAccessor
{
	private readonly IHttpContextAccessor _httpContextAccessor;

	public RequestUserHelper(IHttpContextAccessor httpContextAccessor)
	{
		_httpContextAccessor = httpContextAccessor;
	}

	public ServerUser User => (ServerUser)_httpContextAccessor.HttpContext?.Items[typeof(ServerUser)]!;

	public AuthorizationToken Token => _httpContextAccessor.HttpContext?.Items[typeof(AuthorizationToken)] as AuthorizationToken ?? AuthorizationToken.NotSet;
}
