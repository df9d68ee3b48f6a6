using Oblatix.ManicTime.Shared.AutoTags;
using Oblatix.ManicTime.Shared.AutoTags.AutoTagFactory;

namespace Oblatix.ManicTime.Shared.ManicTimeGrammar.QueryEvaluation;

/// <summary>
/// Decides whether an auto tag rule matches a source activity.
/// </summary>
public interface IQueryEvaluationService
{
	bool IsMatch(AutoTagRule rule, IAutoTagSourceActivity activity);
}

/// <summary>
/// A rule matches when the activity's group key (its group's display name when the rule's
/// IsGroupKey is false) equals the rule's group and its title equals the rule's title, ignoring
/// case; an empty rule title matches any title.
/// </summary>
public class QueryEvaluationService : IQueryEvaluationService
{
	public bool IsMatch(AutoTagRule rule, IAutoTagSourceActivity activity)
	{
		return string.Equals(rule.IsGroupKey ? activity.GroupKey : activity.GroupDisplayName, rule.Group, StringComparison.OrdinalIgnoreCase)
		       && (string.IsNullOrEmpty(rule.Title) || string.Equals(activity.DisplayName, rule.Title, StringComparison.OrdinalIgnoreCase));
	}
}
