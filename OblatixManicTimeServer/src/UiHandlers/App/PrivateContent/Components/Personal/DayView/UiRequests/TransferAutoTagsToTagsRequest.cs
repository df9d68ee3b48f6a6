/*
 * Copies one day's auto tag activities from a chosen timeline into the user's server tag timeline
 * as ordinary tags. The handler parses the tag mode, resolves the user, reads auto tag activities
 * between the day's shifted start and end, and maps each one to a TagActivityToSave. It then
 * ensures the user's tag timeline exists and saves the activities with the requested mode.
 */
using Oblatix.ManicTime.Server.Reporting.Activities;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.Tagging;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Ui;
using System;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.User)]
public record TransferAutoTagsToTagsRequest(DateOnly Date, int? UserId, string TagMode, string TimelineKey)
	: IRequest<Unit>;

public class TransferAutoTagsToTagsRequestHandler : IRequestHandler<TransferAutoTagsToTagsRequest, Unit>
{
	private readonly TagService _tagService;
	private readonly AutoTagActivityReader _autoTagActivityReader;
	private readonly ITimelineService _timelineService;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly ServerTagTimelineService _serverTagTimelineService;
	private readonly Controllers.WebSite.Reports.Personal.DayView.TagEditingUserHelper _tagEditingUserHelper;
	private readonly IUserAccessor _userAccessor;

	public TransferAutoTagsToTagsRequestHandler(TagService tagService, AutoTagActivityReader autoTagActivityReader,
		ITimelineService timelineService, GlobalAppSettings globalAppSettings,
		ServerTagTimelineService serverTagTimelineService,
		Controllers.WebSite.Reports.Personal.DayView.TagEditingUserHelper tagEditingUserHelper, IUserAccessor userAccessor)
	{
		_tagService = tagService;
		_autoTagActivityReader = autoTagActivityReader;
		_timelineService = timelineService;
		_globalAppSettings = globalAppSettings;
		_serverTagTimelineService = serverTagTimelineService;
		_tagEditingUserHelper = tagEditingUserHelper;
		_userAccessor = userAccessor;
	}
	public async Task<Unit> Handle(TransferAutoTagsToTagsRequest request, CancellationToken cancellationToken)
	{
		// Parsing ignores case and throws on an unknown name, before any user or timeline is read.
		var tagMode = Enum.Parse<TagMode>(request.TagMode, true);
		var user = await _tagEditingUserHelper.GetUserForTagEditingAsync(request.UserId, cancellationToken).ConfigureAwait(false);
		var dayStartShift = _globalAppSettings.GetSnapshot().GetDayStartShift();

		var timeline = await _timelineService.GetTimelineAsync(request.TimelineKey, cancellationToken).ConfigureAwait(false);
		// Day bounds come from RealDayStartTime and RealDayEndTime with the configured day start
		// shift, so a shifted day spans shifted clock times rather than midnight to midnight.
		var autoTagActivities = await _autoTagActivityReader.GetActivitiesAsync(timeline,
			request.Date.RealDayStartTime(dayStartShift), request.Date.RealDayEndTime(dayStartShift), null,
			cancellationToken).ConfigureAwait(false);
		// Each activity keeps its name and notes. Its interval comes from CreateValidOrNull, which
		// may produce null for start and end times it does not accept.
		var activitiesToSave = autoTagActivities.Select(a => new TagActivityToSave(null, a.Name, a.Notes,
			ActivityTimeInterval.CreateValidOrNull(a.StartTime, a.EndTime))).ToArray();

		var tagTimeline = await _serverTagTimelineService.EnsureServerTagTimelineCreatedForUserAsync(user, cancellationToken).ConfigureAwait(false);

		// A username is passed only when the edited user differs from the signed-in user; for
		// one's own tags it is null.
		await _tagService.SaveAsync(tagTimeline, activitiesToSave, tagMode,
			user.UserId == _userAccessor.User.UserId ? null : user.Username, cancellationToken).ConfigureAwait(false);

		return Unit.Default;
	}
}
