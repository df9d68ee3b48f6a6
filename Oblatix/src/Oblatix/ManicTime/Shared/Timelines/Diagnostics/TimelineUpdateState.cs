namespace Oblatix.ManicTime.Shared.Timelines.Diagnostics;

/// <summary>The update state a timeline resource shows: whether its report still applies changes.</summary>
public static class TimelineUpdateState
{
	public static string Get(bool isUpdating) => isUpdating ? "Updating" : "UpToDate";
}
