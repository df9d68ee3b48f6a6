/*
 * Saves a new auto tag for a user by building an AutoTag with one rule from the request and
 * merging it into the auto tag settings kept on that user's server auto tag timeline. The record
 * builds the tag, the handler resolves the user and the auto tag timeline, and the handler's
 * private helpers produce the property updates. If the auto tag timeline exists, the merged
 * settings are written to it as property updates; otherwise a new auto tag timeline is created
 * with those settings. A tag whose unique key matches an existing one gains the new rule rather
 * than being added twice.
 */
using Oblatix.ManicTime.Server.Security;
using Oblatix.ManicTime.Server.ServerTagging;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Api.Server.UserSettingsValues;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.AutoTags;
using Oblatix.ManicTime.Shared.Extensions;
using Oblatix.ManicTime.Shared.Helpers;
using Oblatix.ManicTime.Shared.Mediator;
using Oblatix.ManicTime.Shared.SystemInformation;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Timelines;
using Oblatix.ManicTime.Shared.Ui;
using System;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;

namespace Oblatix.ManicTime.Server.UiHandlers.App.PrivateContent.Components.Personal.DayView.UiRequests;

[UiRequest(UiRequestAccess.User)]
public record SaveNewAutoTagRequest(
	string TimelineKey, int? UserId, string AutoTagName, string? Notes, bool IsBillable, string Group, string Title, bool IsGroupKey) : IRequest<Unit>
{
	/// <summary>
	/// Every call makes fresh ids for the tag and its single rule and stamps the rule with the
	/// current UTC time, so two calls never return equal ids. The colour comes from
	/// RandomColorGenerator, given the display key built from the tag name.
	/// </summary>
	public AutoTag CreateAutoTag(Timeline? timeline)
	{
		return new AutoTag(
			Guid.NewGuid().ToString(),
			AutoTagName,
			Notes,
			IsBillable,
			RandomColorGenerator.GetRandomColor(TagUtil.GetTagCombinationDisplayKeyFromName(AutoTagName)),
			new[]
			{
				new AutoTagRule(Guid.NewGuid().ToString(), CreateAutoTagRuleTimeline(timeline), IsGroupKey, Group, Title, null,
					Clock.DateTimeUtcNow())
			},
			AutoTagType.ActivityAny,
			ApplyTo.LocalComputer,
			null,
			true);
	}

	/// <summary>
	/// Returns null when the timeline lookup found nothing. A timeline with a Source is referenced
	/// by its key; otherwise it is described by its schema type name and the current operating
	/// system.
	/// </summary>
	private static AutoTagRuleTimeline? CreateAutoTagRuleTimeline(Timeline? timeline)
	{
		if (timeline is null)
		{
			return null;
		}

		if (timeline.Source is not null)
		{
			return AutoTagRuleTimeline.Create(timeline.Schema.Type.Name, timeline.TimelineKey, true);
		}
		else
		{
			return AutoTagRuleTimeline.CreateLocal(timeline.Schema.Type.Name, SystemInfo.Current.OperatingSystem);
		}
	}
}

public class SaveNewAutoTagRequestHandler : IRequestHandler<SaveNewAutoTagRequest, Unit>
{
	private readonly ITimelineService _timelineService;
	private readonly ServerAutoTagTimelineService _serverAutoTagTimelineService;
	private readonly GlobalAppSettings _globalAppSettings;
	private readonly Controllers.WebSite.Reports.Personal.DayView.TagEditingUserHelper _tagEditingUserHelper;

	public SaveNewAutoTagRequestHandler(
		ITimelineService timelineService,
		ServerAutoTagTimelineService serverAutoTagTimelineService,
		GlobalAppSettings globalAppSettings,
		Controllers.WebSite.Reports.Personal.DayView.TagEditingUserHelper tagEditingUserHelper)
	{
		_timelineService = timelineService;
		_serverAutoTagTimelineService = serverAutoTagTimelineService;
		_globalAppSettings = globalAppSettings;
		_tagEditingUserHelper = tagEditingUserHelper;
	}

