namespace Oblatix.ManicTime.Shared.UserSettings.Dto;

/// <summary>
/// When tracking runs: per day of the week (0 = Sunday), ranges of "HH:mm" times.
/// </summary>
public class TrackingScheduleDto
{
	public Day[]? Days { get; set; }
}

public class Day
{
	public Day()
	{
	}

	public Day(int dayOfWeek, TrackingEnabledDto[] ranges)
	{
		DayOfWeek = dayOfWeek;
		Ranges = ranges;
	}

	public int DayOfWeek { get; set; }
	public TrackingEnabledDto[]? Ranges { get; set; }
}

public class TrackingEnabledDto
{
	public TrackingEnabledDto()
	{
	}

	public TrackingEnabledDto(string from, string to)
	{
		From = from;
		To = to;
	}

	public string? From { get; set; }
	public string? To { get; set; }
}

/// <summary>
/// Which processes and web sites are tracked: only the listed ones, or all but the listed ones.
/// </summary>
public class TrackingListsDto
{
	public bool IncludeChildProcesses { get; set; }
	public string[]? ProcessWhitelist { get; set; }
	public string[]? ProcessBlacklist { get; set; }
	public string[]? WebsiteWhitelist { get; set; }
	public string[]? WebsiteBlacklist { get; set; }
}
