namespace Oblatix.ManicTime.Shared.Extensions;

public static class SelectWithPreviousExtensions
{
	/// <summary>
	/// Applies selector to each element and the one before it: [a, b, c] gives f(a, b), f(b, c).
	/// </summary>
	public static IEnumerable<TResult> SelectWithPrevious<T, TResult>(this IEnumerable<T> source, Func<T, T, TResult> selector)
	{
		using var enumerator = source.GetEnumerator();
		if (!enumerator.MoveNext())
			yield break;
		var previous = enumerator.Current;
		while (enumerator.MoveNext())
		{
			yield return selector(previous, enumerator.Current);
			previous = enumerator.Current;
		}
	}
}
