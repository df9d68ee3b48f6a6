namespace Oblatix.ManicTime.Shared.Time;

/// <summary>
/// How far after midnight a day starts, 0 to 86399 seconds; with 6 h the day of a date runs
/// from 06:00 on it to 06:00 on the next date.
/// </summary>
public readonly record struct DayStartShift
{
	public DayStartShift(int seconds)
	{
		if (seconds is < 0 or >= TimeOnlySeconds.SecondsPerDay)
			throw new ArgumentOutOfRangeException(nameof(seconds));
		Seconds = seconds;
	}

	public int Seconds { get; }

	public static explicit operator TimeSpan(DayStartShift value) => TimeSpan.FromSeconds(value.Seconds);
}
