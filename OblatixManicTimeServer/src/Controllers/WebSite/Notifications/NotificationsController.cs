/*
 * Lists and deletes notifications for the signed-in user; each call passes the user id from
 * IUserAccessor along with the request, rather than taking a user from the request.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Oblatix.ManicTime.Server.Notifications;
using Oblatix.ManicTime.Server.Security;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Notifications;

/// <summary>
/// The signed-in user's own notifications.
/// </summary>
[Authorize]
[Route("ui-api/notifications")]
public class NotificationsController : Controller
{
	private readonly NotificationService _notificationService;
	private readonly IUserAccessor _userAccessor;

	public NotificationsController(NotificationService notificationService, IUserAccessor userAccessor)
	{
		_notificationService = notificationService;
		_userAccessor = userAccessor;
	}

	[HttpGet]
	public Task<Notification[]> Get(CancellationToken cancellationToken)
	{
		return _notificationService.GetAllAsync(_userAccessor.User.UserId, cancellationToken);
	}

	/// <summary>
	/// ids bind from repeated query keys, e.g. ?ids=3&amp;ids=7 gives [3, 7].
	/// </summary>
	[HttpDelete]
	public Task Delete([FromQuery] int[] ids, CancellationToken cancellationToken)
	{
		return _notificationService.DeleteAsync(_userAccessor.User.UserId, ids, cancellationToken);
	}
}
