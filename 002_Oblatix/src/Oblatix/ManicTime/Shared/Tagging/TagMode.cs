namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>
/// How saved tag activities meet the tag activities already on the timeline. Callers parse it from
/// text case-insensitively (Enum.Parse with ignoreCase).
/// </summary>
public enum TagMode
{
	/// <summary>Existing tag activities are cut where the saved ones lie, or removed when fully covered.</summary>
	Overwrite,

	/// <summary>Saved tag activities are added beside the existing ones, which stay as they are.</summary>
	Merge
}
