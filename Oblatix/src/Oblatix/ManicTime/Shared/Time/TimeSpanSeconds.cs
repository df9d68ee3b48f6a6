namespace Oblatix.ManicTime.Shared.Time;

/// <summary>
/// A signed duration in whole seconds. It has no implicit numeric conversion, so its own Sum
/// extensions never compete with the numeric ones of LINQ.
/// </summary>
public readonly record struct TimeSpanSeconds(long Seconds) : IComparable<TimeSpanSeconds>
{
	public static readonly TimeSpanSeconds Zero = new(0);

	public static TimeSpanSeconds FromSeconds(long seconds) => new(seconds);

	public int CompareTo(TimeSpanSeconds other) => Seconds.CompareTo(other.Seconds);

	public static TimeSpanSeconds operator +(TimeSpanSeconds a, TimeSpanSeconds b) => new(a.Seconds + b.Seconds);
	public static TimeSpanSeconds operator -(TimeSpanSeconds a, TimeSpanSeconds b) => new(a.Seconds - b.Seconds);
	public static bool operator <(TimeSpanSeconds a, TimeSpanSeconds b) => a.Seconds < b.Seconds;
	public static bool operator >(TimeSpanSeconds a, TimeSpanSeconds b) => a.Seconds > b.Seconds;

	public static explicit operator long(TimeSpanSeconds value) => value.Seconds;
	public static explicit operator TimeSpanSeconds(long seconds) => new(seconds);
}

/// <summary>
/// Sums of durations. The nullable form skips nulls and gives Zero, never null, for an empty
/// input, as LINQ's Sum over long? does.
/// </summary>
public static class TimeSpanSecondsExtensions
{
	public static TimeSpanSeconds Sum<T>(this IEnumerable<T> source, Func<T, TimeSpanSeconds> selector)
		=> new(source.Sum(x => selector(x).Seconds));

	public static TimeSpanSeconds? Sum<T>(this IEnumerable<T> source, Func<T, TimeSpanSeconds?> selector)
		=> new TimeSpanSeconds(source.Sum(x => selector(x)?.Seconds ?? 0));
}
