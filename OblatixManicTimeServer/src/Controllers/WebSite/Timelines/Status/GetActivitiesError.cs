namespace Oblatix.ManicTime.Server.Controllers.WebSite.Timelines.Status;

/// <summary>
/// Given instead of a timeline's activities when they cannot be read: the message and the link
/// of the page that shows it.
/// </summary>
public record GetActivitiesError(string Message, string Url);
