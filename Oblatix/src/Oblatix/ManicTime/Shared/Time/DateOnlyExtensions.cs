using System.Globalization;

namespace Oblatix.ManicTime.Shared.Time;

/// <summary>
/// Calendar helpers of reports.
/// </summary>
public static class DateOnlyExtensions
{
	/// <summary>
	/// Every date from from to to, both included; empty when to is before from.
	/// </summary>
	public static IEnumerable<DateOnly> Through(this DateOnly from, DateOnly to)
	{
		for (var date = from; date <= to; date = date.AddDays(1))
			yield return date;
	}

	public static bool IsWeekend(this DateOnly date) => date.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

	/// <summary>
	/// Midnight of the date, Kind Unspecified.
	/// </summary>
	public static DateTime ToDateTime(this DateOnly date) => date.ToDateTime(TimeOnly.MinValue);

	public static DateTime StartDateTime(this DateOnly date) => date.ToDateTime();

	/// <summary>
	/// Parses yyyy-MM-dd with the invariant culture.
	/// </summary>
	public static DateOnly ToDate(this string date) => DateOnly.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
}
