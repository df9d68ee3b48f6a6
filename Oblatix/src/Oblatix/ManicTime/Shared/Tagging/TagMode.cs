namespace Oblatix.ManicTime.Shared.Tagging;

/// <summary>How saved tag activities meet those on the timeline; callers parse it case-insensitively.</summary>
public enum TagMode
{
	/// <summary>Existing tag activities are cut where the saved ones lie.</summary>
	Overwrite,

	/// <summary>Existing tag activities stay as they are.</summary>
	Merge
}
