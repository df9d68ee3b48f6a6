using Oblatix.ManicTime.Shared.Api.Server.UserSettingsValues;

namespace Oblatix.ManicTime.Shared.AutoTags;

/// <summary>
/// A tag that is put on the time of the source activities its rules match; disabled tags are skipped.
/// </summary>
public record AutoTag(string Id, string Name, string? Notes, bool IsBillable, string? Color, AutoTagRule[] Rules,
	AutoTagType Type, ApplyTo ApplyTo, string? Description, bool IsEnabled);

/// <summary>
/// Matches a source activity by its group (the group key, or the group's display name when
/// IsGroupKey is false) and its title, on the timelines Timeline names; a null Timeline reads every
/// other timeline of the owner but the tag timeline.
/// </summary>
public record AutoTagRule(string Id, AutoTagRuleTimeline? Timeline, bool IsGroupKey, string Group, string Title, string? Notes,
	DateTime CreatedUtcTime);

/// <summary>
/// The timelines a rule reads: those of the schema, and of them only the one of TimelineKey when it is set.
/// </summary>
public record AutoTagRuleTimeline(string SchemaName, string? TimelineKey, bool IsExternalSource, string? OperatingSystem)
{
	public static AutoTagRuleTimeline Create(string schemaName, string timelineKey, bool isExternalSource) =>
		new(schemaName, timelineKey, isExternalSource, null);

	/// <summary>
	/// The local timelines of the schema, from a computer with that operating system.
	/// </summary>
	public static AutoTagRuleTimeline CreateLocal(string schemaName, string operatingSystem) =>
		new(schemaName, null, false, operatingSystem);
}

/// <summary>
/// Which source activities an auto tag is made of.
/// </summary>
public enum AutoTagType
{
	/// <summary>
	/// Any activity a rule matches.
	/// </summary>
	ActivityAny
}

/// <summary>
/// The auto tags of an auto tag timeline, kept in its "AutoTagSettings" property.
/// </summary>
public record AutoTagSettings(AutoTag[] AutoTags)
{
	public static AutoTagSettings Default { get; } = new(Array.Empty<AutoTag>());
}

/// <summary>
/// Auto tags of the owner alone, kept in the "AutoTagPrivateSettings" property; they apply beside the shared ones.
/// </summary>
public record AutoTagPrivateSettings(AutoTag[] AutoTags)
{
	public static AutoTagPrivateSettings Default { get; } = new(Array.Empty<AutoTag>());
}