	public async Task<Unit> Handle(SaveNewAutoTagRequest request, CancellationToken cancellationToken)
	{
		// The user is resolved first because both the auto tag timeline lookup (for EditContent
		// access) and the creation branch need it.
		var user = await _tagEditingUserHelper
			.GetUserForTagEditingAsync(request.UserId, cancellationToken)
			.ConfigureAwait(false);
		var autoTagTimeline = await _serverAutoTagTimelineService
			.GetAutoTagTimelineAsync(user.UserId, Operation.EditContent, cancellationToken)
			.ConfigureAwait(false);

		var timeline = await _timelineService.GetTimelineAsync(request.TimelineKey, cancellationToken).ConfigureAwait(false);
		var newAutoTag = request.CreateAutoTag(timeline);

		// On the creation path autoTagTimeline is null, so the update is built from default
		// settings and an empty property list, and only its Sets are passed on.
		if (autoTagTimeline is not null)
		{
			await _timelineService.SetPropertyUpdatesAsync(autoTagTimeline,
				CreateTimelinePropertyUpdates(autoTagTimeline, newAutoTag), cancellationToken).ConfigureAwait(false);
		}
		else
		{
			await _serverAutoTagTimelineService.CreateServerAutoTagTimelineAsync(
				user,
				SystemEnvironment.CreateCurrent(SystemInfo.Current,
					_globalAppSettings.GetSnapshot().GetEnvironment()),
				CreateTimelinePropertyUpdates(autoTagTimeline, newAutoTag).Sets,
				cancellationToken);
		}

		return Unit.Default;
	}

	/// <summary>
	/// Starts from the timeline's stored settings, or defaults when there is no timeline. It swaps
	/// in the merged AutoTags list and builds the update against the timeline's current properties.
	/// </summary>
	private TimelinePropertyUpdates CreateTimelinePropertyUpdates(Timeline? autoTagTimeline, AutoTag newAutoTag)
	{
		var autoTagSettingsExisting = autoTagTimeline?.GetAutoTagSettings() ??
		                              AutoTagSettingsHelper.CreateDefault();
		var autoTagSettings = autoTagSettingsExisting with
		{
			AutoTags = AddAutoTag(autoTagSettingsExisting.AutoTags, newAutoTag).ToArray()
		};
		return AutoTagSettingsHelper.CreateAutoTagSettingsPropertyUpdate(
			autoTagSettings,
			autoTagTimeline?.Properties.Values.ToArray() ?? Array.Empty<TimelineProperty>());
	}

	/// <summary>
	/// Lazy iterator: newAutoTagIsUpdate is read only after the loop has finished, which the
	/// caller's ToArray guarantees. Example: existing tags A and B, new key equal to B's key gives
	/// A and B with merged rules; a new key C gives A, B, C.
	/// </summary>
	private System.Collections.Generic.IEnumerable<AutoTag> AddAutoTag(
		System.Collections.Generic.IEnumerable<AutoTag> existingAutoTags, AutoTag newAutoTag)
	{
		var newAutoTagUniqueKey = AutoTagModelUniqueKey.GetUniqueKeyFromAutoTag(newAutoTag);
		var newAutoTagIsUpdate = false;

		foreach (var existingAutoTag in existingAutoTags)
		{
			var existingAutoTagUniqueKey = AutoTagModelUniqueKey.GetUniqueKeyFromAutoTag(existingAutoTag);
			if (existingAutoTagUniqueKey == newAutoTagUniqueKey)
			{
				newAutoTagIsUpdate = true;

				// Union with AutoTagRuleValueComparer keeps existing rules first and drops a new
				// rule that compares equal by value.
				yield return existingAutoTag with
				{
					Rules = existingAutoTag.Rules.Union(newAutoTag.Rules, new AutoTagRuleValueComparer()).ToArray()
				};
			}
			else
			{
				yield return existingAutoTag;
			}
		}

		if (!newAutoTagIsUpdate)
		{
			yield return newAutoTag;
		}
	}
}
