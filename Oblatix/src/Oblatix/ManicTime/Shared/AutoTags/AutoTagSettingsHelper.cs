using Newtonsoft.Json;
using Oblatix.ManicTime.Shared.Tags;
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Shared.AutoTags;

/// <summary>
/// Reads and writes the auto tag settings of a timeline as JSON timeline properties.
/// </summary>
public static class AutoTagSettingsHelper
{
	public const string AutoTagSettingsPropertyName = "AutoTagSettings";
	public const string AutoTagPrivateSettingsPropertyName = "AutoTagPrivateSettings";

	public static AutoTagSettings CreateDefault() => AutoTagSettings.Default;

	/// <summary>
	/// Sets the settings property; the update sets nothing when the existing property holds the same settings.
	/// </summary>
	public static TimelinePropertyUpdates CreateAutoTagSettingsPropertyUpdate(AutoTagSettings settings, TimelineProperty[] existingProperties)
	{
		var property = new TimelineProperty(AutoTagSettingsPropertyName, JsonConvert.SerializeObject(settings));
		return new TimelinePropertyUpdates(existingProperties.Contains(property) ? Array.Empty<TimelineProperty>() : new[] { property });
	}

	public static AutoTagSettings? GetAutoTagSettings(this Timeline timeline) => Get<AutoTagSettings>(timeline, AutoTagSettingsPropertyName);

	public static AutoTagPrivateSettings? GetAutoTagPrivateSettings(this Timeline timeline) =>
		Get<AutoTagPrivateSettings>(timeline, AutoTagPrivateSettingsPropertyName);

	private static T? Get<T>(Timeline timeline, string propertyName) where T : class =>
		timeline.Properties.TryGetValue(propertyName, out var property) && property.Value != null
			? JsonConvert.DeserializeObject<T>(property.Value)
			: null;
}

/// <summary>
/// Auto tags with the same unique key are one tag: the key is the tag's name as a tag display key, so ids do not count.
/// </summary>
public static class AutoTagModelUniqueKey
{
	public static string GetUniqueKeyFromAutoTag(AutoTag autoTag) => TagUtil.GetTagCombinationDisplayKeyFromName(autoTag.Name);
}

/// <summary>
/// Rules are equal when all but their Id and CreatedUtcTime are equal.
/// </summary>
public class AutoTagRuleValueComparer : IEqualityComparer<AutoTagRule>
{
	public bool Equals(AutoTagRule? x, AutoTagRule? y) => Values(x) == Values(y);

	public int GetHashCode(AutoTagRule rule) => Values(rule)!.GetHashCode();

	private static AutoTagRule? Values(AutoTagRule? rule) => rule == null ? null : rule with { Id = "", CreatedUtcTime = default };
}
