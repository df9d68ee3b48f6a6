using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.LegacyTimelines;
using Oblatix.ManicTime.Server.Resources;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Controllers.Api;

/// <summary>
/// The legacy publish endpoint: the signed-in user publishes folders, groups, group lists and
/// activities into their timeline of that key, which the first publish creates.
/// </summary>
[Route("api/timelines/{timelineKey}/activityupdates")]
[Authorize]
public class LegacyTimelinesController : Controller
{
	private readonly LegacyTimelinePublisher _publisher;
	private readonly IUserAccessor _userAccessor;

	public LegacyTimelinesController(LegacyTimelinePublisher publisher, IUserAccessor userAccessor)
	{
		_publisher = publisher;
		_userAccessor = userAccessor;
	}

	[HttpPost]
	public async Task<object> Publish(string timelineKey, [FromBody] ActivityUpdatesResource updates, CancellationToken cancellationToken)
	{
		var timeline = await _publisher.PublishAsync(_userAccessor.User.UserId, timelineKey, updates, cancellationToken).ConfigureAwait(false);

		return new { timeline.TimelineKey, SchemaName = timeline.Schema.Type.Name, LastChangeId = timeline.GetLastChangeId()?.Format() };
	}
}
