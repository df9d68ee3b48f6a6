using System.Diagnostics.CodeAnalysis;
using System.Globalization;

namespace Oblatix.ManicTime.Shared;

/// <summary>
/// A position in a sequence of changes: a counter that grows by one with each change, and a random
/// number drawn at each step, so that a position from another history does not match by chance.
/// Its text form is "sequence,random".
/// </summary>
public sealed record RandomSequence(long Sequence, int Random)
{
	public RandomSequence Next() => new(Sequence + 1, System.Random.Shared.Next());

	public string Format() => Sequence.ToString(CultureInfo.InvariantCulture) + "," + Random.ToString(CultureInfo.InvariantCulture);

	/// <summary>
	/// Null or empty text gives null; any other text that is not a sequence throws.
	/// </summary>
	public static RandomSequence? Parse(string? text)
	{
		if (string.IsNullOrEmpty(text))
			return null;
		return TryParse(text, out var sequence) ? sequence : throw new FormatException($"'{text}' is not a sequence.");
	}

	public static bool TryParse(string? text, [NotNullWhen(true)] out RandomSequence? sequence)
	{
		var parts = text?.Split(',');
		sequence = parts?.Length == 2
			&& long.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value)
			&& int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var random)
				? new RandomSequence(value, random)
				: null;
		return sequence != null;
	}
}
