using Autofac;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.ServerTagging;

/// <summary>
/// A user's auto tag timeline: the timeline of the AutoTags schema whose properties hold the
/// user's auto tag settings; the server makes its activities from the user's other timelines.
/// </summary>
public class ServerAutoTagTimelineService
{
	private readonly ITimelineService _timelineService;
	private readonly IUserAccessor _userAccessor;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

	public ServerAutoTagTimelineService(ITimelineService timelineService, IUserAccessor userAccessor, IAuthorizationTokenAccessor authorizationTokenAccessor)
	{
		_timelineService = timelineService;
		_userAccessor = userAccessor;
		_authorizationTokenAccessor = authorizationTokenAccessor;
	}

	/// <summary>
	/// Null when the user has none; throws UnauthorizedAccessException when the signed-in user is
	/// another user who may not perform the operation.
	/// </summary>
	public async Task<Timeline?> GetAutoTagTimelineAsync(int userId, Operation operation, CancellationToken cancellationToken)
	{
		if (userId != _userAccessor.User.UserId)
		{
			_authorizationTokenAccessor.Token.AssertAuthorized(operation);
		}

		return (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
			.FirstOrDefault(t => t.OwnerId == userId && t.Schema.Type.Name == ChangeLogSchemas.AutoTag.Type.Name);
	}

	public Task<Timeline> CreateServerAutoTagTimelineAsync(ServerUser user, SystemEnvironment systemEnvironment, TimelineProperty[] properties,
		CancellationToken cancellationToken)
	{
		return _timelineService.CreateTimelineAsync(new Timeline
		{
			OwnerId = user.UserId,
			EnvironmentId = systemEnvironment.EnvironmentId,
			Schema = ChangeLogSchemas.AutoTag,
			Properties = properties.ToDictionary(p => p.Name)
		}, cancellationToken);
	}
}

public class ServerAutoTagTimelineModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<ServerAutoTagTimelineService>().InstancePerLifetimeScope();
	}
}
