namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;

public static class AnalyticsService
{
	/// <summary>
	/// Parses a comma-separated weekday list given as numbers (0 = Sunday) or names; null or blank
	/// gives null, which means every weekday.
	/// </summary>
	public static DayOfWeek[]? ParseDaysOfWeek(string? daysOfWeek)
		=> string.IsNullOrWhiteSpace(daysOfWeek)
			? null
			: daysOfWeek.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
				.Select(d => Enum.TryParse<DayOfWeek>(d, true, out var day) && Enum.IsDefined(day)
					? day
					: throw new System.ComponentModel.DataAnnotations.ValidationException($"Invalid day of week: {d}"))
				.ToArray();
}
