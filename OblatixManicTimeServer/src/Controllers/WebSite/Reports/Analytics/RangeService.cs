namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;

/// <summary>
/// Lays dates out in calendar weeks that start on the given weekday.
/// </summary>
public class RangeService
{
	public RangeService(DayOfWeek firstDayOfWeek)
	{
		FirstDayOfWeek = firstDayOfWeek;
	}

	public DayOfWeek FirstDayOfWeek { get; }

	public DateOnly GetWeekStart(DateOnly date) => date.AddDays(-(((int)date.DayOfWeek - (int)FirstDayOfWeek + 7) % 7));
}

/// <summary>
/// Creates the range service of a request, with the first weekday of the request's culture.
/// </summary>
public class RangeServiceProvider
{
	public RangeService Create() => new(System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.FirstDayOfWeek);
}
