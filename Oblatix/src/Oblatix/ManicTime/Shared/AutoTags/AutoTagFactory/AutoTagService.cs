using Oblatix.ManicTime.Shared.AutoTags.AutoTagFactory.Helpers;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Shared.AutoTags.AutoTagFactory;

/// <summary>
/// The enabled auto tags of a timeline's shared and private settings, and the timelines their rules read.
/// </summary>
public class ClientAutoTagSettings
{
	public ClientAutoTagSettings(AutoTagSettings settings, AutoTagPrivateSettings privateSettings, AutoTagServiceOptions options)
	{
		AutoTags = settings.AutoTags.Concat(privateSettings.AutoTags).Where(t => t.IsEnabled).ToArray();
	}

	public AutoTag[] AutoTags { get; }

	/// <summary>
	/// The keys, of those available, of the timelines any rule reads.
	/// </summary>
	public IEnumerable<string> GetDependentTimelineKeys(IReadOnlySet<string> availableTimelineKeys, string? tagTimelineKey,
		Func<AutoTagRuleTimeline, string[]> getRuleTimelineKeys)
	{
		return AutoTags.SelectMany(t => t.Rules)
			.SelectMany(r => GetRuleTimelineKeys(r, availableTimelineKeys, tagTimelineKey, getRuleTimelineKeys))
			.Distinct();
	}

	/// <summary>
	/// A rule without a timeline reads every available timeline but the tag timeline.
	/// </summary>
	internal static IEnumerable<string> GetRuleTimelineKeys(AutoTagRule rule, IEnumerable<string> availableTimelineKeys, string? tagTimelineKey,
		Func<AutoTagRuleTimeline, string[]> getRuleTimelineKeys)
	{
		return rule.Timeline == null
			? availableTimelineKeys.Where(k => k != tagTimelineKey)
			: getRuleTimelineKeys(rule.Timeline)
				.Where(k => rule.Timeline.TimelineKey == null || k == rule.Timeline.TimelineKey)
				.Intersect(availableTimelineKeys);
	}
}

/// <summary>
/// Makes the auto tag activities from the source activities: each auto tag covers the time of the
/// source activities its rules match, where overlapping or touching periods become one activity.
/// </summary>
public class AutoTagService
{
	private readonly ClientAutoTagSettings _settings;
	private readonly IQueryEvaluationService _queryEvaluationService;
	private readonly Func<AutoTagRuleTimeline, string[]> _getRuleTimelineKeys;

	public AutoTagService(ClientAutoTagSettings settings, IQueryEvaluationService queryEvaluationService,
		Func<AutoTagRuleTimeline, string[]> getRuleTimelineKeys)
	{
		_settings = settings;
		_queryEvaluationService = queryEvaluationService;
		_getRuleTimelineKeys = getRuleTimelineKeys;
	}

	/// <summary>
	/// The activities are named after their auto tag and sorted by start time.
	/// </summary>
	public ActivityReportActivity[] GetActivities(IReadOnlyDictionary<string, IAutoTagSourceActivity[]> sourceActivitiesByTimelineKey, string? tagTimelineKey)
	{
		return _settings.AutoTags
			.SelectMany(tag => tag.Rules
				.SelectMany(rule => ClientAutoTagSettings
					.GetRuleTimelineKeys(rule, sourceActivitiesByTimelineKey.Keys, tagTimelineKey, _getRuleTimelineKeys)
					.SelectMany(k => sourceActivitiesByTimelineKey[k])
					.Where(a => _queryEvaluationService.IsMatch(rule, a)))
				.Select(a => Interval.Create(a.StartTime, a.EndTime))
				.JoinIntervals()
				.Select(i => new ActivityReportActivity { Name = tag.Name, Notes = tag.Notes, StartTime = i.Start, EndTime = i.End }))
			.OrderBy(a => a.StartTime)
			.ToArray();
	}
}
