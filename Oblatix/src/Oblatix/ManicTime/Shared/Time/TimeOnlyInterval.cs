namespace Oblatix.ManicTime.Shared.Time;

/// <summary>
/// A part of one shifted day between two clock times. Start == End stands for the whole day.
/// </summary>
public record TimeOnlyInterval(TimeOnlySeconds Start, TimeOnlySeconds End)
{
	/// <summary>
	/// The common part of two intervals of the same shifted day, or null when they share no
	/// time. Times are compared as offsets from the day start, so with a 6 h shift 23:00 comes
	/// before 01:00. An interval whose end comes before its start in that order (such as hours
	/// 22-08 with a 6 h shift) crosses the day start and shares nothing.
	/// </summary>
	public TimeOnlyInterval? Intersect(TimeOnlyInterval? other, DayStartShift dayStartShift)
	{
		if (other == null)
			return null;
		if (Start == End)
			return new TimeOnlyInterval(other.Start, other.End);
		if (other.Start == other.End)
			return new TimeOnlyInterval(Start, End);

		var shift = new TimeOnlySeconds(dayStartShift.Seconds);
		var start = Math.Max((Start - shift).Seconds, (other.Start - shift).Seconds);
		var end = Math.Min(EndOffset(End, shift), EndOffset(other.End, shift));

		return end <= start
			? null
			: new TimeOnlyInterval(new TimeOnlySeconds((int)start + dayStartShift.Seconds), new TimeOnlySeconds((int)end + dayStartShift.Seconds));
	}

	private static long EndOffset(TimeOnlySeconds end, TimeOnlySeconds shift)
	{
		var offset = (end - shift).Seconds;
		return offset == 0 ? TimeOnlySeconds.SecondsPerDay : offset;
	}
}

/// <summary>
/// An hours-of-day filter of reports, for example 8 to 17; 0 to 24 is the whole day.
/// </summary>
public record TimeOnlyHoursInterval(int StartHour, int EndHour)
	: TimeOnlyInterval(new TimeOnlySeconds(StartHour * 3600), new TimeOnlySeconds(EndHour * 3600));
