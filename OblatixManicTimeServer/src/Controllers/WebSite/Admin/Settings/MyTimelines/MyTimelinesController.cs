/*
 * Backs the administrator's timelines page. Get builds one row per timeline of every user, with
 * the owner's username, the device and the flags that say whether it may be deleted or merged.
 * Delete and Merge first fetch that same row, so they follow the same rules and the same
 * EditSettings check. Merge hands the work to the long-running task runner and answers 202 at
 * once. The work runs in a child of the root scope into which the caller's authorization token is
 * registered.
 */
using Autofac;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.MyTimelines;

/// <summary>
/// The administrator's timelines page: every user's timelines, deleting one and merging a tag
/// timeline into its owner's server tag timeline in the background.
/// </summary>
[Authorize]
[Route("ui-api/admin/timelines")]
public class MyTimelinesController : Controller
{
	private readonly ITimelineService _timelineService;
	private readonly IUserDatabase _userDatabase;
	private readonly ServerTagTimelineService _serverTagTimelineService;
	private readonly TimelineEnvironmentDatabase _timelineEnvironmentDatabase;
	private readonly IAuthorizationTokenAccessor _authorizationTokenAccessor;
	private readonly IUserAccessor _userAccessor;
	private readonly LongRunningTaskRunner _longRunningTaskRunner;
	private readonly BackgroundScope _backgroundScope;

	public MyTimelinesController(ITimelineService timelineService, IUserDatabase userDatabase, ServerTagTimelineService serverTagTimelineService,
		TimelineEnvironmentDatabase timelineEnvironmentDatabase, IAuthorizationTokenAccessor authorizationTokenAccessor, IUserAccessor userAccessor,
		LongRunningTaskRunner longRunningTaskRunner, BackgroundScope backgroundScope)
	{
		_timelineService = timelineService;
		_userDatabase = userDatabase;
		_serverTagTimelineService = serverTagTimelineService;
		_timelineEnvironmentDatabase = timelineEnvironmentDatabase;
		_authorizationTokenAccessor = authorizationTokenAccessor;
		_userAccessor = userAccessor;
		_longRunningTaskRunner = longRunningTaskRunner;
		_backgroundScope = backgroundScope;
	}

