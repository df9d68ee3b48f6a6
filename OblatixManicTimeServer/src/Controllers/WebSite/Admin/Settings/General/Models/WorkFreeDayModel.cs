using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Admin.Settings.General.Models;

/// <summary>
/// A work-free day as the web pages show it.
/// </summary>
public record WorkFreeDayModel(DateTime Date, string Name)
{
	/// <summary>
	/// Null for null, so a view model's WorkFreeDay is set only on work-free days.
	/// </summary>
	public static WorkFreeDayModel? Create(WorkFreeDay? workFreeDay)
		=> workFreeDay == null ? null : new WorkFreeDayModel(workFreeDay.Date.ToDateTime(), workFreeDay.Name);
}
