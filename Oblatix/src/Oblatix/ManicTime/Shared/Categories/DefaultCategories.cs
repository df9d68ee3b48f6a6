namespace Oblatix.ManicTime.Shared.Categories;

/// <summary>
/// The fixed productivity categories; their Type is the group id of productivity reports.
/// </summary>
public enum DefaultCategoryType
{
	Productive = 1,
	Unproductive = 2,
}

public record DefaultCategory(string Name, DefaultCategoryType Type, string Color);

public static class DefaultCategories
{
	private static readonly DefaultCategory[] Categories =
	{
		new("Productive", DefaultCategoryType.Productive, "#5cb85c"),
		new("Unproductive", DefaultCategoryType.Unproductive, "#d9534f"),
	};

	public static DefaultCategory[] Get() => Categories;
}

/// <summary>
/// A group of activities across timelines: the timeline schema type and the hash of the group key
/// (an application or a site).
/// </summary>
public record CategoryGroupKey(string SchemaTypeName, string KeyHash);