	[HttpGet]
	public async Task<TimelineViewModel[]> Get(CancellationToken cancellationToken)
	{
		// Delete and Merge reach this check too, because both go through GetRowAsync, which calls
		// Get.
		_authorizationTokenAccessor.Token.AssertAuthorized(Operation.EditSettings);
		// A timeline whose owner id is missing from the returned users gets a null Username
		// through GetValueOrDefault.
		var users = (await _userDatabase.GetAllUsersAsync(cancellationToken).ConfigureAwait(false)).ToDictionary(u => u.UserId);
		var rows = new List<TimelineViewModel>();
		// The device's environment is looked up separately for each timeline.
		foreach (var timeline in await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
		{
			// Server tag timelines can be neither deleted nor merged, and only timelines of the
			// tag schema can be merged. The display name falls back to the schema type name, and a
			// timeline with no changes shows change id 0.
			var isServerTagTimeline = _serverTagTimelineService.IsServerTagTimeline(timeline);
			rows.Add(new TimelineViewModel
			{
				Username = users.GetValueOrDefault(timeline.OwnerId)?.Username,
				TimelineKey = timeline.TimelineKey,
				SchemaName = timeline.Schema.Type.Name,
				DisplayName = timeline.Properties.GetValueOrDefault("displayName")?.Value ?? timeline.Schema.Type.Name,
				UpdatedUtcTime = timeline.UpdatedUtcTime,
				CurrentChangeId = (int)(timeline.GetLastChangeId()?.Sequence ?? 0),
				Version = timeline.Schema.Type.Version,
				DeviceDisplayName = timeline.GetDeviceDisplayName(await _timelineEnvironmentDatabase.GetAsync(timeline.EnvironmentId, cancellationToken).ConfigureAwait(false)),
				CanDelete = !isServerTagTimeline,
				CanMerge = !isServerTagTimeline && timeline.Schema.Type.Name == ChangeLogSchemas.Tag.Type.Name
			});
		}

		return rows.ToArray();
	}

	[HttpDelete("{timelineKey}")]
	public async Task Delete(string timelineKey, CancellationToken cancellationToken)
	{
		// An unknown key throws NotFoundException in GetRowAsync before CanDelete is checked.
		if (!(await GetRowAsync(timelineKey, cancellationToken).ConfigureAwait(false)).CanDelete)
			throw new OperationValidationException($"Timeline {timelineKey} cannot be deleted.");
		await _timelineService.DeleteTimelineAsync(timelineKey, "Deleted by the administrator", cancellationToken: cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Starts the merge and returns at once; its progress reaches the administrator as notifications
	/// under the key "MergeTimeline/{timelineKey}". The merge runs in a scope of its own, since it
	/// outlives the request.
	/// </summary>
	[HttpPost("{timelineKey}/merge")]
	public async Task<IActionResult> Merge(string timelineKey, CancellationToken cancellationToken)
	{
		if (!(await GetRowAsync(timelineKey, cancellationToken).ConfigureAwait(false)).CanMerge)
			throw new OperationValidationException($"Timeline {timelineKey} cannot be merged.");
		// The token is read now, while the request is still there; the lambda runs later.
		var token = _authorizationTokenAccessor.Token;
		// The notification key is "MergeTimeline/" plus the timeline key, with timelineKey passed
		// as a parameter to the in-progress, success and error texts.
		_longRunningTaskRunner.StartAndForget(_userAccessor.User.UserId, "MergeTimeline/" + timelineKey, "notifications.mergeTimeline.inProgress",
			"notifications.mergeTimeline.success", "notifications.mergeTimeline.error", new Dictionary<string, string> { ["timelineKey"] = timelineKey },
			async () =>
			{
				// Services resolved in this scope that take IAuthorizationTokenAccessor get the
				// requester's token. With await using, the scope is disposed when the merge ends.
				await using var scope = _backgroundScope.Scope.BeginLifetimeScope(b => b.RegisterInstance(new TokenAccessor(token)).As<IAuthorizationTokenAccessor>());
				// CancellationToken.None is passed instead of the request's token, so the end or
				// abort of the request does not cancel the merge.
				await scope.Resolve<MyTimelinesControllerService>().MergeTimelineIntoServerTagTimelineAsync(timelineKey, CancellationToken.None).ConfigureAwait(false);
			});
		return Accepted();
	}

	private async Task<TimelineViewModel> GetRowAsync(string timelineKey, CancellationToken cancellationToken)
	{
		// Each check rebuilds the whole list of rows. SingleOrDefault would throw if two rows
		// shared a key.
		return (await Get(cancellationToken).ConfigureAwait(false)).SingleOrDefault(r => r.TimelineKey == timelineKey)
			?? throw new NotFoundException($"Timeline {timelineKey} not found.");
	}

	/// <summary>
	/// Only holds a fixed token, so a background scope can hand it out without a request.
	/// </summary>
	private record TokenAccessor(AuthorizationToken Token) : IAuthorizationTokenAccessor;
}

/// <summary>
/// The root scope of the container, for work that outlives the request that started it.
/// </summary>
public class BackgroundScope
{
	/// <summary>
	/// Registered as a single instance, so Autofac resolves it from the root scope and the injected
	/// scope is the root container.
	/// </summary>
	public BackgroundScope(ILifetimeScope scope) => Scope = scope;

	public ILifetimeScope Scope { get; }
}

public class MyTimelinesControllerModule : Autofac.Module
{
	/// <summary>
	/// Single instance, so every request gets the same root scope.
	/// </summary>
	protected override void Load(ContainerBuilder builder) => builder.RegisterType<BackgroundScope>().SingleInstance();
}
