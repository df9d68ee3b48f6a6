using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.DailyUsage;

public static class InterruptionsExtensions
{
	/// <summary>
	/// The breaks between a day's joined active intervals: one fewer than the intervals.
	/// </summary>
	public static int GetNumberOfInterruptions(this TimeOnlyInterval[] activeTimes) => Math.Max(0, activeTimes.Length - 1);
}
