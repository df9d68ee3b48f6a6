using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.DayStartShifting;

/// <summary>
/// The shifted day: with a shift s, the day of date d runs from d 00:00 + s to d+1 00:00 + s.
/// </summary>
public static class DayStartShiftExtensions
{
	/// <summary>
	/// The global day start, setting DayStartShift as a time span ("06:00:00"); none when unset.
	/// </summary>
	public static DayStartShift GetDayStartShift(this IGlobalAppSettingsSnapshot snapshot)
		=> new((int)(snapshot.Get<TimeSpan?>(ManicTimeServerSettingKeys.DayStartShift) ?? TimeSpan.Zero).TotalSeconds);

	public static DateTimeSeconds RealDayStartTime(this DateOnly date, DayStartShift dayStartShift)
		=> new DateTimeSeconds(date.ToDateTime()).AddSeconds(dayStartShift.Seconds);

	public static DateTimeSeconds RealDayEndTime(this DateOnly date, DayStartShift dayStartShift)
		=> date.AddDays(1).RealDayStartTime(dayStartShift);

	/// <summary>
	/// The shifted day a start time belongs to.
	/// </summary>
	public static DateOnly ShiftedStartDate(this DateTimeSeconds time, DayStartShift dayStartShift)
		=> time.AddSeconds(-dayStartShift.Seconds).Date;

	/// <summary>
	/// The shifted day an end time belongs to; ends are exclusive, so an end on a day start
	/// belongs to the day before.
	/// </summary>
	public static DateOnly ShiftedEndDate(this DateTimeSeconds time, DayStartShift dayStartShift)
		=> time.AddSeconds(-dayStartShift.Seconds - 1).Date;
}
