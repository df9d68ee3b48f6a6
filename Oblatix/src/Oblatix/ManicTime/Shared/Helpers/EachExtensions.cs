/*
 * Runs the action on every item of the sequence, in order.
 */
namespace Oblatix.ManicTime.Shared.Helpers;

public static class EachExtensions
{
	public static void Each<T>(this IEnumerable<T> source, Action<T> action)
	{
		foreach (var item in source)
		{
			action(item);
		}
	}
}
