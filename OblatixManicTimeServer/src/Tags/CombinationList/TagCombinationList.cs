namespace Oblatix.ManicTime.Server.Tags.CombinationList;

/// <summary>
/// A stored list of tag combinations offered for tagging.
/// </summary>
public record TagCombinationList
{
	public int Id { get; init; }
}
