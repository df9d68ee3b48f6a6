namespace Oblatix.ManicTime.Shared;

/// <summary>
/// The current time.
/// </summary>
public static class Clock
{
	public static DateTime DateTimeUtcNow() => DateTime.UtcNow;
}
