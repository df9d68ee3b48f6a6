/*
 * Finds and creates each user's server tag timeline through ITimelineService. A timeline counts as
 * one when its schema is Tags and its environment is the server's. The module registers the
 * service as a single instance, so its create lock covers all requests at once.
 */
using Autofac;
using Oblatix.ManicTime.Shared.AsyncHelpers;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.ServerTagging;

/// <summary>Each user's server tag timeline: the user's one Tags timeline whose home is the server.</summary>
public class ServerTagTimelineService
{
	private readonly ITimelineService _timelineService;
	private readonly AsyncLock _createLock = new();

	public ServerTagTimelineService(ITimelineService timelineService)
	{
		_timelineService = timelineService;
	}

	public bool IsServerTagTimeline(Timeline timeline)
	{
		return timeline.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name && timeline.EnvironmentId == TimelineEnvironment.Server.EnvironmentId;
	}

	public async Task<Timeline?> GetServerTagTimelineAsync(int userId, CancellationToken cancellationToken)
	{
		// All timelines are loaded and the first match is taken. If a user had two, whichever the
		// service returns first is used.
		return (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false)).FirstOrDefault(t => t.OwnerId == userId && IsServerTagTimeline(t));
	}

	/// <summary>The user's server tag timeline, created with an empty change log when the user has none.</summary>
	public async Task<Timeline> EnsureServerTagTimelineCreatedForUserAsync(ServerUser user, CancellationToken cancellationToken)
	{
		// The look-up and the creation run under one lock, so concurrent sign-ins of the same user
		// create one timeline rather than two.
		using (await _createLock.LockAsync(cancellationToken).ConfigureAwait(false))
		{
			return await GetServerTagTimelineAsync(user.UserId, cancellationToken).ConfigureAwait(false)
				?? await _timelineService.CreateTimelineAsync(new Timeline { OwnerId = user.UserId, EnvironmentId = TimelineEnvironment.Server.EnvironmentId, Schema = ChangeLogSchemas.Tag }, cancellationToken).ConfigureAwait(false);
		}
	}
}

public class ServerTaggingModule : Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<ServerTagTimelineService>().SingleInstance();
	}
}
