/*
 * Lists the signed-in user's timelines. It reads every timeline from the timeline service and
 * keeps those whose owner id is the user's. Each row carries the timeline's key, its schema name
 * and the user's names.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Controllers.Api.V3;

/// <summary>The signed-in user's timelines, so a client learns their keys.</summary>
[Route("api/timelines")]
[Authorize]
public class V3TimelinesController : Controller
{
	private readonly ITimelineService _timelineService;
	private readonly IUserAccessor _userAccessor;

	public V3TimelinesController(ITimelineService timelineService, IUserAccessor userAccessor)
	{
		_timelineService = timelineService;
		_userAccessor = userAccessor;
	}

	[HttpGet]
	public async Task<object> Get(CancellationToken cancellationToken)
	{
		// The user is read once, so every row carries the same owner names.
		var user = _userAccessor.User;
		// Filtering happens after every timeline has been loaded.
		return (await _timelineService.GetTimelinesAsync(cancellationToken).ConfigureAwait(false))
			.Where(t => t.OwnerId == user.UserId)
			.Select(t => new { t.TimelineKey, SchemaName = t.Schema.Type.Name, Owner = new { user.Username, user.DisplayName } })
			.ToArray();
	}
}
