/*
 * Drops the null items and types the rest as non-null.
 */
namespace Oblatix.ManicTime.Shared.Helpers;

public static class WhereNotNullExtensions
{
	public static IEnumerable<T> WhereNotNull<T>(this IEnumerable<T?> source) where T : class
	{
		return source.Where(item => item != null)!;
	}
}
