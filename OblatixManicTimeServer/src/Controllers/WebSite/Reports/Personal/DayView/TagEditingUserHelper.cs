using Autofac;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.DayView;

/// <summary>
/// The user whose tags a request edits: the signed-in user, or another user when the signed-in
/// user may edit content (EditContent, the rule for other users' timelines).
/// </summary>
public class TagEditingUserHelper
{
	private readonly IUserAccessor _userAccessor;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly IUserDatabase _userDatabase;

	public TagEditingUserHelper(IUserAccessor userAccessor, IAuthorizationTokenAccessor authorizationTokenAccessor, IUserDatabase userDatabase)
	{
		_userAccessor = userAccessor;
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_userDatabase = userDatabase;
	}

	/// <summary>
	/// A null id is the signed-in user. Throws UnauthorizedAccessException without the right, and
	/// NotFoundException for an unknown user.
	/// </summary>
	public async Task<ServerUser> GetUserForTagEditingAsync(int? userId, CancellationToken cancellationToken)
	{
		var user = _userAccessor.User;
		if (userId == null || userId == user.UserId)
		{
			return user;
		}

		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditContent);
		return (await _userDatabase.GetUsersAsync(cancellationToken, userId.Value).ConfigureAwait(false)).SingleOrDefault()
		       ?? throw new NotFoundException($"User {userId} does not exist.");
	}
}

public class TagEditingUserHelperModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<TagEditingUserHelper>().InstancePerLifetimeScope();
	}
}
