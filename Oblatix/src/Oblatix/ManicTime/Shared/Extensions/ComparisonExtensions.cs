namespace Oblatix.ManicTime.Shared.Extensions;

public static class ComparisonExtensions
{
	public static bool IsAnyOf<T>(this T value, IEqualityComparer<T> comparer, params T[] values)
	{
		return values.Any(v => comparer.Equals(value, v));
	}

	/// <summary>True when the exception is a cancellation asked for through that token.</summary>
	public static bool IsCancelledBy(this Exception exception, CancellationToken cancellationToken)
	{
		return exception is OperationCanceledException && cancellationToken.IsCancellationRequested;
	}
}
