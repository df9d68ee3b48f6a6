using Oblatix.ManicTime.Shared.Reporting.ActivityReport;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Timelines;

/// <summary>
/// A timeline's groups and activities of one day, as the timeline strip draws them.
/// </summary>
public record TimelineDetailsViewModel(
	string TimelineKey,
	string? DisplayName,
	string? Color,
	bool IsUpdating,
	string? Message,
	TimelineDetailsGroupViewModel[] Groups,
	TimelineDetailsActivityViewModel[] Activities);

public class TimelineDetailsGroupViewModel
{
	public string GroupId { get; set; } = "";
	public string? Color { get; set; }
	public string? DisplayName { get; set; }
}

/// <summary>
/// An activity drawn between StartTime and EndTime (the activity clipped to the view) on Row.
/// </summary>
public class TimelineDetailsActivityViewModel
{
	public TimelineDetailsActivityViewModel(ActivityReportActivity activity, DateTimeOffset startTime, DateTimeOffset endTime, bool isActive, string? displayName, string? color)
	{
		GroupId = activity.GroupId.ToString();
		StartTime = startTime;
		EndTime = endTime;
		IsActive = isActive;
		DisplayName = displayName ?? activity.Name;
		Color = color ?? activity.Group?.Color;
	}

	public string GroupId { get; }
	public DateTimeOffset StartTime { get; }
	public DateTimeOffset EndTime { get; }
	public bool IsActive { get; }
	public string? DisplayName { get; }
	public string? Color { get; }
	public int Row { get; set; }
}
