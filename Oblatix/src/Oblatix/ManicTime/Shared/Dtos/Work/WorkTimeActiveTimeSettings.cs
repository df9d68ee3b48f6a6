namespace Oblatix.ManicTime.Shared.Dtos.Work;

/// <summary>
/// What counts as active time in work reports.
/// </summary>
public enum WorkActiveTimeSource
{
	/// <summary>Active computer usage; work time is the active time.</summary>
	ComputerUsage,

	/// <summary>Active computer usage plus tagged time away from the computer.</summary>
	ComputerUsageAndTags,

	/// <summary>Active computer usage; work time is the span from the first start to the last end.</summary>
	ScreenTime,
}

/// <summary>
/// The work-time setting "WorkTimeActiveTime", for example {"Source": "ComputerUsage"}.
/// </summary>
public record WorkTimeActiveTimeSettings(WorkActiveTimeSource Source);
