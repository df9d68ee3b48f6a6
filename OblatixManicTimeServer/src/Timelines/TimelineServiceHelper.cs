using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Timelines;

public enum TimelineAccessType
{
	Read,
	EditContent
}

/// <summary>
/// Decides the signed-in user's access to a timeline: the owner may read and edit its content;
/// others may read with ViewTimelines and edit content with EditContent.
/// </summary>
public class TimelineServiceHelper
{
	private readonly IUserAccessor _userAccessor;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;

	public TimelineServiceHelper(IUserAccessor userAccessor, IAuthorizationTokenAccessor authorizationTokenAccessor)
	{
		_userAccessor = userAccessor;
		_authorizationTokenAccessor = authorizationTokenAccessor;
	}

	public Task<bool> HasAccessToTimelineAsync(Timeline timeline, TimelineEnvironment? timelineEnvironment, TimelineAccessType accessType, CancellationToken cancellationToken)
	{
		return HasAccessToTimelineAsync(timeline.OwnerId, timeline.GetDeviceDisplayName(timelineEnvironment), timeline.EnvironmentId, accessType, cancellationToken);
	}

	/// <summary>The device does not change the rules; it is taken for callers that have no Timeline.</summary>
	public Task<bool> HasAccessToTimelineAsync(int ownerId, string deviceDisplayName, string? environmentId, TimelineAccessType accessType, CancellationToken cancellationToken)
	{
		var operation = accessType == TimelineAccessType.Read ? Operation.ViewTimelines : Operation.EditContent;

		var token = _authorizationTokenAccessor.Token;
		return Task.FromResult(ownerId == _userAccessor.User.UserId || token.IsAuthorized(operation));
	}

	/// <summary>Throws UnauthorizedAccessException (403) without that access.</summary>
	public async Task AssertAccessToTimelineAsync(Timeline timeline, TimelineEnvironment? timelineEnvironment, TimelineAccessType accessType, CancellationToken cancellationToken)
	{
		if (!await HasAccessToTimelineAsync(timeline, timelineEnvironment, accessType, cancellationToken).ConfigureAwait(false))
		{
			throw new UnauthorizedAccessException($"No {accessType} access to timeline {timeline.TimelineKey}.");
		}
	}
}
