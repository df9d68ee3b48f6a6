/*
 * Wire form of a timeline property; CreateDefault copies name and value and, though its return
 * type is nullable, never returns null.
 */
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Resources.V3;

public record V3TimelinePropertyResource(string Name, string? Value)
{
	/// <summary>The property as clients see it.</summary>
	public static V3TimelinePropertyResource? CreateDefault(TimelineProperty property) => new(property.Name, property.Value);
}
