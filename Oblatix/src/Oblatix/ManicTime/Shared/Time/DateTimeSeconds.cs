/*
 * Stores a wall-clock date and time at whole-second precision with Kind Unspecified; it compares
 * by its DateTime and prints through DateTimeSecondsJson.
 */
using Oblatix.ManicTime.Shared.Time.Json;

namespace Oblatix.ManicTime.Shared.Time;

/// <summary>
/// A local wall-clock date and time truncated to whole seconds (Kind Unspecified).
/// </summary>
public readonly record struct DateTimeSeconds : IComparable<DateTimeSeconds>
{
	/// <summary>
	/// Subtracting the remainder of the ticks truncates toward the earlier second, so 10:15:30.750
	/// becomes 10:15:30; Kind is dropped, so equal ticks of any Kind give equal values.
	/// </summary>
	public DateTimeSeconds(DateTime dateTime)
		=> DateTime = new DateTime(dateTime.Ticks - dateTime.Ticks % TimeSpan.TicksPerSecond, DateTimeKind.Unspecified);

	public DateTime DateTime { get; }

	public DateOnly Date => DateOnly.FromDateTime(DateTime);

	public TimeOnlySeconds TimeOfDay => new((int)(DateTime.TimeOfDay.Ticks / TimeSpan.TicksPerSecond));

	public DateTimeSeconds AddSeconds(long seconds) => new(DateTime.AddSeconds(seconds));

	public int CompareTo(DateTimeSeconds other) => DateTime.CompareTo(other.DateTime);

	public override string ToString() => DateTimeSecondsJson.Serialize(this);

	public static implicit operator DateTimeSeconds(DateTime dateTime) => new(dateTime);

	public static bool operator <(DateTimeSeconds a, DateTimeSeconds b) => a.DateTime < b.DateTime;
	public static bool operator >(DateTimeSeconds a, DateTimeSeconds b) => a.DateTime > b.DateTime;
}
