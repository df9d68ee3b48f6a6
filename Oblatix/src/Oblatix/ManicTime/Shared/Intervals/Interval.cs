using Oblatix.ManicTime.Shared.DayStartShifting;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.Intervals;

/// <summary>
/// A half-open period [Start, End).
/// </summary>
public record Interval<T>(T Start, T End) where T : IComparable<T>
{
	/// <summary>
	/// True when the periods share time; periods that only touch do not.
	/// </summary>
	public bool Intersects(Interval<T> other) => Start.CompareTo(other.End) < 0 && other.Start.CompareTo(End) < 0;
}

public static class Interval
{
	public static Interval<T> Create<T>(T start, T end) where T : IComparable<T> => new(start, end);

	/// <summary>
	/// Sorts by start and merges periods that overlap or touch.
	/// </summary>
	public static IEnumerable<Interval<T>> JoinIntervals<T>(this IEnumerable<Interval<T>> intervals) where T : IComparable<T>
	{
		Interval<T>? current = null;
		foreach (var interval in intervals.OrderBy(i => i.Start))
		{
			if (current == null)
				current = interval;
			else if (interval.Start.CompareTo(current.End) <= 0)
				current = interval.End.CompareTo(current.End) > 0 ? current with { End = interval.End } : current;
			else
			{
				yield return current;
				current = interval;
			}
		}

		if (current != null)
			yield return current;
	}

	/// <summary>
	/// Splits joined local periods at every day start and gives each shifted day's pieces as
	/// clock times, in time order. A piece that ends on the next day start ends at the shift, and
	/// one that covers the whole day has Start == End == shift. Empty pieces are left out.
	/// </summary>
	public static IEnumerable<KeyValuePair<DateOnly, TimeOnlyInterval[]>> GetTimeIntervalsByShiftedDay(
		this IEnumerable<Interval<DateTimeSeconds>> intervals,
		DayStartShift dayStartShift)
		=> intervals
			.SelectMany(i => SplitByShiftedDay(i, dayStartShift))
			.GroupBy(p => p.Date)
			.OrderBy(g => g.Key)
			.Select(g => KeyValuePair.Create(
				g.Key,
				g.OrderBy(p => p.Start).Select(p => new TimeOnlyInterval(p.Start.TimeOfDay, p.End.TimeOfDay)).ToArray()));

	private static IEnumerable<(DateOnly Date, DateTimeSeconds Start, DateTimeSeconds End)> SplitByShiftedDay(
		Interval<DateTimeSeconds> interval,
		DayStartShift dayStartShift)
	{
		for (var start = interval.Start; start < interval.End;)
		{
			var date = start.ShiftedStartDate(dayStartShift);
			var dayEnd = date.RealDayEndTime(dayStartShift);
			var end = interval.End < dayEnd ? interval.End : dayEnd;
			yield return (date, start, end);
			start = end;
		}
	}
}
