namespace Oblatix.ManicTime.Shared.Helpers;

/// <summary>Changes the case of the first letter of a name, e.g. "RelatedActivityId" ↔ "relatedActivityId".</summary>
public static class StringCaseExtensions
{
	public static string ToCamelCase(this string value)
	{
		return value.Length == 0 ? value : char.ToLowerInvariant(value[0]) + value.Substring(1);
	}

	public static string ToPascalCase(this string value)
	{
		return value.Length == 0 ? value : char.ToUpperInvariant(value[0]) + value.Substring(1);
	}
}
