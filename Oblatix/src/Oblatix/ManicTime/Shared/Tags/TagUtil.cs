using System.Diagnostics.CodeAnalysis;

namespace Oblatix.ManicTime.Shared.Tags;

/// <summary>Tag combinations: tags separated by commas, e.g. "Project A, Billable".</summary>
public static class TagUtil
{
	/// <summary>The tags, trimmed; empty ones are left out.</summary>
	public static string[] GetTags(string tagCombination)
	{
		return tagCombination.Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToArray();
	}

	/// <summary>False for an empty tag (e.g. "a,,b" or "a,") or a control character.</summary>
	public static bool IsValidTagCombinationStrict([NotNullWhen(true)] string? tagCombination)
	{
		return tagCombination != null
			&& !tagCombination.Any(char.IsControl)
			&& tagCombination.Split(',').All(t => t.Trim().Length > 0);
	}

	/// <summary>The key of a combination: its tags trimmed and lower-cased, e.g. " A ,b" gives "a, b".</summary>
	public static string GetTagCombinationDisplayKeyFromName(string tagCombination)
	{
		return string.Join(", ", GetTags(tagCombination)).ToLowerInvariant();
	}
}
