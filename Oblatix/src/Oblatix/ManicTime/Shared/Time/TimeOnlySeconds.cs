namespace Oblatix.ManicTime.Shared.Time;

/// <summary>
/// A clock time in whole seconds since midnight, 0 to 86399; values outside wrap around the day.
/// </summary>
public readonly record struct TimeOnlySeconds
{
	public const int SecondsPerDay = 86400;

	public TimeOnlySeconds(int seconds) => Seconds = (seconds % SecondsPerDay + SecondsPerDay) % SecondsPerDay;

	public int Seconds { get; }

	/// <summary>
	/// The clock distance from start forward to end, wrapping past midnight: 23:00 to 01:00 is
	/// 7200 s. Equal times give 0; callers that mean a full day test for equality first.
	/// </summary>
	public static TimeSpanSeconds operator -(TimeOnlySeconds end, TimeOnlySeconds start)
		=> new(((end.Seconds - start.Seconds) % SecondsPerDay + SecondsPerDay) % SecondsPerDay);
}
